/*
 * Contract for the data grid's source records: building them from the user, configuration data,
 * registry fabrication folders and company, enabling upload buttons on a list of them, and
 * asynchronously refreshing their hash and date information for a company. The logger is passed on
 * each call, not held by the service.
 */
using Microsoft.Extensions.Logging;
using Lightning.WPF.Models;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;

namespace Lightning.WPF.Interfaces
{
    public interface IDataGridItemsSourceService
    {
        List<DataGridItemsSourceRecord> GenerateDataGridItemsSourceRecords(User user, LightningConfigurationData lightningConfigurationData, List<FabricationFolder> fabricationRegistryFolders, string companyId, string companyName, ILogger logger);
        void EnableUploadButtonsOnSourceRecords(List<DataGridItemsSourceRecord> dataGridItemsSourceRecords);
        Task UpdateSourceRecordsHashAndDateInformation(List<DataGridItemsSourceRecord> dataGridItemsSourceRecords, string companyId, ILogger logger);
    }
}
