namespace Lightning.WPF.Models;

/// <summary>
/// Database file filters, source directories and files, a temp folder, and a target folder and
/// prefix for compressed output; every setter is internal, so only this assembly fills them.
/// </summary>
public class PathsAndFilters
{
    public string[] DatabaseFileFilter { get; internal set; }
    public string[] SourceDirectories{ get; internal set; }
    public string[] SourceFiles { get; internal set; }
    public string TempFolder { get; internal set; }
    public string CompressedFileTargetFolder { get; internal set; }
    public string CompressedFileTargetFilePrefix { get; internal set; }
}
