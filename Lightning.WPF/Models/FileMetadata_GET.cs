/*
 * File metadata as read back, with hash, type, timestamps and group; UpdatedDT and FileGroupId are
 * nullable, so either may be absent.
 */
using System;

namespace Lightning.WPF.Models;
public class FileMetadata_GET
{
    public int Id { get; set; }
    public string FileName { get; set; }
    public string FileHash { get; set; }
    public ValrelioFileType ValrelioFileType { get; set; }
    public DateTime CreatedDT { get; set; }
    public DateTime? UpdatedDT { get; set; }
    public string FileGroupName { get; set; }
    public int? FileGroupId { get; set; }
}
