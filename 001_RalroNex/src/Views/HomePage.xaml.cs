/*
 * Drives the home screen. It creates a HomeViewModel as binding context, and each time the page
 * appears it runs the model's expiration check and hides the project and profile names in the
 * status bar. The two project buttons open a name popup filled with the current entry text and
 * await its result. They then copy the chosen name back into the entry and run the matching create
 * command if it can execute. Entry completion events are logged.
 */
using RalroNex.Models;
using RalroNex.Resx;
using RalroNex.UserControls.PopupPages;
using RalroNex.ViewModels;
using RalroNex.ViewModels.Interfaces;
using NLog;
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Services;
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamarin.Essentials;

namespace RalroNex.Views
{

    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class HomePage : ContentPage
    {
        readonly Logger _logger = LogManager.GetCurrentClassLogger();

        public HomePage()
        {
            // The view model is assigned before InitializeComponent, so bindings declared in XAML
            // find it as soon as they are created.
            BindingContext = new RalroNex.ViewModels.HomeViewModel();
            InitializeComponent();
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            ((HomeViewModel)BindingContext).CheckExpirationCmd.Execute(null);
            // The status bar view model comes from DependencyService, so these flags change the
            // instance that DependencyService returns.
            var vm = DependencyService.Get<IStatusbarViewModel>();
            vm.ShowProjectName = false;
            vm.ShowProfileName = false;
        }

        private async void OnProject2DButtonClicked(object sender, EventArgs e)
        {
            string txt = Project2D.Text;
            var page = new ProjectInfoPopupPage(AppResources.New2DProject, txt);
            await PopupNavigation.Instance.PushAsync(page);
            // Only a true result updates the entry and runs the create command; a false result
            // leaves the text as it was.
            if (await page.PopupClosedTask)
            {
                Project2D.Text = page.ProjectName;
                if (this.BindingContext is HomeViewModel viewModel && viewModel.CreateProject2D.CanExecute(null)){
                    viewModel.CreateProject2D.Execute(null);
                }
            }
        }

        private async void OnProject3DButtonClicked(object sender, EventArgs e)
        {
            string txt = Project3D.Text;
            var page = new ProjectInfoPopupPage(AppResources.New3Dproject, txt);
            await PopupNavigation.Instance.PushAsync(page);
            if (await page.PopupClosedTask)
            {
                Project3D.Text = page.ProjectName;
                if (this.BindingContext is HomeViewModel viewModel && viewModel.CreateProject3D.CanExecute(null))
                {
                    viewModel.CreateProject3D.Execute(null);
                }
            }
        }

        private void Entry_OnCompleted(object sender, EventArgs e)
        {
            try
            {
                var automationId = ((Entry)sender).AutomationId;
                var value = ((Entry)sender).Text;
                // Each completed entry is logged as its AutomationId and its current text.
                _logger.Info("{AutomationId},{Value}", automationId, value);
            }
            catch (Exception)
            {
                
            }
        }
    }
}
