/*
 * Records a telemetry message in two places: the local log, at a level chosen by the telemetry
 * type, and the API server's telemetry endpoint, through the network service. A failed post is
 * logged and rethrown, so callers awaiting LogMessageAsync see network and HTTP errors.
 */
using System.Net.Http;
using Lightning.WPF.Enums;
using Lightning.WPF.Interfaces;
using Lightning.WPF.Models;
using Microsoft.Extensions.Logging;

namespace Lightning.WPF.Services
{
    public class TelemetryService : ITelemetryService
    {
        private readonly ISettingsManagerService settingsManagerService;
        private readonly INetworkService networkService;
        private readonly ILogger logger;

        public TelemetryService(
            ISettingsManagerService settingsManagerService,
            INetworkService networkService,
            ILogger logger)
        {
            this.settingsManagerService = settingsManagerService;
            this.networkService = networkService;
            this.logger = logger;
        }

        public async Task LogMessageAsync(
            string message,
            TelemetryType telemetryType,
            int activityEventId,
            int activityDefinitionId,
            int jobId,
            string lightningAPIServerURL
        )
        {
            // Warning and Error go to their matching log levels; every other type is logged as
            // information.
            switch (telemetryType)
            {
                case TelemetryType.Warning:
                    logger.LogWarning($"From {nameof(TelemetryService)}.{nameof(LogMessageAsync)}: {message} ---- {nameof(activityEventId)} {activityEventId} {nameof(jobId)} {jobId}");
                    break;
                case TelemetryType.Error:
                    logger.LogError($"From {nameof(TelemetryService)}.{nameof(LogMessageAsync)}: {message} ---- {nameof(activityEventId)} {activityEventId} {nameof(jobId)} {jobId}");
                    break;
                default:
                    logger.LogInformation($"From {nameof(TelemetryService)}.{nameof(LogMessageAsync)}: {message} ---- {nameof(activityEventId)} {activityEventId} {nameof(jobId)} {jobId}");
                    break;
            }

            try
            {
                var settings = settingsManagerService.GetSettings();
                // The endpoint path is appended to the base URL as given, so the base is expected
                // to have no trailing slash.
                var telemetryUri = $"{lightningAPIServerURL}/api/telemetry";

                // The network service serializes this body to JSON, since it is not multipart
                // content.
                var telemetry = new Telemetry
                {
                    ActivityDefinitionId = activityDefinitionId,
                    ActivityEventId = activityEventId,
                    JobId = jobId,
                    Message = message,
                    TelemetryTypeId = telemetryType,
                };

                // The response is requested as a raw string and then discarded; only success or
                // failure matters here.
                await networkService.MakeNetworkRequestAsync<string>(
                    telemetryUri,
                    HttpMethod.Post,
                    telemetry
                );
            }
            catch (Exception e)
            {
                logger.LogError($"Caught exception {nameof(TelemetryService)}.{nameof(LogMessageAsync)} {e.Message}{Environment.NewLine}{e.StackTrace}");
                throw;
            }
        }
    }
}
