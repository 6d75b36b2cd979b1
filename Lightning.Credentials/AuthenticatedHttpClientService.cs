/*
 * Builds a new HttpClient on each call, with deflate and gzip decompression where the handler
 * supports it, a ten-minute timeout and default headers carrying the current user name, machine
 * name, app key and app id. When a debugger is attached, the handler also accepts certificates
 * that fail validation, but only for requests to loopback addresses.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Diagnostics;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using Lightning.Credentials.Interfaces;

namespace Lightning.Credentials
{
    public class AuthenticatedHttpClientService : IAuthenticatedHttpClientService
    {
        public HttpClient CreateClient(string openAPIAppKey)
        {
            var h = new HttpClientHandler();
            if (h.SupportsAutomaticDecompression)
            {
                h.AutomaticDecompression = DecompressionMethods.Deflate | DecompressionMethods.GZip;
            }

            if (Debugger.IsAttached)
            {
                h.ServerCertificateCustomValidationCallback = delegate (HttpRequestMessage httpRequestMessage,
                    X509Certificate2 cert,
                    X509Chain certChain,
                    System.Net.Security.SslPolicyErrors policyErrors)
                {
                    if (policyErrors == System.Net.Security.SslPolicyErrors.None)
                    {
                        return true;
                    }

                    // A null request or URI counts as rejected, so only loopback targets such as
                    // localhost pass despite certificate errors.
                    return httpRequestMessage?.RequestUri != null && httpRequestMessage.RequestUri.IsLoopback;
                };
            }
            
            var httpClient = new HttpClient(h);
            httpClient.DefaultRequestHeaders.Add("x-user-name", Environment.UserName);
            httpClient.DefaultRequestHeaders.Add("x-computer-name", Environment.MachineName);
            // Default headers are sent with every request made through the returned client.
            new Dictionary<string, string>
            {
                { "app-key", openAPIAppKey },
                { "app-id", "YOUR_APP_ID" }
            }.ToList().ForEach(kvp =>
            {
                httpClient.DefaultRequestHeaders.Add(kvp.Key, kvp.Value);
            });
            // Replaces HttpClient's default timeout of 100 seconds.
            httpClient.Timeout = TimeSpan.FromMinutes(10);
            return httpClient;
        }
    }
}
