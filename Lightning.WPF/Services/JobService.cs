/*
 * Registers an upload job with the API. It gathers company, platform version, model size, model
 * name, user and workflow into a metadata object, serialises that to JSON inside a Job, and POSTs
 * it to the job endpoint. The Job returned by the server is handed back, and its Id ties later
 * activity events to this upload. No errors are caught here.
 */
using Lightning.WPF.Interfaces;
using Lightning.WPF.Models;
using Microsoft.Extensions.Logging;
using System.Reflection;
using System.Text.Json;

namespace Lightning.WPF.Services;

public class JobService : IJobService
{
    private readonly INetworkService networkService;
    private readonly ILogger logger;

    public JobService(
        INetworkService networkService,
        ILogger logger)
    {
        this.networkService = networkService;
        this.logger = logger;
    }

    /// <summary>
    /// The user's display name, email and Id are read directly, so user must not be null.
    /// </summary>
    public async Task<Job> CreateJob(string description, long modelFileSizeBytes, User user, string lightningAPIServerURL, string companyName)
    {
        logger.LogInformation($"Started {nameof(JobService)}.{nameof(CreateJob)}");
        // Reads the version from the executing assembly.
        var assemblyName = Assembly.GetExecutingAssembly().GetName();
        // The platform string carries the running assembly's version, for example VALRELIO
        // Lightning 1.2.0.0.
        var platformName = $"{Constants.AppName} {assemblyName.Version}";

        UploadFabricationDatabaseJobMetaData uploadFabricationDatabaseJobMetaData = new()
        {
            CompanyName = companyName,
            DesktopPlatform = platformName,
            ModelFileSizeBytes = modelFileSizeBytes,
            ModelName = description,
            UserDisplayName = user.DisplayName,
            UserEmail = user.Email,
            WorkflowName = "Fabrication Configuration Upload"
        };
        // The creation time is recorded in UTC. WorkflowId and WorkflowName are fixed for every
        // configuration upload.
        Job job = new()
        {
            CreateDateTime = DateTime.UtcNow,
            Metadata = JsonSerializer.Serialize(uploadFabricationDatabaseJobMetaData, new JsonSerializerOptions { PropertyNameCaseInsensitive = true }),
            UserGuid = user.Id,
            WorkflowId = 6
        };
        string uri = $"{lightningAPIServerURL}/api/job";

        // Returns whatever Job the network service deserialises from the response.
        Job jobResult = await this.networkService.MakeNetworkRequestAsync<Job>(uri, System.Net.Http.HttpMethod.Post, job);

        logger.LogInformation($"Finished {nameof(JobService)}.{nameof(CreateJob)} (before return)");
        return jobResult;
    }
}
