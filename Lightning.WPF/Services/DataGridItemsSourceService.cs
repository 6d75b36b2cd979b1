/*
 * Builds one grid record per content item across the given fabrication registry folders, links
 * records that resolve to the same full path but belong to different file groups, and later fills
 * in server-side hash and file-group data. GenerateDataGridItemsSourceRecords has to run first,
 * because UpdateSourceRecordsHashAndDateInformation reads the API URL from the first record's
 * configuration. The update fetches server hashes once and passes them to the record updater for
 * every record concurrently. It then makes two GET requests: one maps each record's file group
 * name to a server id, and one maps that id to a base id. If either request fails or returns null,
 * the update throws after the hashes have already been applied.
 */
using Microsoft.Extensions.Logging;
using System.Web;
using Lightning.WPF.Commands;
using Lightning.WPF.Interfaces;
using Lightning.WPF.Models;

namespace Lightning.WPF.Services;
public class DataGridItemsSourceService(
    IServiceProvider serviceProvider,
    IDataGridItemsRecordUpdaterService dataGridItemsRecordUpdaterService,
    IFabricationConfigurationLocalHashInformationService fabricationConfigurationLocalHashInformationService,
    IFabricationConfigurationServerHashInformationService fabricationConfigurationServerHashInformationService,
    INetworkService networkService,
    UploadCommand uploadCommand
        ) : IDataGridItemsSourceService
{
    private readonly UploadCommand uploadCommand = uploadCommand;
    private readonly IServiceProvider serviceProvider = serviceProvider;
    private readonly IDataGridItemsRecordUpdaterService dataGridItemsRecordUpdaterService = dataGridItemsRecordUpdaterService;
    private readonly IFabricationConfigurationLocalHashInformationService fabricationConfigurationLocalHashInformationService = fabricationConfigurationLocalHashInformationService;
    private readonly IFabricationConfigurationServerHashInformationService fabricationConfigurationServerHashInformationService = fabricationConfigurationServerHashInformationService;
    private readonly INetworkService networkService = networkService;

    public List<DataGridItemsSourceRecord> GenerateDataGridItemsSourceRecords(
        User user,
        LightningConfigurationData lightningConfigurationData,
        List<FabricationFolder> fabricationRegistryFolders,
        string companyId,
        string companyName,
        ILogger logger)
    {
        var dataGridItemsSourceRecords =
            fabricationRegistryFolders.SelectMany(folder =>
                folder.Content.Select(contentItem =>
                {
                    // Records are resolved from the service provider instead of constructed
                    // directly. The null-forgiving cast assumes the type is registered; if it is
                    // not, the cast yields null and the next assignment throws.
                    var record = (DataGridItemsSourceRecord)serviceProvider.GetService(typeof(DataGridItemsSourceRecord))!;
                    record.FabricationRegistryFolderName = folder.Name;
                    record.FabricationYear = folder.Year;
                    record.Name = contentItem.Name;
                    record.ContentItem = contentItem;
                    record.User = user;
                    record.LoadingHashData = true;
                    record.LightningConfigurationData = lightningConfigurationData;
                    record.CompanyId = companyId;
                    record.CompanyName = companyName;
                    record.LocaleId = folder.LocaleId;
                    return record;
                })).ToList();


        // Each path group is handled once. Every member is added to processed, so when the loop
        // reaches a later member it is skipped. Each new group rescans the whole list, so the work
        // grows quadratically with the record count.
        List<DataGridItemsSourceRecord> processed = [];
        foreach(var record in dataGridItemsSourceRecords) {
            if (processed.Contains(record))
            {
                continue;
            }

            // Normalize the path for the comparison.
            var normalizedPath = Path.GetFullPath(record.GetPath());
            // Collect all records that share the normalized path.
            List<DataGridItemsSourceRecord> samePathRecords = [.. dataGridItemsSourceRecords.Where(r => Path.GetFullPath(r.GetPath()) == normalizedPath)];

            // Suppose A (group G1), B (G2) and C (G1) share a path: A gets [B], B gets [A, C] and
            // C gets [B]. Records with the same file group name, the record itself included, are
            // excluded. A record alone at its path gets an empty list.
            samePathRecords.ForEach(r =>
            {
                string fileGroupName = r.GetFileGroupName();
                r.SharedDataOtherSourceRecords = [.. samePathRecords.Where(d => d.GetFileGroupName() != fileGroupName)];
                processed.Add(r);
            });
        }

        // The same list is returned; the loop above only filled in each record's
        // SharedDataOtherSourceRecords.
        return dataGridItemsSourceRecords;
    }

    public void EnableUploadButtonsOnSourceRecords(List<DataGridItemsSourceRecord> dataGridItemsSourceRecords)
    {
        // The cast assumes every record's UploadCommand is an UploadCommand; any other
        // implementation throws InvalidCastException.
        dataGridItemsSourceRecords.ForEach(record => ((UploadCommand)record.UploadCommand).IsExecutionAllowed = true);
    }

    public async Task UpdateSourceRecordsHashAndDateInformation(
        List<DataGridItemsSourceRecord> dataGridItemsSourceRecords,
        string companyId,
        ILogger logger)
    {
        // An empty list returns before any network call and before First() below, which would
        // throw on an empty sequence.
        if (!dataGridItemsSourceRecords.Any()) return;

        logger.LogInformation(
                $"Started {nameof(DataGridItemsSourceService)}.{nameof(UpdateSourceRecordsHashAndDateInformation)} with dataGridItemsSourceRecords having records");

        // Every later request uses the first record's API URL. A null configuration or URL on that
        // record throws here.
        var lightningApiUrl = dataGridItemsSourceRecords!.First().LightningConfigurationData!.LightningApiUrl!;

        var serverHashes = await fabricationConfigurationServerHashInformationService.GetServerConfigurationHashesAsync(lightningApiUrl, companyId);


        // process source records by Task
        var tasks = new List<Task>();
        foreach (var sourceRecord in dataGridItemsSourceRecords)
        {
            // One thread-pool task per record, all running at the same time and all sharing the
            // same serverHashes instance.
            tasks.Add(Task.Run(async () =>
            {
                await dataGridItemsRecordUpdaterService.UpdateSourceRecordHashAndDateInformationAsync(sourceRecord, serverHashes);
            }));
        }
        // If any record update throws, WhenAll rethrows and both file-group steps below are
        // skipped.
        await Task.WhenAll(tasks);

        List<FileGroup>? serverFileGroupInformationResult = null;
        // A failed request is logged and swallowed, leaving the result null. That null then
        // reaches the throw below, so a failure and a null response end the same way.
        try
        {
            var encodedCompanyGuid = HttpUtility.UrlEncode(companyId);
            var url = $"{lightningApiUrl}/api/filegroup?companyGuid={encodedCompanyGuid}";
            serverFileGroupInformationResult =
                await networkService.MakeNetworkRequestAsync<List<FileGroup>?>(url, HttpMethod.Get);
        }
        catch (Exception e)
        {
            logger.LogError(
                    $"Caught exception {nameof(DataGridItemsSourceService)}.{nameof(UpdateSourceRecordsHashAndDateInformation)} {e.Message}{Environment.NewLine}{e.StackTrace}");
        }

        if (serverFileGroupInformationResult is not null)
        {
            // A lookup, unlike a dictionary, tolerates duplicate names. For example, "A" with ids
            // 5 and 9 becomes one key holding both ids.
            var fileGroupLookup = serverFileGroupInformationResult.ToLookup(x => x.Name, x => x.Id);

            foreach (var record in dataGridItemsSourceRecords!)
            {
                var fileGroupName = record.GetFileGroupName();
                // For the "A" example this logs a warning and assigns 5. A name the server does
                // not know gets a null id.
                var newFileGroupIds = fileGroupLookup.Contains(fileGroupName) ? fileGroupLookup[fileGroupName] : null;
                if (newFileGroupIds is not null && newFileGroupIds.Count() > 1)
                {
                    logger.LogWarning($"{nameof(DataGridItemsSourceService)}.{nameof(UpdateSourceRecordsHashAndDateInformation)} There were multiple File Groups associated with the File Group Name {fileGroupName}. Will use the first one.");
                }
                record.ServerAssignedFileGroupId = newFileGroupIds?.FirstOrDefault();
            }
        }
        else
        {
            throw new Exception("No serverFileGroupInformationResult received");
        }

        List<FileGroupLookup>? serverFileGroupLookupInformationResult = null;
        try
        {
            var encodedCompanyGuid = HttpUtility.UrlEncode(companyId);
            // fileGroupId is always encoded from an empty string, so the query carries the
            // parameter with no value.
            var encodedFileGroupId = HttpUtility.UrlEncode(string.Empty);
            var url = $"{lightningApiUrl}/api/filegrouplookup?companyGuid={encodedCompanyGuid}&fileGroupId={encodedFileGroupId}";
            serverFileGroupLookupInformationResult =
                await networkService.MakeNetworkRequestAsync<List<FileGroupLookup>?>(url, HttpMethod.Get);
        }
        catch (Exception e)
        {
            logger.LogError(
                    $"Caught exception {nameof(DataGridItemsSourceService)}.{nameof(UpdateSourceRecordsHashAndDateInformation)} {e.Message}{Environment.NewLine}{e.StackTrace}");
        }

        if (serverFileGroupLookupInformationResult is not null)
        {
            // ToDictionary throws ArgumentException if two lookups share an Id. That exception is
            // not caught here.
            var fileGroupLookupsByFileGroupId = serverFileGroupLookupInformationResult.ToDictionary(x => x.Id, x => x.BaseFileGroupId);

            dataGridItemsSourceRecords!.ForEach(record =>
            {
                var fileGroupId = record.ServerAssignedFileGroupId;
                // A record with no server id, or with an id absent from the lookups, gets a null
                // base id.
                record.ServerAssignedBaseFileGroupId = fileGroupId.HasValue && fileGroupLookupsByFileGroupId.ContainsKey(fileGroupId.Value) ? fileGroupLookupsByFileGroupId[fileGroupId.Value] : null;
            });
        }
        else
        {
            throw new Exception("No serverFileGroupLookupInformationResult received");
        }

        // Reached only when both requests produced results.
        logger.LogInformation(
        $"Finished {nameof(DataGridItemsSourceService)}.{nameof(UpdateSourceRecordsHashAndDateInformation)}");
    }
}
