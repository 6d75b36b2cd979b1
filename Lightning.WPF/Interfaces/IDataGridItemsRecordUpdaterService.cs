/*
 * Contract for asynchronously refreshing one data-grid source record's hash and date information
 * from a list of server hash entries.
 */
using Lightning.WPF.Models;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Lightning.WPF.Interfaces;

public interface IDataGridItemsRecordUpdaterService
{
    Task UpdateSourceRecordHashAndDateInformationAsync(DataGridItemsSourceRecord sourceRecord, List<ServerHashInfo> serverHashes);
}
