namespace Lightning.WPF.Models;

/// <summary>
/// Links a path to a directory flag, its local hash and a PathsAndFilters entry.
/// </summary>
public class PathsAndFiltersHashInfo
{
    public string Path { get; internal set; }

    public LocalHashInfo Hash { get; internal set; }

    public PathsAndFilters PathsAndFiltersItem { get; internal set; }
    public bool IsDirectory { get; internal set; }
}
