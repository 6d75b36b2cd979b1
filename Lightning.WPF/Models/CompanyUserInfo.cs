/*
 * Holds a company id and name together, both nullable strings.
 */
namespace Lightning.WPF.Models;

public class CompanyUserInfo {
    public string? CompanyId { get; set; }
    public string? CompanyName { get; set; }
}
