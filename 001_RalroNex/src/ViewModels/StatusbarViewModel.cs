/*
 * Shows the antenna's state by reading it through from an antenna status model, and re-raises that
 * model's PropertyChanged under the same property names so bindings on this model refresh. The
 * model is resolved from DependencyService the first time any antenna property or command reads
 * it, and is subscribed to at that moment. Velocity is read from preferences on every get, so
 * UpdateVelocityUI has to be called after that preference changes. The project name reads as empty
 * until ShowProjectName is set, and each command either opens an alert or shows a toast.
 */
using System.ComponentModel;
using System.Windows.Input;
using RalroNex.Interfaces;
using RalroNex.Resx;
using RalroNex.ViewModels.Interfaces;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace RalroNex.ViewModels
{
    /// <summary>
    /// The status bar on every page: the antenna's state from the shared antenna status model
    /// (fed by the antenna service's events), the ground velocity, and the project and profile
    /// names that the measurement pages set.
    /// </summary>
    public class StatusbarViewModel : BaseViewModel, IStatusbarViewModel
    {
        /// <summary>
        /// Null until the AntennaStatus getter first runs; after that it is the one model this
        /// instance listens to.
        /// </summary>
        private IAntennaStatusViewModel _antennaStatus;
        private string _projectName = "";
        private string _profileName = "";
        private bool _showProjectName;
        private bool _showProfileName;

        public ICommand Battery1StatusCommand { get; private set; }
        public ICommand Battery2StatusCommand { get; private set; }
        public ICommand GnssStatusCommand { get; private set; }
        public ICommand VelocityValueCommand { get; private set; }
        public ICommand ProfileSwitchCommand { get; private set; }
        public ICommand ProfileNameCommand { get; private set; }

        public StatusbarViewModel()
        {
            // GetBatteryStatus takes a zero-based index, so "Battery 1" reads index 0 and "Battery
            // 2" reads index 1.
            Battery1StatusCommand = new Command(() => ShowDetails("Battery 1", AntennaStatus.GetBatteryStatus(0).ToString()));
            Battery2StatusCommand = new Command(() => ShowDetails("Battery 2", AntennaStatus.GetBatteryStatus(1).ToString()));
            GnssStatusCommand = new Command(() => ShowDetails("GNSS", AntennaStatus.GetGnssStatus()));
            VelocityValueCommand = new Command(() => Toast(VelocityValue));
            // Toasts ProjectName, which is "" while ShowProjectName is false, so in that state
            // Toast shows nothing.
            ProfileSwitchCommand = new Command(() => Toast(ProjectName));
            ProfileNameCommand = new Command(() => Toast(ProfileName));
        }

        /// <summary>
        /// Resolved on first use: App builds this model before the antenna services are
        /// registered.
        /// </summary>
        private IAntennaStatusViewModel AntennaStatus
        {
            get
            {
                // The handler is attached inside this null check, so it is attached only once, on
                // whichever first read comes first, a binding or a command.
                if (_antennaStatus == null)
                {
                    _antennaStatus = DependencyService.Get<IAntennaStatusViewModel>();
                    _antennaStatus.PropertyChanged += OnAntennaStatusChanged;
                }
                return _antennaStatus;
            }
        }

        /// <summary>
        /// Each getter reads the antenna model on every call; the names match that model's, so the
        /// forwarded PropertyChanged names refresh these bindings.
        /// </summary>
        public string ConnectedImage => AntennaStatus.ConnectedImage;
        public string AntennaModel => AntennaStatus.AntennaModel;
        public string Battery0Status => AntennaStatus.Battery0Status;
        public string Battery1Status => AntennaStatus.Battery1Status;
        public string GnssStatusImage => AntennaStatus.GnssStatusImage;
        public string HotspotStatus => AntennaStatus.HotspotStatus;

        /// <summary>
        /// Maps the model's fix number to a short label; a number missing from the table gives ""
        /// rather than throwing.
        /// </summary>
        public string GnssFixLevel =>
            Constants.FixNumberToSimpleLabel.TryGetValue(AntennaStatus.GnssFixLevel, out var label) ? label : "";

        /// <summary>
        /// Falls back to DEFAULT_GROUNDVELOCITY when the preference is unset and prints no
        /// decimals, so 99.6 shows as "100 m/µs".
        /// </summary>
        public string VelocityValue =>
            $"{AppResources.Velocity}: {Preferences.Get(Constants.PREF_GROUNDVELOCITY_FLOAT, (float)Constants.DEFAULT_GROUNDVELOCITY):0} m/µs";

        public string ProjectName
        {
            // The stored name survives while it is hidden, so showing it again brings back the
            // last value that was set.
            get => _showProjectName ? _projectName : "";
            set
            {
                // Null is stored as "", so the getters and Toast's empty check never see null.
                _projectName = value ?? "";
                OnPropertyChanged();
            }
        }

        public string ProfileName
        {
            get => _profileName;
            set
            {
                _profileName = value ?? "";
                OnPropertyChanged();
            }
        }

        public bool ShowProjectName
        {
            get => _showProjectName;
            set
            {
                _showProjectName = value;
                OnPropertyChanged();
                // ProjectName's getter depends on this flag, so its binding has to be told to
                // reread as well.
                OnPropertyChanged(nameof(ProjectName));
            }
        }

        public bool ShowProfileName
        {
            get => _showProfileName;
            set
            {
                _showProfileName = value;
                OnPropertyChanged();
            }
        }

        public void UpdateVelocityUI()
        {
            OnPropertyChanged(nameof(VelocityValue));
        }

        /// <summary>
        /// Passes the antenna model's changes on under this model's names.
        /// </summary>
        private void OnAntennaStatusChanged(object sender, PropertyChangedEventArgs e)
        {
            // Forwards every name, including ones this class has no property for.
            OnPropertyChanged(e.PropertyName);
            // The label property has the same name as the model's fix number, so it is announced
            // whenever the number changes.
            if (e.PropertyName == nameof(IAntennaStatusViewModel.GnssFixLevel))
                OnPropertyChanged(nameof(GnssFixLevel));
        }

        private static void ShowDetails(string title, string details)
        {
            // Does nothing when there is no application or main page yet; the alert's task is not
            // awaited.
            Application.Current?.MainPage?.DisplayAlert(title, details, AppResources.OK);
        }

        private static void Toast(string text)
        {
            // Empty text gives no toast, and nothing is shown when no IToaster is registered.
            if (!string.IsNullOrEmpty(text))
                DependencyService.Get<IToaster>()?.LongAlert(text);
        }
    }
}
