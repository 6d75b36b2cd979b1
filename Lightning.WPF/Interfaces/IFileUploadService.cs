/*
 * Contract for uploading one file in chunks for a job, passing its hash, activity event and
 * definition ids, configuration data and company id.
 */
using Lightning.WPF.Models;
using System.Threading.Tasks;

namespace Lightning.WPF.Interfaces
{
    public interface IFileUploadService
    {
        Task UploadFileInChunksAsync
        (
            RecordUploadInformation recordInformationForUpload,
            int jobId,
            string filePath,
            string hash,
            int activityEventId,
            int activityDefinitionId,
            LightningConfigurationData lightningConfigurationData,
            string companyId
        );
    }
}
