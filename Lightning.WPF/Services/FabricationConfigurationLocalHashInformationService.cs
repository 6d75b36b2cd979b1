/*
 * Computes hashes of the local files that would go into a fabrication database's archives, keyed
 * by the archive file name each would get. It takes the database folder and group name from the
 * grid record and asks the paths service for the same three groups of paths and filters the
 * compression flow uses. It then passes those groups to the hash service. Errors in these steps
 * are logged and yield an empty dictionary instead of an exception.
 */
using Lightning.WPF.Interfaces;
using Lightning.WPF.Models;
using Microsoft.Extensions.Logging;
using System.IO;

namespace Lightning.WPF.Services
{
    public class FabricationConfigurationLocalHashInformationService : IFabricationConfigurationLocalHashInformationService
    {
        private readonly IFabricationConfigurationPathsService fabricationConfigurationPathsService;
        private readonly IHashService hashService;
        private readonly ILogger logger;

        public FabricationConfigurationLocalHashInformationService(IFabricationConfigurationPathsService fabricationConfigurationPathsService, IHashService hashService, ILogger logger)
        {
            this.fabricationConfigurationPathsService = fabricationConfigurationPathsService;
            this.hashService = hashService;
            this.logger = logger;
        }

        /// <summary>
        /// A null record throws before the try block, so that exception reaches the caller. A
        /// database folder that does not exist returns an empty dictionary. The group name doubles
        /// as the temp subfolder, and the paths call writes map.ini into
        /// &lt;temp&gt;/FabricationDatabaseCompressedFiles/&lt;group name&gt; as a side effect.
        /// </summary>
        public async Task<Dictionary<string, LocalHashInfo>> GetConfigurationLocalHashes(DataGridItemsSourceRecord sourceRecord)
        {
            logger.LogInformation("Started FabricationConfigurationLocalHashInformationService.GetConfigurationLocalHashes");
            Dictionary<string, LocalHashInfo> hashes = new Dictionary<string, LocalHashInfo>();

            if (sourceRecord == null)
            {
                logger.LogInformation("From FabricationConfigurationLocalHashInformationService.GetConfigurationLocalHashes: sourceRecord was null.");
                // Used ArgumentNullException instead of throwing ArgumentException for better clarity and specificity
                throw new ArgumentNullException(nameof(sourceRecord));
            }

            string fabricationDatabasePath = sourceRecord.GetPath();
            if (!Directory.Exists(fabricationDatabasePath))
            {
                logger.LogInformation("From FabricationConfigurationLocalHashInformationService.GetConfigurationLocalHashes: fabricationDatabasePath does not exist.");
                logger.LogInformation("Finished FabricationConfigurationLocalHashInformationService.GetConfigurationLocalHashes (before return)");
                return hashes;
            }

            string fileGroupName = sourceRecord.GetFileGroupName();

            // Without a dictionary folder the path stays null and the essentials group drops it;
            // otherwise it is <folder>/diction.ary with forward slashes.
            string dictionAryFilePath = string.IsNullOrEmpty(sourceRecord.ContentItem?.DictionAryFileFolder) ?
                null : Path.Combine(sourceRecord.ContentItem.DictionAryFileFolder, "diction.ary").Replace("\\", "/");

            logger.LogInformation($"From {nameof(FabricationConfigurationLocalHashInformationService)}.{nameof(GetConfigurationLocalHashes)}: fileGroupName is {fileGroupName}");

            try
            {
                List<PathsAndFilters> pathsAndFilters = fabricationConfigurationPathsService.GetAllFilePathsAndFiltersForFabricationDatabaseCompression(
                    fabricationDatabasePath, dictionAryFilePath, fileGroupName);

                // Keys are bare file names. A directory record gets prefix plus folder name plus
                // .zip, so C:/Db/ITEMS in the items group gives db_items_images_ITEMS.zip. A
                // single file gets FILE_ inserted, giving db_items_images_FILE_Config.png.zip.
                // ToDictionary throws on a repeated key, and any exception here leaves hashes
                // empty because the assignment never happens.
                hashes = hashService.GetHashesForPathsAndFilters(pathsAndFilters).ToDictionary(r =>
                {
                    string compressedFileTargetBase = Path.Combine(r.PathsAndFiltersItem.TempFolder, r.PathsAndFiltersItem.CompressedFileTargetFolder,
                        fileGroupName, r.PathsAndFiltersItem.CompressedFileTargetFilePrefix);
                    if (r.IsDirectory)
                    {
                        return Path.GetFileName(compressedFileTargetBase + Path.GetFileName(r.Path) + ".zip");
                    }

                    return Path.GetFileName(compressedFileTargetBase + "FILE_" + Path.GetFileName(r.Path) + ".zip");
                }, r => r.Hash);

            }
            catch (Exception ex)
            {
                logger.LogError($"Caught exception {nameof(FabricationConfigurationLocalHashInformationService)}.{nameof(GetConfigurationLocalHashes)} {ex.Message}{Environment.NewLine}{ex.StackTrace}");
            }

            logger.LogInformation("Finished FabricationConfigurationLocalHashInformationService.GetConfigurationLocalHashes (before return)");
            return hashes;
        }
    }
}
