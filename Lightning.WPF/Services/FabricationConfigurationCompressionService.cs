/*
 * Builds the compressed archives for one fabrication database in three groups and returns their
 * metadata as a single list. The public async method reads the folder layout from MAP.INI through
 * the parsing service. For each group it asks the paths service for source folders, extra files,
 * an extension filter and a name prefix, turns them into a target base path under the temp folder
 * and hands everything to the compression service. Progress goes to the caller in steps of 20 from
 * 0 to 100. The group results are concatenated in the fixed order database/profiles/common,
 * items/images, essentials.
 */
using Lightning.WPF.Interfaces;
using Lightning.WPF.Models;
using Microsoft.Extensions.Logging;
using System.IO;

namespace Lightning.WPF.Services
{
    public class FabricationConfigurationCompressionService : IFabricationConfigurationCompressionService
    {
        /// <summary>
        /// Collaborators supplied through the constructor: archive creation, per-group paths and
        /// filters, and MAP.INI parsing.
        /// </summary>
        private readonly ICompressionService compressionService;
        private readonly IFabricationConfigurationPathsService fabricationConfigurationPathsService;
        private readonly IFabricationConfigurationFileParsingService fabricationConfigurationFileParsingService;
        private readonly ILogger logger;
        public FabricationConfigurationCompressionService(IFabricationConfigurationFileParsingService fabricationConfigurationFileParsingService, ICompressionService compressionService, 
            IFabricationConfigurationPathsService fabricationConfigurationPathsService, ILogger logger)
        {
            this.fabricationConfigurationFileParsingService = fabricationConfigurationFileParsingService;
            this.compressionService = compressionService;
            this.fabricationConfigurationPathsService = fabricationConfigurationPathsService;
            this.logger = logger;
        }

        /// <summary>
        /// tempTargetSubFolderName keeps the archives of one run in their own temp subfolder, and
        /// fileNamesForPartialUpload is passed unchanged to the compression service for every
        /// group. dictionAryFilePath may be null or empty; the essentials group then leaves that
        /// file out. Each progress callback is awaited before the next step starts, so a slow
        /// callback delays the run and one that throws aborts it.
        /// </summary>
        public async Task<List<CompressedFileMetadata>> CreateCompressedFilesForFabricationDatabaseAsync(string fabricationDatabasePath, string dictionAryFilePath, string tempTargetSubFolderName,
            List<string> fileNamesForPartialUpload, Func<int, Task> percentCompleteChangedCallback)
        {
            logger.LogInformation($"Started {nameof(FabricationConfigurationCompressionService)}.{nameof(CreateCompressedFilesForFabricationDatabaseAsync)} for {nameof(fabricationDatabasePath)} {fabricationDatabasePath}");
            await percentCompleteChangedCallback(0);

            // MAP.INI is read once here, and the same MapPaths feeds all three groups, so they
            // agree on where each folder lives.
            MapPaths mapPaths = fabricationConfigurationFileParsingService.GetPathsFromMapIni(fabricationDatabasePath);
            await percentCompleteChangedCallback(20);

            List<CompressedFileMetadata> sourcePathsAndCompressedFilePathsForDatabaseProfilesAndCommon = GetCompressedFilesForDatabaseProfilesAndCommon(mapPaths, tempTargetSubFolderName,
                fileNamesForPartialUpload);
            logger.LogInformation($"Number of source/file paths for database profiles and common: {sourcePathsAndCompressedFilePathsForDatabaseProfilesAndCommon.Count}.");
            await percentCompleteChangedCallback(40);

            List<CompressedFileMetadata> sourcePathsAndCompressedFilePathsForItemsAndImages =
                GetCompressedFilesForItemsAndImages(mapPaths, fabricationDatabasePath, tempTargetSubFolderName, fileNamesForPartialUpload);
            logger.LogInformation($"Number of source/file paths for items and images: {sourcePathsAndCompressedFilePathsForItemsAndImages.Count}.");
            await percentCompleteChangedCallback(60);

            // The essentials step writes a generated map.ini into
            // <temp>/FabricationDatabaseCompressedFiles/<subfolder> with File.CreateText, which
            // needs that folder to exist. The folder was created by the earlier groups' calls to
            // CreateCompressedFilesFromFabricationDatabaseDirectory, so this step has to stay
            // after them.
            List<CompressedFileMetadata> sourcePathsAndCompressedFilePathsForMetadataItems = GetCompressedFilesForEssentials(fabricationDatabasePath, dictionAryFilePath, mapPaths,
                tempTargetSubFolderName, fileNamesForPartialUpload);
            logger.LogInformation($"Number of source/file paths for metadata items: {sourcePathsAndCompressedFilePathsForMetadataItems.Count}.");
            await percentCompleteChangedCallback(80);

            // Nothing is deduplicated here. ProfilesPath is a source of both of the first two
            // groups, so it reaches the compression service twice, each time with its own prefix
            // and filter.
            List<CompressedFileMetadata> sourcePathsAndCompressedFilePaths = sourcePathsAndCompressedFilePathsForDatabaseProfilesAndCommon
                                  .Concat(sourcePathsAndCompressedFilePathsForItemsAndImages)
                                  .Concat(sourcePathsAndCompressedFilePathsForMetadataItems).ToList();
            await percentCompleteChangedCallback(100);

            logger.LogInformation($"Finished {nameof(FabricationConfigurationCompressionService)}.{nameof(CreateCompressedFilesForFabricationDatabaseAsync)} for {nameof(fabricationDatabasePath)} {fabricationDatabasePath} (before return).");
            return sourcePathsAndCompressedFilePaths;
        }

        /// <summary>
        /// Compresses the database, profiles and common folders. The three private group methods
        /// differ only in which paths service method supplies the PathsAndFilters.
        /// </summary>
        private List<CompressedFileMetadata> GetCompressedFilesForDatabaseProfilesAndCommon(MapPaths mapPaths,
            string tempTargetSubFolderName, List<string> targetNamesToIncludeIfPartial)
        {
            logger.LogInformation($"Started FabricationConfigurationCompressionService.GetCompressedFilesForDatabaseProfilesAndCommon");

            PathsAndFilters pathsAndFiltersDatabaseProfilesAndCommon = fabricationConfigurationPathsService.GetPathsAndFiltersForDatabaseProfilesAndCommon(mapPaths);

            // With the temp folder C:/Temp/, the subfolder G1 and the prefix db_profiles_common_,
            // the base becomes C:/Temp/FabricationDatabaseCompressedFiles/G1/db_profiles_common_.
            // It ends in a file-name prefix, not a folder.
            string compressedFileTargetBase = Path.Combine(pathsAndFiltersDatabaseProfilesAndCommon.TempFolder, pathsAndFiltersDatabaseProfilesAndCommon.CompressedFileTargetFolder,
                tempTargetSubFolderName, pathsAndFiltersDatabaseProfilesAndCommon.CompressedFileTargetFilePrefix);

            List<CompressedFileMetadata> sourcePathsAndCompressedFilePathsForDatabaseProfilesAndCommon = CreateCompressedFilesFromFabricationDatabaseDirectory(compressedFileTargetBase,
                pathsAndFiltersDatabaseProfilesAndCommon.SourceDirectories, pathsAndFiltersDatabaseProfilesAndCommon.SourceFiles, pathsAndFiltersDatabaseProfilesAndCommon.DatabaseFileFilter,
                targetNamesToIncludeIfPartial);

            logger.LogInformation($"Finished FabricationConfigurationCompressionService.GetCompressedFilesForDatabaseProfilesAndCommon (before return)");
            return sourcePathsAndCompressedFilePathsForDatabaseProfilesAndCommon;
        }

        /// <summary>
        /// Same steps as the database group, but for the items, profiles and images folders plus
        /// Config.png. fabricationDatabasePath is needed only to locate that file in the database
        /// root.
        /// </summary>
        private List<CompressedFileMetadata> GetCompressedFilesForItemsAndImages(MapPaths mapPaths, string fabricationDatabasePath, string tempTargetSubFolderName,
            List<string> targetNamesToIncludeIfPartial)
        {
            logger.LogInformation($"Started {nameof(FabricationConfigurationCompressionService)}.{nameof(GetCompressedFilesForItemsAndImages)} for {nameof(fabricationDatabasePath)} {fabricationDatabasePath}");

            PathsAndFilters pathsAndFiltersItemsAndImages = fabricationConfigurationPathsService.GetPathsAndFiltersForItemsAndImages(mapPaths, fabricationDatabasePath);

            string compressedFileTargetBase = Path.Combine(pathsAndFiltersItemsAndImages.TempFolder, pathsAndFiltersItemsAndImages.CompressedFileTargetFolder,
                tempTargetSubFolderName, pathsAndFiltersItemsAndImages.CompressedFileTargetFilePrefix);

            List<CompressedFileMetadata> sourcePathsAndCompressedFilePathsForItemsAndImages = CreateCompressedFilesFromFabricationDatabaseDirectory(compressedFileTargetBase,
                pathsAndFiltersItemsAndImages.SourceDirectories, pathsAndFiltersItemsAndImages.SourceFiles, pathsAndFiltersItemsAndImages.DatabaseFileFilter, targetNamesToIncludeIfPartial);

            logger.LogInformation($"Finished {nameof(FabricationConfigurationCompressionService)}.{nameof(GetCompressedFilesForItemsAndImages)} for {nameof(fabricationDatabasePath)} {fabricationDatabasePath} (before return)");
            return sourcePathsAndCompressedFilePathsForItemsAndImages;
        }

        /// <summary>
        /// Collects the single-file essentials: the generated map.ini, the folders.map or
        /// folders.ini file, and the dictionary file if one was given. This group has no source
        /// directories.
        /// </summary>
        private List<CompressedFileMetadata> GetCompressedFilesForEssentials(string fabricationDatabasePath, string dictionAryFilePath, MapPaths mapPaths, string tempTargetSubFolderName,
            List<string> targetNamesToIncludeIfPartial)
        {
            logger.LogInformation($"Started {nameof(FabricationConfigurationCompressionService)}.{nameof(GetCompressedFilesForEssentials)} for {nameof(fabricationDatabasePath)} {fabricationDatabasePath}");
            PathsAndFilters pathsAndFiltersMetadataItems = fabricationConfigurationPathsService.GetPathsAndFiltersForEssentials(fabricationDatabasePath, dictionAryFilePath, mapPaths,
                tempTargetSubFolderName);
            string compressedFileTargetBase = Path.Combine(pathsAndFiltersMetadataItems.TempFolder, pathsAndFiltersMetadataItems.CompressedFileTargetFolder,
                tempTargetSubFolderName, pathsAndFiltersMetadataItems.CompressedFileTargetFilePrefix);
            List<CompressedFileMetadata> sourcePathsAndCompressedFilePathsForMetadataItems = CreateCompressedFilesFromFabricationDatabaseDirectory(compressedFileTargetBase,
                pathsAndFiltersMetadataItems.SourceDirectories, pathsAndFiltersMetadataItems.SourceFiles, pathsAndFiltersMetadataItems.DatabaseFileFilter, targetNamesToIncludeIfPartial);
            logger.LogInformation($"Finished {nameof(FabricationConfigurationCompressionService)}.{nameof(GetCompressedFilesForEssentials)} for {nameof(fabricationDatabasePath)} {fabricationDatabasePath} (before return)");
            return sourcePathsAndCompressedFilePathsForMetadataItems;
        }

        /// <summary>
        /// Shared final step of the three groups: it makes sure the target folder exists, then
        /// delegates all compression to compressionService and returns its metadata as is.
        /// </summary>
        private List<CompressedFileMetadata> CreateCompressedFilesFromFabricationDatabaseDirectory(string compressedFileTargetBasePath,
            string[] fabricationDatabaseSourceDirectories, string[] extraFilesToInclude, string[] extFilter, List<string> targetNamesToIncludeIfPartial)
        {
            // Before compressing, the folder holding the base path must exist. For the base
            // .../G1/db_items_images_, Path.GetDirectoryName gives .../G1, and
            // Directory.CreateDirectory creates it with any missing parents and does nothing if it
            // is already there.
            logger.LogInformation("Started FabricationConfigurationCompressionService.CreateCompressedFilesFromFabricationDatabaseDirectory");

            // The following is to prevent a 'Could not find a part of the path error'
            Directory.CreateDirectory(Path.GetDirectoryName(compressedFileTargetBasePath));

            List<CompressedFileMetadata> compressedFileMetadata =
                compressionService.CreateCompressedFilesForDirectoriesAndFiles(compressedFileTargetBasePath, fabricationDatabaseSourceDirectories, extraFilesToInclude, extFilter,
                targetNamesToIncludeIfPartial);
            logger.LogInformation("Finished FabricationConfigurationCompressionService.CreateCompressedFilesFromFabricationDatabaseDirectory (before return)");
            return compressedFileMetadata;
        }
    }
}
