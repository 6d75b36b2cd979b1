/*
 * Contract for collecting debug information for a data-grid record, serializing it or exporting it
 * to a file, and listing files for a named zip.
 */
using Lightning.WPF.Models;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Lightning.WPF.Interfaces;

public interface IDebugInfoService
{
    Task<DebugInfo> CollectAsync(DataGridItemsSourceRecord record);
    Task<string> ExportToFileAsync(DebugInfo info, string filePath);
    string Serialize(DebugInfo info);
    Task<List<string>> GetIncludedFilesForZipAsync(DataGridItemsSourceRecord record, string zipName);
}
