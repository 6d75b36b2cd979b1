/*
 * Plain settings holder for blob transfers: account URL, chunk size, retry count, delay and
 * timeout, SAS blob path and its expiry.
 */
using System;

namespace Lightning.WPF.Models;

public class BlobSasConfig {
    public string? AccountUrl { get; set; }
    public int ChunkSize { get; set; }
    public int MaxRetries { get; set; }
    public int RetryDelaySeconds { get; set; }
    public int RetryTimeoutMinutes { get; set; }
    public string? SasBlobPath { get; set; }
    public DateTime SasExpirationDT { get; set; }
}
