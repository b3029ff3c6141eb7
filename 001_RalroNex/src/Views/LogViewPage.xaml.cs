using RalroNex.Interfaces;
using RalroNex.ViewModels.Interfaces;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace RalroNex.Views
{
    /// <summary>
    /// Page to view the log text window contents.
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class LogViewPage : ContentPage
	{
        private ILogWindowService _service;
        private ILogWindowViewModel viewModel;

        public LogViewPage ()
		{
			InitializeComponent ();
            // The view model and service are fetched as global instances, so every LogViewPage
            // shares the same feed state and binding source.
            BindingContext = viewModel = DependencyService.Get<ILogWindowViewModel>(DependencyFetchTarget.GlobalInstance);
            _service = DependencyService.Get<ILogWindowService>(DependencyFetchTarget.GlobalInstance);
        }

        /// <summary>
        /// Set the log feed and refresh timer when appearing.
        /// </summary>
        protected override void OnAppearing()
        {
            base.OnAppearing();
            // The feed is started on every appearance and stopped in OnDisappearing, so it only
            // runs while this page is visible.
            _service.StartLogWindowFeed();
        }
        /// <summary>
        /// Disable the log refresh timer when disappearing.
        /// </summary>
        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            _service.StopLogWindowFeed();
        }

        /// <summary>
        /// Method to perform an action when the android back button is pressed.
        /// </summary>
        /// <returns>Default = true. Boolean represents pressed state.</returns>
        protected override bool OnBackButtonPressed()
        {
            // Returning true marks the press as handled, so the hardware back button does not
            // leave this page.
            return true;
        }
    }
}
