/*
 * Contract for one generic network request whose response comes back as T, with HTTP method, post
 * data and extra headers all optional and defaulting to null.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace Lightning.WPF.Interfaces
{
    public interface INetworkService
    {
        Task<T> MakeNetworkRequestAsync<T>(string requestUri, HttpMethod httpMethod = null, object postData = null, Dictionary<string, string> additionalHeaders = null);
    }
}
