/*
 * Links a record identifier to a base file group identifier and a company string.
 */
namespace Lightning.WPF.Models
{
    public class FileGroupLookup
    {
        public int Id { get; set; }
        public int BaseFileGroupId { get; set; }
        public string CompanyGuid { get; set; }
    }
}
