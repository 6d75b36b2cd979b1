/*
 * Plain data holder for a company id and name; both start as null.
 */
namespace Lightning.WPF.Models
{
    public class CompanyUserInfo
    {
        public CompanyUserInfo() { }

        public string? CompanyId { get; set; }
        public string? CompanyName { get; set; }
    }
}
