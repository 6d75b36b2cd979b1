/*
 * Holds the main page's bindable state (login status, company and user identity, navigation
 * enablement) together with the panels, services and logger passed to the constructor. Each
 * settable property stores its value and then raises PropertyChanged through
 * NotifyPropertyChanged, which takes the property name from the caller. LogOutText has no backing
 * field and mirrors LoggedInUserName, so that setter also raises a notification for it.
 */
using Lightning.WPF.Views;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Lightning.WPF
{
    /// <summary>
    /// Represents the view model for the main page.
    /// </summary>
    public class MainPageViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Stays null until a binding or other listener subscribes, which is why
        /// NotifyPropertyChanged checks it before raising.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        public Microsoft.Extensions.Logging.ILogger Logger { get; }
        public SettingsPanel SettingsPanel { get; }
        public FabricationConfigurationPanel FabricationConfigurationPanel { get; }
        public Interfaces.ISettingsManagerService SettingsManagerService { get; }
        public Interfaces.INetworkService NetworkService { get; }

        public string AppName => "Stratus Lightning";

        /// <summary>
        /// Only stores the given references, with no null checks.
        /// </summary>
        public MainPageViewModel(SettingsPanel settingsPanel,
                                 FabricationConfigurationPanel fabricationConfigurationPanel,
                                 Interfaces.ISettingsManagerService settingsManagerService,
                                 Interfaces.INetworkService networkService,
                                 Microsoft.Extensions.Logging.ILogger logger)
        {
            SettingsPanel = settingsPanel;
            FabricationConfigurationPanel = fabricationConfigurationPanel;
            SettingsManagerService = settingsManagerService;
            NetworkService = networkService;
            Logger = logger;
        }

        private bool isLoggedInValue;

        public bool IsLoggedIn
        {
            get { return isLoggedInValue; }

            set
            {
                isLoggedInValue = value;
                // No argument is passed, so CallerMemberName supplies "IsLoggedIn" as the name.
                NotifyPropertyChanged();
            }
        }

        private string companyIdValue;

        public string CompanyId
        {
            get { return companyIdValue; }

            set
            {
                companyIdValue = value;
                NotifyPropertyChanged();
            }
        }

        private string companyNameValue;

        public string CompanyName
        {
            get { return companyNameValue; }

            set
            {
                companyNameValue = value;
                NotifyPropertyChanged();
            }
        }

        private string loggedInUserNameValue;

        public string LoggedInUserName
        {
            get { return loggedInUserNameValue; }

            set
            {
                loggedInUserNameValue = value;
                NotifyPropertyChanged();
                // The name has to be given here because LogOutText has no setter of its own;
                // without this line a view bound to LogOutText would keep showing the previous
                // user name.
                NotifyPropertyChanged("LogOutText");
            }
        }

        public string LogOutText => LoggedInUserName;

        private bool navigationViewIsEnabledValue;

        public bool NavigationViewIsEnabled
        {
            get { return navigationViewIsEnabledValue; }

            set
            {
                // There is no equality check, so assigning the same value again still raises
                // PropertyChanged.
                navigationViewIsEnabledValue = value;
                NotifyPropertyChanged();
            }
        }

        // This method is called by the Set accessor of each property. 
        // The CallerMemberName attribute that is applied to the optional propertyName parameter causes the property name of the caller to be substituted as an argument.
        private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            // An empty name, which by convention means all properties changed, is never sent; only
            // named changes reach listeners.
            if (PropertyChanged != null && !string.IsNullOrEmpty(propertyName))
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
