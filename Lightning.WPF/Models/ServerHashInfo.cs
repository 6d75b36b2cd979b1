/*
 * Hash and target name of a file held on the server, along with its update time and group.
 */
using System;

namespace Lightning.WPF.Models;
public class ServerHashInfo : IHashInfo
{
    public string Hash { get; set; }
    public string TargetFileName { get; set; }
    public DateTime UpdatedDT { get; set; }
    public string FileGroupName { get; set; }
    public int? FileGroupId { get; set; }

    public string GetFileName()
    {
        var name = System.IO.Path.GetFileName(TargetFileName);
        // Keeps the text after the last underscore and drops the extension, so "x/12_plan.zip"
        // gives "plan"; with no underscore, LastIndexOf returns -1 and the whole name is used.
        return System.IO.Path.GetFileNameWithoutExtension(name.Substring(name.LastIndexOf("_") + 1));
    }
}
