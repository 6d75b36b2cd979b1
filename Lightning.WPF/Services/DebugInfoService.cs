/*
 * Gathers a diagnostic snapshot for one grid record. It takes the record's identity, plus the
 * pending uploads and server hashes of its BaseSamePathRecord. It adds one entry per local hash,
 * holding the matching server hash and the first compression entry whose prefix matches the entry
 * name. For each entry it then rebuilds the zip name that each configured source directory or
 * source file would produce, and lists the source files behind the name that matches. Errors while
 * listing a zip's contents are logged or swallowed and yield an empty list, so they do not fail
 * the snapshot. The result can be serialized to indented JSON or written to a file.
 */
using System.Security.Cryptography;
using System.IO.Compression;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Lightning.WPF.Interfaces;
using Lightning.WPF.Models;

namespace Lightning.WPF.Services;

public class DebugInfoService(
    IFabricationConfigurationPathsService fabricationConfigurationPathsService,
    IFabricationConfigurationLocalHashInformationService localHashInformationService,
    ISettingsManagerService settingsManagerService,
    ILogger logger) : IDebugInfoService
{
    private readonly IFabricationConfigurationPathsService fabricationConfigurationPathsService = fabricationConfigurationPathsService;
    private readonly IFabricationConfigurationLocalHashInformationService localHashInformationService = localHashInformationService;
    private readonly ISettingsManagerService settingsManagerService = settingsManagerService;
    private readonly ILogger logger = logger;

    public async Task<DebugInfo> CollectAsync(DataGridItemsSourceRecord record)
    {
        logger.LogInformation($"Started {nameof(DebugInfoService)}.{nameof(CollectAsync)}");
        // ToList copies both collections into new lists, and null becomes an empty list, so later
        // Any and FirstOrDefault calls need no null checks. BaseSamePathRecord itself is
        // dereferenced without a check.
        var info = new DebugInfo
        {
            FileGroupName = record.GetFileGroupName(),
            Description = record.GetDescription(),
            CompanyId = record.CompanyId,
            FabricationPath = record.GetPath(),
            CollectedAtUtc = DateTime.UtcNow,
            FilesNeedingUploaded = record.BaseSamePathRecord.FilesNeedingUploaded?.ToList() ?? new List<string>(),
            ServerHashes = record.BaseSamePathRecord.ServerHashes?.ToList() ?? new List<ServerHashInfo>(),
        };

        // The diction.ary path is built only when the folder is set, with backslashes turned into
        // forward slashes. GetIncludedFilesForZipAsync builds the same value again for each zip.
        var dictionAryFilePath = string.IsNullOrEmpty(record.ContentItem?.DictionAryFileFolder)
            ? null
            : Path.Combine(record.ContentItem.DictionAryFileFolder, "diction.ary").Replace("\\", "/");
        var pathsAndFilters =
            fabricationConfigurationPathsService.GetAllFilePathsAndFiltersForFabricationDatabaseCompression(
                record.GetPath(),
                dictionAryFilePath,
                record.GetFileGroupName());

        var localHashes = await localHashInformationService.GetConfigurationLocalHashes(record);
        // include all local files
        foreach (var kvp in localHashes)
        {
            var name = kvp.Key;
            var local = kvp.Value;
            // Server hashes are matched by target file name, ignoring case. The first match wins,
            // and no match leaves every server field of the entry null.
            var server = info.ServerHashes.FirstOrDefault(s => s.TargetFileName.Equals(name, StringComparison.OrdinalIgnoreCase));
            var serverHash = server?.Hash;
            // A name that starts with the prefix also contains it, so this is in effect a contains
            // test on the prefix's file name. A null prefix becomes an empty string, which every
            // name contains, so such an entry matches whatever name reaches it first.
            var pf = pathsAndFilters.FirstOrDefault(pf => name.StartsWith(Path.GetFileName(pf.CompressedFileTargetFilePrefix ?? string.Empty), StringComparison.OrdinalIgnoreCase) || name.Contains(Path.GetFileName(pf.CompressedFileTargetFilePrefix ?? string.Empty), StringComparison.OrdinalIgnoreCase));
            var extFilter = pf?.DatabaseFileFilter;
            info.Files.Add(new DebugFileEntry
            {
                Name = name,
                Path = local.Path,
                SizeBytes = local.FileSizeInBytes,
                ModifiedLocal = local.ModifiedDT,
                LocalHash = local.Hash,
                ServerHash = serverHash,
                ServerUpdated = server?.UpdatedDT,
                ServerFileGroupName = server?.FileGroupName,
                ServerFileGroupId = server?.FileGroupId,
                ServerTargetFileName = server?.TargetFileName,
                WillUpload = info.FilesNeedingUploaded.Any(f => f.Equals(name, StringComparison.OrdinalIgnoreCase)),
                ExistsLocally = File.Exists(local.Path) || Directory.Exists(local.Path),
                ExtensionFilterUsed = extFilter,
                ExtensionFilterDisplay = extFilter is null ? string.Empty : string.Join(" ", extFilter),
            });
        }

        // populate IncludedFiles for each zip entry (parallel)
        await Task.WhenAll(info.Files.Select(async f =>
        {
            // GetIncludedFilesForZipAsync contains no await, so each call runs synchronously and
            // the entries are processed one after another despite WhenAll. A thrown exception or a
            // null result leaves an empty list.
            try
            {
                f.IncludedFiles = await GetIncludedFilesForZipAsync(record, f.Name) ?? new List<string>();
            }
            catch
            {
                f.IncludedFiles = new List<string>();
            }
        }));
        logger.LogInformation($"Finished {nameof(DebugInfoService)}.{nameof(CollectAsync)} (before return)");
        return info;
    }

    public async Task<List<string>> GetIncludedFilesForZipAsync(DataGridItemsSourceRecord record, string zipName)
    {
        logger.LogInformation($"Started {nameof(DebugInfoService)}.{nameof(GetIncludedFilesForZipAsync)} for {zipName}");
        // A null record or a blank zip name returns an empty list before any path lookup.
        if (record is null || string.IsNullOrWhiteSpace(zipName))
        {
            return [];
        }

        var included = new List<string>();
        try
        {
            var dictionAryFilePath = string.IsNullOrEmpty(record.ContentItem?.DictionAryFileFolder)
                ? null
                : Path.Combine(record.ContentItem.DictionAryFileFolder, "diction.ary").Replace("\\", "/");
            var pathsAndFilters =
                fabricationConfigurationPathsService.GetAllFilePathsAndFiltersForFabricationDatabaseCompression(
                    record.GetPath(),
                    dictionAryFilePath,
                    record.GetFileGroupName());

            var fileGroupName = record.GetFileGroupName();

            foreach (var pf in pathsAndFilters)
            {
                // Only the last path segment is compared later, so the prefix's file name plus the
                // source name decide the match. With prefix "DB_", directory "Items" expects
                // "DB_Items.zip", and file "x.ary" expects "DB_FILE_x.ary.zip".
                var baseChildPath = Path.Combine(pf.TempFolder, pf.CompressedFileTargetFolder, fileGroupName, pf.CompressedFileTargetFilePrefix);

                // try to match directory-based source directory zip
                foreach (var sourceDirectory in pf.SourceDirectories)
                {
                    // Missing directories are skipped, so a zip built from a directory that has
                    // since been deleted finds no match.
                    if (!Directory.Exists(sourceDirectory)) continue;
                    var expectedDirZipName = Path.GetFileName(baseChildPath + Path.GetFileName(sourceDirectory) + ".zip");
                    if (!string.Equals(expectedDirZipName, zipName, StringComparison.OrdinalIgnoreCase)) continue;

                    // enumerate files that match the database file filter
                    var extFilter = pf.DatabaseFileFilter ?? Array.Empty<string>();
                    // Path.GetExtension keeps the leading dot, so only filter entries written with
                    // a dot can match. A null filter matches nothing. Ordinal sorting keeps the
                    // listed order stable.
                    var filesInDir = Directory.EnumerateFiles(sourceDirectory, "*.*", SearchOption.AllDirectories)
                        .Where(f => extFilter.Contains(Path.GetExtension(f), StringComparer.OrdinalIgnoreCase))
                        .OrderBy(f => f, StringComparer.Ordinal)
                        .ToList();

                    included.AddRange(filesInDir);
                    logger.LogInformation($"Finished {nameof(GetIncludedFilesForZipAsync)} found {filesInDir.Count} files for directory zip {zipName}");
                    // The first matching directory ends the search; source files and later path
                    // entries are not checked.
                    return included;
                }

                // try to match single-file zip entries for SourceFiles
                foreach (var sourceFile in pf.SourceFiles)
                {
                    // Missing files are skipped, as with directories above.
                    if (!File.Exists(sourceFile)) continue;
                    var expectedFileZipName = Path.GetFileName(baseChildPath + "FILE_" + Path.GetFileName(sourceFile) + ".zip");
                    if (!string.Equals(expectedFileZipName, zipName, StringComparison.OrdinalIgnoreCase)) continue;

                    // single-file entry
                    included.Add(sourceFile);
                    logger.LogInformation($"Finished {nameof(GetIncludedFilesForZipAsync)} found 1 file for single-file zip " + zipName);
                    return included;
                }
            }
        }
        catch (Exception e)
        {
            // Files are added only right before a return, so any exception leaves the returned
            // list empty.
            logger.LogError(
                    $"Caught exception {nameof(DebugInfoService)}.{nameof(GetIncludedFilesForZipAsync)} {e.Message}{Environment.NewLine}{e.StackTrace}");
        }

        logger.LogInformation($"Finished {nameof(DebugInfoService)}.{nameof(GetIncludedFilesForZipAsync)} (no match found)");
        return included;
    }

    public string Serialize(DebugInfo info)
    {
        // PropertyNameCaseInsensitive affects only deserialization and has no effect on this
        // Serialize call.
        var options = new JsonSerializerOptions
        {
            WriteIndented = true,
            PropertyNameCaseInsensitive = true
        };
        return JsonSerializer.Serialize(info, options);
    }

    public async Task<string> ExportToFileAsync(DebugInfo info, string filePath)
    {
        logger.LogInformation($"Started {nameof(DebugInfoService)}.{nameof(ExportToFileAsync)} to {filePath}");
        var json = Serialize(info);
        // StreamWriter overwrites an existing file at filePath. The caller gets back the same path
        // it passed in.
        using (var writer = new StreamWriter(filePath))
        {
            await writer.WriteAsync(json);
        }
        logger.LogInformation($"Finished {nameof(DebugInfoService)}.{nameof(ExportToFileAsync)} (before return)");
        return filePath;
    }
}
