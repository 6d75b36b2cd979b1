/*
 * Collects debug information for one data-grid record when the window loads, binds it to the UI,
 * and lets the user export it as JSON or open the list of files included in an entry. The loaded
 * result is kept in the debugInfo field, and both button handlers return early while it is null.
 * Each handler catches its own exceptions, logs the message and stack trace, and shows the message
 * in a message box.
 */
using Lightning.WPF.Interfaces;
using Lightning.WPF.Models;
using Lightning.WPF.Services;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;

namespace Lightning.WPF.Views
{
    public partial class DebugInfoWindow : Window
    {
        private readonly DataGridItemsSourceRecord record;
        private readonly ILogger logger;

        private readonly IDebugInfoService debugInfoService;

        /// <summary>
        /// Null until CollectAsync succeeds in the Loaded handler; if collection throws it stays
        /// null, so export and show-files clicks do nothing.
        /// </summary>
        private DebugInfo? debugInfo;

        public DebugInfoWindow(DataGridItemsSourceRecord record, ILogger logger)
        {
            InitializeComponent();
            this.record = record;
            this.logger = logger;

            // The service graph is built inline; it creates two separate
            // FabricationConfigurationPathsService instances, each with its own parsing service,
            // and every service shares this window's logger.
            debugInfoService = new DebugInfoService(fabricationConfigurationPathsService: new FabricationConfigurationPathsService(new FabricationConfigurationFileParsingService(logger), logger: logger), localHashInformationService:  new FabricationConfigurationLocalHashInformationService(new FabricationConfigurationPathsService(new FabricationConfigurationFileParsingService(logger), logger: logger), new HashService(logger), logger: logger), new JsonFileSettingsManagerService(logger: logger), logger);

            // Collection is deferred to Loaded so the window can appear before the async work
            // runs.
            Loaded += DebugInfoWindow_Loaded;
        }

        /// <summary>
        /// An async void handler cannot pass exceptions to a caller, so everything is caught here.
        /// </summary>
        private async void DebugInfoWindow_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                debugInfo = await debugInfoService.CollectAsync(record);

                // Bindings get data only after collection succeeds; on failure the DataContext is
                // left unchanged.
                DataContext = debugInfo;
            }
            catch (Exception ex)
            {
                logger.LogError($"Caught exception {nameof(DebugInfoWindow)}.{nameof(DebugInfoWindow_Loaded)} {ex.Message}{Environment.NewLine}{ex.StackTrace}");
                MessageBox.Show(ex.Message);
            }
        }

        private async void ExportDebug_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (debugInfo == null)
                    return;

                SaveFileDialog sfd = new SaveFileDialog
                {
                    Filter = "JSON Files (*.json)|*.json|All Files (*.*)|*.*",
                    FileName = $"debug_{debugInfo.FileGroupName}_{DateTime.UtcNow:yyyyMMdd_HHmmss}.json"
                };

                var result = sfd.ShowDialog(this);
                // ShowDialog returns a nullable bool; false or null means the user cancelled, so
                // nothing is written.
                if (result == true)
                {
                    await debugInfoService.ExportToFileAsync(debugInfo, sfd.FileName);
                    MessageBox.Show("Exported");
                }
            }
            catch (Exception ex)
            {
                logger.LogError($"Caught exception {nameof(DebugInfoWindow)}.{nameof(ExportDebug_Click)} {ex.Message}{Environment.NewLine}{ex.StackTrace}");
                MessageBox.Show(ex.Message);
            }
        }


        private async void ShowFiles_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (debugInfo == null)
                {
                    return;
                }

                // Only a Button whose DataContext is a DebugFileEntry is handled; any other sender
                // is ignored.
                if (sender is not Button fileButton)
                {
                    return;
                }

                if (fileButton.DataContext is not DebugFileEntry debugFile)
                {
                    return;
                }

                // A null IncludedFiles becomes an empty list, so the child window always gets a
                // list.
                List<string>? files = debugFile.IncludedFiles ?? [];

                var win = new IncludedFilesWindow(debugFile.Name, files)
                {
                    Owner = this,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner
                };
                // Opens modally, centred on this window, and blocks until it is closed.
                win.ShowDialog();
            }
            catch (Exception ex)
            {
                logger.LogError($"Caught exception {nameof(DebugInfoWindow)}.{nameof(ShowFiles_Click)} {ex.Message}{Environment.NewLine}{ex.StackTrace}");
                MessageBox.Show(ex.Message);
            }
        }
    }
}
