/*
 * Works out, for one configuration record, which files differ between its local copy and the
 * server copy of its file group, and which required files are missing on either side. It also
 * finds the latest upload and modification times, then writes every result onto the record. Local
 * hashes are read on a pool thread and the shared server list is filtered to the record's group.
 * Both sides are keyed by lower-cased file name and compared. CheckForMissingFiles runs on the
 * local hashes and, only when an upload date exists, on the server hashes. Dispatcher.Invoke then
 * publishes the results and clears LoadingHashData last.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using Lightning.WPF.Interfaces;
using Lightning.WPF.Models;

namespace Lightning.WPF.Services;

public class DataGridItemsRecordUpdaterService : IDataGridItemsRecordUpdaterService
{
    private readonly IFabricationConfigurationFileParsingService fabricationConfigurationFileParsingService;
    private readonly IFabricationConfigurationLocalHashInformationService fabricationConfigurationLocalHashInformationService;

    public DataGridItemsRecordUpdaterService(IFabricationConfigurationLocalHashInformationService fabricationConfigurationLocalHashInformationService,
        IFabricationConfigurationFileParsingService fabricationConfigurationFileParsingService)
    {
        this.fabricationConfigurationLocalHashInformationService = fabricationConfigurationLocalHashInformationService;
        this.fabricationConfigurationFileParsingService = fabricationConfigurationFileParsingService;
    }

    public async Task UpdateSourceRecordHashAndDateInformationAsync(DataGridItemsSourceRecord sourceRecord, List<ServerHashInfo> serverHashes)
    {
        string fileGroupName = sourceRecord.GetFileGroupName();

        var localHashes = await Task.Run(async () => { return await fabricationConfigurationLocalHashInformationService.GetConfigurationLocalHashes(sourceRecord); });

        // Only server entries whose group name exactly matches this record's group are compared,
        // so the caller can pass one list covering every group.
        var filteredServerHashes = serverHashes.Where(hash => hash.FileGroupName == fileGroupName).ToList();

        var localRelativeHashes = localHashes.Select(kvp => KeyValuePair.Create(kvp.Key.ToLower(), kvp.Value.Hash));
        var serverRelativeHashes = filteredServerHashes.Select(hash => KeyValuePair.Create(hash.TargetFileName.ToLower(), hash.Hash));

        // A name is flagged when it exists on only one side or when its hashes differ. Example:
        // local {a:h1, b:h2} and server {a:h1, b:h3, c:h4} yield b (hashes differ) and c (server
        // only), while a is dropped. Lower-casing makes "Map.ini" and "map.ini" the same key.
        var filesNeedingUploaded = localRelativeHashes.Concat(serverRelativeHashes)
            .GroupBy(kvp => kvp.Key)
            .Where(grouping => grouping.Count() == 1 || grouping.Select(x => x.Value).Distinct().Count() != 1)
            .Select(grouping => grouping.Key).ToList();

        var missingFiles = this.CheckForMissingFiles(localHashes.Values.ToList(), sourceRecord);
        var missingFilesStringBuilder = new StringBuilder();
        if (missingFiles.Any())
        {
            missingFilesStringBuilder.AppendLine($"Missing local files: {string.Join(", ", missingFiles)}.");
        }

        // At this point the builder holds only the local message, so the advice line follows local
        // gaps only; server gaps are appended after it without advice.
        if (missingFilesStringBuilder.Length > 0)
        {
            missingFilesStringBuilder.AppendLine("Validate the configuration works with a Fabrication product.");
        }

        // Latest server UpdatedDT, with DateTime.MinValue treated as "never uploaded"; a null date
        // also skips the server-side missing-file check below.
        var uploadDateTime = filteredServerHashes.Any() ? filteredServerHashes.Max(hash => hash.UpdatedDT) : (DateTime?)null;
        if (uploadDateTime == DateTime.MinValue)
        {
            uploadDateTime = null;
        }

        if (uploadDateTime != null)
        {
            // Server entries never trigger the folder checks, which run only when T is exactly
            // LocalHashInfo.
            var missingServerFiles = this.CheckForMissingFiles(filteredServerHashes, sourceRecord);
            if (missingServerFiles.Any())
            {
                missingFilesStringBuilder.AppendLine($"Missing server files: {string.Join(", ", missingServerFiles)}.");
            }
        }

        var modifiedDateTime = localHashes.Any() ? localHashes.Max(hash => hash.Value.ModifiedDT) : (DateTime?)null;
        if (modifiedDateTime == DateTime.MinValue)
        {
            modifiedDateTime = null;
        }

        Application.Current.Dispatcher.Invoke(() =>
        {
            sourceRecord.ServerHashes = filteredServerHashes;
            sourceRecord.LocalHashes = localHashes;
            sourceRecord.FilesNeedingUploaded = filesNeedingUploaded;

            var filesNeedingUploadedLowercase = filesNeedingUploaded.Select(x => x.ToLower()).ToList();

            // The size counts only files that exist locally; names flagged because they exist only
            // on the server add nothing.
            sourceRecord.FilesNeedingUploadedSizeInBytes =
                localHashes.Where(lhKvp => filesNeedingUploadedLowercase.Contains(lhKvp.Key.ToLower())).Sum(lhKvp => lhKvp.Value.FileSizeInBytes);
            sourceRecord.Uploaded = uploadDateTime;
            sourceRecord.Modified = modifiedDateTime;
            sourceRecord.LoadingHashData = false;
            // Trim drops the trailing newline, leaving an empty string when nothing is missing.
            sourceRecord.MissingFilesString = missingFilesStringBuilder.ToString().Trim();
        });
    }

    /// <summary>
    /// Returns readable descriptions of what is missing. Each inner list of requiredFiles is a set
    /// of alternatives, satisfied when any one of its names is present among the hash infos.
    /// </summary>
    private List<string> CheckForMissingFiles<T>(List<T> hashInfos, DataGridItemsSourceRecord sourceRecord) where T : IHashInfo
    {
        var missingFiles = new List<string>();

        var requiredFiles = new List<List<string>>
        {
            new List<string> { "diction.ary" },
            new List<string> { "map.ini" },
            new List<string> { "folders.map", "folders.ini" }
        };

        if (typeof(T) == typeof(LocalHashInfo))
        {
            // If map.ini is absent, this stays false and the items message is still added, but the
            // database-folder message is not, since that check sits inside the map.ini branch.
            bool itemFilesExist = false;

            string mapPath = Path.Combine(sourceRecord.GetPath(), "map.ini");
            if (File.Exists(mapPath))
            {
                string? configurationPath = Path.GetDirectoryName(mapPath);
                if (configurationPath != null)
                {
                    // The database and items folders named in map.ini are matched to hash entries
                    // by their last path segment, case-insensitively. The folders on disk are then
                    // searched recursively for .map and .itm files.
                    MapPaths mapPaths = fabricationConfigurationFileParsingService.GetPathsFromMapIni(configurationPath);

                    // Local only. Check for any .map files.
                    if (hashInfos.FirstOrDefault(h => h.GetFileName().ToLower() == Path.GetFileName(mapPaths.DatabasePath).ToLower()) is not LocalHashInfo info ||
                        !Directory.GetFiles(info.Path, "*.map", SearchOption.AllDirectories).Any())
                    {
                        missingFiles.Add("database folder containing map file(s)");
                    }

                    // Local only. Check for any .itm files.
                    if (hashInfos.FirstOrDefault(h => h.GetFileName().ToLower() == Path.GetFileName(mapPaths.ItemsPath).ToLower()) is LocalHashInfo localHashInfoItems &&
                        Directory.GetFiles(localHashInfoItems.Path, "*.itm", SearchOption.AllDirectories).Any())
                    {
                        itemFilesExist = true;
                    }
                }
            }

            if (!itemFilesExist)
            {
                missingFiles.Add("items folder containing itm file(s)");
            }
        }

        var fileNames = hashInfos.Select(h => h.GetFileName().ToLower()).ToList();
        // Example: names {"map.ini", "folders.ini"} produce just "diction.ary", because
        // folders.ini satisfies the third set. With neither folders file present, that set is
        // reported as "folders.map or folders.ini".
        var missingRequiredFiles = requiredFiles.Where(atLeastOneRequiredList => !atLeastOneRequiredList.Any(f => fileNames.Contains(f))).Select(f => string.Join(" or ", f))
            .ToList();
        missingFiles.AddRange(missingRequiredFiles);

        return missingFiles;
    }
}
