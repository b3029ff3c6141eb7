using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using RalroNex.Services;
using RalroNex.Models.Enums;
using RalroNex.ViewModels;
using Rg.Plugins.Popup.Extensions;
using RalroNex.Models;

namespace RalroNex.Views
{
    /// <summary>
    /// The settings page: its fields bind to the measurement settings view model; the two
    /// buttons open the wheel calibration and the passcode popups.
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MeasurementSettingsPage : ContentPage
    {
        public MeasurementSettingsPage()
        {
            BindingContext = DependencyService.Get<ViewModels.Interfaces.IMeasurementSettingsViewModel>();
            InitializeComponent();
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            ((MeasurementSettingsViewModel)BindingContext).RefreshExternalDevices();
        }

        private void Entry_Completed(object sender, System.EventArgs e)
        {
            CommitEntry((Entry)sender);
        }

        private void Entry_Unfocused(object sender, FocusEventArgs e)
        {
            CommitEntry((Entry)sender);
        }

        /// <summary>
        /// Hands the typed text to the view model property the entry's AutomationId names; an
        /// unchanged text is not handed over.
        /// </summary>
        private void CommitEntry(Entry entry)
        {
            var property = BindingContext.GetType().GetProperty(entry.AutomationId);
            var current = property.GetValue(BindingContext);
            if (entry.Text == current?.ToString())
                return;
            if (property.PropertyType == typeof(string))
                property.SetValue(BindingContext, entry.Text);
            else if (int.TryParse(entry.Text, out int number))
                property.SetValue(BindingContext, number);
            else
                property.SetValue(BindingContext, current); // the view model shows the kept value again
        }

        private void CalibrateWheel_Clicked(object sender, System.EventArgs e)
        {
            ((MeasurementSettingsViewModel)BindingContext).CalibrateWheelCmd.Execute(null);
        }

        private void Developers_Clicked(object sender, System.EventArgs e)
        {
            ((MeasurementSettingsViewModel)BindingContext).EnterPasscodeCmd.Execute(null);
        }
    }

    /// <summary>
    /// Members named Test1 and Test2 with implicit values 0 and 1.
    /// </summary>
    public enum MeasurementSetting
    {
        Test1,
        Test2
    }
}
