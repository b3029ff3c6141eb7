/*
 * Shows a popup offering three measurement modes and records which button closed it, so a caller
 * can await PopupClosedTask and then call GetSelection. Each button stores its code before popping
 * the page, and disappearing completes the task created on appearing. Read PopupClosedTask only
 * after the page has appeared, because its source is created in OnAppearing.
 */
using System;
using System.Threading.Tasks;
using RalroNex.ViewModels;
using RalroNex.ViewModels.Interfaces;
using NLog;
using Rg.Plugins.Popup.Extensions;
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Services;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace RalroNex.UserControls.PopupPages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class LineAdjustmentPopupPage : PopupPage
    {
        private TaskCompletionSource<bool> taskCompletionSource;
        private readonly Logger _logger = LogManager.GetCurrentClassLogger();

        public Task PopupClosedTask => taskCompletionSource.Task;

        /// <summary>
        /// Stays -1 when the popup closes by any path other than the three buttons.
        /// </summary>
        private int _selection = -1; // -1 - cancel, 0 - normal, 1 - manual, 2 - automatic

        public LineAdjustmentPopupPage()
        {
            InitializeComponent();
            // Binds to the shared global view model instance instead of creating a new one.
            BindingContext = DependencyService.Get<IGxPageViewModel>(DependencyFetchTarget.GlobalInstance);
        }

        private void NormalMeasurementButton_OnClicked(object sender, EventArgs e)
        {
            _selection = 0;
            PopupNavigation.Instance.PopAsync();
        }

        private void ManualButton_OnClicked(object sender, EventArgs e)
        {
            _selection = 1;
            PopupNavigation.Instance.PopAsync();
        }

        private void AutomaticButton_OnClicked(object sender, EventArgs e)
        {
            _selection = 2;
            PopupNavigation.Instance.PopAsync();
        }

        internal int GetSelection()
        {
            return _selection;
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // A fresh source for each appearance matters because calling SetResult twice on one
            // source throws.
            taskCompletionSource = new TaskCompletionSource<bool>();
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            // The buttons set _selection before PopAsync, so awaiters resuming here read the final
            // choice.
            taskCompletionSource.SetResult(true); //signify that popup task is complete
        }
        

        private void Entry_OnCompleted(object sender, EventArgs e)
        {
            try
            {
                var autoId = ((Entry) sender).AutomationId;
                var value = ((Entry) sender).Text;
                _logger.Info("{AutomationId},{Value}", autoId, value);
            }
            catch (Exception)
            {
             
            }
        }
    }
}
