/*
 * Groups named fabrication folder contents under a folder name, a year and a locale identifier.
 */
using System.Collections.Generic;

namespace Lightning.WPF.Models
{
    public class FabricationFolder
    {
        public string Name { get; set; }
        public int Year { get; set; }
        public List<FabricationFolderContent> Content { get; set; }
        public int LocaleId { get; set; }
    }
}
