/*
 * Records one step of a job with the web service. It builds an event from the job id, the event
 * type, optional metadata and the current UTC time, posts it through the network service, and
 * returns the object the server sends back. The constructor only stores its two dependencies.
 */
using Lightning.WPF.Enums;
using Lightning.WPF.Interfaces;
using Lightning.WPF.Models;
using Microsoft.Extensions.Logging;

namespace Lightning.WPF.Services;

public class ActivityEventService : IActivityEventService
{
    private readonly INetworkService networkService;
    private readonly ILogger logger;

    public ActivityEventService(
        INetworkService networkService,
        ILogger logger)
    {
        this.networkService = networkService;
        this.logger = logger;
    }

    /// <summary>
    /// Posts one event of the job and returns the server's copy, whose Id and
    /// ActivityDefinitionId later calls refer to.
    /// </summary>
    public async Task<ActivityEvent> CreateActivityEvent(int jobId, ActivityEventType activityEventTypeId, string lightningAPIServerURL, string? metaData = null)
    {
        logger.LogInformation($"Started {nameof(ActivityEventService)}.{nameof(CreateActivityEvent)} {activityEventTypeId}");

        ActivityEvent activityEvent = new()
        {
            JobId = jobId,
            ActivityEventTypeId = activityEventTypeId,
            ActivityMetadata = metaData,
            EventDateTime = DateTime.UtcNow
        };
        // The address is joined as plain text, so a server URL that ends in a slash gives a double
        // slash before api.
        string uri = $"{lightningAPIServerURL}/api/activityevent";

        // Errors from the request are not caught here, so they reach the caller and the Finished
        // line is not logged.
        ActivityEvent activityEventResult = await this.networkService.MakeNetworkRequestAsync<ActivityEvent>(uri, HttpMethod.Post, activityEvent);

        logger.LogInformation($"Finished {nameof(ActivityEventService)}.{nameof(CreateActivityEvent)} (before return)");
        return activityEventResult;
    }
}
