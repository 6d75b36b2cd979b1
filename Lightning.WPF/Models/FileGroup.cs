/*
 * Pairs a file group's numeric identifier with its name.
 */
namespace Lightning.WPF.Models
{
    public class FileGroup
    {
        public int Id { get; set; }
        public string Name { get; set; }
    }
}
