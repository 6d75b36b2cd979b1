/*
 * Code-behind for the main window: it composes the view model, drives login and logout, and swaps
 * panels into ContentFrame. On load, if settings hold an app key, it fetches configuration data
 * from the configured server, logs in and opens the fabrication configuration panel; otherwise it
 * shows the settings panel. Logging in needs CompanyId and LightningConfigurationData, which
 * LoadLightningConfigurationDataAsync sets, and GetUser calls the API URL taken from that data.
 * User, CompanyId and the view model's login fields are shared state that LogOut clears, and in
 * this code the frame changes only through SetContent.
 */
using Lightning.Settings.Models;
using Lightning.WPF.Interfaces;
using Lightning.WPF.Models;
using Lightning.WPF.Views;
using Microsoft.Extensions.Logging;
using System;
using System.Diagnostics;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Lightning.WPF
{
    public partial class MainWindow : Window
    {
        // Class properties.
        public User User { get; private set; } = null;
        /// <summary>
        /// Set from the server response in LoadLightningConfigurationDataAsync; its LightningApiUrl
        /// is the base address GetUser calls.
        /// </summary>
        public LightningConfigurationData LightningConfigurationData { get; set; }
        public MainPageViewModel ViewModel { get; }

        /// <summary>
        /// These three are taken from the composed view model in the constructor, not injected into
        /// the window.
        /// </summary>
        private ILogger logger;
        private ISettingsManagerService settingsManagerService;
        private INetworkService networkService;

        public MainWindow()
        {
            InitializeComponent();
            CompositionRoot compositionRoot = new();
            // DataContext and ViewModel are the same instance, so bindings and code-behind see one
            // state.
            DataContext = ViewModel = compositionRoot.Compose();

            // Get logger dependancy injection from ViewModel.
            logger = ViewModel.Logger;
            settingsManagerService = ViewModel.SettingsManagerService;
            networkService = ViewModel.NetworkService;
        }

        /// <summary>
        /// Clearing first keeps at most one child in the frame; null just empties it, as LogOut and
        /// the error path do.
        /// </summary>
        private void SetContent(UIElement content)
        {
            ContentFrame.Children.Clear();
            if (content != null)
            {
                _ = ContentFrame.Children.Add(content);
            }
        }

        private void Settings_Link_MouseDown(object sender, MouseButtonEventArgs e)
        {
            LoadSettingsPanel();
        }

        private async void Fabrication_Configuration_Link_MouseDown(object sender, MouseButtonEventArgs e)
        {
            await LoadFabricationConfigurationAsync();
        }

        /// <summary>
        /// Loads the FabricationConfigurationPanel view and registers shared data with it.
        /// </summary>
        private async Task LoadFabricationConfigurationAsync()
        {
            logger.LogInformation("Started {ClassName}.{MethodName}", nameof(MainWindow), nameof(LoadFabricationConfigurationAsync));

            try
            {
                // Passing false stops LogIn from putting the previous content back when login
                // fails, so the frame stays empty after the logout it performs.
                if (User == null)
                {
                    await LogIn(false);
                }

                // Checked again because LogIn can return with User still null, for example when no
                // app key is set.
                if (User != null)
                {
                    FabricationConfigurationPanel fabricationConfigurationPanel = ViewModel.FabricationConfigurationPanel;
                    SetContent(fabricationConfigurationPanel);
                    // The panel is shown before its data is registered; if registration throws,
                    // the catch below empties the frame.
                    await fabricationConfigurationPanel.RegisterSharedData(User, LightningConfigurationData, ViewModel.CompanyId, ViewModel.CompanyName);
                }
            }
            catch (Exception e)
            {
                // The exception is logged and shown but not rethrown, so callers such as
                // Window_Loaded carry on.
                logger.LogError("Caught exception {ClassName}.{MethodName} {Message}{NewLine}{StackTrace}", nameof(MainWindow), nameof(LoadFabricationConfigurationAsync), e.Message, Environment.NewLine, e.StackTrace);
                _ = MessageBox.Show(e.Message + ". Additional Information in Log File.");
                SetContent(null);
            }

            logger.LogInformation("Finished {ClassName}.{MethodName}", nameof(MainWindow), nameof(LoadFabricationConfigurationAsync));
        }

        private void LoadSettingsPanel()
        {
            // Refreshes the settings view model first so the panel shows the stored settings as
            // they are now.
            ViewModel.SettingsPanel.ViewModel.UpdateViewModelProperties();
            SetContent(ViewModel.SettingsPanel);
        }

        public async Task LoadLightningConfigurationDataAsync()
        {
            logger.LogInformation("Started {ClassName}.{MethodName}", nameof(MainWindow), nameof(LoadLightningConfigurationDataAsync));
            LightningSettingsDataModel settings = settingsManagerService.GetSettings();
            // The path is appended to the configured server URL as is, with no separator handling.
            string url = settings.OpenAPIServerURL + "/internal/lightningkey";

            LightningConfigurationDataResponse result = null;
            try
            {
                // Request errors are logged and swallowed, leaving result null so the generic
                // exception below is thrown instead.
                result = await networkService.MakeNetworkRequestAsync<LightningConfigurationDataResponse>(
                    url,
                    HttpMethod.Get
                );
            }
            catch (Exception e)
            {
                logger.LogError("Caught exception {ClassName}.{MethodName} {Message}{NewLine}{StackTrace}", nameof(MainWindow), nameof(LoadLightningConfigurationDataAsync), e.Message, Environment.NewLine, e.StackTrace);
            }

            if (result != null)
            {
                LightningConfigurationData = result.LightningConfigurationData;
                // DebugMode is set from the local settings, not taken from the response.
                LightningConfigurationData.DebugMode = settings.DebugMode;
                ViewModel.CompanyId = result.CompanyId;
            }
            else
            {
                // Callers catch this: LogIn logs it and logs out, while Window_Loaded and the
                // login link show a message and open settings.
                throw new Exception("Unexpected response");
            }

            logger.LogInformation("Finished {ClassName}.{MethodName}", nameof(MainWindow), nameof(LoadLightningConfigurationDataAsync));
        }

        /// <summary>
        /// On success the previous content is always restored; restoreContentOnError decides only
        /// the failure case.
        /// </summary>
        public async Task LogIn(bool restoreContentOnError = true)
        {
            logger.LogInformation("Started {ClassName}.{MethodName}", nameof(MainWindow), nameof(LogIn));

            // Navigation stays disabled while logging in and is enabled again on the early return
            // and after the try block.
            ViewModel.NavigationViewIsEnabled = false;

            // Captured before anything runs, because a failed login calls LogOut, which empties
            // the frame.
            UIElement previousContent = ContentFrame.Children.Count > 0 ? ContentFrame.Children[0] : null;

            bool restoreContent = true;

            try
            {
                if (string.IsNullOrEmpty(settingsManagerService.GetSettings().OpenAPIAppKey))
                {
                    // Returning here leaves User and the frame untouched.
                    _ = MessageBox.Show("Please specify Open API App Key in settings");
                    ViewModel.NavigationViewIsEnabled = true;
                    return;
                }

                // A start without an app key, a failed configuration load and LogOut all leave no
                // CompanyId, so the configuration data is loaded here before GetUser needs it.
                if (ViewModel.CompanyId == null)
                {
                    await LoadLightningConfigurationDataAsync();
                }

                // GetUser returns null instead of throwing; the dereference below then throws, and
                // the catch logs out, which also resets IsLoggedIn.
                User = await GetUser();
                ViewModel.IsLoggedIn = true;

                ViewModel.CompanyName = User.GetCompanyUserInfo(ViewModel.CompanyId).CompanyName;
                ViewModel.LoggedInUserName = User.DisplayName;
            }
            catch (Exception e)
            {
                logger.LogError("Caught exception {ClassName}.{MethodName} {Message}{NewLine}{StackTrace}", nameof(MainWindow), nameof(LogIn), e.Message, Environment.NewLine, e.StackTrace);
                restoreContent = restoreContentOnError;
                _ = MessageBox.Show($"Error from {nameof(LogIn)}: {e.Message}. Additional Information in Log File."
                    + Environment.NewLine + "You will now be logged out.", e.Message);
                // LogOut clears CompanyId, so the next login loads the configuration data again.
                LogOut();
            }

            ViewModel.NavigationViewIsEnabled = true;

            // Restore the content frame with the state prior to login.
            if (restoreContent)
            {
                SetContent(previousContent);

                // The exact-type check means a subclass would not match; reloading passes the new
                // User and company to the panel through RegisterSharedData.
                if (previousContent != null && previousContent.GetType() == typeof(FabricationConfigurationPanel))
                {
                    await LoadFabricationConfigurationAsync();
                }
            }

            logger.LogInformation("Finished {ClassName}.{MethodName}", nameof(MainWindow), nameof(LogIn));
        }

        /// <summary>
        /// Clears the session; with User null the fabrication panel asks for login again, and with
        /// CompanyId null LogIn reloads configuration data.
        /// </summary>
        private void LogOut()
        {
            logger.LogInformation("Started {ClassName}.{MethodName}", nameof(MainWindow), nameof(LogOut));

            try
            {
                User = null;
                ViewModel.IsLoggedIn = false;
                ViewModel.CompanyName = null;
                ViewModel.LoggedInUserName = null;
                ViewModel.CompanyId = null;
                ViewModel.CompanyName = null;
                SetContent(null);
            }
            catch (Exception e)
            {
                logger.LogError("Caught exception {ClassName}.{MethodName} {Message}{NewLine}{StackTrace}", nameof(MainWindow), nameof(LogOut), e.Message, Environment.NewLine, e.StackTrace);
                _ = MessageBox.Show($"Error from {nameof(LogOut)}: {e.Message}. Additional Information in Log File.", e.Message);
            }

            logger.LogInformation("Finished {ClassName}.{MethodName}", nameof(MainWindow), nameof(LogOut));
        }

        private async Task<User> GetUser()
        {
            logger.LogInformation("Started {ClassName}.{MethodName}", nameof(MainWindow), nameof(GetUser));
            User user = null;

            try
            {
                // Needs a successful configuration load; if LightningConfigurationData is null,
                // the NullReferenceException is caught here too and null is returned.
                user = await networkService.MakeNetworkRequestAsync<User>(LightningConfigurationData.LightningApiUrl + "/api/user", HttpMethod.Get);
            }
            catch (Exception e)
            {
                logger.LogError("Caught exception {ClassName}.{MethodName} {Message}{NewLine}{StackTrace}.", nameof(MainWindow), nameof(GetUser), e.Message, Environment.NewLine, e.StackTrace);
            }

            logger.LogInformation("Finished {ClassName}.{MethodName} (Before return)", nameof(MainWindow), nameof(GetUser));
            return user;
        }

        /// <summary>
        /// Configuration loads before LogIn, so LogIn finds CompanyId set, provided the response
        /// carried one, and goes straight to fetching the user.
        /// </summary>
        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!string.IsNullOrEmpty(settingsManagerService.GetSettings().OpenAPIAppKey))
                {
                    await LoadLightningConfigurationDataAsync();
                    await LogIn();

                    // LogIn does not throw on failure but logs out, leaving User null, so the
                    // panel opens only after a successful login.
                    if (User != null)
                    {
                        await LoadFabricationConfigurationAsync();
                    }
                }
                else
                {
                    LoadSettingsPanel();
                }
            }
            catch (Exception ex)
            {
                // As an async void handler, any exception not caught here would be raised on the
                // dispatcher instead.
                _ = MessageBox.Show("Window_Loaded " + ex.Message);
                LoadSettingsPanel();
            }
        }

        /// <summary>
        /// The configuration data is loaded again first, since LogOut cleared the CompanyId.
        /// </summary>
        private async void LogIn_Link_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                await LoadLightningConfigurationDataAsync();
                await LogIn();
            }
            catch (Exception ex)
            {
                // A failure loading the configuration or logging in ends on the settings panel
                // after the message.
                _ = MessageBox.Show("LogIn " + ex.Message);
                LoadSettingsPanel();
            }
        }

        private void LogOut_Link_MouseDown(object sender, MouseButtonEventArgs e)
        {
            LogOut();
        }

        private void HelpButton_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // A new HelpPanel is built on each click with the current company name, which LogOut
            // sets to null.
            SetContent(new HelpPanel(ViewModel.CompanyName));
        }
    }
}
