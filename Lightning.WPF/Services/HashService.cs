/*
 * Computes SHA1-based fingerprints for files and directory trees, used to tell whether local
 * configuration sources have changed. A file hash covers its full path, length and last-write
 * time, never its contents. A directory hash combines the names and hashes of every matching entry
 * below it. Each result also carries the latest modification time found.
 * GetHashesForPathsAndFilters applies these to each configured source directory and file and skips
 * paths that no longer exist.
 */
using Lightning.WPF.Interfaces;
using Lightning.WPF.Models;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Lightning.WPF.Services
{
    public class HashService : IHashService
    {
        private ILogger logger;

        /// <summary>
        /// Name passed to HashAlgorithm.Create for every hash here; SHA1 yields 20 bytes, shown as
        /// 40 hex characters.
        /// </summary>
        private const string algorithmName = "SHA1";

        public HashService(
            ILogger logger)
        {
            this.logger = logger;
        }

        /// <summary>
        /// Hashes the tree under directory, counting only entries whose extension appears in
        /// extFilter, compared case-insensitively.
        /// </summary>
        public LocalHashInfo GetDirectoryHash(string directory, string[] extFilter)
        {
            logger.LogInformation("HashService.GetDirectoryHash Called");
            var directoryInfo = new DirectoryInfo(directory);
            return GetDirectoryHashInternal(directoryInfo, extFilter);
        }

        public LocalHashInfo GetFileHash(string filePath)
        {
            logger.LogInformation("HashService.GetFileHash Called");
            var fileInfo = new FileInfo(filePath);
            return GetFileHashInternal(fileInfo);
        }

        /// <summary>
        /// Results come per item, directories first and then files. A missing path adds no entry
        /// and raises no error.
        /// </summary>
        public List<PathsAndFiltersHashInfo> GetHashesForPathsAndFilters(List<PathsAndFilters> pathsAndFilters)
        {
            logger.LogInformation("Started HashService.GetHashesForPathsAndFilters");
            var results = new List<PathsAndFiltersHashInfo>();
            foreach (var pathNFilter in pathsAndFilters)
            {
                // Get Directory Hashes
                var sourceDirectories = pathNFilter.SourceDirectories;
                foreach (var path in sourceDirectories)
                {
                    if (Directory.Exists(path))
                    {
                        // Directory hashes use the item's DatabaseFileFilter as the extension
                        // filter.
                        var directoryHashInfo = GetDirectoryHashInternal(new DirectoryInfo(path), pathNFilter.DatabaseFileFilter);
                        results.Add(new PathsAndFiltersHashInfo()
                        {
                            Path = path,
                            Hash = directoryHashInfo,
                            PathsAndFiltersItem = pathNFilter,
                            IsDirectory = true
                        });
                    }
                }

                // Get File Hashes
                var sourceFiles = pathNFilter.SourceFiles;
                foreach (var path in sourceFiles)
                {
                    if (File.Exists(path))
                    {
                        var fileHashInfo = GetFileHash(path);
                        results.Add(new PathsAndFiltersHashInfo()
                        {
                            Path = path,
                            Hash = fileHashInfo,
                            PathsAndFiltersItem = pathNFilter,
                            IsDirectory = false
                        });
                    }
                }

            }
            logger.LogInformation("Finished HashService.GetHashesForPathsAndFilters (before return)");
            return results;
        }

        /// <summary>
        /// Streams a description of each entry into the hash through a CryptoStream writing to
        /// Stream.Null. Only the digest is kept.
        /// </summary>
        private LocalHashInfo GetDirectoryHashInternal(DirectoryInfo directoryInfo, string[] extFilter)
        {
            logger.LogInformation("Started HashService.GetDirectoryHashInternal");
            // Becomes the newest ModifiedDT among included entries. It stays MinValue when nothing
            // matches or all timestamps are ignored.
            DateTime dtMax = DateTime.MinValue;
            using (HashAlgorithm hash = HashAlgorithm.Create(algorithmName))
            {
                using (CryptoStream cryptoStream = new CryptoStream(Stream.Null, hash, CryptoStreamMode.Write))
                using (BinaryWriter binaryWriter = new BinaryWriter(cryptoStream))
                {
                    // AllDirectories already yields files in subfolders, so those files are hashed
                    // at this level. A subdirectory is included only if its own name ends in a
                    // listed extension.
                    FileSystemInfo[] fileSystem = directoryInfo.EnumerateFileSystemInfos("*.*", SearchOption.AllDirectories)
                        .Where(s => extFilter.Contains(Path.GetExtension(s.FullName), StringComparer.OrdinalIgnoreCase))
                        .ToArray();
                    // Sorts by entry name rather than full path, ordinal and case-sensitive, so
                    // the same set of names always hashes in the same order.
                    Array.Sort(fileSystem, (a, b) => string.Compare(a.Name, b.Name, StringComparison.Ordinal));

                    foreach (FileSystemInfo fileSystemInfo in fileSystem)
                    {
                        // BinaryWriter writes each string with a length prefix, which keeps
                        // adjacent names from running together.
                        binaryWriter.Write(fileSystemInfo.Name);

                        FileInfo fileInfo = fileSystemInfo as FileInfo;
                        DirectoryInfo subDirInfo = fileSystemInfo as DirectoryInfo;

                        if (fileInfo != null)
                        {
                            // The 'F' or 'D' marker separates a file from a subdirectory of the
                            // same name in the hash input.
                            binaryWriter.Write('F');
                            LocalHashInfo fileInfoHash = GetFileHashInternal(fileInfo);
                            binaryWriter.Write(fileInfoHash.Hash);
                            if (fileInfoHash.ModifiedDT.CompareTo(dtMax) > 0)
                            {
                                dtMax = fileInfoHash.ModifiedDT;
                            }
                        }
                        else if (subDirInfo != null)
                        {
                            binaryWriter.Write('D');
                            // Recursion into a matched subdirectory applies the same extension
                            // filter.
                            LocalHashInfo dirHash = GetDirectoryHashInternal(subDirInfo, extFilter);
                            binaryWriter.Write(dirHash.Hash);
                            if (dirHash.ModifiedDT.CompareTo(dtMax) > 0)
                            {
                                dtMax = dirHash.ModifiedDT;
                            }
                        }
                    }
                }

                const string hashSplitter = "-";
                var result = new LocalHashInfo();
                // Reads the digest only after the inner using block has disposed the CryptoStream,
                // which finalises the hash. The dashes from BitConverter.ToString are then
                // removed, so "AB-CD" becomes "ABCD".
                result.Hash = BitConverter.ToString(hash.Hash).Replace(hashSplitter, string.Empty);
                result.ModifiedDT = dtMax;
                result.Path = directoryInfo.FullName;
                // Directory results report a size of zero.
                result.FileSizeInBytes = 0;
                logger.LogInformation("Finished HashService.GetDirectoryHashInternal (before return)");
                return result;
            }
        }

        /// <summary>
        /// Hashes a text made of the file's full path, length and UTC last-write time. Moving,
        /// resizing or touching the file changes the hash, but the contents are never read.
        /// </summary>
        private LocalHashInfo GetFileHashInternal(FileInfo fileInfo)
        {
            DateTime dtMax = DateTime.MinValue;
            LocalHashInfo localHashInfo = null;
            using (HashAlgorithm hash = HashAlgorithm.Create(algorithmName))
            {
                // Ignore timestamp for temp map.ini files
                string tempDir = Path.GetFullPath(Path.GetTempPath());
                string fullPath = Path.GetFullPath(fileInfo.FullName);

                // A map.ini file under the temp folder, or any setup.map file, keeps dtMax at
                // MinValue. Its write time then affects neither the hash nor ModifiedDT.
                bool isTempMapIni = fullPath.StartsWith(tempDir, StringComparison.OrdinalIgnoreCase) && fullPath.EndsWith("map.ini", StringComparison.OrdinalIgnoreCase);
                bool isSetupMap = string.Equals(fileInfo.Name, "setup.map", StringComparison.OrdinalIgnoreCase);

                if (!isTempMapIni && !isSetupMap)
                {
                    if (fileInfo.LastWriteTime.CompareTo(dtMax) > 0)
                    {
                        dtMax = fileInfo.LastWriteTime;
                    }
                }

                byte[] fullNameBytes = Encoding.UTF8.GetBytes($"{fileInfo.FullName}:{fileInfo.Length}:{dtMax.ToUniversalTime()}"); // Converting to universal time so the hash will be the same in another time zone

                const string hashSplitter = "-";
                localHashInfo = new LocalHashInfo()
                {
                    Hash = BitConverter.ToString(hash.ComputeHash(fullNameBytes)).Replace(hashSplitter, string.Empty),
                    ModifiedDT = dtMax,
                    Path = fileInfo.FullName,
                    FileSizeInBytes = fileInfo.Length
                };
            }
            return localHashInfo;
        }
    }
}
