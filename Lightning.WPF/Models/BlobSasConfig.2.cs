using System;
namespace Lightning.WPF.Models
{
    /// <summary>
    /// Settings for a chunked blob upload with a SAS token; ChunkSize is in bytes and
    /// RetryDelaySeconds is in seconds.
    /// </summary>
    public class BlobSasConfig
    {
        /// <summary>
        /// Endpoint URL for the storage account.
        /// </summary>
        public string AccountUrl { get; set; }

        /// <summary>
        /// Blob chunk size in bytes, used for the block upload
        /// </summary>
        public int ChunkSize { get; set; }

        /// <summary>
        /// Retries before timing out the chunk upload.
        /// </summary>
        public int MaxRetries { get; set; }

        /// <summary>
        /// Seconds to wait before retrying a chunk upload.
        /// </summary>
        public int RetryDelaySeconds { get; set; }

        /// <summary>
        /// Location in storage container for the blob.
        /// </summary>
        public string SasBlobPath { get; set; }

        /// <summary>
        /// UTC time at which the sas upload token will expire.
        /// </summary>
        public DateTime SasExpirationDT { get; set; }

    }
}
