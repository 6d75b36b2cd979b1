using System.Text;
using System.Web;
using Azure.Storage.Blobs.Specialized;
using Lightning.WPF.Interfaces;
using Lightning.WPF.Models;
using Microsoft.Extensions.Logging;

namespace Lightning.WPF.Services;

/// <summary>
/// Sends blobs to storage through a SAS address that the web service hands out for each blob.
/// </summary>
public class AzureBlobService : IAzureBlobService
{
    private readonly INetworkService networkService;
    private readonly ILogger logger;

    public AzureBlobService(
        INetworkService networkService,
        ILogger logger)
    {
        this.networkService = networkService;
        this.logger = logger;
    }

    public string BuildBlobPath(string fileGroupName, string fileName) => $"{fileGroupName}/{fileName}";

    public async Task DeleteAsync(Guid companyGuid, string blobPath, string apiServiceUrl)
    {
        logger.LogInformation($"Started {nameof(AzureBlobService)}.{nameof(DeleteAsync)} for {blobPath}");
        (_, BlockBlobClient blobClient) = await GetSasBlobClientAsync(companyGuid, blobPath, apiServiceUrl);
        await blobClient.DeleteIfExistsAsync();
        logger.LogInformation($"Finished {nameof(AzureBlobService)}.{nameof(DeleteAsync)} for {blobPath}");
    }

    /// <summary>
    /// Stages the stream ChunkSize bytes a block, then commits the blocks in order as the blob.
    /// </summary>
    public async Task UploadAsync(Guid companyGuid, string blobPath, Stream stream, string apiServiceUrl)
    {
        logger.LogInformation($"Started {nameof(AzureBlobService)}.{nameof(UploadAsync)} for {blobPath}");
        (BlobSasConfig sasConfig, BlockBlobClient blobClient) = await GetSasBlobClientAsync(companyGuid, blobPath, apiServiceUrl);

        List<string> blockIds = [];
        byte[] buffer = new byte[sasConfig.ChunkSize];
        int bytesRead;
        while ((bytesRead = await stream.ReadAtLeastAsync(buffer, buffer.Length, throwOnEndOfStream: false)) > 0)
        {
            // Block ids must all have the same length, so the index is padded.
            string blockId = Convert.ToBase64String(Encoding.UTF8.GetBytes(blockIds.Count.ToString("d6")));
            await StageBlockWithRetriesAsync(blobClient, blockId, buffer, bytesRead, sasConfig);
            blockIds.Add(blockId);
        }

        await blobClient.CommitBlockListAsync(blockIds);
        logger.LogInformation($"Finished {nameof(AzureBlobService)}.{nameof(UploadAsync)} for {blobPath}: {blockIds.Count} blocks");
    }

    /// <summary>
    /// A failed block is tried again up to MaxRetries times, RetryDelaySeconds apart, until
    /// RetryTimeoutMinutes have passed since its first try; then the last error is thrown.
    /// </summary>
    private async Task StageBlockWithRetriesAsync(BlockBlobClient blobClient, string blockId, byte[] buffer, int count, BlobSasConfig sasConfig)
    {
        DateTime giveUpAtUtc = DateTime.UtcNow.AddMinutes(sasConfig.RetryTimeoutMinutes);
        for (int retry = 0; ; retry++)
        {
            try
            {
                using var blockStream = new MemoryStream(buffer, 0, count, writable: false);
                await blobClient.StageBlockAsync(blockId, blockStream);
                return;
            }
            catch (Exception e) when (retry < sasConfig.MaxRetries && DateTime.UtcNow < giveUpAtUtc)
            {
                logger.LogWarning($"{nameof(AzureBlobService)}.{nameof(StageBlockWithRetriesAsync)} retry {retry + 1} of block {blockId}: {e.Message}");
                await Task.Delay(TimeSpan.FromSeconds(sasConfig.RetryDelaySeconds));
            }
        }
    }

    private async Task<(BlobSasConfig, BlockBlobClient)> GetSasBlobClientAsync(Guid companyGuid, string blobPath, string apiServiceUrl)
    {
        string uri = $"{apiServiceUrl}/api/blob/sasconfig?companyGuid={HttpUtility.UrlEncode(companyGuid.ToString())}&blobPath={HttpUtility.UrlEncode(blobPath)}";
        BlobSasConfig sasConfig = await networkService.MakeNetworkRequestAsync<BlobSasConfig>(uri, HttpMethod.Get);
        return (sasConfig, new BlockBlobClient(new Uri(sasConfig.AccountUrl + "/" + sasConfig.SasBlobPath)));
    }
}
