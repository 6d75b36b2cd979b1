/*
 * Data holders for a debug report: DebugInfo describes one collection run for a company and
 * fabrication path, with its file entries, extension filter, UTC collection time, server summary
 * and hashes, and the files listed for upload. Every list starts empty rather than null.
 */
using System.Collections.Generic;
using System.IO;

namespace Lightning.WPF.Models;

public class DebugInfo {
    public string? FileGroupName { get; set; }
    public string? Description { get; set; }
    public string? CompanyId { get; set; }
    public string? FabricationPath { get; set; }
    public List<DebugFileEntry> Files { get; set; } = new();
    public string[]? ExtensionFilterUsed { get; set; }
    public System.DateTime CollectedAtUtc { get; set; }
    public string? ServerSummary { get; set; }
    public List<ServerHashInfo> ServerHashes { get; set; } = new();
    public List<string> FilesNeedingUploaded { get; set; } = new();
}

/// <summary>
/// Sets one file's local state beside the server's: size, local modified time and hash next to the
/// server hash, update time, group and target name, plus flags for local existence and upload.
/// </summary>
public class DebugFileEntry {
    public string? Path { get; set; }
    public string? Name { get; set; }
    public long SizeBytes { get; set; }
    public System.DateTime ModifiedLocal { get; set; }
    public string? LocalHash { get; set; }
    public string? ServerHash { get; set; }
    public System.DateTime? ServerUpdated { get; set; }
    public string? ServerFileGroupName { get; set; }
    public int? ServerFileGroupId { get; set; }
    public string? ServerTargetFileName { get; set; }
    public bool WillUpload { get; set; }
    public bool ExistsLocally { get; set; }
    public List<string> IncludedFiles { get; set; } = new();
    public string[]? ExtensionFilterUsed { get; set; }
    public string? ExtensionFilterDisplay { get; set; }
}
