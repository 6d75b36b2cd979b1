/*
 * Contract for reading map paths from the map INI under a root path.
 */
using Lightning.WPF.Models;

namespace Lightning.WPF.Interfaces
{
    public interface IFabricationConfigurationFileParsingService
    {
        MapPaths GetPathsFromMapIni(string rootPath);
    }
}
