/*
 * A popup for calibrating a wheel: the user enters a wheel name and a distance in meters, Start
 * runs the view model's GetStartTick command, and Stop runs GetStopTick, then closes the popup
 * with a true result. The property setters check the input and switch StartButton and the warning
 * labels on or off. OnAppearing creates a TaskCompletionSource, and OnDisappearing completes it
 * with _result. Callers await PopupClosedTask, which can only be read after the page has appeared,
 * to learn whether calibration finished.
 */
using System;

using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Services;

using RalroNex.Util;

using RalroNex.Services.Actors;
using RalroNex.Services;
using RalroNex.ViewModels;
using RalroNex.ViewModels.Interfaces;
using System.Threading.Tasks;
using Xamarin.Forms;

using Xamarin.Forms.Xaml;
using RalroNex.ViewModels.Commands;
using Xamarin.Forms.PlatformConfiguration;

namespace RalroNex.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]

    public partial class CalibrateWheelPopupPage : PopupPage
    {
        /// <summary>
        /// Created again on each OnAppearing and completed in OnDisappearing, so each showing of
        /// the page has its own task.
        /// </summary>
        TaskCompletionSource<bool> taskCompletionSource;
        /// <summary>
        /// Stays false unless the Stop path runs; Close and Cancel also reset it to false.
        /// </summary>
        private bool _result = false;
        MeasurementSettingsViewModel measurementSettingsViewModel;
        WheelFileService _wheelFileService;

        double _meters;
        string _wheelName = "";
        bool _wheelNameEnabled;
        bool _startingSuccessful;
        bool _wheelNameExist;
        bool _startButtonEnabled;



        public CalibrateWheelPopupPage()
        {
            // Set before InitializeComponent so the XAML bindings resolve against this page's own
            // properties.
            BindingContext = this;

            InitializeComponent();
            Titlename.Text = "Calibrate wheel";
            // Must come after InitializeComponent because the Meters setter touches MetersTooLow
            // and StartButton. A value of 10 is above zero, so Start begins enabled.
            Meters = 10;
            WheelNameEnabled = true;
            StopButton.IsVisible = false;
            StartingSuccessful = false;

            // The WheelName setter queries this service, so wheel names can only be checked once
            // it exists.
            _wheelFileService = new WheelFileService();

            MetersEntry.TextChanged += OnTextChanged;

        }


        //Animation
        private void RunAnimations()
        {
            // whole animation takes 1.1s
            // each dot is at 0.33s

            Animation animation = new Animation();

            // Each dot gets a third of the 1100 ms cycle, about 363 ms, and the three windows run
            // one after another.
            animation.Add(0, .33, new Animation(
                alpha => Dot1.Opacity = alpha,
                startingOpacity: 1, endingOpacity: 0, easing: Easing.CubicOut,
                finished: () => Dot1.FadeTo(1,
                        length: 250))
            );

            animation.Add(.33, 0.66, new Animation(
                alpha => Dot2.Opacity = alpha,
                startingOpacity: 1, endingOpacity: 0, easing: Easing.CubicOut,
                finished: () => Dot2.FadeTo(1,
                        length: 250)));

            animation.Add(0.66, .99, new Animation(
                alpha => Dot3.Opacity = alpha,
                startingOpacity: 1, endingOpacity: 0, easing: Easing.CubicOut,
                finished: () => Dot3.FadeTo(1,
                        length: 250)));

            // Cycles every 1100 ms and repeats until the page disappears, where it is aborted.
            // Each dot fades out over one third of the cycle, then fades back in over 250
            // ms.
            animation.Commit(
                owner: this,
                name: "loadingIndicatorPulseAnimation",
                rate: 10,
                length: 1100, repeat: () => true);
        }


        /// <summary>
        /// Works like Cancel, but pops without animation; OnDisappearing then completes the task
        /// with false.
        /// </summary>
        public void Close()
        {
            this._result = false;
            PopupNavigation.Instance.PopAsync(animate: false);
        }
        public bool WheelNameEnabled
        {
            get => _wheelNameEnabled;
            set
            {
                _wheelNameEnabled = value;
                OnPropertyChanged(nameof(WheelNameEnabled));
            }
        }

        public string WheelName
        {
            get => _wheelName;
            set

            {
                _wheelName = value;

                // A null or "" name shows the empty warning and disables Start. Otherwise Start is
                // disabled only if a wheel with that name already exists.
                if (_wheelName != null && _wheelName != "")
                {
                    if (_wheelFileService.DoesWheelExist(_wheelName))
                    {
                        WheelNameExist = true;
                        StartButton.IsEnabled = false;
                    }
                    else
                    {
                        WheelNameExist = false;
                        StartButton.IsEnabled = true;
                    }
                    WheelNameEmpty.IsVisible = false;

                }
                else
                {
                    WheelNameExist = false;
                    WheelNameEmpty.IsVisible = true;
                    StartButton.IsEnabled = false;
                }
                OnPropertyChanged(nameof(WheelName));
                OnPropertyChanged(nameof(StartButtonEnabled));

            }
        }

        public bool WheelNameExist
        {
            get => _wheelNameExist;
            set
            {
                _wheelNameExist = value;
                // Passing null signals that every property changed, so bindings to
                // StartButtonEnabled and the others are evaluated again.
                OnPropertyChanged(null);

            }
        }

        /// <summary>
        /// Computed on each read, with no backing field. With the name entry enabled, a name "A"
        /// that already exists gives false; with it disabled, only the meters warning counts.
        /// </summary>
        public bool StartButtonEnabled
        {
            get
            {
                if (WheelNameEnabled)
                {
                    return ((!WheelNameExist) && (!WheelNameEmpty.IsVisible) && (!MetersTooLow.IsVisible));

                }
                else
                {
                    return (!MetersTooLow.IsVisible);
                }
            }
        }

        public double Meters
        {
            get => _meters;
            set
            {
                _meters = value;
                // Zero or a negative distance counts as too low, for example -1 shows MetersTooLow
                // and disables Start.
                if (_meters <= 0)
                {
                    MetersTooLow.IsVisible = true;
                    StartButton.IsEnabled = false;
                }
                else
                {
                    MetersTooLow.IsVisible = false;
                    StartButton.IsEnabled = true;
                }

                OnPropertyChanged(nameof(Meters));
                OnPropertyChanged(nameof(StartButtonEnabled));
            }
        }

        void OnTextChanged(object sender, TextChangedEventArgs args)
        {
            // Only handles an emptied entry by disabling Start. Start is enabled again only
            // through the Meters setter once a positive number arrives.
            if (args.NewTextValue == null || args.NewTextValue == "")
            {
                StartButton.IsEnabled = false;
                MetersTooLow.IsVisible = true;
            }
        }



        public bool StartingSuccessful
        {
            get => _startingSuccessful;
            set
            {
                _startingSuccessful = value;
                OnPropertyChanged(nameof(StartingSuccessful));
                // WalkingText is derived from _startingSuccessful, so its change must be raised
                // here too.
                OnPropertyChanged(nameof(WalkingText));

            }
        }

        public string WalkingText
        {
            get
            {
                if (_startingSuccessful)
                    return "Calibrating";
                else
                    return "";
            }
        }


        protected override void OnAppearing()
        {
            base.OnAppearing();
            RunAnimations();
            // Must exist before PopupClosedTask is read or OnDisappearing calls SetResult.
            taskCompletionSource = new TaskCompletionSource<bool>();

        }

        private void Button_OnClickedCancel(object sender, EventArgs e)
        {
            _result = false;
            PopupNavigation.Instance.PopAsync(animate: true);


        }



        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            this.AbortAnimation("loadingIndicatorPulseAnimation");
            // Delivers true only when Stop set _result before the pop; Cancel and Close deliver
            // false.
            taskCompletionSource.SetResult(_result);
        }
        public Task<bool> PopupClosedTask
        {
            get
            {
                return taskCompletionSource.Task;
            }
        }

        void StartButtom_clicked(object sender, EventArgs e)
        {
             
            // Locks both entries so the name and distance cannot change while calibration runs.
            WheelNameEntry.IsEnabled = false;
            MetersEntry.IsEnabled = false;
            // Resolved through DependencyService and cast to the concrete type; the start command
            // runs only if CanExecute allows it.
            measurementSettingsViewModel = (MeasurementSettingsViewModel)Xamarin.Forms.DependencyService.Get<IMeasurementSettingsViewModel>();
            if (measurementSettingsViewModel.GetStartTick.CanExecute(e))
            {
                measurementSettingsViewModel.GetStartTick.Execute(e);
            }

            // The buttons swap whether or not the command ran, so Stop is always reachable after
            // Start.
            StopButton.IsVisible = true;
            StartButton.IsVisible = false;

        }


        void StopButtom_clicked(object sender, EventArgs e)
        {
            // Resolved again, so Stop does not depend on the instance fetched in the Start
            // handler.
            measurementSettingsViewModel = (MeasurementSettingsViewModel)Xamarin.Forms.DependencyService.Get<IMeasurementSettingsViewModel>();

            if (measurementSettingsViewModel.GetStopTick.CanExecute(e))
            {
                measurementSettingsViewModel.GetStopTick.Execute(e);
            }

            // Set before PopAsync so that OnDisappearing completes the task with true.
            this._result = true;
            PopupNavigation.Instance.PopAsync(animate: true);

        }


    }
}
