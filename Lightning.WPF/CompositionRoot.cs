/*
 * Builds the dependency-injection container for the WPF app and hands back the main page view
 * model resolved from it. Compose creates a ServiceCollection, lets RegisterServices fill it,
 * builds a provider and resolves MainPageViewModel, which constructs that view model's whole
 * dependency graph at that moment. Most services, both panels and both view models are singletons,
 * so within one provider each is built once and shared. The record type and UploadCommand are
 * transient. A logger backed by a file logger provider is registered as the non-generic ILogger.
 */
using Lightning.Credentials;
using Lightning.Credentials.Interfaces;
using Lightning.WPF.Commands;
using Lightning.WPF.Interfaces;
using Lightning.WPF.Logging;
using Lightning.WPF.Models;
using Lightning.WPF.Services;
using Lightning.WPF.Views;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Lightning.WPF
{
    /// <summary>
    /// Each Compose call builds a separate provider, so singletons are shared only among objects
    /// resolved from that one provider.
    /// </summary>
    public class CompositionRoot
    {
        public MainPageViewModel Compose()
        {
            var services = new ServiceCollection();

            // Register all services
            RegisterServices(services);

            // Build the service provider
            var serviceProvider = services.BuildServiceProvider();

            // Return the main view model
            return serviceProvider.GetRequiredService<MainPageViewModel>();
        }

        /// <summary>
        /// Every type is registered exactly once, so no later registration overrides an earlier
        /// one, and since the container builds objects only on resolve, the order of these calls
        /// does not change construction.
        /// </summary>
        private void RegisterServices(ServiceCollection services)
        {
            // Core services
            _ = services.AddSingleton<IActivityEventService, ActivityEventService>();
            _ = services.AddSingleton<IAuthenticatedHttpClientService, AuthenticatedHttpClientService>();
            _ = services.AddSingleton<IAzureBlobService, AzureBlobService>();
            _ = services.AddSingleton<ICompressionService, CompressionService>();
            _ = services.AddSingleton<IFabricationConfigurationPathsService, FabricationConfigurationPathsService>();
            _ = services.AddSingleton<IFabricationConfigurationCompressionService, FabricationConfigurationCompressionService>();
            _ = services.AddSingleton<IFabricationConfigurationFileParsingService, FabricationConfigurationFileParsingService>();
            _ = services.AddSingleton<IFabricationConfigurationUploadService, FabricationConfigurationUploadService>();
            _ = services.AddSingleton<IFileUploadService, FileUploadService>();
            _ = services.AddSingleton<IHashService, HashService>();
            _ = services.AddSingleton<ISettingsManagerService, JsonFileSettingsManagerService>();
            _ = services.AddSingleton<ITelemetryService, TelemetryService>();
            _ = services.AddSingleton<IJobService, JobService>();
            _ = services.AddSingleton<INetworkService, NetworkService>();
            _ = services.AddSingleton<IRegistryReaderService, RegistryReaderService>();
            _ = services.AddSingleton<IRecentItemsService, RecentItemsService>();
            _ = services.AddSingleton<IFabricationRegistryFoldersService, FabricationRegistryFoldersService>();

            // Models and Commands
            _ = services.AddTransient<DataGridItemsSourceRecord>();
            _ = services.AddTransient<UploadCommand>();

            // Additional services
            _ = services.AddSingleton<IDataGridItemsSourceService, DataGridItemsSourceService>();
            _ = services.AddSingleton<IDataGridItemsRecordUpdaterService, DataGridItemsRecordUpdaterService>();
            _ = services.AddSingleton<IFabricationConfigurationLocalHashInformationService, FabricationConfigurationLocalHashInformationService>();
            _ = services.AddSingleton<IFabricationConfigurationServerHashInformationService, FabricationConfigurationServerHashInformationService>();
            _ = services.AddSingleton<ILocaleIdService, LocaleIdService>();
            _ = services.AddSingleton<IDebugInfoService, DebugInfoService>();

            // Views
            _ = services.AddSingleton<SettingsPanel>();
            _ = services.AddSingleton<FabricationConfigurationPanel>();

            // ViewModels
            _ = services.AddSingleton<MainPageViewModel>();
            _ = services.AddSingleton<FabricationConfigurationPanelViewModel>();

            // Logging is set up by hand here, with the file provider as the factory's only
            // provider.
            using var loggerFactory = new LoggerFactory();
            using FileLoggerProvider provider = new();
            loggerFactory.AddProvider(provider);
            ILogger<MainWindow> logger = loggerFactory.CreateLogger<MainWindow>();
            // Registered under the non-generic ILogger, so only constructors asking for ILogger
            // itself receive this instance.
            _ = services.AddSingleton<ILogger>(logger);
        }
    }
}
