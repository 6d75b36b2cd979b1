/*
 * Builds the grid's configuration records from registry folders and then fills them with hash,
 * date and server file-group data. GenerateDataGridItemsSourceRecords makes one record per folder
 * content item and links records that share a directory. UpdateSourceRecordsHashAndDateInformation
 * fetches the server hashes once and runs the per-record updater for all records concurrently. It
 * then requests file groups to set each record's group id, and afterwards requests file-group
 * lookups that map that id to a base id. The second step depends on the first. A failed request in
 * either step is logged and then ends the method with an exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web;
using Lightning.WPF.Commands;
using Lightning.WPF.Interfaces;
using Lightning.WPF.Models;
using Microsoft.Extensions.Logging;

namespace Lightning.WPF.Services;

public class DataGridItemsSourceService : IDataGridItemsSourceService
{
    private readonly IDataGridItemsRecordUpdaterService dataGridItemsRecordUpdaterService;
    private readonly IFabricationConfigurationLocalHashInformationService fabricationConfigurationLocalHashInformationService;
    private readonly IFabricationConfigurationServerHashInformationService fabricationConfigurationServerHashInformationService;
    private readonly INetworkService networkService;
    private readonly UploadCommand uploadCommand;
    private readonly IServiceProvider serviceProvider;

    public DataGridItemsSourceService(IServiceProvider serviceProvider, IDataGridItemsRecordUpdaterService dataGridItemsRecordUpdaterService,
        IFabricationConfigurationLocalHashInformationService fabricationConfigurationLocalHashInformationService,
        IFabricationConfigurationServerHashInformationService fabricationConfigurationServerHashInformationService, INetworkService networkService, UploadCommand uploadCommand)
    {
        this.dataGridItemsRecordUpdaterService = dataGridItemsRecordUpdaterService;
        this.serviceProvider = serviceProvider;
        this.fabricationConfigurationLocalHashInformationService = fabricationConfigurationLocalHashInformationService;
        this.fabricationConfigurationServerHashInformationService = fabricationConfigurationServerHashInformationService;
        this.networkService = networkService;
        this.uploadCommand = uploadCommand;
    }

    public List<DataGridItemsSourceRecord> GenerateDataGridItemsSourceRecords(User user, LightningConfigurationData lightningConfigurationData,
        List<FabricationFolder> fabricationRegistryFolders, string companyId, string companyName, ILogger logger)
    {
        // Create data source records from each fabrication configuration locations
        var dataGridItemsSourceRecords = fabricationRegistryFolders.SelectMany(folder => folder.Content.Select(contentItem =>
        {
            // Records come from the service provider so their own dependencies are injected; the
            // null-forgiving cast assumes the type is registered.
            DataGridItemsSourceRecord dataGridItemsSourceRecord = (DataGridItemsSourceRecord)this.serviceProvider.GetService(typeof(DataGridItemsSourceRecord))!;

            dataGridItemsSourceRecord.FabricationRegistryFolderName = folder.Name;
            dataGridItemsSourceRecord.FabricationYear = folder.Year;
            dataGridItemsSourceRecord.Name = contentItem.Name;
            dataGridItemsSourceRecord.ContentItem = contentItem;
            dataGridItemsSourceRecord.User = user;
            // Marks the record as loading; the record updater sets this back to false once its
            // hash results are written.
            dataGridItemsSourceRecord.LoadingHashData = true;
            dataGridItemsSourceRecord.LightningConfigurationData = lightningConfigurationData;
            dataGridItemsSourceRecord.CompanyId = companyId;
            dataGridItemsSourceRecord.CompanyName = companyName;
            dataGridItemsSourceRecord.LocaleId = folder.LocaleId;

            return dataGridItemsSourceRecord;
        })).ToList();

        // Track which records we've processed
        var processed = new List<DataGridItemsSourceRecord>();

        // Groups records by resolved directory; the processed list makes each group get handled
        // once, by its first member.
        foreach (var record in dataGridItemsSourceRecords)
        {
            if (!processed.Contains(record))
            {
                // Get all records that point to the same directory
                var normalizedPath = Path.GetFullPath(record.GetPath());

                var samePathRecords = dataGridItemsSourceRecords.Where(r => Path.GetFullPath(r.GetPath()) == normalizedPath).ToList();

                samePathRecords.ForEach(r =>
                {
                    var x = r.GetFileGroupName();
                    // Each record gets the records at its path whose file group differs from its
                    // own, which also excludes itself. Example: A(X), B(Y) and C(X) at one path
                    // give A [B], B [A, C] and C [B].
                    r.SharedDataOtherSourceRecords = samePathRecords.Where(d => d.GetFileGroupName() != x).ToList();
                    processed.Add(r);
                });
            }
        }

        return dataGridItemsSourceRecords;
    }

    public void EnableUploadButtonsOnSourceRecords(List<DataGridItemsSourceRecord> dataGridItemsSourceRecords)
    {
        // The cast throws InvalidCastException if a record's UploadCommand is not an UploadCommand
        // instance.
        dataGridItemsSourceRecords.ForEach(record => ((UploadCommand)record.UploadCommand).IsExecutionAllowed = true);
    }

    public async Task UpdateSourceRecordsHashAndDateInformation(List<DataGridItemsSourceRecord> dataGridItemsSourceRecords, string companyId, ILogger logger)
    {
        // Returning early also avoids reading First() on an empty list and makes no network calls.
        if (!dataGridItemsSourceRecords.Any())
        {
            return;
        }

        logger.LogInformation("Started DataGridItemsSourceService.UpdateSourceRecordsHashAndDateInformation with dataGridItemsSourceRecords having records");

        // The API URL is taken from the first record, so every record is expected to share that
        // configuration.
        string lightningApiUrl = dataGridItemsSourceRecords.First().LightningConfigurationData!.LightningApiUrl!;
        var serverHashes = await this.fabricationConfigurationServerHashInformationService.GetServerConfigurationHashesAsync(lightningApiUrl, companyId);

        var hashTasks = new List<Task>();
        foreach (var sourceRecord in dataGridItemsSourceRecords)
        {
            // Each update runs on the pool and receives the same complete server hash list, which
            // it filters to its own group.
            hashTasks.Add(Task.Run(async () => { await this.dataGridItemsRecordUpdaterService.UpdateSourceRecordHashAndDateInformationAsync(sourceRecord, serverHashes); }));
        }

        // If any updater throws, the exception surfaces here and the file-group assignment below
        // does not run.
        await Task.WhenAll(hashTasks);

        List<FileGroup>? serverFileGroupInformationResult = null;
        // Errors are only logged here, leaving the result null so that the check below throws.
        try
        {
            string urlEncodedCompanyId = HttpUtility.UrlEncode(companyId);
            string getUrl = $"{lightningApiUrl}/api/filegroup?companyGuid={urlEncodedCompanyId}";
            serverFileGroupInformationResult = await this.networkService.MakeNetworkRequestAsync<List<FileGroup>>(getUrl, HttpMethod.Get);
        }
        catch (Exception e)
        {
            logger.LogError($"Caught exception {nameof(DataGridItemsSourceService)}.{nameof(UpdateSourceRecordsHashAndDateInformation)} {e.Message}{Environment.NewLine}{e.StackTrace}");
        }

        if (serverFileGroupInformationResult != null)
        {
            // A lookup rather than a dictionary tolerates several server groups sharing one name;
            // keys compare case-sensitively.
            var serverFileGroupInformationResultByName = serverFileGroupInformationResult.ToLookup(x => x.Name, x => x.Id);

            foreach (var sourceRecord in dataGridItemsSourceRecords)
            {
                var fileGroupName = sourceRecord.GetFileGroupName();
                var fileGroupIds = serverFileGroupInformationResultByName.Contains(fileGroupName) ? serverFileGroupInformationResultByName[fileGroupName] : null;

                // Log warning if there are multiple file groups with the same name (shouldn't happen).
                if (fileGroupIds != null && fileGroupIds.Count() > 1)
                {
                    logger.LogWarning($"{nameof(DataGridItemsSourceService)}.{nameof(UpdateSourceRecordsHashAndDateInformation)} " +
                                      $"There were multiple File Groups associated with the File Group Name {fileGroupName}. Will use the first one.");
                }

                // Records whose group name is absent on the server get a null id, which later
                // gives them a null base id too.
                sourceRecord.ServerAssignedFileGroupId = fileGroupIds?.FirstOrDefault();
            }
        }
        else
        {
            throw new Exception("No serverFileGroupInformationResult received");
        }

        List<FileGroupLookup>? serverFileGroupLookupInformationResult = null;
        try
        {
            string urlEncodedCompanyId = HttpUtility.UrlEncode(companyId);
            string urlEncodedFileGroupId = HttpUtility.UrlEncode(string.Empty);
            string getUrl = $"{lightningApiUrl}/api/filegrouplookup?companyGuid={urlEncodedCompanyId}&fileGroupId={urlEncodedFileGroupId}";
            serverFileGroupLookupInformationResult = await this.networkService.MakeNetworkRequestAsync<List<FileGroupLookup>>(getUrl, HttpMethod.Get);
        }
        catch (Exception e)
        {
            logger.LogError($"Caught exception {nameof(DataGridItemsSourceService)}.{nameof(UpdateSourceRecordsHashAndDateInformation)} {e.Message}{Environment.NewLine}{e.StackTrace}");
        }

        if (serverFileGroupLookupInformationResult != null)
        {
            // ToDictionary throws if two lookups share an Id.
            var fileGroupLookupsByFileGroupId = serverFileGroupLookupInformationResult.ToDictionary(x => x.Id, x => x.BaseFileGroupId);

            dataGridItemsSourceRecords.ForEach(record =>
            {
                // The base id is set only when the record has a server group id that appears among
                // the lookups, and otherwise is null.
                record.ServerAssignedBaseFileGroupId = record.ServerAssignedFileGroupId != null && fileGroupLookupsByFileGroupId.ContainsKey(record.ServerAssignedFileGroupId.Value)
                    ? fileGroupLookupsByFileGroupId[record.ServerAssignedFileGroupId.Value]
                    : (int?)null;
            });
        }
        else
        {
            throw new Exception("No serverFileGroupLookupInformationResult received");
        }

        logger.LogInformation("Finished DataGridItemsSourceService.UpdateSourceRecordsHashAndDateInformation");
    }
}
