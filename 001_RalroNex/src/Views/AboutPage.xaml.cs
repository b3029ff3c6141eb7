/*
 * Code-behind for a page that binds to a view model resolved through DependencyService. Each time
 * it appears, it reads a stored security level, shows or hides detail fields accordingly, and
 * hides project and profile names in the status bar. Button clicks are forwarded to the view
 * model's commands.
 */
using System;
using System.ComponentModel;
using RalroNex.ViewModels;
using RalroNex.ViewModels.Interfaces;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace RalroNex.Views
{
    [DesignTimeVisible(false)]
    public partial class AboutPage
    {
        public AboutPage()
        {
            this.BindingContext = DependencyService.Get<IAboutInfoViewModel>();
            InitializeComponent ();
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            // A missing key yields 0, which means non-admin. For example, level 0 shows
            // AntennaFirmware and hides the detail rows; level 1 or higher does the reverse.
            var userSecurityLevel = Preferences.Get("USERSECURITYLEVEL", 0);
            var isAdmin = userSecurityLevel >= 1;
            AntennaFirmware.IsVisible = !isAdmin;
            
            // The chained assignment gives every listed element the same isAdmin value.
            this.AntennaFirmwareFullVersion.IsVisible =
            this.ExpirationDateLabel.IsVisible =
            this.ExpirationDateValue.IsVisible =
            this.ComlibVersionlabel.IsVisible =
            this.ComlibversionValue.IsVisible =
            this.SamplingLabel.IsVisible =
            this.SamplingValue.IsVisible =
            this.DelayLabel.IsVisible =
            this.DelayValue.IsVisible =
            this.UsaSampleLabel.IsVisible =
            this.UsaSampleValue.IsVisible =
            this.UpgradeFirmware.IsVisible = isAdmin;
            
            this.RetakeFeatureTour.IsVisible = true;

            var statusBarVM = DependencyService.Get<IStatusbarViewModel>();
            statusBarVM.ShowProjectName = false;
            statusBarVM.ShowProfileName = false;
        }

        private void RetakeFeatureTour_OnClicked(object sender, EventArgs e)
        {
            // The cast assumes the registered view model is AboutViewModel; any other type throws.
            var viewModel = (AboutViewModel)BindingContext;

            if (viewModel.ShowNewFeaturesCommand.CanExecute(e))
            {
                viewModel.ShowNewFeaturesCommand.Execute(e);
            }
        }

        private void UpgradeFirmware_OnClicked(object sender, EventArgs e)
        {
            var viewModel = (AboutViewModel)BindingContext;

            if (viewModel.UpgradeFirmwareCommand.CanExecute(e))
            {
                viewModel.UpgradeFirmwareCommand.Execute(e);
            }
        }

        protected override bool OnBackButtonPressed()
        {
            // Returning true marks the back press as handled, so back does nothing here.
            return true;
        }
    }
}
