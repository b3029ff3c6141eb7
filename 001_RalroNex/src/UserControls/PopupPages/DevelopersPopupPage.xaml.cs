/*
 * Collects a passcode in a popup. Pressing Enter stores the entry's text, logs it and closes the
 * popup; Cancel stores the localized cancel text instead. Callers await PopupClosedTask, which
 * completes when the page disappears, then read the result through GetCode.
 */
using System;
using System.Reflection;
using System.Threading.Tasks;
using RalroNex.Resx;
using NLog;
using Rg.Plugins.Popup.Services;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Application = Xamarin.Forms.Application;
using Assembly = System.Reflection.Assembly;
using Color = System.Drawing.Color;

namespace RalroNex.UserControls.PopupPages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class DevelopersPopupPage
    {
        private string _passcode = "";
        private TaskCompletionSource<bool> taskCompletionSource;
        public Task PopupClosedTask => taskCompletionSource.Task;

        private readonly Logger _logger = LogManager.GetCurrentClassLogger();

        public DevelopersPopupPage()
        {
            InitializeComponent();
        }

        void Button_OnClickedCancel(object sender, EventArgs e)
        {
            // The cancel text is the result, so callers can compare GetCode with
            // AppResources.Cancel to detect cancellation.
            _passcode = AppResources.Cancel;
            PopupNavigation.Instance.PopAsync();
        }

        void PwdEntry_Completed(object sender, EventArgs e)
        {
            // Stored before the pop, so the value is in place when PopupClosedTask completes.
            _passcode = pwdEntry.Text;
            Entry_OnCompleted(sender, e);
            PopupNavigation.Instance.PopAsync();
        }

        internal string GetCode()
        {
            return _passcode;
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            pwdEntry.Focus();
            // A fresh source is made on each appearance, so PopupClosedTask can only be awaited
            // after the page has appeared.
            taskCompletionSource = new TaskCompletionSource<bool>();
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            taskCompletionSource.SetResult(true);
        }
        
        private void Entry_OnCompleted(object sender, EventArgs e)
        {
            try
            {
                var autoID = ((Entry) sender).AutomationId;
                // Password fields are logged as "***", keeping the typed text out of the log.
                var value = ((Entry) sender).IsPassword ? "***" : ((Entry) sender).Text;
                _logger.Info("{AutomationId},{Value}", autoID, value);
            }
            catch (Exception ex)
            {
            }
        }
    }
}
