/*
 * Describes one fabrication configuration upload: its display name, file group and locale.
 */
namespace Lightning.WPF.Models
{
    public class FabricationConfigurationUploadInformation
    {
        public string DisplayName { get; set; }

        public string FileGroupName { get; set; }
        public int LocaleId { get; set; }
    }
}
