/*
 * Contract for hashing a directory under an extension filter, a single file, or a list of
 * path-and-filter groups.
 */
using Lightning.WPF.Models;
using System.Collections.Generic;

namespace Lightning.WPF.Interfaces;

public interface IHashService
{
    LocalHashInfo GetDirectoryHash(string directory, string[] extFilter);
    LocalHashInfo GetFileHash(string filePath);
    List<PathsAndFiltersHashInfo> GetHashesForPathsAndFilters(List<PathsAndFilters> pathsAndFilters);
}
