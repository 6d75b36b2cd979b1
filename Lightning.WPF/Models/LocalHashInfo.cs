/*
 * Hash, modification time, path and size of a file on local disk.
 */
using System;

namespace Lightning.WPF.Models;
public class LocalHashInfo : IHashInfo
{
    public string Hash { get; set; }
    public DateTime ModifiedDT { get; set; }
    public string Path { get; set; }
    public long FileSizeInBytes { get; set; }

    /// <summary>
    /// Takes the last segment of Path, so "C:\a\b.txt" gives "b.txt".
    /// </summary>
    public string GetFileName() => System.IO.Path.GetFileName(Path);
}
