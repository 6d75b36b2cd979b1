/*
 * Pairs a company id with a role string; either may be null.
 */
namespace Lightning.WPF.Models;
public class ActiveCompanyRole {
    public string? CompanyId { get; set; }
    public string? Role { get; set; }
}
