/*
 * Metadata for a fabrication database upload job: company, desktop platform, model size and name,
 * user display name and email, and workflow; setters are internal, so only this assembly can set
 * them.
 */
using System.Text.Json;

namespace Lightning.WPF.Models;

public class UploadFabricationDatabaseJobMetaData
{
    public string CompanyName { get; internal set; }
    public string DesktopPlatform { get; internal set; }
    public long ModelFileSizeBytes { get; internal set; }
    public string ModelName { get; internal set; }
    public string UserDisplayName { get; internal set; }
    public string UserEmail { get; internal set; }
    public string WorkflowName { get; internal set; }
}
