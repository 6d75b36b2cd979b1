/*
 * Describes a record to upload: its path, description, file group, dictionary file path, user and
 * locale.
 */
using System.Collections.Generic;

namespace Lightning.WPF.Models;

public class RecordUploadInformation
{
    public string Path { get; set; }
    public string Description { get; set; }
    public string FileGroupName { get; set; }
    /// <summary>
    /// Starts as an empty list, so callers can add nested upload entries without first creating it.
    /// </summary>
    public List<RecordUploadInformation> SharedDataOtherRecordUploadInformationIfBaseConfiguration { get; set; } = new List<RecordUploadInformation>();
    public string DictionaryFilePath { get; set; }
    public User User { get; set; }
    public int LocaleId { get; set; }   
}
