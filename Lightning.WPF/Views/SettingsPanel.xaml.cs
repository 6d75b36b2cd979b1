using Lightning.WPF.Interfaces;
using Lightning.WPF.Models;
using System.Windows;
using System.Windows.Controls;

namespace Lightning.WPF.Views
{
    public partial class SettingsPanel : UserControl
    {
        public SettingsViewModel ViewModel { get; }

        public SettingsPanel(ISettingsManagerService settingsManagerService)
        {
            InitializeComponent();
            DataContext = ViewModel = new SettingsViewModel(settingsManagerService);
        }

        /// <summary>
        /// The services read the app key and address at start, so the app restarts after saving.
        /// </summary>
        private void Save_Click(object sender, RoutedEventArgs e)
        {
            ViewModel.SaveSettings();
            ViewModel.RequestReset();
        }

        private void RestoreDefaults_Click(object sender, RoutedEventArgs e)
        {
            ViewModel.RestoreDefaultSettings();
        }
    }
}
