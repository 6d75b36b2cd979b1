/*
 * Fetches the server's file metadata for one company, and optionally one file group, from the
 * Lightning API. It turns each entry into a ServerHashInfo holding the file name, hash, group and
 * a local-time timestamp. The network service performs the GET and the deserialization. Any
 * failure is logged and swallowed, so callers receive an empty list rather than an exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web;

using Lightning.WPF.Interfaces;
using Lightning.WPF.Models;

using Microsoft.Extensions.Logging;

namespace Lightning.WPF.Services
{
    public class FabricationConfigurationServerHashInformationService : IFabricationConfigurationServerHashInformationService
    {
        private readonly INetworkService networkService;
        private readonly ILogger logger;

        public FabricationConfigurationServerHashInformationService(INetworkService networkService, ILogger logger)
        {
            this.networkService = networkService;
            this.logger = logger;
        }

        public async Task<List<ServerHashInfo>> GetServerConfigurationHashesAsync(string lightningAPIServerURL, string companyId, string fileGroupName = null)
        {
            var infoList = new List<ServerHashInfo>();
            logger.LogInformation("Started {className}.{methodName}", nameof(FabricationConfigurationServerHashInformationService), nameof(GetServerConfigurationHashesAsync));
            try
            {
                logger.LogInformation("From {className}.{methodName}: fileGroupName is {fileGroupName}", nameof(FabricationConfigurationServerHashInformationService), nameof(GetServerConfigurationHashesAsync), fileGroupName);
                // UrlEncode returns null for a null input, so leaving out fileGroupName sends an
                // empty fileGroupName value. Encoding stops spaces, ampersands and similar
                // characters in names or ids from breaking the query string.
                string encodedFileGroupName = HttpUtility.UrlEncode(fileGroupName);
                string encodedCompanyId = HttpUtility.UrlEncode(companyId);
                string url = lightningAPIServerURL + "/api/filemetadata?companyGuid=" + encodedCompanyId + "&fileGroupName=" + encodedFileGroupName;
                List<FileMetadata_GET> fileMetadata = await networkService.MakeNetworkRequestAsync<List<FileMetadata_GET>>(requestUri: url, httpMethod: HttpMethod.Get);
                List<ServerHashInfo> apiResponseAsServerInfo = new List<ServerHashInfo>();
                // A null or empty response leaves the result empty instead of failing.
                if (fileMetadata != null && fileMetadata.Any())
                    foreach (var meta in fileMetadata)
                    {
                        // The timestamp prefers UpdatedDT and falls back to CreatedDT when
                        // UpdatedDT is null or DateTime.MinValue, so an entry that was never
                        // edited reports its creation time.
                        DateTime innerDateTime = meta.UpdatedDT.HasValue && meta.UpdatedDT.Value != DateTime.MinValue ? meta.UpdatedDT.Value : meta.CreatedDT;
                        // ToLocalTime treats a value of Unspecified kind as UTC, so server times
                        // are shifted into this machine's time zone.
                        DateTime localDateTime = innerDateTime.ToLocalTime();
                        apiResponseAsServerInfo.Add(new ServerHashInfo() { TargetFileName = meta.FileName, Hash = meta.FileHash, UpdatedDT = localDateTime, FileGroupName = meta.FileGroupName, FileGroupId = meta.FileGroupId });
                    }
                // The result is assigned only after every entry converts, so an exception partway
                // through returns an empty list, not a partial one.
                infoList = apiResponseAsServerInfo;
            }
            catch (Exception exc)
            {
                logger.LogError("Caught exception {className}.{methodName} {message}{newLine}{stackTrace}", nameof(FabricationConfigurationServerHashInformationService), nameof(GetServerConfigurationHashesAsync), exc.Message, Environment.NewLine, exc.StackTrace);
            }
            logger.LogInformation("Finished {className}.{methodName} (before return)", nameof(FabricationConfigurationServerHashInformationService), nameof(GetServerConfigurationHashesAsync));
            return infoList;
        }
    }
}
