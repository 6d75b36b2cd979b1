/*
 * Holds a company's id and name, both nullable strings.
 */
namespace Lightning.WPF.Models;

public class Company {
    public string? Id { get; set; }
    public string? Name { get; set; }
}
