/*
 * Describes what goes into each of the three fabrication database archive groups and how their
 * output is named. Each group method returns a PathsAndFilters with source folders, single files,
 * an extension filter, the temp folder, the shared FabricationDatabaseCompressedFiles target
 * folder and a group prefix. GetAllFilePathsAndFiltersForFabricationDatabaseCompression parses
 * MAP.INI once and collects all three groups in the same order the compression flow uses. The
 * essentials group also writes a rewritten map.ini into the temp subfolder and picks the first
 * folders file that exists.
 */
using Lightning.WPF.Interfaces;
using Lightning.WPF.Models;
using Microsoft.Extensions.Logging;
using System.IO;

namespace Lightning.WPF.Services
{
    public class FabricationConfigurationPathsService : IFabricationConfigurationPathsService
    {
        private readonly IFabricationConfigurationFileParsingService fabricationConfigurationFileParsingService;
        private readonly ILogger logger;

        public FabricationConfigurationPathsService(IFabricationConfigurationFileParsingService fabricationConfigurationFileParsingService, ILogger logger)
        {
            this.fabricationConfigurationFileParsingService = fabricationConfigurationFileParsingService;
            this.logger = logger;
        }

        public List<PathsAndFilters> GetAllFilePathsAndFiltersForFabricationDatabaseCompression(string fabricationDatabasePath, string dictionAryFilePath, string tempTargetSubFolderName)
        {
            logger.LogInformation($"Started {nameof(FabricationConfigurationPathsService)}.{nameof(GetAllFilePathsAndFiltersForFabricationDatabaseCompression)} for {nameof(fabricationDatabasePath)} {fabricationDatabasePath}");
            // The temp subfolder must exist before the essentials step below, since
            // GenerateCustomMapIniTempFile creates map.ini there with File.CreateText, which fails
            // on a missing folder.
            Directory.CreateDirectory((Path.Combine(Path.GetTempPath(), "FabricationDatabaseCompressedFiles", tempTargetSubFolderName)));
            List<PathsAndFilters> pathsAndFilters = new List<PathsAndFilters>();
            MapPaths mapPaths = fabricationConfigurationFileParsingService.GetPathsFromMapIni(fabricationDatabasePath);
            pathsAndFilters.Add(GetPathsAndFiltersForDatabaseProfilesAndCommon(mapPaths));
            pathsAndFilters.Add(GetPathsAndFiltersForItemsAndImages(mapPaths, fabricationDatabasePath));
            pathsAndFilters.Add(GetPathsAndFiltersForEssentials(fabricationDatabasePath, dictionAryFilePath, mapPaths, tempTargetSubFolderName));
            logger.LogInformation($"Finished {nameof(FabricationConfigurationPathsService)}.{nameof(GetAllFilePathsAndFiltersForFabricationDatabaseCompression)} for {nameof(fabricationDatabasePath)} {fabricationDatabasePath}");
            return pathsAndFilters;
        }

        /// <summary>
        /// Profiles are listed here and again in the items/images group; the two groups differ in
        /// filter and prefix, so the same folder feeds both.
        /// </summary>
        public PathsAndFilters GetPathsAndFiltersForDatabaseProfilesAndCommon(MapPaths mapPaths)
        {
            PathsAndFilters pathsAndFilters = new PathsAndFilters();
            // DatabaseFileFilter reaches the compression service as its extension filter; the
            // extensions here include the leading dot.
            pathsAndFilters.DatabaseFileFilter = new string[] { ".map" };
            pathsAndFilters.SourceDirectories = new string[]
            {
                mapPaths.DatabasePath,
                mapPaths.ProfilesPath,
                mapPaths.CommonPath
            };
            pathsAndFilters.SourceFiles = new string[] { };
            pathsAndFilters.TempFolder = Path.GetTempPath();
            pathsAndFilters.CompressedFileTargetFolder = "FabricationDatabaseCompressedFiles";
            pathsAndFilters.CompressedFileTargetFilePrefix = "db_profiles_common_";
            return pathsAndFilters;
        }

        public PathsAndFilters GetPathsAndFiltersForItemsAndImages(MapPaths mapPaths, string fabricationDatabasePath)
        {
            PathsAndFilters pathsAndFilters = new PathsAndFilters();
            pathsAndFilters.DatabaseFileFilter = new string[] { ".itm", ".png", ".bmp" };
            pathsAndFilters.SourceDirectories = new string[]
            {
                mapPaths.ItemsPath,
                mapPaths.ProfilesPath,
                mapPaths.ImagesPath,
            };
            // Config.png is taken from the database root itself, not from any MAP.INI folder, and
            // is listed whether or not it exists.
            pathsAndFilters.SourceFiles = new string[] { Path.Combine(fabricationDatabasePath, "Config.png").Replace("\\", "/") };
            pathsAndFilters.TempFolder = Path.GetTempPath();
            pathsAndFilters.CompressedFileTargetFolder = "FabricationDatabaseCompressedFiles";
            pathsAndFilters.CompressedFileTargetFilePrefix = "db_items_images_";
            return pathsAndFilters;
        }

        public PathsAndFilters GetPathsAndFiltersForEssentials(string fabricationDatabasePath, string dictionAryFilePath, MapPaths mapPaths, string tempTargetSubFolderName)
        {
            logger.LogInformation($"Started {nameof(FabricationConfigurationPathsService)}.{nameof(GetPathsAndFiltersForEssentials)} for {nameof(fabricationDatabasePath)} {fabricationDatabasePath}");
            // map.ini is regenerated on every call and overwrites any earlier file in the same
            // subfolder.
            string customMapIniFilePath = GenerateCustomMapIniTempFile(mapPaths, tempTargetSubFolderName);

            // Four candidates are tried in order: folders.map in the database root, then in
            // MainPath, then folders.ini in those two places. If none exists, the last candidate
            // is kept anyway and passed on as a source file.
            string folderIniFilePath = Path.Combine(fabricationDatabasePath, "folders.map").Replace("\\", "/");
            if (!File.Exists(folderIniFilePath))
            {
                folderIniFilePath = Path.Combine(mapPaths.MainPath, "folders.map").Replace("\\", "/");
            }
            if (!File.Exists(folderIniFilePath))
            {
                folderIniFilePath = Path.Combine(fabricationDatabasePath, "folders.ini").Replace("\\", "/");
            }
            if (!File.Exists(folderIniFilePath))
            {
                folderIniFilePath = Path.Combine(mapPaths.MainPath, "folders.ini").Replace("\\", "/");
            }

            logger.LogInformation($"Finished {nameof(FabricationConfigurationPathsService)}.{nameof(GetPathsAndFiltersForEssentials)} for {nameof(fabricationDatabasePath)} {fabricationDatabasePath} (before return)");

            PathsAndFilters pathsAndFilters = new PathsAndFilters();
            pathsAndFilters.DatabaseFileFilter = new string[] { };
            pathsAndFilters.SourceDirectories = new string[] { };
            // Null or empty entries are dropped, so a missing dictionary path leaves two files.
            pathsAndFilters.SourceFiles = new string[] { customMapIniFilePath, folderIniFilePath, dictionAryFilePath }.Where(x => !string.IsNullOrEmpty(x)).ToArray();
            pathsAndFilters.TempFolder = Path.GetTempPath();
            pathsAndFilters.CompressedFileTargetFolder = "FabricationDatabaseCompressedFiles";
            pathsAndFilters.CompressedFileTargetFilePrefix = "db_essentials_";
            return pathsAndFilters;
        }

        /// <summary>
        /// Writes a MAP.INI in which every folder is relative to the file itself, keeping only each
        /// folder's last name, so DatabasePath C:/A/Shared becomes Database=./Shared. This works
        /// because ParsePath trims the trailing '/', so Path.GetFileName returns the folder name
        /// rather than an empty string. Empty paths fall back to the standard upper-case names, and
        /// no Main entry is written.
        /// </summary>
        private string GenerateCustomMapIniTempFile(MapPaths mapPaths, string tempTargetSubFolderName)
        {
            logger.LogInformation("Started FabricationConfigurationPathsService.GenerateCustomMapIniTempFile");
            string targetMapIni = Path.Combine(Path.GetTempPath(), "FabricationDatabaseCompressedFiles", tempTargetSubFolderName, "map.ini").Replace("\\", "/");
            using (StreamWriter outputFile = File.CreateText(targetMapIni))
            {
                outputFile.WriteLine("[PROGRAM PATHS]");
                outputFile.WriteLine($"Database=./{(!string.IsNullOrEmpty(mapPaths.DatabasePath) ? Path.GetFileName(mapPaths.DatabasePath) : "DATABASE")}");
                outputFile.WriteLine($"Items=./{(!string.IsNullOrEmpty(mapPaths.ItemsPath) ? Path.GetFileName(mapPaths.ItemsPath) : "ITEMS")}");
                outputFile.WriteLine($"Images=./{(!string.IsNullOrEmpty(mapPaths.ImagesPath) ? Path.GetFileName(mapPaths.ImagesPath) : "IMAGES")}");
                outputFile.WriteLine($"Profiles=./{(!string.IsNullOrEmpty(mapPaths.ProfilesPath) ? Path.GetFileName(mapPaths.ProfilesPath) : "PROFILES")}");
                outputFile.WriteLine($"Common=./{(!string.IsNullOrEmpty(mapPaths.CommonPath) ? Path.GetFileName(mapPaths.CommonPath) : "COMMON")}");
            }
            logger.LogInformation("Finished FabricationConfigurationPathsService.GenerateCustomMapIniTempFile (before return)");
            return targetMapIni;
        }
    }
}
