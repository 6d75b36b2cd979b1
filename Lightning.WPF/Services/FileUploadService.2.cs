/*
 * Sends one compressed configuration file to blob storage and then posts its metadata to the API.
 * UploadFileInChunksAsync deletes any blob at the target path, uploads the file stream, and calls
 * SendFileMetadataAsync. That call links the file to the job and activity event and lists the
 * records sharing its data. Blob errors propagate to the caller. Metadata errors are reported to
 * telemetry and swallowed.
 */
using Azure.Storage.Blobs;
using Azure.Storage.Blobs.Models;
using Lightning.Credentials;
using Lightning.WPF.Enums;
using Lightning.WPF.Interfaces;
using Lightning.WPF.Models;
using Microsoft.Extensions.Logging;
using System;
using System.IO;
using System.Text.Json;
using System.Web;

namespace Lightning.WPF.Services
{
    public class FileUploadService : IFileUploadService
    {
        private readonly IAzureBlobService _azureBlobService;
        private readonly ILogger _logger;
        private readonly INetworkService _networkService;
        private readonly ITelemetryService _telemetryService;

        public FileUploadService(
            IAzureBlobService azureBlobService,
            ILogger logger,
            INetworkService networkService,
            ITelemetryService telemetryService)
        {
            _azureBlobService = azureBlobService;
            _logger = logger;
            _networkService = networkService;
            _telemetryService = telemetryService;
        }

        /// <summary>
        /// The file goes up through a single UploadAsync call with the whole stream. The blob is
        /// named from the file group and the lower-cased file name.
        /// </summary>
        public async Task UploadFileInChunksAsync(
            RecordUploadInformation recordInformationForUpload,
            int jobId,
            string filePath,
            string hash,
            int activityEventId,
            int activityDefinitionId,
            LightningConfigurationData lightningConfigurationData,
            string companyId)
        {
            _logger.LogInformation($"Started {nameof(FileUploadService)}.{nameof(UploadFileInChunksAsync)}");
            // companyId must parse as a GUID; otherwise this throws FormatException before any
            // blob is touched.
            Guid companyGuid = new(companyId);
            // The file name is lower-cased, so the blob name and the metadata name always use
            // lower case.
            string fileName = Path.GetFileName(filePath).ToLower();
            string blobPath = _azureBlobService.BuildBlobPath(recordInformationForUpload.FileGroupName, fileName);
            // Deletes the existing blob first, so a failed upload after this point leaves no blob
            // at that path.
            await _azureBlobService.DeleteAsync(companyGuid, blobPath, lightningConfigurationData.LightningApiUrl);
            // FileShare.ReadWrite lets the file be opened even while another process holds it open
            // for writing.
            using (var fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                await _azureBlobService.UploadAsync(companyGuid, blobPath, fileStream, lightningConfigurationData.LightningApiUrl);
            }

            // Metadata is sent only after the blob upload returns without throwing.
            await SendFileMetadataAsync(recordInformationForUpload, jobId, activityEventId, activityDefinitionId, fileName, hash, companyId, lightningConfigurationData);

            _logger.LogInformation($"Finished {nameof(FileUploadService)}.{nameof(UploadFileInChunksAsync)}");
        }

        /// <summary>
        /// Posts the file's metadata to the API endpoint with the activity event and definition
        /// Ids. It returns true on every path, including after a failure.
        /// </summary>
        private async Task<bool> SendFileMetadataAsync(RecordUploadInformation recordInformationForUpload, int jobId, int activityEventId, int activityDefinitionId, string fileName, string fileHash, string companyId, LightningConfigurationData lightningConfigurationData)
        {
            _logger.LogInformation($"Started {nameof(FileUploadService)}.{nameof(SendFileMetadataAsync)}");
            // The metadata Id is the InProgress activity event's Id. Shared records contribute
            // their display name, group and locale.
            FileMetadata_POST fileMetadata_POST = new()
            {
                Id = activityEventId,
                JobId = jobId,
                CompanyGuid = new Guid(companyId),
                ValrelioFileType = ValrelioFileType.FabricationConfiguration,
                StartUploadDT = DateTime.UtcNow,
                FileGroupName = recordInformationForUpload.FileGroupName,
                DisplayName = recordInformationForUpload.Description,
                FileName = fileName,
                FileHash = fileHash,
                SourceSystemId = 30,
                LocaleId = recordInformationForUpload.LocaleId,
                SharedFabricationConfigurationUploadInformation = recordInformationForUpload.SharedDataOtherRecordUploadInformationIfBaseConfiguration.Select(x => new FabricationConfigurationUploadInformation()
                {                    
                    DisplayName = x.Description,
                    FileGroupName = x.FileGroupName,
                    LocaleId = x.LocaleId
                }).ToList()
            };
            try
            {
                string uri = $"{lightningConfigurationData.LightningApiUrl}/api/file/metadata?activityEventId={activityEventId}&activityDefinitionId={activityDefinitionId}";
                await _networkService.MakeNetworkRequestAsync<string>(uri, System.Net.Http.HttpMethod.Post, fileMetadata_POST);
            }
            catch (Exception ex)
            {
                // A failure here is reported to telemetry with the job and event Ids and is not
                // rethrown, so the upload still counts as done.
                await _telemetryService.LogMessageAsync($"{recordInformationForUpload.FileGroupName} - Error uploading metadata for {fileName}: {ex.Message}", TelemetryType.Error, activityEventId, activityDefinitionId, jobId, lightningConfigurationData.LightningApiUrl);
            }
            
            _logger.LogInformation($"Finished {nameof(FileUploadService)}.{nameof(SendFileMetadataAsync)} (before return)");
            return true;
        }
    }
}
