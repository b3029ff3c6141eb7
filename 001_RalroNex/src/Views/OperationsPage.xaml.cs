/*
 * Code-behind for a Xamarin.Forms page that gets its view model from DependencyService and passes
 * page lifecycle and control events to commands on that model. Every handler casts BindingContext
 * to OperationsViewModel and runs a command only if its CanExecute returns true. When the page
 * appears, trace display starts; when it disappears, trace display stops. Losing focus on an
 * editor applies that editor's setting. Picker and entry changes are written to the NLog logger.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using RalroNex.ViewModels;
using RalroNex.ViewModels.Interfaces;
using NLog;

namespace RalroNex.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class OperationsPage : ContentPage
    {
        private readonly Logger _logger = LogManager.GetCurrentClassLogger();
        public OperationsPage()
        {
            // BindingContext is set before InitializeComponent, so the XAML bindings already have
            // the view model to bind to when the controls are built.
            BindingContext = DependencyService.Get<IOperationsViewModel>();
            InitializeComponent();
        }

        /// <summary>
        /// Xamarin native methods
        /// </summary>

        protected override void OnAppearing()
        {
            var viewModel = (OperationsViewModel)BindingContext;
            if (viewModel.ShowTrace.CanExecute(null))
            {
                viewModel.ShowTrace.Execute(null);
            }
            // Focus goes to the zero-level entry after the trace command runs, so the page opens
            // ready for that value to be typed.
            ZeroLevelEntry.Focus();
        }

        /// <summary>
        /// This undoes OnAppearing: the trace display started there is stopped here when the page
        /// leaves the screen.
        /// </summary>
        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            var viewModel = (OperationsViewModel)BindingContext;
            if (viewModel.StopShowTrace.CanExecute(null))
            {
                viewModel.StopShowTrace.Execute(null);
            }
        }

        /// <summary>
        /// XAML event methods
        /// </summary>

        private void OnSliderValueChanged(object sender, ValueChangedEventArgs e)
        {
            // Math.Round uses banker's rounding by default, so 2.5 becomes 2 and 3.5 becomes 4.
            // Setting Value fires this handler again with a whole number, and rounding that
            // changes nothing, so the second call ends the chain.
            var newStep = Math.Round(e.NewValue);
            ((Slider)sender).Value = newStep;
        }

        private void Configure_Clicked(object sender, EventArgs e)
        {
            var viewModel = (OperationsViewModel)BindingContext;
            if (viewModel.SelectAntennaModel.CanExecute(null))
            {
                viewModel.SelectAntennaModel.Execute(null);
            }
        }

        private void ChangeSerial_Clicked(object sender, EventArgs e)
        {
            var viewModel = (OperationsViewModel)BindingContext;
            if (viewModel.WifiPairing.CanExecute(null))
            {
                viewModel.WifiPairing.Execute(null);
            }
        }

        // Editors

        private void AntennaSeparationUnfocused(object sender, FocusEventArgs e)
        {
            var viewModel = (OperationsViewModel)BindingContext;
            if (viewModel.ConfigureAntennaSeparation.CanExecute(null))
            {
                viewModel.ConfigureAntennaSeparation.Execute(null);
            }
        }

        private void DelayAdjustmentUnfocused(object sender, FocusEventArgs e)
        {
            var viewModel = (OperationsViewModel)BindingContext;
            if (viewModel.ConfigureDelayAdjustValue.CanExecute(null))
            {
                viewModel.ConfigureDelayAdjustValue.Execute(null);
            }
        }

        private void ZeroLevelUnfocused(object sender, FocusEventArgs e)
        {
            var viewModel = (OperationsViewModel)BindingContext;
            if (viewModel.ConfigureZeroLevel.CanExecute(null))
            {
                viewModel.ConfigureZeroLevel.Execute(null);
            }
        }

        private void SignalPositionUnfocused(object sender, FocusEventArgs e)
        {
            var viewModel = (OperationsViewModel)BindingContext;
            // CanExecute gets the focus event arguments, but Execute gets null.
            if (viewModel.ApplySignalPositionCommand.CanExecute(e))
            {
                viewModel.ApplySignalPositionCommand.Execute(null);
            }
        }

        /// <summary>
        /// Runs and clipped samples both lose focus into this shared helper, so either editor
        /// applies the same sample-settings command.
        /// </summary>
        private void UpdateSampleSettings(FocusEventArgs e)
        {
            var viewModel = (OperationsViewModel)BindingContext;
            if (viewModel.UpdateSampleSettings.CanExecute(e))
            {
                viewModel.UpdateSampleSettings.Execute(null);
            }
        }

        //Editors

        private void RunsUnfocused(object sender, FocusEventArgs e)
        {
            UpdateSampleSettings(e);
        }

        private void ClippedSamplesUnfocused(object sender, FocusEventArgs e)
        {
            UpdateSampleSettings(e);
        }

        private void FindTrace(object sender, EventArgs e)
        {
            var viewModel = (OperationsViewModel)BindingContext;
            if (viewModel.FindTrace.CanExecute(e))
            {
                viewModel.FindTrace.Execute(null);
            }
        }

        // Pickers
        #region SelectedIndexChangedFired
        private void Picker_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Any exception here is caught and dropped. For example, if the selection is cleared,
            // SelectedIndex is -1, list[-1] throws, and no log entry is written.
            try
            {
                var viewName = ((Picker)sender).AutomationId;
                var list = ((Picker)sender).Items;
                var selectedIndex = ((Picker)sender).SelectedIndex;
                var item = list[selectedIndex];
                // Each entry is logged as "AutomationId,Value" at Info level, so the control is
                // identified by its AutomationId, not by its label.
                _logger.Log(LogLevel.Info, "{AutomationId},{Value}", viewName, item);
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// This runs when the user completes an entry, not on each keystroke. It logs the entry's
        /// full text under its AutomationId.
        /// </summary>
        private void Entry_OnCompleted(object sender, EventArgs e)
        {
            try
            {
                var viewName = ((Entry)sender).AutomationId;
                var item = ((Entry)sender).Text;

                _logger.Log(LogLevel.Info, "{AutomationId},{Value}", viewName, item);
            }
            catch (Exception)
            {
            }

        } 
        #endregion
    }
}
