/*
 * Uploads one fabrication configuration. It gathers the record's upload details, compresses the
 * sources, registers a job, then hashes and uploads each compressed file. Progress goes back to
 * the grid record and to every record sharing its data. UploadConfigurationAsync decides between a
 * full and a partial upload and calls UploadFabricationDatabaseAsync. That method drives the
 * compression, job, activity-event, hash and file-upload services in a fixed order. Started comes
 * first, then one InProgress event and upload per file, then Completed. Progress runs from 0 to
 * 100: compression fills the first half, and the per-file loop fills the second.
 */
using Lightning.WPF.Enums;
using Lightning.WPF.Interfaces;
using Lightning.WPF.Models;
using Microsoft.Extensions.Logging;
using System.IO;
using System.Text.Json;
using System.Windows;

namespace Lightning.WPF.Services
{
    public class FabricationConfigurationUploadService : IFabricationConfigurationUploadService
    {
        private readonly IFabricationConfigurationCompressionService fabricationConfigurationCompressionService;
        private readonly IHashService hashService;
        private readonly IJobService jobService;
        private readonly IActivityEventService activityEventService;
        private readonly IFileUploadService fileUploadService;
        private readonly ILogger logger;

        public FabricationConfigurationUploadService(
            IFabricationConfigurationCompressionService fabricationConfigurationCompressionService,
            IHashService hashService,
            IJobService jobService,
            IActivityEventService activityEventService,
            IFileUploadService fileUploadService,
            ILogger logger)
        {
            this.fabricationConfigurationCompressionService = fabricationConfigurationCompressionService;
            this.hashService = hashService;
            this.jobService = jobService;
            this.activityEventService = activityEventService;
            this.fileUploadService = fileUploadService;
            this.logger = logger;
        }

        /// <summary>
        /// Throws when the record's path is empty. Any failure inside the upload is logged and then
        /// surfaces as a generic exception.
        /// </summary>
        public async Task UploadConfigurationAsync(
            DataGridItemsSourceRecord sourceRecord,
            bool uploadAllFiles,
            LightningConfigurationData lightningConfigurationData)
        {
            // Also checks that sourceRecord is its own BaseSamePathRecord, which throws
            // ArgumentOutOfRangeException before any upload starts.
            var recordInformationForUpload = GetRecordInformationForUpload(sourceRecord);
            if (!string.IsNullOrEmpty(recordInformationForUpload.Path))
            {
                List<string>? fileNamesForPartialUpload = null;
                // Matches the map ini archive name case-insensitively through ToLower.
                if (sourceRecord.FilesNeedingUploaded?.Any(fn => fn.ToLower().Equals("db_essentials_file_map.ini.zip")) == true)
                {
                    // A partial upload that includes the map ini archive is widened to a full
                    // upload. The exception is when that archive is the only pending file and
                    // ForceUploadMapIniOnly is set.
                    if (sourceRecord.FilesNeedingUploaded.Count != 1 ||
                        !sourceRecord.ForceUploadMapIniOnly)
                    {
                        uploadAllFiles = true;
                    }
                }
                if (!uploadAllFiles)
                {
                    // This list can still be null when FilesNeedingUploaded is null.
                    fileNamesForPartialUpload = sourceRecord.FilesNeedingUploaded;
                }

                Dictionary<string, string>? pathsAndHashesUploaded = null;
                try
                {
                    // Each percentage is forwarded to HandlePercentCompleteMessage, which writes
                    // it to the UI records.
                    Func<int, Task> handlePercentCompleteChanged = async (percentComplete) =>
                    {
                        HandlePercentCompleteMessage(percentComplete, recordInformationForUpload.FileGroupName, sourceRecord);
                    };
                    // Passes null in place of a file list whenever all files are to be uploaded.
                    pathsAndHashesUploaded = await this.UploadFabricationDatabaseAsync(recordInformationForUpload, uploadAllFiles ? null : fileNamesForPartialUpload, lightningConfigurationData, sourceRecord.CompanyId, sourceRecord.CompanyName, handlePercentCompleteChanged);
                }
                catch (Exception ex)
                {
                    // The exception is logged here and not rethrown. The null check below turns it
                    // into the caller's failure.
                    logger.LogError($"Caught exception {nameof(FabricationConfigurationUploadService)}.{nameof(UploadConfigurationAsync)} {ex.Message}{Environment.NewLine}{ex.StackTrace}");
                }
                if (pathsAndHashesUploaded == null)
                {
                    // The detail of the original exception survives only in the log.
                    throw new Exception("Failed to get pathsAndHashesUploaded");
                }
            }
            else
            {
                throw new Exception("Path was empty.");
            }
        }

        /// <summary>
        /// Copies a grid record's path, description, group, locale, user and dictionary path onto
        /// an upload-information object.
        /// </summary>
        private static void PopulateRecordUploadInformation(RecordUploadInformation recordUploadInformation, DataGridItemsSourceRecord sourceRecord)
        {
            recordUploadInformation.Path = sourceRecord.GetPath();
            recordUploadInformation.Description = sourceRecord.GetDescription();
            recordUploadInformation.FileGroupName = sourceRecord.GetFileGroupName();
            // Null when ContentItem or its folder is missing or empty. Otherwise the path is the
            // folder plus "diction.ary" with backslashes turned into slashes; a folder of C:\Data
            // gives C:/Data/diction.ary.
            recordUploadInformation.DictionaryFilePath = string.IsNullOrEmpty(sourceRecord?.ContentItem?.DictionAryFileFolder) ? null : Path.Combine(sourceRecord.ContentItem.DictionAryFileFolder, "diction.ary").Replace("\\","/");
            recordUploadInformation.LocaleId = sourceRecord.LocaleId;
            recordUploadInformation.User = sourceRecord.User;
        }

        private RecordUploadInformation GetRecordInformationForUpload(DataGridItemsSourceRecord sourceRecord)
        {
            // Only a record that is its own BaseSamePathRecord, compared with !=, may start an
            // upload. The records that share its data are attached below.
            if (sourceRecord.BaseSamePathRecord != sourceRecord)
            {
                throw new ArgumentOutOfRangeException(nameof(sourceRecord), $"{nameof(sourceRecord)} passed into {nameof(GetRecordInformationForUpload)} should be the same object which is referenced by its own BaseSamePathRecord");
            }

            var recordUploadInformation = new RecordUploadInformation();
            PopulateRecordUploadInformation(recordUploadInformation, sourceRecord);

            // Each record sharing the base record's data gets its own upload information. The file
            // metadata later sends that list along with the upload.
            foreach(var additionalSameRecord in sourceRecord.SharedDataOtherSourceRecords)
            {
                var additionalSameRecordUploadInformation = new RecordUploadInformation();
                PopulateRecordUploadInformation(additionalSameRecordUploadInformation, additionalSameRecord);
                recordUploadInformation.SharedDataOtherRecordUploadInformationIfBaseConfiguration.Add(additionalSameRecordUploadInformation);
            }

            return recordUploadInformation;
        }

        /// <summary>
        /// Marshals progress onto the UI thread.
        /// </summary>
        private async void HandlePercentCompleteMessage(int percentComplete, string fileGroupNameBeingUploaded, DataGridItemsSourceRecord sourceRecordForDataBeingUploaded)
        {
            // Dispatcher.Invoke runs the update on the UI thread and blocks the calling thread
            // until the update finishes.
            Application.Current.Dispatcher.Invoke(() =>
            {
                sourceRecordForDataBeingUploaded.UploadPercentComplete = percentComplete;
                // Records that share data with the uploading record show the same percentage.
                sourceRecordForDataBeingUploaded.SharedDataOtherSourceRecords.ForEach((r) =>
                {
                    r.UploadPercentComplete = percentComplete;
                });
            });
        }

        /// <summary>
        /// Compresses, registers a job, and uploads every compressed file. It returns each source
        /// path mapped to its local hash. Progress runs 0, then 0–50 during compression, then 50,
        /// then 50–99 across the files, then 100.
        /// </summary>
        public async Task<Dictionary<string, string>?> UploadFabricationDatabaseAsync(
            RecordUploadInformation recordInformationForUpload,
            List<string>? fileNamesForPartialUpload,
            LightningConfigurationData lightningConfigurationData,
            string companyId, string companyName,
            Func<int, Task> percentCompleteChangedCallback)
        {
            logger.LogInformation("Started FabricationConfigurationUploadService.UploadFabricationDatabaseAsync");
            var pathsAndHashesUploaded = new Dictionary<string, string>();

            await percentCompleteChangedCallback(0);

            var originalDirectoriesAndCompressedFilePaths = await fabricationConfigurationCompressionService.CreateCompressedFilesForFabricationDatabaseAsync(
                recordInformationForUpload.Path,
                recordInformationForUpload.DictionaryFilePath,
                recordInformationForUpload.FileGroupName,
                fileNamesForPartialUpload,
                (async (percentComplete) =>
                {
                    // Compression progress is halved, so 73% done zipping reports as 36.
                    await percentCompleteChangedCallback((int)(percentComplete * .5)); // count the zipping as the first half of the process
                })
            );

            // The entry count is captured once, and it drives both the loop and the progress
            // arithmetic.
            var numberOfOriginalDirectoriesAndCompressedFilePaths = originalDirectoriesAndCompressedFilePaths.Count;
            // Job size is the sum of all compressed file lengths. ToDictionary throws if two
            // entries share a compressed path, and FileInfo.Length throws if a compressed file is
            // missing.
            var modelFileSizeBytes = originalDirectoriesAndCompressedFilePaths
                .ToDictionary(compressedFileMetadata => compressedFileMetadata.CompressedFilePath,
                    compressedFileMetadata => new FileInfo(compressedFileMetadata.CompressedFilePath))
                .Sum(pathAndFileInfo => pathAndFileInfo.Value.Length);
            // The job is created before anything is uploaded. Its Id ties together every activity
            // event and file upload below.
            Models.Job job = await this.jobService.CreateJob(recordInformationForUpload.Description, modelFileSizeBytes, recordInformationForUpload.User, lightningConfigurationData.LightningApiUrl, companyName);

            ActivityEvent activityEvent_Start = await this.activityEventService.CreateActivityEvent(job.Id, ActivityEventType.Started, lightningConfigurationData.LightningApiUrl);

            // Marks the end of compression and job setup, before the first file.
            await percentCompleteChangedCallback(50);

            for (int i = 0; i < numberOfOriginalDirectoriesAndCompressedFilePaths; i++)
            {
                // With 4 files and i = 1, the report is (int)(0.25 × 0.5 × 100) + 50 = 62. The
                // last file starts at 87, and 100 is reported only after the loop.
                await percentCompleteChangedCallback((int)(((double)i / (double)numberOfOriginalDirectoriesAndCompressedFilePaths) * 0.5 * 100) + 50);  // leave the last 50% for the actual file upload

                var originalDirectoryFileMetadata = originalDirectoriesAndCompressedFilePaths[i];
                string sourceFilePath = originalDirectoryFileMetadata.SourcePath;
                string compressedFilePath = originalDirectoryFileMetadata.CompressedFilePath;
                // Passes the recorded extension filter to the directory hash.
                string[] filterUsed = originalDirectoryFileMetadata.ExtensionFilterUsed.ToArray();

                LocalHashInfo localHashInfo;
                // A source path that is a directory gets a directory hash over the filtered files;
                // a single file gets a file hash.
                if (Directory.Exists(sourceFilePath))
                {
                    localHashInfo = hashService.GetDirectoryHash(sourceFilePath, filterUsed);
                }
                else if (File.Exists(sourceFilePath))
                {
                    localHashInfo = hashService.GetFileHash(sourceFilePath);
                }
                else
                {
                    // Aborts the whole upload. Remaining files are skipped, and no Completed event
                    // is sent.
                    throw new FileNotFoundException(sourceFilePath);
                }

                var compressedFileInfo = new FileInfo(compressedFilePath);

                // Each file gets its own InProgress event describing source, hash, compressed path
                // and size. Its Id and definition Id go to the upload and metadata calls.
                ActivityEvent activityEvent_UploadStart = await this.activityEventService.CreateActivityEvent(job.Id, ActivityEventType.InProgress, lightningConfigurationData.LightningApiUrl,
                    JsonSerializer.Serialize(new { sourcePath = sourceFilePath, localHashInfo, compressedPath = compressedFilePath, length = compressedFileInfo.Length }, new JsonSerializerOptions { PropertyNameCaseInsensitive = true }));

                await fileUploadService.UploadFileInChunksAsync(recordInformationForUpload, job.Id, compressedFilePath, localHashInfo.Hash, activityEvent_UploadStart.Id, activityEvent_UploadStart.ActivityDefinitionId, lightningConfigurationData, companyId);

                // Keyed by source path; a repeated source path overwrites the earlier hash.
                pathsAndHashesUploaded[sourceFilePath] = localHashInfo.Hash;
            }


            // Sent only when every file in the loop has uploaded without throwing.
            await activityEventService.CreateActivityEvent(job.Id, ActivityEventType.Completed, lightningConfigurationData.LightningApiUrl);
            await percentCompleteChangedCallback(100);

            logger.LogInformation("Finished FabricationConfigurationUploadService.UploadFabricationDatabaseAsync (before return)");

            return pathsAndHashesUploaded;
        }
    }
}
