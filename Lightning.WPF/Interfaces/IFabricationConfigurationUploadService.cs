/*
 * Contract for uploading fabrication configuration. One method uploads a source record's
 * configuration, choosing all files or not; the other uploads the database from upload
 * information, file names for partial upload, configuration data, company id and name, an awaited
 * integer progress callback and the source record, returning a string-to-string dictionary.
 */
using Lightning.WPF.Models;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Lightning.WPF.Interfaces
{
    public interface IFabricationConfigurationUploadService
    {
        Task UploadConfigurationAsync(DataGridItemsSourceRecord sourceRecord, bool uploadAllFiles, LightningConfigurationData lightningConfigurationData);
        Task<Dictionary<string, string>> UploadFabricationDatabaseAsync
        (
            RecordUploadInformation recordInformationForUpload,
            List<string> fileNamesForPartialUpload,
            LightningConfigurationData lightningConfigurationData,
            string companyId,
            string companyName,
            Func<int, Task> percentCompleteChangedCallback,
            DataGridItemsSourceRecord sourceRecord
        );
    }
}
