/*
 * Metadata sent when starting a file upload, which ties the file's name, hash and type to a job,
 * company, source system and locale.
 */
using System;
using System.Collections.Generic;

namespace Lightning.WPF.Models;
public class FileMetadata_POST
{
    public int Id { get; set; }
    public int JobId { get; set; }
    public Guid CompanyGuid { get; set; }
    public string FileGroupName { get; set; }
    /// <summary>
    /// Only code in this assembly can assign this list, so it is read-only to other assemblies and
    /// stays null until assigned.
    /// </summary>
    public List<FabricationConfigurationUploadInformation> SharedFabricationConfigurationUploadInformation { get; internal set; }
    public string DisplayName { get; set; }
    public string FileName { get; set; }
    public string FileHash { get; set; }
    public ValrelioFileType ValrelioFileType { get; set; }
    public DateTime StartUploadDT { get; set; }
    public int SourceSystemId { get; set; }
    public int LocaleId { get; set; }
}
