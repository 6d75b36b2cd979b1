/*
 * Fetches the server's file metadata for one company and an optional file group, and turns each
 * record into a ServerHashInfo with file name, hash, group and a local-time timestamp. The single
 * method builds the query URL, asks the network service for a list of FileMetadata_GET, and maps
 * each entry in order. Any exception from the request or the mapping is logged and swallowed.
 * Callers then get an empty list, so a failed call looks the same as a server that returned
 * nothing.
 */
using Lightning.WPF.Interfaces;
using Lightning.WPF.Models;
using Microsoft.Extensions.Logging;
using System.Web;

namespace Lightning.WPF.Services
{
    public class FabricationConfigurationServerHashInformationService : IFabricationConfigurationServerHashInformationService
    {
        private readonly INetworkService networkService;
        private readonly ILogger logger;

        public FabricationConfigurationServerHashInformationService(
            INetworkService networkService,
            ILogger logger)
        {
            this.networkService = networkService;
            this.logger = logger;
        }

        /// <summary>
        /// Returns a new list on every path and never null. It is empty when the response is null
        /// or empty, or when anything inside the try throws.
        /// </summary>
        public async Task<List<ServerHashInfo>> GetServerConfigurationHashesAsync(string lightningAPIServerURL, string companyId, string? fileGroupName = null)
        {
            List<ServerHashInfo> result = new List<ServerHashInfo>();
            logger.LogInformation("Started FabricationConfigurationServerHashInformationService.GetServerConfigurationHashesAsync");
            try
            {
                logger.LogInformation($"From {nameof(FabricationConfigurationServerHashInformationService)}.{nameof(GetServerConfigurationHashesAsync)}: fileGroupName is {fileGroupName}");
                // A null fileGroupName encodes to null, which interpolates as an empty string. The
                // query then carries "fileGroupName=" with no value.
                var encodedFileGroupName = HttpUtility.UrlEncode(fileGroupName);
                var encodedCompanyId = HttpUtility.UrlEncode(companyId);
                string uri = $"{lightningAPIServerURL}/api/filemetadata?companyGuid={encodedCompanyId}&fileGroupName={encodedFileGroupName}";
                List<FileMetadata_GET>? fileMetadata_GETs = await networkService.MakeNetworkRequestAsync<List<FileMetadata_GET>>(uri, System.Net.Http.HttpMethod.Get);
                var tempList = new List<ServerHashInfo>();

                // A null response and an empty response both leave tempList empty.
                if (fileMetadata_GETs != null && fileMetadata_GETs.Any())
                {
                    foreach (var filemetadata in fileMetadata_GETs)
                    {
                        // UpdatedDT counts only when it has a value other than DateTime.MinValue.
                        // For example, a record with UpdatedDT null and CreatedDT 2:00 UTC is
                        // stamped from CreatedDT.
                        DateTime dateTimeToConvert = (filemetadata.UpdatedDT.HasValue && !filemetadata.UpdatedDT.Value.Equals(DateTime.MinValue))
                            ? filemetadata.UpdatedDT.Value : filemetadata.CreatedDT;
                        // ToLocalTime treats a value whose Kind is Unspecified as UTC and leaves a
                        // Local value unchanged. The stamp handed on is therefore in the machine's
                        // time zone.
                        DateTime localDateTime = dateTimeToConvert.ToLocalTime();

                        tempList.Add(new ServerHashInfo
                        {
                            TargetFileName = filemetadata.FileName,
                            Hash = filemetadata.FileHash,
                            UpdatedDT = localDateTime,
                            FileGroupName = filemetadata.FileGroupName,
                            FileGroupId = filemetadata.FileGroupId
                        });
                    }
                }

                // The result is replaced only after every record has mapped, so an exception
                // partway through never returns a partial list.
                result = tempList;
            }
            catch (Exception ex)
            {
                logger.LogError($"Caught exception {nameof(FabricationConfigurationServerHashInformationService)}.{nameof(GetServerConfigurationHashesAsync)} {ex.Message}{Environment.NewLine}{ex.StackTrace}");
            }

            logger.LogInformation("Finished FabricationConfigurationServerHashInformationService.GetServerConfigurationHashesAsync (before return)");

            return result;
        }
    }
}
