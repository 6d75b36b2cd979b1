/*
 * Plain data holder pairing a nullable company id with a role string.
 */
namespace Lightning.WPF.Models
{
    public class ActiveCompanyRole
    {
        public string? CompanyId { get; set; }
        public string? Role { get; set; }
    }
}
