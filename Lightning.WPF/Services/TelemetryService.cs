/*
 * Records a telemetry message twice: first to the local logger at a level chosen by the telemetry
 * type, then as a Telemetry object posted to the server's /api/telemetry endpoint through the
 * network service. A failure in the remote part is logged with its stack trace and rethrown, so
 * callers see it; the local log line has already been written by then.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using Lightning.WPF.Enums;
using Lightning.WPF.Interfaces;
using Lightning.WPF.Models;
using Microsoft.Extensions.Logging;
namespace Lightning.WPF.Services;
public class TelemetryService : ITelemetryService {
    private readonly ISettingsManagerService settingsManagerService;
    private readonly INetworkService networkService;
    private readonly ILogger logger;

    public TelemetryService(ISettingsManagerService settingsManagerService,
                            INetworkService networkService,
                            ILogger logger) {
        this.settingsManagerService = settingsManagerService;
        this.networkService = networkService;
        this.logger = logger;
    }

    public async Task LogMessageAsync(string message, TelemetryType telemetryType, int activityEventId, int activityDefinitionId, int jobId, string lightningAPIServerURL) {
        // Only Warning and Error get their own levels; every other type logs as information. The
        // line carries the event and job ids but not the activity definition id.
        switch (telemetryType) {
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

        // GetSettings runs inside the try, so an exception from it is logged and rethrown like a
        // network failure.
        try {
            settingsManagerService.GetSettings();
            // The path is appended to the base URL exactly as given, after a single slash.
            string url = $"{lightningAPIServerURL}/api/telemetry";
            Telemetry telemetry = new Telemetry {
                ActivityDefinitionId = activityDefinitionId,
                ActivityEventId = activityEventId,
                JobId = jobId,
                Message = message,
                TelemetryTypeId = telemetryType
            };
            // The response, typed as string, is awaited but its value is not used.
            await networkService.MakeNetworkRequestAsync<string>(url, HttpMethod.Post, telemetry);
        }
        catch (Exception ex) {
            logger.LogError($"Caught exception {nameof(TelemetryService)}.{nameof(LogMessageAsync)} {ex.Message}{Environment.NewLine}{ex.StackTrace}");
            // A bare throw rethrows the same exception with its original stack trace.
            throw;
        }
    }
}
