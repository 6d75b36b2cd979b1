/*
 * Contract for asynchronously computing local hash information for a source record's
 * configuration, returned as a dictionary keyed by string.
 */
using Lightning.WPF.Models;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Lightning.WPF.Interfaces
{
    public interface IFabricationConfigurationLocalHashInformationService
    {
        Task<Dictionary<string, LocalHashInfo>> GetConfigurationLocalHashes(DataGridItemsSourceRecord sourceRecord);
    }
}
