using System.IO;
using System.Linq;
using RalroNex.Droid;
using RalroNex.UserControls.PopupPages;
using RalroNex.ViewModels.Interfaces;
using RalroNex.Views;
using Android.App;
using Rg.Plugins.Popup.Services;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Xunit;
using Application = Xamarin.Forms.Application;

namespace RalroNex.Tests
{
    public class StartupTests
    {
        // The chain Android runs: the launcher SplashScreenActivity starts MainActivity, which
        // loads App and starts its services; App shows the menu and the home page and connects.
        [Fact]
        public void TheAppStartsFromTheLauncherAndConnects()
        {
            TestPlatform.StartApp();

            Assert.Contains(ActivityThread.Activities, a => a is SplashScreenActivity);
            Assert.Contains(ActivityThread.Activities, a => a is MainActivity);
            Assert.Contains(ActivityThread.Services, s => s is UdpService);
            var main = (MainPage)TestPlatform.StartPage;
            Assert.IsType<MenuPage>(main.Master);
            Assert.IsType<HomePage>(TestPlatform.StartDetailPage);

            var statusBar = DependencyService.Get<IStatusbarViewModel>();
            var watch = System.Diagnostics.Stopwatch.StartNew();
            while (statusBar.ConnectedImage != "connection.png" && watch.ElapsedMilliseconds < 10000) System.Threading.Thread.Sleep(50);
            Assert.Equal("connection.png", statusBar.ConnectedImage);
            Assert.Contains("Antenna connected", File.ReadAllText(Path.Combine(TestPlatform.StorageRoot, "OBNEVANController", "log", "log.txt")));
        }

        // The feature tour shows once the app has started (fresh storage: the preference is
        // true); after its "Do not show again" box is ticked, a start shows none.
        [Fact]
        public void TheFeatureTourShowsAtStartUntilDoNotShowAgain()
        {
            TestPlatform.StartApp();
            Assert.NotNull(TestPlatform.StartTour);

            var app = Application.Current;
            bool kept = Preferences.Get(Constants.PREF_STARTUPINFO, true);
            Preferences.Set(Constants.PREF_STARTUPINFO, true);
            try
            {
                MainLoop.Invoke(() => app.SendStart());
                var tour = Assert.Single(PopupNavigation.Instance.PopupStack.OfType<StartupInfoPopupPage>());
                MainLoop.Invoke(() => tour.FindByName<CheckBox>("SkipAlwaysCheckbox").IsChecked = true);
                MainLoop.Invoke(() => tour.FindByName<Button>("TaskSkipButton").SendClicked());
                TestPlatform.WaitUntil(() => !Preferences.Get(Constants.PREF_STARTUPINFO, true));

                MainLoop.Invoke(() => app.SendStart());
                Assert.Empty(PopupNavigation.Instance.PopupStack.OfType<StartupInfoPopupPage>());
            }
            finally
            {
                Preferences.Set(Constants.PREF_STARTUPINFO, kept);
            }
        }
    }
}
