/*
 * Uploads one compressed configuration file to blob storage for a company and then posts its
 * metadata to the Lightning API. The blob path comes from the file group and the lowercased file
 * name. Any existing blob at that path is deleted first, and then the whole file stream is
 * uploaded in a single call. The metadata POST links the file to its job, its activity event and
 * the configurations that share its data.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.IO;
using System.Threading.Tasks;

using Lightning.WPF.Interfaces;
using Lightning.WPF.Models;

using Microsoft.Extensions.Logging;
using Lightning.WPF.Enums;

namespace Lightning.WPF.Services
{
    public class FileUploadService : IFileUploadService
    {
        private readonly IAzureBlobService _azureBlobService;
        private readonly ILogger _logger;
        private readonly INetworkService _networkService;
	private readonly ITelemetryService _telemetryService;

	public FileUploadService(IAzureBlobService azureBlobService, ILogger logger, INetworkService networkService, ITelemetryService telemetryService)
        {
            _azureBlobService = azureBlobService;
            _logger = logger;
            _networkService = networkService;
	    _telemetryService = telemetryService;
        }

        public async Task UploadFileInChunksAsync(RecordUploadInformation recordInformationForUpload, int jobId, string filePath, string hash, int activityEventId, int activityDefinitionId, LightningConfigurationData lightningConfigurationData, string companyId)
        {
	    _logger.LogInformation("Started {className}.{methodName}", nameof(FileUploadService), nameof(UploadFileInChunksAsync));
	    // new Guid throws FormatException if companyId is not a GUID, before anything is deleted
	    // or uploaded.
	    var companyGuid = new System.Guid(companyId);
	    var fileName = Path.GetFileName(filePath).ToLower();
	    var blobPath = _azureBlobService.BuildBlobPath(recordInformationForUpload.FileGroupName, fileName);
	    // Deleting before uploading means a failure during the upload leaves the previous blob at
	    // this path already removed.
	    await _azureBlobService.DeleteAsync(companyGuid, blobPath, lightningConfigurationData.LightningApiUrl);
	    // FileShare.ReadWrite lets the file be opened even while another handle holds it open for
	    // reading or writing.
	    using (var fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
	    {
	        await _azureBlobService.UploadAsync(companyGuid, blobPath, fileStream, lightningConfigurationData.LightningApiUrl);
	    }
	    await SendFileMetadataAsync(recordInformationForUpload, jobId, activityEventId, activityDefinitionId, fileName, hash, companyId, lightningConfigurationData);
            _logger.LogInformation("Finished {className}.{methodName}", nameof(FileUploadService), nameof(UploadFileInChunksAsync));
        }

        private async Task<bool> SendFileMetadataAsync(
	    RecordUploadInformation recordInformationForUpload, int jobId, int activityEventId, int activityDefinitionId, 
            string fileName, string fileHash, string companyId, LightningConfigurationData lightningConfigurationData)
        {
            _logger.LogInformation("Started {className}.{methodName}", nameof(FileUploadService), nameof(SendFileMetadataAsync));
            // Id carries the activity event Id. The shared list turns each sharing record's
            // description, group and locale into one entry.
            var fileMetadata = new FileMetadata_POST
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
		SharedFabricationConfigurationUploadInformation = recordInformationForUpload.SharedDataOtherRecordUploadInformationIfBaseConfiguration.Select(x => new FabricationConfigurationUploadInformation
		{ DisplayName = x.Description, FileGroupName = x.FileGroupName, LocaleId = x.LocaleId }).ToList()
            };

            try
            {
                // The event and definition Ids travel in the query string, while the metadata
                // object is the request body.
                string requestUri = $"{lightningConfigurationData.LightningApiUrl}/api/file/metadata?activityEventId={activityEventId}&activityDefinitionId={activityDefinitionId}";
                await _networkService.MakeNetworkRequestAsync<string>(requestUri, httpMethod: HttpMethod.Post, fileMetadata);
            }
            catch (Exception exc)
            {
		// A failed POST is not rethrown. It is reported to telemetry with the group, file name and
		// message, and the uploaded blob stays in place.
		await _telemetryService.LogMessageAsync($"{recordInformationForUpload.FileGroupName} - Error uploading metadata for {fileName}: {exc.Message}", TelemetryType.Error,
                                                activityEventId, activityDefinitionId, jobId, lightningConfigurationData.LightningApiUrl);
            }
            _logger.LogInformation("Finished {className}.{methodName} (before return)", nameof(FileUploadService), nameof(SendFileMetadataAsync));
            // The result is true on both paths, so a failed POST shows only in telemetry.
            return true;
        }
    }
}
