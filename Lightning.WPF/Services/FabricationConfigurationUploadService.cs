/*
 * Drives a fabrication configuration upload for one data grid record. It gathers the path,
 * description, group, dictionary file and locale for the record and for each record that shares
 * its data. It then compresses the source folders, registers a job and uploads each compressed
 * file with its hash. Progress reaches the grid through a callback: compression maps onto 0–50
 * percent and uploading onto 50–100, and the base record and its sharing records are updated
 * together. Activity events mark the job started, carry a file manifest and per-file details, and
 * finally mark it completed, with a debug-info JSON blob uploaded just before completion.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

using Lightning.WPF.Enums;
using Lightning.WPF.Interfaces;
using Lightning.WPF.Models;

using Microsoft.Extensions.Logging;

namespace Lightning.WPF.Services
{
    /// <summary>
    /// Service class which encapsulates all functionality for uploading, checking for changes, file compression, etc
    /// </summary>
    public class FabricationConfigurationUploadService : IFabricationConfigurationUploadService
    {
        private readonly IFabricationConfigurationCompressionService fabricationConfigurationCompressionService;
        private readonly IHashService hashService;
	private readonly IJobService jobService;
	private readonly IActivityEventService activityEventService;
	private readonly IFileUploadService fileUploadService;
        private readonly ILogger logger;
	private readonly IDebugInfoService debugInfoService;
	/// <summary>
	/// Used here only for the debug-info blob; per-file blob uploads go through fileUploadService.
	/// </summary>
	private readonly IAzureBlobService azureBlobService;

        public FabricationConfigurationUploadService(
            IFabricationConfigurationCompressionService fabricationConfigurationCompressionService,
            IHashService hashService,
            IJobService jobService, IActivityEventService activityEventService,
            IFileUploadService fileUploadService, IDebugInfoService debugInfoService, IAzureBlobService azureBlobService, ILogger logger)
        {
            this.fabricationConfigurationCompressionService = fabricationConfigurationCompressionService;
            this.hashService = hashService;
            this.jobService = jobService;
            this.activityEventService = activityEventService;
            this.fileUploadService = fileUploadService;
            this.debugInfoService = debugInfoService;
            this.azureBlobService = azureBlobService;
            this.logger = logger;
        }

        /// <param name="sourceRecord">The record in the configuration upload tab's data grid which is corresponding to the data being uploaded</param>
        /// <param name="uploadAllFiles">Upload all files or a partial upload?</param>
        /// <param name="lightningConfigurationData">The current settings in the UI which are used during uploads</param>
        public async Task UploadConfigurationAsync(
            DataGridItemsSourceRecord sourceRecord, bool uploadAllFiles,
            LightningConfigurationData lightningConfigurationData)
        {
            // This throws ArgumentOutOfRangeException unless sourceRecord is its own
            // BaseSamePathRecord. An empty path stops the upload before anything is compressed or
            // sent.
            RecordUploadInformation recordInformationForUpload = GetRecordInformationForUpload(sourceRecord);
            if (string.IsNullOrEmpty(recordInformationForUpload.Path))
                throw new Exception("Path was empty.");
            List<string> fileNamesForPartialUpload = null;
            // The map ini file forces a full upload unless it is the only pending file and the
            // record asks for a map-ini-only upload. For example, pending files parts.zip and
            // db_essentials_file_map.ini.zip give a count of 2, so uploadAllFiles becomes true.
            // DB_Essentials_File_Map.ini.zip alone with ForceUploadMapIniOnly set keeps the
            // partial upload, since names are lowercased before comparing.
            if (sourceRecord.FilesNeedingUploaded?.Any(fn => fn.ToLower().Equals("db_essentials_file_map.ini.zip")) == true)
            {
                if (sourceRecord.FilesNeedingUploaded.Count != 1 ||
                    !sourceRecord.ForceUploadMapIniOnly)
                {
                    uploadAllFiles = true;
                }
            }
            // When FilesNeedingUploaded is null, a partial upload passes a null list, the same
            // value a full upload passes.
            if (!uploadAllFiles)
                fileNamesForPartialUpload = sourceRecord.FilesNeedingUploaded;
            Dictionary<string, string> pathsAndHashesUploaded = null;
            try
            {
		// Each progress report is routed through HandlePercentCompleteMessage so it lands on this
		// record and its sharing records.
		Func<int, Task> percentCompleteChangedCallback = async percentComplete => HandlePercentCompleteMessage(percentComplete, recordInformationForUpload.FileGroupName, sourceRecord);                        
		pathsAndHashesUploaded = await UploadFabricationDatabaseAsync(recordInformationForUpload, uploadAllFiles ? null : fileNamesForPartialUpload, lightningConfigurationData, sourceRecord.CompanyId, sourceRecord.CompanyName, percentCompleteChangedCallback, sourceRecord);
            }
            catch (Exception exc)
            {
                // Any failure during the upload, including a source path that no longer exists, is
                // logged here. Because pathsAndHashesUploaded then stays null, it surfaces as the
                // generic exception below.
                logger.LogError("Caught exception {className}.{methodName} {message}{newLine}{stackTrace}", nameof(FabricationConfigurationUploadService), nameof(UploadConfigurationAsync), exc.Message, Environment.NewLine, exc.StackTrace);
            }
            if (pathsAndHashesUploaded == null)
            {
                throw new Exception("Failed to get pathsAndHashesUploaded");
            }
        }

	/// <summary>
	/// Copies the per-record values that the file metadata POST later sends. DictionaryFilePath is
	/// null when the content item or its folder is missing. Otherwise it is the folder joined with
	/// diction.ary using forward slashes, so C:\Fab\Dict becomes C:/Fab/Dict/diction.ary.
	/// </summary>
	private void PopulateRecordUploadInformation(RecordUploadInformation recordUploadInformation, DataGridItemsSourceRecord sourceRecord)
	{
            recordUploadInformation.Path                    = sourceRecord.GetPath();
            recordUploadInformation.Description             = sourceRecord.GetDescription();
            recordUploadInformation.FileGroupName           = sourceRecord.GetFileGroupName();
            recordUploadInformation.DictionaryFilePath      = string.IsNullOrEmpty(sourceRecord?.ContentItem?.DictionAryFileFolder) ? null : Path.Combine(sourceRecord.ContentItem.DictionAryFileFolder, "diction.ary").Replace("\\", "/");
            recordUploadInformation.LocaleId                = sourceRecord.LocaleId;
            recordUploadInformation.User                    = sourceRecord.User;
	}
        
        private RecordUploadInformation GetRecordInformationForUpload(DataGridItemsSourceRecord sourceRecord)
        {
            if (sourceRecord.BaseSamePathRecord != sourceRecord)
                // This is a mechanism for ensuring that this method is called with a sourceRecord upon which GetRecordInformationForUpload was not invoked with a non-base SourceRecord
                throw new ArgumentOutOfRangeException("sourceRecord", "sourceRecord passed into GetRecordInformationForUpload should be the same object which is referenced by its own BaseSamePathRecord");
            RecordUploadInformation recordUploadInformation = new RecordUploadInformation();
            PopulateRecordUploadInformation(recordUploadInformation, sourceRecord);
            // Each record sharing data with the base gets its own upload information, nested under
            // the base so one metadata POST can describe every sharing configuration.
            foreach (var x in sourceRecord.SharedDataOtherSourceRecords)
            {
                var recordUploadInformationForOtherRecord = new RecordUploadInformation();
                PopulateRecordUploadInformation(recordUploadInformationForOtherRecord, x);
                recordUploadInformation.SharedDataOtherRecordUploadInformationIfBaseConfiguration.Add(recordUploadInformationForOtherRecord);
            }
            return recordUploadInformation;
        }

        /// <summary>
        /// Dispatcher.Invoke blocks until the UI thread has set the value, so record properties are
        /// only changed on the thread that owns the application. Every sharing record shows the
        /// same percentage as the base.
        /// </summary>
        private async void HandlePercentCompleteMessage(int percentComplete, string fileGroupNameBeingUploaded, DataGridItemsSourceRecord sourceRecordForDataBeingUploaded)
        {
	    Application.Current.Dispatcher.Invoke(() =>
	    {
                sourceRecordForDataBeingUploaded.UploadPercentComplete = percentComplete;
	        sourceRecordForDataBeingUploaded.SharedDataOtherSourceRecords.ForEach(r => r.UploadPercentComplete = percentComplete);
	    });
        }

        /// <summary>
        /// Uploads fabrication database folder
        /// </summary>
        /// <param name="fileNamesForPartialUpload">If list is not supplied, all files will be uploaded. Otherwise, only filenames in list will be uploaded.</param> 
        /// <param name="percentCompleteChangedCallback">Callback function with an integer parameter percentComplete</param>
        /// Returns list of files uploaded and corresponding list of hashes for the files
        public async Task<Dictionary<string, string>> UploadFabricationDatabaseAsync(
            RecordUploadInformation recordInformationForUpload, List<string> fileNamesForPartialUpload, LightningConfigurationData lightningConfigurationData, string companyId, string companyName, Func<int, Task> percentCompleteChangedCallback, DataGridItemsSourceRecord sourceRecord)
        {
	    logger.LogInformation("Started {className}.{methodName}", nameof(FabricationConfigurationUploadService), nameof(UploadFabricationDatabaseAsync));
            Dictionary<string, string> pathsAndHashesUploaded = new Dictionary<string, string>();
            // Progress is reset to 0 before compression begins.
            await percentCompleteChangedCallback(0);
            logger.LogInformation($"Upload starting. DebugMode={lightningConfigurationData?.DebugMode}");

            #region Fabrication database file compression
            // Compress the fabrication database files
            List<CompressedFileMetadata> originalDirectoriesAndCompressedFilePaths =
                await fabricationConfigurationCompressionService.CreateCompressedFilesForFabricationDatabaseAsync(
                        recordInformationForUpload.Path,
                        recordInformationForUpload.DictionaryFilePath,
                        recordInformationForUpload.FileGroupName,
                        fileNamesForPartialUpload,
                        async percentComplete => await percentCompleteChangedCallback((int)(percentComplete * 0.5))
                    );
            // The total size of all compressed files is sent when creating the job. The dictionary
            // is keyed by compressed path, so two entries with the same compressed path would make
            // ToDictionary throw.
            long totalCompressedSize = originalDirectoriesAndCompressedFilePaths.ToDictionary(
                    compressedFileMetadata => compressedFileMetadata.CompressedFilePath,
                    compressedFileMetadata => new FileInfo(compressedFileMetadata.CompressedFilePath)
                ).Sum(pathAndFileInfo => pathAndFileInfo.Value.Length);
            #endregion

            // The job Id ties every later activity event and file upload together.
            Job job = await jobService.CreateJob(recordInformationForUpload.Description, totalCompressedSize, recordInformationForUpload.User, lightningConfigurationData.LightningApiUrl, companyName);

	    // Started is recorded before any file is uploaded.
	    await activityEventService.CreateActivityEvent(job.Id, ActivityEventType.Started, lightningConfigurationData.LightningApiUrl);
	    try
	    {
		// The manifest lists only compressed file names, not full paths, plus the group. A failure
		// here is logged and the upload continues.
		var manifestPayload = new
		{
		   Files = originalDirectoriesAndCompressedFilePaths.Select(m => Path.GetFileName(m.CompressedFilePath)).ToList(),
		   FileGroupName = recordInformationForUpload.FileGroupName
		};
		await activityEventService.CreateActivityEvent(job.Id, ActivityEventType.InProgress, lightningConfigurationData.LightningApiUrl,
		                                              JsonSerializer.Serialize(manifestPayload, new JsonSerializerOptions(){ PropertyNameCaseInsensitive = true}));
	    }
	    catch (Exception exc)
	    {
                logger.LogError("Caught exception {className} manifest preview {message}{newLine}{stackTrace}",
		                nameof(FabricationConfigurationUploadService),
                                exc.Message, Environment.NewLine, exc.StackTrace);
	    }
            await percentCompleteChangedCallback(50);
            // Uploading fills the second half: percent = i / count * 50 + 50, reported before each
            // file. With 4 files, index 1 reports (int)(0.25 * 50) + 50 = 62; the final 100 is
            // sent only after all files.
            int completionPercentagePerFile = 50;
            for (int i = 0; i < originalDirectoriesAndCompressedFilePaths.Count; ++i)
            {
                var percentComplete = (int)(((double)i / originalDirectoriesAndCompressedFilePaths.Count) * completionPercentagePerFile) +
                                          (100 - completionPercentagePerFile);
                await percentCompleteChangedCallback(percentComplete);
                
		var conf = originalDirectoriesAndCompressedFilePaths[i];
		string sourcePath = conf.SourcePath;
		string compressedPath = conf.CompressedFilePath;
		string[] filter = conf.ExtensionFilterUsed.ToArray();
		LocalHashInfo hash;
		// A source may be a folder, hashed with the same extension filter used to compress it, or
		// a single file. A path that no longer exists throws FileNotFoundException, which ends the
		// whole upload.
		if (Directory.Exists(sourcePath))
		{
		    hash = hashService.GetDirectoryHash(sourcePath, filter);
		}
		else if (File.Exists(sourcePath))
		{
		    hash = hashService.GetFileHash(sourcePath);
		}
		else
		{
                    throw new FileNotFoundException(sourcePath);
		}
		var bytes = new FileInfo(compressedPath).Length;	

		var activityEventPayload = new
		{
		   sourcePath = sourcePath,
		   localHashInfo = hash,
		   compressedFilePath = compressedPath,
		   bytes = bytes
		};
		// Each file gets its own InProgress event describing the source, hash, compressed path and
		// size. The event's Id and ActivityDefinitionId are passed on so the file's metadata POST
		// references this event.
		var activityEvent = await activityEventService.CreateActivityEvent(job.Id, ActivityEventType.InProgress, lightningConfigurationData.LightningApiUrl,
		                                                                   JsonSerializer.Serialize(activityEventPayload, new JsonSerializerOptions(){ PropertyNameCaseInsensitive = true}));
		await fileUploadService.UploadFileInChunksAsync(recordInformationForUpload, job.Id, compressedPath, hash.Hash, activityEvent.Id, activityEvent.ActivityDefinitionId, lightningConfigurationData, companyId);
		// Keyed by source path, so a source appearing twice keeps the hash of its later upload.
		pathsAndHashesUploaded[sourcePath] = hash.Hash;
            }

            try
            {
                // Debug info is uploaded as a lowercased blob named debug_<group>_<UTC
                // yyyyMMdd_HHmmss>.json, and its name is recorded in an event. Any failure here is
                // logged and does not stop the job from being marked completed.
                var payload = await debugInfoService.CollectAsync(sourceRecord);
                var json = debugInfoService.Serialize(payload);
                var fileName = $"debug_{recordInformationForUpload.FileGroupName}_{DateTime.UtcNow:yyyyMMdd_HHmmss}.json".ToLower();
                var blobPath = azureBlobService.BuildBlobPath(recordInformationForUpload.FileGroupName, fileName);
                using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(json)))
                {
                    await azureBlobService.UploadAsync(new System.Guid(companyId), blobPath, stream, lightningConfigurationData.LightningApiUrl);
                }
                await activityEventService.CreateActivityEvent(job.Id, ActivityEventType.InProgress, lightningConfigurationData.LightningApiUrl,
                    JsonSerializer.Serialize(new { fileName }, new JsonSerializerOptions(){ PropertyNameCaseInsensitive = true }));
            }
            catch (Exception exc)
            {
                logger.LogError("Caught exception {className} auto debug upload {message}{newLine}{stackTrace}", nameof(FabricationConfigurationUploadService), exc.Message, Environment.NewLine, exc.StackTrace);
            }

            // Completed and 100 percent are reached only when every file uploaded without an
            // exception.
            await activityEventService.CreateActivityEvent(job.Id, ActivityEventType.Completed, lightningConfigurationData.LightningApiUrl);
	    await percentCompleteChangedCallback(100);
	    logger.LogInformation("Finished {className}.{methodName} (before return)", nameof(FabricationConfigurationUploadService), nameof(UploadFabricationDatabaseAsync));
	    return pathsAndHashesUploaded;
        }
    }	
}
