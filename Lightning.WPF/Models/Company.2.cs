/*
 * Plain data holder for a company's nullable id and name.
 */
namespace Lightning.WPF.Models
{
    public class Company
    {
        public string? Id { get; set; }
        public string? Name { get; set; }
    }
}
