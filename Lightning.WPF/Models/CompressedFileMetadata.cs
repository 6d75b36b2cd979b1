/*
 * Records a source path, the compressed file's path and the extension filter used; setters are
 * internal, and CompressedFileName is recomputed from the path on each read.
 */
using System.Collections.Generic;
using System.IO;
namespace Lightning.WPF.Models;
public class CompressedFileMetadata {
    public string? SourcePath { get; internal set; }
    public string? CompressedFilePath { get; internal set; }
    public List<string>? ExtensionFilterUsed { get; internal set; }
    public string? CompressedFileName => Path.GetFileName(CompressedFilePath);
}
