/*
 * Contract for obtaining an HttpClient that sends the given app key.
 */
using System.Net.Http;

namespace Lightning.Credentials.Interfaces
{
    public interface IAuthenticatedHttpClientService
    {
        HttpClient CreateClient(string openAPIAppKey);
    }
}
