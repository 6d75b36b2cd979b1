/*
 * Builds the application's service graph for tests, points it at a local API through a saved
 * settings file, and creates sample configuration folders and grid records for tests to act on. A
 * module initializer moves the application data folder to a fresh temporary directory before any
 * test code runs. Services then builds a provider and writes settings holding the API URL and app
 * key. LoadConfigurationAsync and Records use that provider, in that order, to fetch configuration
 * data and turn configuration paths into rows, and UploadInformation maps a row to upload details.
 * RecordingLogger collects formatted log lines so tests can assert on them.
 */
using System.Security.Cryptography;
using System.Runtime.CompilerServices;
using Lightning.Settings.Models;
using Lightning.Credentials;
using Lightning.Credentials.Interfaces;
using Lightning.WPF.Commands;
using Lightning.WPF.Interfaces;
using Lightning.WPF.Logging;
using Lightning.WPF.Models;
using Lightning.WPF.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

// The network tests share one settings file, which NetworkService reads on every request.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Lightning.Tests;

/// <summary>
/// The app's services, registered as CompositionRoot registers them (its views aside, which need
/// WPF), pointed at the stand-ins that run-tests.sh starts.
/// </summary>
public static class TestHost
{
    /// <summary>
    /// Read once when the type is first used; without the environment variable the API is expected
    /// on the loopback address at port 5080.
    /// </summary>
    public static readonly string ApiUrl = Environment.GetEnvironmentVariable("LIGHTNING_API_URL") ?? "http://127.0.0.1:5080";
    /// <summary>
    /// Default key written into settings by Services; tests can pass a different key to exercise
    /// other responses.
    /// </summary>
    public const string AppKey = "stand-in-app-key";
    public const string CompanyId = "5d0c1a8e-3f4b-4c2d-9e6f-7a8b9c0d1e2f";
    public const string CompanyName = "Stand-in Mechanical";

    /// <summary>
    /// Settings and logs go under the application data folder, which is XDG_CONFIG_HOME here.
    /// </summary>
    [ModuleInitializer]
    internal static void UseTemporaryAppDataFolder()
    {
        // Module initializers run before any other code in the assembly, so AppFolder and the
        // settings service already see the temporary folder. Each test run gets a new directory.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory("lightning-appdata").FullName);
    }

    /// <summary>
    /// Computed on each access rather than cached, so it always follows the redirected application
    /// data folder.
    /// </summary>
    public static string AppFolder => Path.Join(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "VALRELIO Lightning");

    /// <summary>
    /// Each call builds a new provider with its own singletons. All providers still share one
    /// settings file, and the last call's SaveSettings decides which URL and key requests use.
    /// </summary>
    public static IServiceProvider Services(string appKey = AppKey)
    {
        var services = new ServiceCollection();
        services.AddSingleton<IActivityEventService, ActivityEventService>();
        services.AddSingleton<IAuthenticatedHttpClientService, AuthenticatedHttpClientService>();
        services.AddSingleton<IAzureBlobService, AzureBlobService>();
        services.AddSingleton<ICompressionService, CompressionService>();
        services.AddSingleton<IFabricationConfigurationPathsService, FabricationConfigurationPathsService>();
        services.AddSingleton<IFabricationConfigurationCompressionService, FabricationConfigurationCompressionService>();
        services.AddSingleton<IFabricationConfigurationFileParsingService, FabricationConfigurationFileParsingService>();
        services.AddSingleton<IFabricationConfigurationUploadService, FabricationConfigurationUploadService>();
        services.AddSingleton<IFileUploadService, FileUploadService>();
        services.AddSingleton<IHashService, HashService>();
        services.AddSingleton<ISettingsManagerService, JsonFileSettingsManagerService>();
        services.AddSingleton<ITelemetryService, TelemetryService>();
        services.AddSingleton<IJobService, JobService>();
        services.AddSingleton<INetworkService, NetworkService>();
        services.AddTransient<DataGridItemsSourceRecord>();
        services.AddTransient<UploadCommand>();
        services.AddSingleton<IDataGridItemsSourceService, DataGridItemsSourceService>();
        services.AddSingleton<IDataGridItemsRecordUpdaterService, DataGridItemsRecordUpdaterService>();
        services.AddSingleton<IFabricationConfigurationLocalHashInformationService, FabricationConfigurationLocalHashInformationService>();
        services.AddSingleton<IFabricationConfigurationServerHashInformationService, FabricationConfigurationServerHashInformationService>();
        services.AddSingleton<IDebugInfoService, DebugInfoService>();
        // The factory is disposed when Services returns. The logger it created is registered as
        // the plain ILogger that Records later hands to the records service.
        using var loggerFactory = new LoggerFactory();
        loggerFactory.AddProvider(new FileLoggerProvider());
        services.AddSingleton<ILogger>(loggerFactory.CreateLogger("Lightning.WPF.MainWindow"));

        IServiceProvider provider = services.BuildServiceProvider();
        // Saved straight after building because NetworkService reads the settings file on every
        // request. Without this step, requests would use whatever settings were already on disk.
        provider.GetRequiredService<ISettingsManagerService>().SaveSettings(new LightningSettingsDataModel { OpenAPIServerURL = ApiUrl, OpenAPIAppKey = appKey });
        return provider;
    }

    /// <summary>
    /// What MainWindow loads before logging in.
    /// </summary>
    public static async Task<LightningConfigurationDataResponse> LoadConfigurationAsync(IServiceProvider services)
    {
        // The path is appended to ApiUrl, and a null response is passed on unchecked to the
        // caller.
        return (await services.GetRequiredService<INetworkService>()
            .MakeNetworkRequestAsync<LightningConfigurationDataResponse>(ApiUrl + "/internal/lightningkey", HttpMethod.Get))!;
    }

    /// <summary>
    /// One row per configuration, made by the program's DataGridItemsSourceService.
    /// </summary>
    public static List<DataGridItemsSourceRecord> Records(IServiceProvider services, LightningConfigurationData? configurationData, params string[] configurationPaths)
    {
        // Each configuration path becomes one content entry with a random eight-character suffix,
        // such as "Config 3fa85f64". Its dictionary folder is path/dictionary, which matches the
        // layout SampleConfiguration writes.
        var folder = new FabricationFolder
        {
            Name = "Fabrication 2025",
            Year = 2025,
            LocaleId = 2057,
            Content = configurationPaths.Select(path => new FabricationFolderContent
            {
                Name = "Config " + Guid.NewGuid().ToString("N")[..8],
                RegistryKey = @"HKEY_CURRENT_USER\SOFTWARE\Autodesk\Fabrication 2025\Configuration",
                Values = new() { ["Path"] = path },
                DictionAryFileFolder = Path.Combine(path, "dictionary")
            }).ToList()
        };
        // configurationData may be null here and is still passed on. The user has no companies, so
        // the company is given separately through CompanyId and CompanyName.
        return services.GetRequiredService<IDataGridItemsSourceService>().GenerateDataGridItemsSourceRecords(
            new User { Id = "b7e4f2a1-6c3d-4e5f-8a9b-0c1d2e3f4a5b", FirstName = "Pat", LastName = "Fitter", Companies = [] },
            configurationData!, [folder], CompanyId, CompanyName, services.GetRequiredService<ILogger>());
    }

    /// <summary>
    /// A small configuration: MAP.INI with ./ paths, DATABASE/*.map, ITEMS/*.itm (one large
    /// enough to go up in several blocks), folders.map and a folder holding diction.ary.
    /// </summary>
    public static string SampleConfiguration()
    {
        // A new temporary root is created on every call, so tests never share configuration files.
        string root = Directory.CreateTempSubdirectory("lightning-config").FullName;
        // MAP.INI uses \n line endings and relative ./ paths that are resolved against the root.
        Write(root, "MAP.INI", "[PROGRAM PATHS]\nDatabase=./DATABASE\nItems=./ITEMS\n");
        Write(root, "DATABASE/setup.map", "setup");
        Write(root, "DATABASE/Sub/material.map", "material");
        // A non-.map file in DATABASE, there to check which files are left out of packing.
        Write(root, "DATABASE/notes.txt", "not packed");
        // 12000 random bytes encode to 16000 Base64 characters. Random content keeps compression
        // from shrinking the file into a single block.
        Write(root, "ITEMS/Duct/straight.itm", Convert.ToBase64String(RandomNumberGenerator.GetBytes(12000)));
        Write(root, "ITEMS/elbow.itm", "elbow");
        Write(root, "folders.map", "folders");
        Write(root, "dictionary/diction.ary", "dictionary");
        return root;
    }

    public static void Write(string root, string relativePath, string text)
    {
        string path = Path.Combine(root, relativePath);
        // Parent folders are created first so nested paths like ITEMS/Duct work. An existing file
        // is overwritten.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
    }

    /// <summary>
    /// The dictionary path is rebuilt from the record's content folder plus diction.ary, so it only
    /// points at a real file when that folder holds one, as in SampleConfiguration.
    /// </summary>
    public static RecordUploadInformation UploadInformation(DataGridItemsSourceRecord record) => new()
    {
        Path = record.GetPath(),
        Description = record.GetDescription(),
        FileGroupName = record.GetFileGroupName(),
        DictionaryFilePath = Path.Combine(record.ContentItem.DictionAryFileFolder, "diction.ary"),
        LocaleId = record.LocaleId,
        User = record.User
    };
}

/// <summary>
/// Keeps what is logged, for the paths whose only outward sign is a log line.
/// </summary>
public class RecordingLogger : ILogger
{
    /// <summary>
    /// Each entry is the level followed by the formatted text, for example "Warning: text".
    /// IsEnabled returning true records every level, and scopes are ignored.
    /// </summary>
    public List<string> Messages { get; } = [];
    public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
    public bool IsEnabled(LogLevel logLevel) => true;
    public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
    {
        // Locked because log calls can arrive from several threads at once.
        lock (Messages)
            Messages.Add($"{logLevel}: {formatter(state, exception)}");
    }
}
