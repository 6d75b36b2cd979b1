/*
 * Declares building a blob path from group and file name, and company-scoped blob upload and
 * delete.
 */
namespace Lightning.WPF.Interfaces
{
    public interface IAzureBlobService
    {
        string BuildBlobPath(string fileGroupName, string fileName);
        Task DeleteAsync(Guid companyGuid, string blobPath, string apiServiceUrl);
        Task UploadAsync(Guid companyGuid, string blobPath, Stream stream, string apiServiceUrl);
    }
}
