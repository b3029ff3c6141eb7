/*
 * Popup that asks whether to stop a measurement: OK or Cancel records the choice and closes the
 * popup, and callers await PopupClosedTask before reading StopMeasurement.
 */
using System;
using System.Threading.Tasks;
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Services;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace RalroNex.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class StopMeasurementPopupPage : PopupPage
    {
        /// <summary>
        /// Recreated on each appearance; reading PopupClosedTask before the first OnAppearing
        /// throws because this is still null.
        /// </summary>
        private TaskCompletionSource<bool> taskCompletionSource;
        public Task PopupClosedTask => taskCompletionSource.Task;

        private bool _stopMeasurement = false;

        public StopMeasurementPopupPage()
        {
            InitializeComponent();
        }

        void Button_OnClickedOK(object sender, EventArgs e)
        {
            _stopMeasurement = true;
            PopupNavigation.Instance.PopAsync();
        }
        void Button_OnClickedCancel(object sender, EventArgs e)
        {
            _stopMeasurement = false;
            PopupNavigation.Instance.PopAsync();
        }

        internal bool StopMeasurement()
        {
            return _stopMeasurement;
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            taskCompletionSource = new TaskCompletionSource<bool>();
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();

            // Completes the awaited task once the popup closes; by then _stopMeasurement already
            // holds the button choice.
            taskCompletionSource.SetResult(true);
        }
    }
}
