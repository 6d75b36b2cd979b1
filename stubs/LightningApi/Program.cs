// Stand-in for the web service that the Lightning app talks to, so that the app and its tests run
// on this machine. It is not that service: it keeps its data in memory, seeded from
// appsettings.json with one company, one user and one app key, and its sign-in is a plain check of
// the app-key header. The blobs themselves go to Azurite; this only hands out SAS addresses there.
// Start: dotnet run --project stubs/LightningApi -- --urls http://127.0.0.1:5080
using Azure.Storage;
using Azure.Storage.Blobs;
using Azure.Storage.Sas;

var app = WebApplication.CreateBuilder(args).Build();
IConfigurationSection seed = app.Configuration.GetSection("Seed");
IConfigurationSection blob = app.Configuration.GetSection("Blob");
string companyId = seed["CompanyId"]!;
var credential = new StorageSharedKeyCredential(blob["AccountName"], blob["AccountKey"]);
var container = new BlobContainerClient(new Uri($"{blob["AccountUrl"]}/{blob["Container"]}"), credential);
var store = new Store();

bool IsOtherCompany(string? companyGuid) => !string.Equals(companyGuid, companyId, StringComparison.OrdinalIgnoreCase);

app.Use(async (context, next) =>
{
    if (context.Request.Headers["app-key"] != seed["AppKey"])
    {
        context.Response.StatusCode = StatusCodes.Status401Unauthorized;
        return;
    }
    if (context.Request.Query.TryGetValue("companyGuid", out var companyGuid) && IsOtherCompany(companyGuid))
    {
        context.Response.StatusCode = StatusCodes.Status403Forbidden;
        return;
    }
    await next();
});

app.MapGet("/internal/lightningkey", (HttpRequest request) => new
{
    companyId,
    lightningConfigurationData = new { serviceUrl = $"{request.Scheme}://{request.Host}", debugMode = false }
});

// The app calls {serviceUrl}/lightning/api/..., or {serviceUrl}/api/... with a debugger attached.
foreach (string prefix in new[] { "/lightning", "" })
{
    RouteGroupBuilder api = app.MapGroup(prefix + "/api");

    api.MapGet("/user", () => new
    {
        id = seed["UserId"],
        email = seed["UserEmail"],
        firstName = seed["UserFirstName"],
        lastName = seed["UserLastName"],
        companies = new[] { new { id = companyId, name = seed["CompanyName"] } }
    });

    api.MapPost("/job", (Job job) => store.AddJob(job));

    api.MapPost("/activityevent", (ActivityEvent activityEvent) =>
        store.AddActivityEvent(activityEvent) is { } stored ? Results.Ok(stored) : Results.BadRequest("Unknown job"));

    api.MapPost("/file/metadata", (int activityEventId, int activityDefinitionId, FileMetadataPost metadata) =>
    {
        if (IsOtherCompany(metadata.CompanyGuid.ToString()))
            return Results.StatusCode(StatusCodes.Status403Forbidden);
        if (!store.HasActivityEvent(activityEventId, activityDefinitionId))
            return Results.BadRequest("Unknown activity event");
        store.AddFileMetadata(metadata);
        return Results.Text("OK");
    });

    api.MapGet("/filemetadata", (string? fileGroupName) => store.GetFileMetadata(fileGroupName));

    api.MapGet("/filegroup", () => store.GetFileGroups());

    api.MapGet("/filegrouplookup", (string? fileGroupId) => store.GetFileGroupLookups(fileGroupId, companyId));

    api.MapPost("/telemetry", (Telemetry telemetry) =>
    {
        store.AddTelemetry(telemetry);
        return Results.Text("OK");
    });

    api.MapGet("/blob/sasconfig", async (string companyGuid, string blobPath) =>
    {
        await container.CreateIfNotExistsAsync();
        var sasBuilder = new BlobSasBuilder
        {
            BlobContainerName = container.Name,
            BlobName = $"{companyGuid}/{blobPath}",
            Resource = "b",
            ExpiresOn = DateTimeOffset.UtcNow.AddHours(1)
        };
        sasBuilder.SetPermissions(BlobSasPermissions.Read | BlobSasPermissions.Create | BlobSasPermissions.Write | BlobSasPermissions.Delete);
        return new BlobSasConfig(
            blob["AccountUrl"]!,
            blob.GetValue<int>("ChunkSize"),
            blob.GetValue<int>("MaxRetries"),
            blob.GetValue<int>("RetryDelaySeconds"),
            blob.GetValue<int>("RetryTimeoutMinutes"),
            $"{container.Name}/{sasBuilder.BlobName}?{sasBuilder.ToSasQueryParameters(credential)}",
            sasBuilder.ExpiresOn.UtcDateTime);
    });
}

app.Run();

record Job(int Id, int WorkflowId, DateTime CreateDateTime, string? UserGuid, string? Metadata);
record ActivityEvent(int Id, int JobId, int ActivityDefinitionId, int ActivityEventTypeId, string? ActivityMetadata, DateTime EventDateTime);
record SharedUpload(string? DisplayName, string FileGroupName, int LocaleId);
record FileMetadataPost(Guid CompanyGuid, string FileGroupName, List<SharedUpload>? SharedFabricationConfigurationUploadInformation, string FileName, string FileHash, int ValrelioFileType);
record FileMetadata(int Id, string FileName, string FileHash, int ValrelioFileType, DateTime CreatedDT, DateTime? UpdatedDT, string FileGroupName, int? FileGroupId);
record FileGroup(int Id, string Name);
record FileGroupLookup(int Id, int BaseFileGroupId, string CompanyGuid);
record Telemetry(int ActivityEventId, int ActivityDefinitionId, int JobId, string? Message, int TelemetryTypeId);
record BlobSasConfig(string AccountUrl, int ChunkSize, int MaxRetries, int RetryDelaySeconds, int RetryTimeoutMinutes, string SasBlobPath, DateTime SasExpirationDT);

/// <summary>
/// The stand-in's data, in memory for as long as it runs. Ids count up from 1 per kind.
/// </summary>
class Store
{
    private readonly object gate = new();
    private readonly List<Job> jobs = [];
    private readonly List<ActivityEvent> activityEvents = [];
    private readonly List<FileGroup> fileGroups = [];
    // A file group's lookup has the group's own Id; the value is its base group's Id.
    private readonly Dictionary<int, int> baseFileGroupIds = [];
    private readonly List<FileMetadata> files = [];
    private readonly List<Telemetry> telemetry = [];

    public Job AddJob(Job job)
    {
        lock (gate)
        {
            Job stored = job with { Id = jobs.Count + 1 };
            jobs.Add(stored);
            return stored;
        }
    }

    /// <summary>
    /// The event's definition is the workflow of its job; an unknown job gives null.
    /// </summary>
    public ActivityEvent? AddActivityEvent(ActivityEvent activityEvent)
    {
        lock (gate)
        {
            Job? job = jobs.Find(j => j.Id == activityEvent.JobId);
            if (job is null)
                return null;
            ActivityEvent stored = activityEvent with { Id = activityEvents.Count + 1, ActivityDefinitionId = job.WorkflowId };
            activityEvents.Add(stored);
            return stored;
        }
    }

    public bool HasActivityEvent(int activityEventId, int activityDefinitionId)
    {
        lock (gate)
            return activityEvents.Exists(e => e.Id == activityEventId && e.ActivityDefinitionId == activityDefinitionId);
    }

    /// <summary>
    /// A new group is its own base; every group sharing its data is based on it.
    /// </summary>
    public void AddFileMetadata(FileMetadataPost metadata)
    {
        lock (gate)
        {
            FileGroup fileGroup = GetOrAddFileGroup(metadata.FileGroupName);
            baseFileGroupIds.TryAdd(fileGroup.Id, fileGroup.Id);
            foreach (SharedUpload shared in metadata.SharedFabricationConfigurationUploadInformation ?? [])
                baseFileGroupIds[GetOrAddFileGroup(shared.FileGroupName).Id] = fileGroup.Id;

            DateTime now = DateTime.UtcNow;
            int index = files.FindIndex(f => f.FileGroupId == fileGroup.Id && f.FileName == metadata.FileName);
            if (index < 0)
                files.Add(new FileMetadata(files.Count + 1, metadata.FileName, metadata.FileHash, metadata.ValrelioFileType, now, now, fileGroup.Name, fileGroup.Id));
            else
                files[index] = files[index] with { FileHash = metadata.FileHash, UpdatedDT = now };
        }
    }

    public List<FileMetadata> GetFileMetadata(string? fileGroupName)
    {
        lock (gate)
            return files.FindAll(f => string.IsNullOrEmpty(fileGroupName) || f.FileGroupName == fileGroupName);
    }

    public List<FileGroup> GetFileGroups()
    {
        lock (gate)
            return [.. fileGroups];
    }

    public List<FileGroupLookup> GetFileGroupLookups(string? fileGroupId, string companyGuid)
    {
        lock (gate)
            return baseFileGroupIds
                .Where(kvp => string.IsNullOrEmpty(fileGroupId) || kvp.Key.ToString() == fileGroupId)
                .Select(kvp => new FileGroupLookup(kvp.Key, kvp.Value, companyGuid))
                .ToList();
    }

    public void AddTelemetry(Telemetry message)
    {
        lock (gate)
            telemetry.Add(message);
    }

    private FileGroup GetOrAddFileGroup(string name)
    {
        FileGroup? fileGroup = fileGroups.Find(g => g.Name == name);
        if (fileGroup is null)
        {
            fileGroup = new FileGroup(fileGroups.Count + 1, name);
            fileGroups.Add(fileGroup);
        }
        return fileGroup;
    }
}
