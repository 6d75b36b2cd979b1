/*
 * Contract for asynchronously fetching a company's configuration hashes from the API server, with
 * an optional file group name that defaults to null.
 */
using Lightning.WPF.Models;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Lightning.WPF.Interfaces
{
    public interface IFabricationConfigurationServerHashInformationService
    {
        Task<List<ServerHashInfo>> GetServerConfigurationHashesAsync(string lightningAPIServerURL, string companyId, string fileGroupName = null);
    }
}
