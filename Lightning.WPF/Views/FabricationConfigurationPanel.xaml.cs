/*
 * Hosts the fabrication configuration screen. Its view model is both the public ViewModel and the
 * data context. The host must call RegisterSharedData before the view model has any data. A row's
 * debug button opens a details window for that row.
 */
using Lightning.WPF.Models;
using Microsoft.Extensions.Logging;
using System.Windows;
using System.Windows.Controls;

namespace Lightning.WPF.Views
{
    public partial class FabricationConfigurationPanel : UserControl
    {
        private readonly ILogger logger;

        public FabricationConfigurationPanelViewModel ViewModel { get; }

        public FabricationConfigurationPanel(FabricationConfigurationPanelViewModel viewModel, ILogger logger)
        {
            InitializeComponent();
            this.logger = logger;
            DataContext = ViewModel = viewModel;
        }

        /// <summary>
        /// Hands the logged-in user and the service configuration to the view model, which loads
        /// the configurations and their hashes.
        /// </summary>
        public async Task RegisterSharedData(User? user, LightningConfigurationData lightningConfigurationData, string companyId, string companyName)
        {
            await ViewModel.Initialize(user, lightningConfigurationData, companyId, companyName, logger);
        }

        private void Debug_Click(object sender, RoutedEventArgs e)
        {
            // Only a sender whose data context is a grid record opens a window; any other sender
            // does nothing.
            if (sender is FrameworkElement { DataContext: DataGridItemsSourceRecord record })
            {
                // Owner ties the new window to the window holding this panel, so it stays above
                // that window. Show returns at once, without blocking.
                new DebugInfoWindow(record, logger) { Owner = Window.GetWindow(this) }.Show();
            }
        }
    }
}
