/*
 * Asks whether to stop a measurement: OK or Cancel stores the answer and pops the popup. Callers
 * await PopupClosedTask, which completes when the page disappears, then read StopMeasurement().
 * The task exists only once the page has appeared.
 */
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Services;
using System;
using System.Threading.Tasks;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace RalroNex.UserControls.PopupPages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class StopMeasurementPopupPage : PopupPage
    {
        bool _stopMeasurement;
        private TaskCompletionSource<bool> taskCompletionSource;

        public Task PopupClosedTask => taskCompletionSource.Task;

        public StopMeasurementPopupPage()
        {
            InitializeComponent();
        }

        void Button_OnClickedOK(object sender, EventArgs e)
        {
            _stopMeasurement = true;
            PopupNavigation.Instance.PopAsync(true);
        }

        void Button_OnClickedCancel(object sender, EventArgs e)
        {
            _stopMeasurement = false;
            PopupNavigation.Instance.PopAsync(true);
        }

        internal bool StopMeasurement()
        {
            return _stopMeasurement;
        }

        #region Overrides
        protected override void OnAppearing()
        {
            base.OnAppearing();

            // Each appearance gets a fresh source, because completing the same source twice would
            // throw.
            taskCompletionSource = new TaskCompletionSource<bool>();
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            // This also runs on dismissals that skip both buttons, which leaves the previous
            // answer in place (false at first).
            taskCompletionSource.SetResult(true);
        }
        #endregion
    }
}
