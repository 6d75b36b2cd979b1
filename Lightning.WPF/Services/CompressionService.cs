using Lightning.WPF.Interfaces;
using Lightning.WPF.Models;
using Microsoft.Extensions.Logging;
using System.IO;
using System.IO.Compression;

namespace Lightning.WPF.Services;

/// <summary>
/// Service for creating compressed zip files from directories and files.
/// </summary>
public class CompressionService : ICompressionService
{
    private readonly ILogger logger;
    /// <summary>
    /// Separators are stripped from the start of entry names both when writing and when reading
    /// back. This lets validation compare names in the same form.
    /// </summary>
    private readonly char[] trimChars = [Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar];

    /// <summary>
    /// Constructor for CompressionService.
    /// </summary>
    /// <param name="logger">ILogger service to utilize.</param>
    public CompressionService(ILogger logger)
    {
        this.logger = logger;
    }

    /// <summary>
    /// Iterates directories and files to compress, creating a zip file for each, with entries for files that match the given extension filters.
    /// </summary>
    /// <param name="compressedFileTargetBasePath">Location to save the compressed files. Ex: 'C:\temp\123.zip'.</param>
    /// <param name="directoriesToCompress">Directory paths to create a single zip file from, with containing files being an entry. Ex: 'C:\program files (x86)\wizard101\bin'.</param>
    /// <param name="filesToCompress">File paths to create a single zip files for. Ex: 'C:\program files (x86)\wizard101\bin\wizard101.exe'.</param>
    /// <param name="extFilter">Optional extension filter to include only certain files. Ex: '.dll', '.exe'.</param>
    /// <param name="targetNamesToIncludeIfPartial">Optional parameter to only create compressed files if their names are included here.</param>
    /// <returns>List of compressed file metadata created, including source path, compressed file path, and extension filter used.</returns>
    public List<CompressedFileMetadata> CreateCompressedFilesForDirectoriesAndFiles(string compressedFileTargetBasePath, IEnumerable<string> directoriesToCompress, IEnumerable<string> filesToCompress, string[] extFilter, List<string> targetNamesToIncludeIfPartial)
    {
        logger.LogInformation($"Started {nameof(CompressionService)}.{nameof(CreateCompressedFilesForDirectoriesAndFiles)}");
        List<CompressedFileMetadata> compressedMetadata = [];
        foreach (var sourceDirectory in directoriesToCompress)
        {
            if (!string.IsNullOrEmpty(sourceDirectory) && Directory.Exists(sourceDirectory))
            {
                logger.LogInformation($"From {nameof(CompressionService)}.{nameof(CreateCompressedFilesForDirectoriesAndFiles)}: Processing {nameof(sourceDirectory)} {sourceDirectory}");
                var folderName = Path.GetFileName(sourceDirectory);
                // This is plain concatenation, so the base path must already end with a separator
                // or the name becomes a prefix. For example, base "C:\temp\" and folder "Main"
                // give "C:\temp\Main.zip".
                var compressedFilePath = compressedFileTargetBasePath + $"{folderName}.zip";

                // A null list builds every archive. Otherwise the full archive file name (e.g.
                // "main.zip") must match an item, ignoring case, and an empty list builds nothing.
                if (targetNamesToIncludeIfPartial == null || targetNamesToIncludeIfPartial.Any(targetName => targetName.ToLower() == Path.GetFileName(compressedFilePath).ToLower()))
                {
                    List<string> addedEntries;
                    // FileMode.Create overwrites an archive of the same name left by an earlier
                    // run.
                    using (var fs = new FileStream(compressedFilePath, FileMode.Create))
                    using (var arc = new ZipArchive(fs, ZipArchiveMode.Create))
                    {
                        logger.LogInformation($"Writing Directory {sourceDirectory} to {compressedFilePath} with extensions [{string.Join(", ", extFilter ?? [])}]");
                        addedEntries = this.AddDirectoryToCompressedArchive(sourceDirectory, arc, extFilter);

                        compressedMetadata.Add(new CompressedFileMetadata
                        {
                            SourcePath = sourceDirectory,
                            CompressedFilePath = compressedFilePath,
                            ExtensionFilterUsed = extFilter?.ToList() ?? [],
                        });
                    }

                    // Validation runs only after both usings close, because the zip central
                    // directory is written when the archive is disposed. Reading it earlier would
                    // see an incomplete file.
                    this.ValidateZipContents(compressedFilePath, addedEntries);
                }
            }
        }

        foreach (var sourceFile in filesToCompress)
        {
            if (!string.IsNullOrEmpty(sourceFile) && File.Exists(sourceFile))
            {
                logger.LogInformation($"From {nameof(CompressionService)}.{nameof(CreateCompressedFilesForDirectoriesAndFiles)}: Processing {nameof(sourceFile)} {sourceFile}");
                var fileName = Path.GetFileName(sourceFile);
                // The "FILE_" prefix keeps single-file archives apart from directory archives. So
                // "map.ini" becomes "FILE_map.ini.zip", and that is the name the filter list has
                // to contain.
                var compressedFilePath = compressedFileTargetBasePath + $"FILE_{fileName}.zip";

                if (targetNamesToIncludeIfPartial == null || targetNamesToIncludeIfPartial.Any(targetName => targetName.ToLower() == Path.GetFileName(compressedFilePath).ToLower()))
                {
                    using (var fs = new FileStream(compressedFilePath, FileMode.Create))
                    using (var arc = new ZipArchive(fs, ZipArchiveMode.Create))
                    {
                        logger.LogInformation($"Writing File {sourceFile} to {compressedFilePath} with extensions [{string.Join(", ", extFilter ?? [])}]");
                        // The extension filter is not applied to single files; it is only recorded
                        // in the metadata.
                        this.AddFileToCompressedArchive(arc, sourceFile);

                        compressedMetadata.Add(new CompressedFileMetadata
                        {
                            SourcePath = sourceFile,
                            CompressedFilePath = compressedFilePath,
                            ExtensionFilterUsed = extFilter?.ToList() ?? [],
                        });
                    }

                    // The expected entry is the bare file name, matching the entry name
                    // AddFileToCompressedArchive writes.
                    this.ValidateZipContents(compressedFilePath, [Path.GetFileName(sourceFile)]);
                }
            }
        }

        logger.LogInformation($"Finished {nameof(CompressionService)}.{nameof(CreateCompressedFilesForDirectoriesAndFiles)}");
        return compressedMetadata;
    }

    /// <summary>
    /// Adds all files in a directory to a compressed archive, applying an extension filter if provided.
    /// </summary>
    /// <param name="directory">The directory containing the files to be added to the archive.</param>
    /// <param name="compressedArchive">The compressed archive to add the files to.</param>
    /// <param name="extFilter">An optional array of file extensions to filter files by.</param>
    /// <returns>List of file paths added to the archive.</returns>
    private List<string> AddDirectoryToCompressedArchive(string directory, ZipArchive compressedArchive, string[] extFilter)
    {
        logger.LogInformation($"Started {nameof(CompressionService)}.{nameof(AddDirectoryToCompressedArchive)} for {nameof(directory)} {directory}");

        if (Directory.Exists(directory))
        {
            List<string> addedEntries = [];
            // Path.GetExtension includes the leading dot, so filter values need it too (".map",
            // not "map"). Matching ignores case and covers every subfolder; no filter takes every
            // file.
            var filesToCompress = Directory.EnumerateFiles(directory, "*.*", SearchOption.AllDirectories)
                                        .Where(s => extFilter == null || extFilter.Contains(Path.GetExtension(s), StringComparer.OrdinalIgnoreCase))
                                        .ToArray();
            // Relative paths are cut against the parent folder so each entry keeps the folder's
            // own name as its root. Directory "C:\cfg\Main" and file "C:\cfg\Main\DB\a.map" give
            // entry "Main\DB\a.map".
            var baseDir = Path.GetDirectoryName(directory);

            foreach (var fullPath in filesToCompress)
            {
                var relativePath = fullPath.Substring(baseDir.Length).TrimStart(trimChars);
                var entry = compressedArchive.CreateEntry(relativePath, CompressionLevel.Optimal);

                // The zip format stores dates only from 1980 through 2107, and ZipArchiveEntry
                // throws for a write time outside that range.
                entry.LastWriteTime = File.GetLastWriteTime(fullPath);

                // FileShare.ReadWrite lets files still held open for writing by another process be
                // read.
                using var src = new FileStream(fullPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                // In Create mode only one entry stream may be open at a time. Both streams are
                // therefore disposed at the end of each iteration, before the next CreateEntry.
                using var dst = entry.Open();
                src.CopyTo(dst);
                logger.LogInformation($"Added file to zip: {relativePath}");
                addedEntries.Add(relativePath);
            }
            logger.LogInformation($"Directory add: expected {filesToCompress.Length}, added {addedEntries.Count}");

            return addedEntries;
        }

        logger.LogInformation($"Finished {nameof(CompressionService)}.{nameof(AddDirectoryToCompressedArchive)} for {nameof(directory)} {directory}");
        return [];
    }

    /// <summary>
    /// Adds a file to a compressed archive.
    /// </summary>
    /// <param name="compressedArchive">The compressed archive to add the file to.</param>
    /// <param name="fileToAdd">The path of the file to be added to the archive.</param>
    /// <returns>True if successful.</returns>
    private bool AddFileToCompressedArchive(ZipArchive compressedArchive, string fileToAdd)
    {
        logger.LogInformation($"Started {nameof(CompressionService)}.{nameof(AddFileToCompressedArchive)} for {nameof(fileToAdd)} {fileToAdd}");

        bool success = false;
        if (File.Exists(fileToAdd))
        {
            var fileInfo = new FileInfo(fileToAdd);
            // The file is stored at the archive root under its bare file name, with no folder
            // part.
            compressedArchive.CreateEntryFromFile(fileInfo.FullName, Path.GetFileName(fileToAdd), CompressionLevel.Optimal);
            logger.LogInformation($"Added file to zip: {Path.GetFileName(fileToAdd)}");
            success = true;
        }
        logger.LogInformation($"Finished {nameof(CompressionService)}.{nameof(AddFileToCompressedArchive)} for {nameof(fileToAdd)} {fileToAdd} (before return)");
        return success;
    }

    /// <summary>
    /// Reopens a finished archive and compares its entry names with the expected ones, ignoring
    /// case. Problems are only logged: every exception is caught, so a bad archive never stops the
    /// rest of the batch and still appears in the returned metadata. An empty archive logs a
    /// warning and skips the comparison.
    /// </summary>
    private void ValidateZipContents(string compressedFilePath, IEnumerable<string> expectedEntries)
    {
        try
        {
            using var fs = new FileStream(compressedFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var arc = new ZipArchive(fs, ZipArchiveMode.Read, leaveOpen: true);

            var count = arc.Entries.Count;
            if (count == 0)
            {
                logger.LogWarning("Validation: zip " + compressedFilePath + " is empty.");
                return;
            }

            logger.LogInformation($"Validation: zip {compressedFilePath} has {count} entries.");

            var expected = expectedEntries?.ToHashSet(StringComparer.OrdinalIgnoreCase) ?? new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Entry names are trimmed the same way as the names recorded while writing.
            var actual = arc.Entries.Select(e => e.FullName.TrimStart(trimChars)).ToHashSet(StringComparer.OrdinalIgnoreCase);

            var missing = expected.Except(actual).ToList();
            var extra = actual.Except(expected).ToList();

            if (missing.Any())
                logger.LogWarning($"Validation: zip {compressedFilePath} missing {missing.Count} expected entries. Example: {missing.FirstOrDefault()}");

            // Extra entries are logged at information level only; missing ones are the warning
            // case.
            if (extra.Any())
                logger.LogInformation($"Validation: zip {compressedFilePath} contains {extra.Count} extra entries (may be fine). Example: {extra.FirstOrDefault()}");
        }
        catch (Exception ex)
        {
            logger.LogError("Validation failed for zip " + compressedFilePath + ": " + ex.Message);
        }
    }
}
