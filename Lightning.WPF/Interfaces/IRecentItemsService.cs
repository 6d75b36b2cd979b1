/*
 * Contract for building recent-item records from registry fabrication folders and from source
 * records that already carry date information, with a logger passed on each call.
 */
using Microsoft.Extensions.Logging;
using Lightning.WPF.Models;
using System.Collections.Generic;
using System.Text.Json;

namespace Lightning.WPF.Interfaces;

public interface IRecentItemsService
{
    List<RecentItemsSourceRecord> GenerateRecentItemsSourceRecords(List<FabricationFolder> fabricationRegistryFolders, List<DataGridItemsSourceRecord> sourceRecordsWithDateInformation, ILogger logger);
}
