/*
 * Contract for producing the paths and filters that fabrication database compression works from.
 * One method returns the full list for a database path, dictionary file and temporary subfolder;
 * the other three each return a single group (profiles and common, essentials, items and images),
 * all taking parsed map paths.
 */
using Lightning.WPF.Models;
using System.Collections.Generic;

namespace Lightning.WPF.Interfaces;

public interface IFabricationConfigurationPathsService
{
    List<PathsAndFilters> GetAllFilePathsAndFiltersForFabricationDatabaseCompression(string fabricationDatabasePath, string dictionAryFilePath, string tempTargetSubFolderName);
    PathsAndFilters GetPathsAndFiltersForDatabaseProfilesAndCommon(MapPaths mapPaths);
    PathsAndFilters GetPathsAndFiltersForEssentials(string fabricationDatabasePath, string dictionAryFilePath, MapPaths mapPaths, string tempTargetSubFolderName);
    PathsAndFilters GetPathsAndFiltersForItemsAndImages(MapPaths mapPaths, string fabricationDatabasePath);
}
