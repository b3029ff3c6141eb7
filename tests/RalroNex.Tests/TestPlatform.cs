using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using RalroNex.Interfaces;
using RalroNex.Models.Enums;
using RalroNex.Services;
using RalroNex.Services.Messages;
using RalroNex.Services.Utils;
using RalroNex.UserControls.PopupPages;
using RalroNex.ViewModels;
using RalroNex.ViewModels.Interfaces;
using Xamarin.Essentials;
using Android.App;
using Rg.Plugins.Popup.Services;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Application = Xamarin.Forms.Application;

namespace RalroNex.Tests
{
    /// <summary>
    /// The platform start-up the Android stand-in uses, once per test run: a fresh storage folder
    /// (RALRONEX_STORAGE) and Forms.Init, which installs the headless platform and its main loop.
    /// StartApp then starts the app as Android does (SplashScreenActivity, MainActivity, App) and
    /// waits for App's scheduled connect to the antenna stand-in on this machine.
    /// </summary>
    public static class TestPlatform
    {
        private static readonly object Gate = new object();
        private static bool _started;
        private static bool _appStarted;

        public static string StorageRoot { get; private set; }

        /// <summary>The page App put on screen at start-up (tests later put their own pages up).</summary>
        public static Page StartPage { get; private set; }

        /// <summary>The page the start page's detail showed at start-up (the menu later changes it).</summary>
        public static Page StartDetailPage { get; private set; }

        /// <summary>The feature tour the app showed once it had started, or null.</summary>
        public static StartupInfoPopupPage StartTour { get; private set; }

        /// <summary>Every toast the app shows, in order.</summary>
        public static readonly ConcurrentQueue<string> Toasts = new ConcurrentQueue<string>();

        /// <summary>Every loading dialog the app shows, in order, and "closed" as each closes.</summary>
        public static readonly ConcurrentQueue<string> LoadingDialogs = new ConcurrentQueue<string>();

        /// <summary>Every script the app's web views are given, in order.</summary>
        public static readonly ConcurrentQueue<string> Scripts = new ConcurrentQueue<string>();

        public static void Start()
        {
            lock (Gate)
            {
                if (_started) return;
                StorageRoot = Path.Combine(Path.GetTempPath(), "ralronex-tests-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(StorageRoot);
                Environment.SetEnvironmentVariable("RALRONEX_STORAGE", StorageRoot);
                Console.SetOut(new ToastWatch(Console.Out));
                Xamarin.Forms.Forms.Init(null, null);
                _started = true;
            }
        }

        public static IActorSystemService StartApp()
        {
            Start();
            lock (Gate)
            {
                if (!_appStarted)
                {
                    // The antenna stand-in answers on this machine.
                    Preferences.Set("ANTENNA_IP_ADDRESS", "127.0.0.1");
                    // As Android starts the app: the launcher activity, which starts MainActivity,
                    // which registers the platform services and loads App (App registers its own).
                    MainLoop.Invoke(() => ActivityThread.Launch(ActivityThread.FindMainLauncher(new[] { typeof(Droid.MainActivity).Assembly })));
                    var started = Stopwatch.StartNew();
                    // App sets MainPage once it has registered its services.
                    while (!(Application.Current is App app && app.MainPage != null) && started.Elapsed < TimeSpan.FromSeconds(30)) Thread.Sleep(50);
                    if (Application.Current?.MainPage == null) throw new TimeoutException("the app did not start");
                    StartPage = Application.Current.MainPage;
                    StartDetailPage = (((MasterDetailPage)StartPage).Detail as NavigationPage)?.CurrentPage;
                    // App shows its feature tour once it has started; closed with its "Got it" as a
                    // user closes it, so the tests find no popup over the app.
                    StartTour = MainLoop.Invoke(() => PopupNavigation.Instance.PopupStack.OfType<StartupInfoPopupPage>().FirstOrDefault());
                    if (StartTour != null)
                        MainLoop.Invoke(() => StartTour.FindByName<Button>("TaskSkipButton").SendClicked());
                    _appStarted = true;
                }
            }
            var antenna = DependencyService.Get<IAntennaService>();
            var watch = Stopwatch.StartNew();
            while (!antenna.IsConnected() && watch.Elapsed < TimeSpan.FromSeconds(60)) Thread.Sleep(50);
            if (!antenna.IsConnected()) throw new TimeoutException("the antenna stand-in did not connect");
            return DependencyService.Get<IActorSystemService>();
        }

        /// <summary>A new 2D project with the default marker set, opened; returns its folder.</summary>
        public static string OpenNew2DProject(string prefix)
        {
            var projects = DependencyService.Get<IProjectService>();
            var name = prefix + Guid.NewGuid().ToString("N").Substring(0, 8);
            Xunit.Assert.True(projects.CreateNewProject(new Models.ProjectInfo
            {
                ProjectName = name,
                ProjectType = ProjectType.Project2D.ToString(),
                TemplateMarkerSetId = "C5F46DD1-5DAA-4EDC-95DB-6218D9C2E7B2"
            }));
            Xunit.Assert.True(projects.OpenProject(name));
            return projects.GetCurrentProject().ProjectFolderPath;
        }

        /// <summary>
        /// The app's own page for a menu entry, opened from the menu on the start page and shown
        /// anew, so it loads the project opened last. As in the app there is one such page: another
        /// would take the view model's redraws on its own canvas.
        /// </summary>
        public static T ShowMenuPage<T>(MenuItemType id) where T : Page
        {
            var main = (Views.MainPage)StartPage;
            MainLoop.Invoke(() =>
            {
                Application.Current.MainPage = main;
                HeadlessScreen.Attach(Application.Current);
                _ = main.NavigateFromMenu((int)id);
            });
            WaitUntil(() => HeadlessScreen.CurrentPage is T);
            var page = (T)HeadlessScreen.CurrentPage;
            MainLoop.Invoke(() =>
            {
                page.SendDisappearing();
                page.SendAppearing();
            });
            WaitUntil(() => page.Width > 0);
            return page;
        }

        /// <summary>
        /// The settings the measurement page reads, whatever an earlier test chose: no measurement
        /// running, the time trigger held by the antenna and read back by the page's service, no
        /// positioning (the stand-in has no GNSS fix, and start and stop wait for one), security
        /// level 0 (level 1 opens the line adjustment popup at each start), metres, the first
        /// vertical scale, zero level 30 and no zoom.
        /// </summary>
        public static void MeasurementDefaults()
        {
            WaitUntil(() => !Globals.Measuring);
            Preferences.Set(Constants.PREF_TRIGGER, (int)TriggerSetting.Time);
            Preferences.Set(Constants.PREF_POSITIONING, (int)PositioningSettingType.None);
            Globals.PositioningSetting = PositioningSettingType.None;
            Preferences.Set(Constants.PREF_MEASUREMENTUNITSSELECTION, 0);
            Preferences.Set(Constants.PREF_VERTICALSCALESELECTION, 0);
            DependencyService.Get<IMeasurementSettingsViewModel>().ZeroLevel = "30";
            Preferences.Set("USERSECURITYLEVEL", 0);
            Preferences.Set(Constants.PREF_ZOOMSCALEX, 1f);
            Preferences.Set(Constants.PREF_ZOOMSCALEY, 1f);
            SetTrigger(() => DependencyService.Get<IAntennaService>().SetTrigTypeTime(0.05f), TRIGTYPE.Time);
        }

        /// <summary>
        /// Sets the trigger, waits until the antenna holds it and the page's service has read it back.
        /// </summary>
        public static void SetTrigger(Action set, TRIGTYPE expected)
        {
            set();
            var props = new Cu4ComLib.AntennaProp();
            // The antenna numbers its triggers time 0, wheel 1, key 2.
            uint number = expected == TRIGTYPE.Time ? 0u : expected == TRIGTYPE.Wheel ? 1u : 2u;
            WaitUntil(() => Cu4ComLib.ReadSettings(ref props) == 0 && props.trigType == number);
            DependencyService.Get<IAntennaService>().GetAntennaSettings();
            WaitUntil(() => DependencyService.Get<IGXPageService>().TrigType == expected);
        }

        /// <summary>The page's Start, until traces come in.</summary>
        public static void StartMeasuring(GxPageViewModel page)
        {
            MainLoop.Invoke(() => page.MeasuringCmd.Execute(null));
            WaitUntil(() => page.Measuring && DependencyService.Get<IDataStoreService>().HighestCurrentTraceNumber > 5);
        }

        /// <summary>The page's Stop, until the profile is saved and shown.</summary>
        public static void StopMeasuring(GxPageViewModel page)
        {
            var projects = DependencyService.Get<IProjectService>();
            int number = projects.GetLastProfileNumber(ProfileDirection.Random);
            MainLoop.Invoke(() => page.MeasuringCmd.Execute(null));
            WaitUntil(() => !page.Measuring && projects.CurrentProfile?.Traces > 0 && page.ViewProfileNumber == number, 60);
            Thread.Sleep(300);
        }

        public static void Measure(GxPageViewModel page, int milliseconds)
        {
            StartMeasuring(page);
            Thread.Sleep(milliseconds);
            StopMeasuring(page);
        }

        /// <summary>Waits for the condition; a timeout fails the test with the last toasts shown.</summary>
        public static void WaitUntil(Func<bool> condition, int seconds = 20)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                Xunit.Assert.True(watch.Elapsed.TotalSeconds < seconds, "timed out; toasts: " + string.Join(" | ", Toasts.Reverse().Take(4)));
                Thread.Sleep(50);
            }
        }

        /// <summary>Passes stdout on and keeps the text of each toast, loading dialog and script the stand-ins print.</summary>
        private sealed class ToastWatch : TextWriter
        {
            private readonly TextWriter _out;
            public ToastWatch(TextWriter output) { _out = output; }
            public override System.Text.Encoding Encoding => _out.Encoding;
            public override void Write(char value) => _out.Write(value);
            public override void WriteLine(string value)
            {
                if (value != null && value.StartsWith("[toast] ")) Toasts.Enqueue(value.Substring(8));
                if (value != null && value.StartsWith("[loading] ")) LoadingDialogs.Enqueue(value.Substring(10));
                if (value != null && value.StartsWith("[webview] ")) Scripts.Enqueue(value.Substring(10));
                _out.WriteLine(value);
            }
        }
    }
}
