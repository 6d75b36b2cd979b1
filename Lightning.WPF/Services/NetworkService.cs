/*
 * Sends one HTTP request per call and turns the response body into the requested type. The client
 * is created from the stored app key. Each call reads the settings, builds the client and sends
 * the request with optional extra headers and a JSON or multipart body. Any non-success status is
 * treated as a failure, and the client is disposed when the call ends, whether it succeeds or
 * throws.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;
using Lightning.Credentials.Interfaces;
using Lightning.WPF.Interfaces;
using Microsoft.Extensions.Logging;

namespace Lightning.WPF.Services
{
    public class NetworkService : INetworkService
    {
        private readonly IAuthenticatedHttpClientService connectionManager;
        private readonly ISettingsManagerService settingsManagerService;
        private readonly ILogger logger;

        public NetworkService(
            IAuthenticatedHttpClientService connectionManager,
            ISettingsManagerService settingsManagerService,
            ILogger logger)
        {
            this.connectionManager = connectionManager;
            this.settingsManagerService = settingsManagerService;
            this.logger = logger;
        }

        /// <summary>
        /// httpMethod defaults to GET when null; postData, when given, becomes the request body,
        /// and additionalHeaders are added as request headers before sending.
        /// </summary>
        public async Task<T?> MakeNetworkRequestAsync<T>(
            string requestUri,
            HttpMethod? httpMethod = null,
            object? postData = null,
            Dictionary<string, string>? additionalHeaders = null)
        {
            logger.LogInformation($"Started {nameof(NetworkService)}.{nameof(MakeNetworkRequestAsync)} (before return)");

            // Settings are read again on every call, so a changed app key takes effect on the next
            // request.
            var settings = settingsManagerService.GetSettings();
            var client = connectionManager.CreateClient(settings.OpenAPIAppKey);
            try
            {
                // Create the HTTP request message
                T? result = default;
                // Disposing the request message also disposes its content, so a multipart body
                // passed in as postData cannot be reused after this call.
                using (var requestMessage = new HttpRequestMessage(httpMethod ?? HttpMethod.Get, requestUri))
                {
                    if (additionalHeaders != null && additionalHeaders.Any())
                    {
                        additionalHeaders.ToList().ForEach(kvp =>
                        {
                            // Headers.Add validates header names and throws for content headers
                            // such as Content-Type; the body's content type comes from the content
                            // object instead.
                            requestMessage.Headers.Add(kvp.Key, kvp.Value);
                        });
                    }

                    if (postData != null)
                    {
                        // The check is on the exact runtime type, so a subclass of
                        // MultipartFormDataContent is serialized as JSON rather than sent as
                        // multipart.
                        if (postData.GetType() == typeof(MultipartFormDataContent))
                        {
                            // postData is a request to upload a file which requires we send a MultiPartContent
                            requestMessage.Content = postData as MultipartFormDataContent;
                        }
                        else
                        {
                            // Otherwise, do the default action of assuming we are posting json data
                            requestMessage.Content = new StringContent(
                                JsonSerializer.Serialize(
                                    postData,
                                    new JsonSerializerOptions
                                    {
                                        PropertyNameCaseInsensitive = true
                                    }),
                                Encoding.UTF8,
                                "application/json");
                        }
                    }

                    // Send the request and get the HTTP response
                    try
                    {
                        using (var httpResponseMessage = await client.SendAsync(requestMessage))
                        {
                            // Ensure the request was successful
                            if (!httpResponseMessage.IsSuccessStatusCode)
                            {
                                throw new Exception($"Error. {requestUri} returned StatusCode: {httpResponseMessage.StatusCode} Reason: {httpResponseMessage.ReasonPhrase}");
                            }

                            var resultJsonString = await httpResponseMessage.Content.ReadAsStringAsync();

                            // Set the desired return type
                            if (typeof(T) == typeof(string) || typeof(T) == typeof(bool))
                            {
                                // For string, the raw body comes back unchanged, so a JSON body
                                // "\"ok\"" keeps its quotes. For bool, the body must parse as a
                                // boolean, such as "true" or "False"; otherwise ChangeType throws
                                // a FormatException.
                                result = (T)Convert.ChangeType(resultJsonString, typeof(T));
                            }
                            else
                            {
                                // Any other type is deserialized case-insensitively; an empty or
                                // non-JSON body throws a JsonException, which is logged below and
                                // rethrown.
                                result = JsonSerializer.Deserialize<T?>(
                                    resultJsonString,
                                    new JsonSerializerOptions
                                    {
                                        PropertyNameCaseInsensitive = true
                                    });
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        // Status failures and errors while reading or parsing the response are
                        // logged here and then rethrown unchanged to the caller.
                        logger.LogError($"Caught exception {nameof(NetworkService)}.{nameof(MakeNetworkRequestAsync)} {e.Message}{Environment.NewLine}{e.StackTrace}");
                        throw;
                    }
                }

                logger.LogInformation($"Finished {nameof(NetworkService)}.{nameof(MakeNetworkRequestAsync)} (before return)");

                return result;
            }
            finally
            {
                client?.Dispose();
            }
        }
    }
}
