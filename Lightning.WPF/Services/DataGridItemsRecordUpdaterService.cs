using Lightning.WPF.Interfaces;
using Lightning.WPF.Models;
using System.IO;
using System.Windows;
using System.Windows.Threading;

namespace Lightning.WPF.Services;

/// <summary>
/// Service for updating DataGridItemsSourceRecord objects with local and server hash information.
/// </summary>
public class DataGridItemsRecordUpdaterService : IDataGridItemsRecordUpdaterService
{
    private readonly IFabricationConfigurationLocalHashInformationService fabricationConfigurationLocalHashInformationService;
    private readonly IFabricationConfigurationFileParsingService fabricationConfigurationFileParsingService;

    /// <summary>
    /// Constructor for DataGridItemsRecordUpdaterService.
    /// </summary>
    /// <param name="fabricationConfigurationLocalHashInformationService">Service for calculating local hash information for fabrication configuration files.</param>
    /// <param name="fabricationConfigurationFileParsingService">Service for parsing fabrication configuration files to find missing files.</param>
    public DataGridItemsRecordUpdaterService(IFabricationConfigurationLocalHashInformationService fabricationConfigurationLocalHashInformationService, IFabricationConfigurationFileParsingService fabricationConfigurationFileParsingService)
    {
        this.fabricationConfigurationLocalHashInformationService = fabricationConfigurationLocalHashInformationService;
        this.fabricationConfigurationFileParsingService = fabricationConfigurationFileParsingService;
    }

    /// <summary>
    /// Updates the given DataGridItemsSourceRecord with local and server hash information, upload/update datetimes, and missing files.
    /// </summary>
    /// <param name="sourceRecord">The source record to update.</param>
    /// <param name="serverHashes">The server hash information list associated with every fabrication configuration, to filter by the file group.</param>
    public async Task UpdateSourceRecordHashAndDateInformationAsync(DataGridItemsSourceRecord sourceRecord, List<ServerHashInfo> serverHashes)
    {
        // Find only the list of hashes that match this fabrication config
        var fileGroupName = sourceRecord.GetFileGroupName();

        // Get the local hashes with information filtered by the file group
        var localHashes = await Task.Run(async () => 
        {
            // Task.Run keeps even the synchronous part of the hashing off the caller's thread. The
            // results are pushed back through the dispatcher below.
            return await this.fabricationConfigurationLocalHashInformationService.GetConfigurationLocalHashes(sourceRecord);
        });
        // Group names are compared exactly, case included, unlike the file names below.
        var filteredServerHashes = serverHashes.Where(hash => hash.FileGroupName == fileGroupName).ToList();

        // Find any hashes that do not match remote for uploading, including files that are missing, mismatched between local and server, or which have identical names but differing hashes
        var localSet = localHashes.Select(kvp => KeyValuePair.Create(kvp.Key.ToLower(), kvp.Value.Hash));
        // File names are lowercased on both sides so names differing only in case still pair up.
        var serverSet = filteredServerHashes.Select(hash => KeyValuePair.Create(hash.TargetFileName.ToLower(), hash.Hash));
        // After grouping, a name with a single entry exists on one side only, and a name with two
        // different hashes has changed; both are listed. For example, local {a:1, b:2} and server
        // {b:3, c:4} give a, b and c. A name with equal hashes on both sides is dropped.
        var filesNeedingUploaded = localSet.Concat(serverSet)
            .GroupBy(kvp => kvp.Key)
            .Where(grouping => grouping.Count() == 1 || grouping.Select(x => x.Value).Distinct().Count() != 1)
            .Select(grouping => grouping.Key)
            .ToList();

        // Find any files missing from the local configuration
        var missingLocalFiles = this.CheckForMissingFiles(localHashes.Values.ToList(), sourceRecord);
        var missingFilesStringBuilder = new System.Text.StringBuilder();

        if (missingLocalFiles.Any())
        {
            missingFilesStringBuilder.AppendLine($"Missing local files: {string.Join(", ", missingLocalFiles)}.");
        }

        // Only the local message can exist here, so the advice line follows local gaps only and is
        // written before any server line.
        if (missingFilesStringBuilder.Length > 0)
        {
            missingFilesStringBuilder.AppendLine($"Validate the configuration works with a Fabrication product.");
        }

        // Update the file information, hashes, and other information
        var uploadDateTime = !filteredServerHashes.Any() ? (DateTime?)null : filteredServerHashes.Max(hash => hash.UpdatedDT);

        // DateTime.MinValue counts as no upload date. Otherwise Uploaded is the latest UpdatedDT
        // in the group.
        if (uploadDateTime == null || uploadDateTime.Value.Equals(DateTime.MinValue))
        {
            uploadDateTime = null;
        }

        // Server gaps are reported only for groups with a real upload date, so a configuration
        // never uploaded is not flagged as missing everything on the server.
        if (uploadDateTime != null)
        {
            var missingFilesServer = this.CheckForMissingFiles(filteredServerHashes, sourceRecord);

            if (missingFilesServer.Any())
            {
                missingFilesStringBuilder.AppendLine($"Missing server files: {string.Join(", ", missingFilesServer)}.");
            }
        }

        // Modified is the newest ModifiedDT among the local files, with the same MinValue rule.
        var modifiedDateTime = !localHashes.Any() ? (DateTime?)null : localHashes.Max(hash => hash.Value.ModifiedDT);

        if (modifiedDateTime == null || modifiedDateTime.Value.Equals(DateTime.MinValue))
        {
            modifiedDateTime = null;
        }

        // Update the main thread with our findings
        Application.Current.Dispatcher.Invoke(() =>
        {
            // These assignments run on the dispatcher thread. Invoke blocks until they finish, so
            // the returned task completes only after the record is updated.
            sourceRecord.ServerHashes = filteredServerHashes;
            sourceRecord.LocalHashes = localHashes;
            sourceRecord.FilesNeedingUploaded = filesNeedingUploaded;
            var filesNeedingUploadedLowercase = filesNeedingUploaded.Select(x => x.ToLower()).ToList();
            // Only local sizes are summed, so names that exist only on the server add nothing to
            // the upload size.
            sourceRecord.FilesNeedingUploadedSizeInBytes = localHashes.Where(lhKvp => filesNeedingUploadedLowercase.Contains(lhKvp.Key.ToLower())).Sum(lhKvp => lhKvp.Value.FileSizeInBytes);
            sourceRecord.Uploaded = uploadDateTime;
            sourceRecord.Modified = modifiedDateTime;
            sourceRecord.LoadingHashData = false;
            // Trim drops the trailing line break left by the last AppendLine; an empty builder
            // gives an empty string.
            sourceRecord.MissingFilesString = missingFilesStringBuilder.ToString().Trim();
        });
    }

    /// <summary>
    /// Checks for missing files in the provided hash list, considering a fabrication configuration has unique requirements.
    /// </summary>
    /// <typeparam name="T">Type of the hash which implements IHashInfo.</typeparam>
    /// <param name="hashInfos">List of hashes with any file name.</param>
    /// <param name="sourceRecord">The associated source record. If T is LocalHashInfo, will do some additional checks based on the database and items folders being present.</param>
    /// <returns>List of missing files as strings. strings contain files or for example 'database' to note a folder may be missing.</returns>
    private List<string> CheckForMissingFiles<T>(List<T> hashInfos, DataGridItemsSourceRecord sourceRecord) where T : IHashInfo
    {
        List<string> missingFiles = [];
        // At least one file is required from each list: diction.ary, map.ini, and either folders.map or folders.ini
        List<List<string>> oneFileRequiredFromEachFileList =
            [
                ["diction.ary"],
                ["map.ini"],
                ["folders.map", "folders.ini"]
            ];

        // Folder contents can be checked on disk only for local hashes; server hashes get just the
        // required-file test.
        if (typeof(T) == typeof(LocalHashInfo)) // One more check for the local configuration
        {
            var itemsFolderFound = false;
            var mapIniPath = Path.Combine(sourceRecord.GetPath(), "map.ini");

            if (File.Exists(mapIniPath))
            {
                var mapIniFolderPath = Path.GetDirectoryName(mapIniPath);

                if (mapIniFolderPath != null)
                {
                    // Get the map paths from the map.ini so we can see if the map items and database folders contain files we expect
                    var mapPaths = this.fabricationConfigurationFileParsingService.GetPathsFromMapIni(mapIniFolderPath);

                    // Confirm the database path directory contains at least one map file
                    var mapsFolderPath = (hashInfos.FirstOrDefault(h => h.GetFileName().ToLower().Equals(Path.GetFileName(mapPaths.DatabasePath).ToLower())) as LocalHashInfo);

                    // The database folder counts only if a hash entry carries the folder's final
                    // name and holds a .map file in some subfolder. This warning can appear only
                    // when map.ini exists.
                    if (mapsFolderPath == null || !Directory.GetFiles(mapsFolderPath.Path, "*.map", SearchOption.AllDirectories).Any())
                    {
                        missingFiles.Add($"database folder containing map file(s)");
                    }

                    // Confirm the items path directory contains at least one itm file
                    var itemsFolderPath = hashInfos.FirstOrDefault(h => h.GetFileName().ToLower().Equals(Path.GetFileName(mapPaths.ItemsPath).ToLower())) as LocalHashInfo;

                    if (itemsFolderPath != null && Directory.GetFiles(itemsFolderPath.Path, "*.itm", SearchOption.AllDirectories).Any())
                    {
                        itemsFolderFound = true; // "not found" is confusing here so use a positive variable so we don't add the warning below
                    }
                }
            }

            // Unlike the database check, this warning is also added when map.ini is absent or its
            // folder cannot be resolved.
            if (!itemsFolderFound)
            {
                missingFiles.Add($"items folder containing itm file(s)");
            }
        }

        // Get the file names of the hashes
        var fileNames = hashInfos.Select(h => h.GetFileName().ToLower()).ToList();

        // If a list that has a requirement of any name inside is missing all names, call it out as missing
        var missingRequiredFiles = oneFileRequiredFromEachFileList
            .Where(atLeastOneRequiredList => !atLeastOneRequiredList.Any(f => fileNames.Contains(f)))
            .Select(f => string.Join(" or ", f))
            .ToList();

        // Each unmet group is reported as its names joined, e.g. "folders.map or folders.ini".
        missingFiles.AddRange(missingRequiredFiles);

        return missingFiles;
    }
}
