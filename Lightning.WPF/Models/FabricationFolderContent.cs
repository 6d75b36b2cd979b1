/*
 * One named entry of a fabrication folder, with a registry key string, keyed values of any type
 * and a folder path.
 */
using System.Collections.Generic;

namespace Lightning.WPF.Models
{
    public class FabricationFolderContent
    {
        public string Name { get; set; }
        public string RegistryKey { get; set; }
        public Dictionary<string, object> Values { get; set; }

        public string DictionAryFileFolder { get; set; }
    }
}
