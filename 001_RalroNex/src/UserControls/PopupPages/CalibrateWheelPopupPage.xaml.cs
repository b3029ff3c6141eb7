/*
 * A popup page where the user names a wheel and enters a distance in meters, checks both values,
 * and then starts and stops tick counting through the measurement settings view model. The page is
 * its own binding context. The WheelName and Meters setters show or hide error labels, switch the
 * Start button, and re-raise StartButtonEnabled. OnAppearing starts the pulsing dots and creates a
 * fresh completion source. OnDisappearing stops the dots and completes that source with _result,
 * so callers await PopupClosedTask once the page has appeared.
 */
using System;
using System.Threading.Tasks;
using RalroNex.ViewModels;
using RalroNex.ViewModels.Interfaces;
using NLog;
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Services;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using RalroNex.Resx;
using RalroNex.Services.Actors;

namespace RalroNex.UserControls.PopupPages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class CalibrateWheelPopupPage : PopupPage
    {
        private readonly Logger _logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Handed to PopupClosedTask when the page disappears; it stays false unless Stop was
        /// clicked.
        /// </summary>
        private bool _result;
        /// <summary>
        /// Created in OnAppearing, so PopupClosedTask must be read after the page appears.
        /// </summary>
        private TaskCompletionSource<bool> taskCompletionSource;
        private MeasurementSettingsViewModel measurementSettingsViewModel;
        private WheelFileService _wheelFileService;
        private double _meters;
        private bool _wheelNameEnabled;
        private bool _startingSuccessful;

        private string _wheelName = "";
        private bool _wheelNameExist;

        public CalibrateWheelPopupPage()
        {
            BindingContext = this; //Set the BindingContext of the page to the View itself.
            InitializeComponent();

            TitleName.Text = AppResources.Calibratewheel;

            Meters = 10;

            WheelNameEnabled = true;

            this.StopButton.IsVisible = false;

            StartingSuccessful = false;

            _wheelFileService = new WheelFileService();

            this.MetersEntry.TextChanged += OnTextChanged;
        }

        private void RunAnimations()
        {
            var animationToBottom = new Animation();

            // Each dot fades from opacity 1 to 0 during its third of the cycle, so the dots dim in
            // turn; the finish callback fades it back to 1 over 250 ms.
            animationToBottom.Add(0, 0.33, new Animation(alpha => Dot1.Opacity = alpha, 1, 0, Easing.CubicOut, () =>     Dot1.FadeTo(1, 250)));
            animationToBottom.Add(0.33, 0.66, new Animation(alpha => Dot2.Opacity = alpha, 1, 0, Easing.CubicOut, () => Dot2.FadeTo(1, 250)));
            animationToBottom.Add(0.66, 0.99, new Animation(alpha => Dot3.Opacity = alpha, 1, 0, Easing.CubicOut, () => Dot3.FadeTo(1, 250)));

            // The animation is committed under a name so OnDisappearing can abort it: 10 ms per
            // frame, 1100 ms per cycle, repeating until aborted.
            animationToBottom.Commit(this, "loadingIndicatorPulseAnimation", 10, 1100, repeat: () => true);
        }

        public void Close()
        {
            // Like Cancel, but the pop is not animated; the result stays false.
            this._result = false;
            PopupNavigation.Instance.PopAsync(false);
        }

        public bool WheelNameEnabled
        {
            get => _wheelNameEnabled;
            set
            {
                _wheelNameEnabled = value;
                OnPropertyChanged("WheelNameEnabled");
            }
        }

        public string WheelName
        {
            get => _wheelName;
            set
            {
                _wheelName = value;

                // A null or empty name shows WheelNameEmpty and disables Start. A name that
                // _wheelFileService already knows sets WheelNameExist and also disables Start.
                if (_wheelName != null && _wheelName != "")
                {
                    if (_wheelFileService.DoesWheelExist(_wheelName))
                    {
                        WheelNameExist = true;
                        this.StartButton.IsEnabled = false;
                    }
                    else
                    {
                        WheelNameExist = false;
                        this.StartButton.IsEnabled = true;
                    }

                    this.WheelNameEmpty.IsVisible = false;
                }
                else
                {
                    WheelNameExist = false;
                    this.WheelNameEmpty.IsVisible = true;
                    this.StartButton.IsEnabled = false;
                }

                OnPropertyChanged("WheelName");
                // StartButtonEnabled is computed, so bindings learn of its change only when it is
                // raised here.
                OnPropertyChanged("StartButtonEnabled");
            }
        }

        public bool WheelNameExist
        {
            get => _wheelNameExist;
            set
            {
                _wheelNameExist = value;
                // A null property name tells bindings that every property may have changed, so
                // StartButtonEnabled is read again too.
                OnPropertyChanged(null);
            }
        }

        public bool StartButtonEnabled
        {
            get 
            {
                // When the name entry is disabled, only the meters check counts. For example,
                // Meters = 0 shows MetersTooLow, and this returns false in both branches.
                if (WheelNameEnabled)
                    return
                        !WheelNameExist &&
                        !this.WheelNameEmpty.IsVisible &&
                        !this.MetersTooLow.IsVisible;
                else
                    return !this.MetersTooLow.IsVisible;
             }
        }

        public double Meters
        {
            get => _meters;
            set
            {
                _meters = value;

                // Zero or negative distances are rejected; for example, -1 shows MetersTooLow and
                // disables Start.
                if (_meters <= 0)
                {
                    this.MetersTooLow.IsVisible = true;
                    this.StartButton.IsEnabled = false;
                }
                else
                {
                    this.MetersTooLow.IsVisible = false;
                    this.StartButton.IsEnabled = true;
                }

                OnPropertyChanged("Meters");
                OnPropertyChanged("StartButtonEnabled");
            }
        }

        private void OnTextChanged(object sender, TextChangedEventArgs args)
        {
            // Only empty text is handled here: the error label appears and Start is disabled. Any
            // other text changes nothing in this handler.
            if (args.NewTextValue == null || args.NewTextValue == "")
            {
                this.StartButton.IsEnabled = false;
                this.MetersTooLow.IsVisible = true;
            }
        }

        public bool StartingSuccessful
        {
            get => _startingSuccessful;
            set
            {
                _startingSuccessful = value;
                OnPropertyChanged("StartingSuccessful");
                OnPropertyChanged("WalkingText");
            }
        }

        public string WalkingText
        {
            // Stays empty until StartingSuccessful is set to true.
            get => _startingSuccessful ? "Calibrating" : "";
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            this.RunAnimations();
            // A new source for each showing, so each time the page is shown it completes
            // separately.
            taskCompletionSource = new TaskCompletionSource<bool>();
        }

        private void Button_OnClickedCancel(object sender, EventArgs e)
        {
            this._result = false;
            PopupNavigation.Instance.PopAsync();
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            this.AbortAnimation("loadingIndicatorPulseAnimation");
            // Completes with whatever _result holds when the page leaves, so the button handlers
            // set _result before popping.
            taskCompletionSource.SetResult(this._result);
        }

        public Task<bool> PopupClosedTask => taskCompletionSource.Task;

        private void StartButtom_clicked(object sender, EventArgs e)
        {
            // Locks the name and distance entries once counting has begun.
            this.WheelNameEntry.IsEnabled = false;
            this.MetersEntry.IsEnabled = false;

            // The cast to the concrete type gives access to the tick commands; the click's event
            // args are passed as the command parameter.
            this.measurementSettingsViewModel = (MeasurementSettingsViewModel)DependencyService.Get<IMeasurementSettingsViewModel>();
            this.measurementSettingsViewModel.GetStartTickCmd.Execute(e);

            // Swaps the buttons so only Stop is offered while counting runs.
            this.StopButton.IsVisible = true;
            this.StartButton.IsVisible = false;
        }

        private void StopButtom_clicked(object sender, EventArgs e)
        {
            this.measurementSettingsViewModel = (MeasurementSettingsViewModel)DependencyService.Get<IMeasurementSettingsViewModel>();
            this.measurementSettingsViewModel.GetStopTickCmd.Execute(e);
            // This is the only place _result becomes true, and it is set before PopAsync so
            // OnDisappearing reports it.
            this._result = true;
            PopupNavigation.Instance.PopAsync();
        }

        private void Entry_OnCompleted(object sender, EventArgs e)
        {
            try
            {
                // If sender is not an Entry, the cast throws, the empty catch swallows it, and
                // nothing is logged.
                var id = ((Entry)sender).AutomationId;
                var value = ((Entry)sender).Text;
                _logger.Log(LogLevel.Info, "{AutomationId},{Value}", id, value);
            }
            catch (Exception)
            {
            }
        }
    }
}
