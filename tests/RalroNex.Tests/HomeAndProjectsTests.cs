/*
 * Drives the home page, project service, status bar and About page in a headless host, with
 * HomeFixture holding the shared start-up, polling and file-writing helpers. Each test's
 * constructor calls Start, which boots the app only once per process under a lock and records
 * every alert message through MessagingCenter, so later tests reuse the same singleton services.
 * Antenna tests go through Connect, which sends the system-started message and the connect only on
 * the first call and then polls until the antenna reports connected. Project tests write .proj and
 * profile files with WriteProject and check what ParseProjectInfo reads back, including upgraded
 * version-less files and dates taken from profiles.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Resources;
using System.Threading;
using RalroNex.Interfaces;
using RalroNex.Models;
using RalroNex.Models.Enums;
using RalroNex.Services;
using RalroNex.Services.Utils;
using RalroNex.UserControls.PopupPages;
using RalroNex.Utils;
using RalroNex.ViewModels;
using RalroNex.ViewModels.Interfaces;
using RalroNex.Views;
using Rg.Plugins.Popup.Services;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Xunit;

namespace RalroNex.Tests
{
    /// <summary>
    /// The services the home page, project manager, status bar and About page run on, as the app
    /// registers them, with minimal doubles for the platform's part (toasts, storage folder, app
    /// version, Bluetooth) and an application holding the two resources the projects window reads.
    /// </summary>
    public static class HomeFixture
    {
        /// <summary>
        /// Lock for Start, and also the subscriber key under which the alert recorder is registered
        /// with MessagingCenter.
        /// </summary>
        private static readonly object Gate = new object();
        /// <summary>
        /// Set only after the app has started and the alert subscription exists, so a second Start
        /// returns at once and no second subscription records each alert twice.
        /// </summary>
        private static bool _started;

        /// <summary>
        /// Uses the platform double's toast queue rather than a queue of its own, so toasts shown
        /// during any test land in one place.
        /// </summary>
        public static System.Collections.Concurrent.ConcurrentQueue<string> Toasts => TestPlatform.Toasts;
        /// <summary>
        /// Filled from the MessagingCenter callback, which need not run on the test's thread; the
        /// expiry test locks the list before reading it.
        /// </summary>
        public static readonly List<string> Alerts = new List<string>();
        public static Application App { get; private set; }

        /// <summary>
        /// The app's own resource strings, read from the assembly holding HomeViewModel, so tests
        /// compare against exactly the text the app shows; Text looks them up in the current UI
        /// culture.
        /// </summary>
        private static readonly ResourceManager Resources =
            new ResourceManager("RalroNex.Resx.AppResources", typeof(HomeViewModel).Assembly);

        public static string Text(string key) => Resources.GetString(key);

        /// <summary>
        /// Where the project service keeps projects under the platform double's storage root; tests
        /// check for folders here to see whether a project was created or deleted.
        /// </summary>
        public static string ProjectsFolder => Path.Combine(TestPlatform.StorageRoot, "OBNEVANController", "projects");

        public static void Start()
        {
            lock (Gate)
            {
                if (_started) return;
                TestPlatform.StartApp();
                // Subscribed before any home page appears, so the expiry alert raised on appearing
                // is caught; the subscription is not removed here and lasts for the process.
                MessagingCenter.Subscribe<Page, Xamarin.Forms.Internals.AlertArguments>(Gate, Page.AlertSignalName,
                    (page, args) => { lock (Alerts) Alerts.Add(args.Message); });
                App = Application.Current;
                _started = true;
            }
        }

        /// <summary>
        /// Polls every 20 ms on the calling thread; past the timeout it fails with every toast and
        /// alert so far, which shows what the app reported instead. With the default 10000 ms the
        /// condition is checked at most about 500 times.
        /// </summary>
        public static void WaitUntil(Func<bool> condition, int timeoutMs = 10000)
        {
            var end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (!condition())
            {
                Assert.True(DateTime.UtcNow < end, "timed out; toasts: " + string.Join(" | ", Toasts) + "; alerts: " + string.Join(" | ", Alerts));
                Thread.Sleep(20);
            }
        }

        /// <summary>
        /// Puts a page on the headless screen (the home page once its test has run) and lets it
        /// appear, so its own alerts do not take the answers a test queues.
        /// </summary>
        public static void ShowScreen()
        {
            // Pages and MainPage are touched only on the main loop; an existing main page, such as
            // the home page from an earlier test, is kept rather than replaced.
            MainLoop.Invoke(() =>
            {
                if (App.MainPage == null)
                    App.MainPage = new ContentPage();
                HeadlessScreen.Attach(App);
            });
            // The empty pass returns only after the main loop has come round again, giving the
            // page its turn to appear before the caller queues dialog answers.
            MainLoop.Invoke(() => { });
        }

        /// <summary>
        /// As App does after start-up: the system-started message, then the connect; waits for
        /// the stand-in antenna's settings to arrive.
        /// </summary>
        public static void Connect()
        {
            // The start message and the connect go out only on the first call across all tests,
            // because the services are process-wide singletons; every call still waits, up to 30
            // s, for IsConnected.
            var antenna = DependencyService.Get<IAntennaService>();
            if (!_connectStarted)
            {
                var actors = DependencyService.Get<IActorSystemService>();
                actors.Schedule(actors.Instance, new Services.Messages.MsgSystemStarted(actors.Instance), 0);
                DependencyService.Get<IAntennaStatusViewModel>().TryConnect();
                _connectStarted = true;
            }
            WaitUntil(() => antenna.IsConnected(), 30000);
        }

        /// <summary>
        /// Records that the connect was started, not that it succeeded.
        /// </summary>
        private static bool _connectStarted;

        /// <summary>
        /// Exact match on the whole text against every toast since the process started, so a toast
        /// from an earlier test also counts.
        /// </summary>
        public static bool Toasted(string text)
        {
            lock (Toasts) return Toasts.Contains(text);
        }

        /// <summary>
        /// Writes a project folder as the app leaves it: the .proj JSON and, per profile, a .rad
        /// header (with a CREATE DATE when given) and an empty .rd7.
        /// </summary>
        public static string WriteProject(string name, string projJson, params string[] radCreateDates)
        {
            // The folder and its .proj both take the project name.
            var folder = Path.Combine(ProjectsFolder, name);
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, name + ".proj"), projJson);
            // Profiles are numbered from 1 and padded to four digits: two dates give p_r_0001 and
            // p_r_0002, each with a .rad and a .rd7.
            for (int i = 0; i < radCreateDates.Length; i++)
            {
                var profile = Path.Combine(folder, $"p_r_{i + 1:D4}");
                var header = "SAMPLES: 512\r\nLAST TRACE: 100\r\nCOMMENT: \r\n";
                // A null date leaves out the CREATE DATE line, so that profile's date must come
                // from its file time.
                if (radCreateDates[i] != null)
                    header += "CREATE DATE: " + radCreateDates[i] + "\r\n";
                File.WriteAllText(profile + ".rad", header);
                // Written empty: these tests read only headers, names and profile counts.
                File.WriteAllBytes(profile + ".rd7", new byte[0]);
            }
            return folder;
        }

    }

    public class HomeAndProjectsTests
    {
        private readonly IProjectService _projects;

        /// <summary>
        /// xUnit builds a new instance for each test, so Start runs before every test but boots the
        /// app only once.
        /// </summary>
        public HomeAndProjectsTests()
        {
            HomeFixture.Start();
            _projects = DependencyService.Get<IProjectService>();
        }

        // Today (after 2023-10-10) the app is expired: the home page says so on appearing and
        // its new-project commands show that message and create nothing.
        [Fact]
        public void HomePage_WhenExpired_ShowsMessageAndRefusesNewProjects()
        {
            // The expected text comes from the resources, so the check follows the app's current
            // language.
            var expired = HomeFixture.Text("ApplicationExpiredPleaseUpgrade");
            HomePage page = null;
            // The alert raised on appearing is not assumed to be synchronous with Attach; it is
            // waited for below.
            MainLoop.Invoke(() =>
            {
                page = new HomePage();
                HomeFixture.App.MainPage = page;
                HeadlessScreen.Attach(HomeFixture.App);
            });
            HomeFixture.WaitUntil(() => { lock (HomeFixture.Alerts) return HomeFixture.Alerts.Contains(expired); });
            Assert.True(Globals.AppVersionExpired);

            var viewModel = (HomeViewModel)page.BindingContext;
            // Read before the commands run, so the test can check that no folder of that name
            // appears.
            var name = viewModel.Project2D;
            MainLoop.Invoke(() => viewModel.CreateProject2D.Execute(null));
            MainLoop.Invoke(() => viewModel.CreateProject3D.Execute(null));

            // Both commands should toast the same text; Toasted matches any one of them, so this
            // single check covers both.
            Assert.True(HomeFixture.Toasted(expired));
            Assert.False(Directory.Exists(Path.Combine(HomeFixture.ProjectsFolder, name)));
        }

        [Theory]
        [InlineData("2022-10-10", 365)]
        [InlineData("2023-10-04", 6)]
        [InlineData("2023-10-05", 5)]
        [InlineData("2023-10-09 23:59", 1)]
        [InlineData("2023-10-10", 0)]
        [InlineData("2026-12-13", -1160)]
        public void ExpiryDays_CountFromStartPlusOffset(string day, int daysLeft)
        {
            // Pins the expiration date the counts below are measured from: six days before it
            // gives 6, one minute before the last day still gives 1, the day itself gives 0, and
            // days after it give negative counts.
            Assert.Equal(new DateTime(2023, 10, 10), HomeViewModel.ExpirationDate);
            Assert.Equal(daysLeft, HomeViewModel.DaysUntilExpiration(DateTime.Parse(day)));
        }

        [Fact]
        public void CloudButton_OpensFrontEndOfStoredMode()
        {
            // The console is captured because the opened address is written there with an [open]
            // prefix, which the assertion looks for.
            var output = new StringWriter();
            var console = Console.Out;
            // PreProd is stored so the command must choose the stage front end; the finally block
            // restores the console and Production for later tests.
            Preferences.Set(Constants.PREF_OBNEVAN_VISION_MODE, (int)PridaVexUrlType.PreProd);
            try
            {
                Console.SetOut(output);
                MainLoop.Invoke(() => new HomeViewModel().PridaVexCmd.Execute(null));
            }
            finally
            {
                Console.SetOut(console);
                Preferences.Set(Constants.PREF_OBNEVAN_VISION_MODE, (int)PridaVexUrlType.Production);
            }
            Assert.Contains("[open] " + Constants.OBNEVAN_VISION_STAGE_FRONTEND_URL, output.ToString());
        }

        // Behind the expiry check, a project is created through the project service as the home
        // page's command does; the name is then taken.
        [Fact]
        public void CreateNewProject_WritesProjAndListsIt()
        {
            // The type is stored as the enum's name, and GetProjectType turns it back into
            // Project2D.
            var info = new ProjectInfo { ProjectName = "Created2D", ProjectType = ProjectType.Project2D.ToString() };
            Assert.False(_projects.ProjectExists(info));

            Assert.True(_projects.CreateNewProject(info));

            Assert.True(File.Exists(Path.Combine(HomeFixture.ProjectsFolder, "Created2D", "Created2D.proj")));
            // A ProjectInfo holding only the name is enough for ProjectExists, so the lookup goes
            // by name.
            Assert.True(_projects.ProjectExists(new ProjectInfo { ProjectName = "Created2D" }));
            // GetProjectType takes no argument: it answers for the project CreateNewProject has
            // just made current.
            Assert.Equal(ProjectType.Project2D, _projects.GetProjectType());
            Assert.Contains(_projects.GetProjectInfoList(), p => p.ProjectName == "Created2D");
        }

        [Theory]
        [InlineData(null, "C5F46DD1-5DAA-4EDC-95DB-6218D9C2E7B2")]
        [InlineData("A278C688-E1D6-4AFE-814E-39CC7765EB1B", "A278C688-E1D6-4AFE-814E-39CC7765EB1B")]
        public void LegacyV1Proj_IsUpgradedWithItsOwnTemplateSet(string templateSetId, string expected)
        {
            // The open project has a template set of its own, which must not decide the file's.
            _projects.CreateNewProject(new ProjectInfo { ProjectName = "OpenOne", ProjectType = "Project2D", TemplateMarkerSetId = "A278C688-E1D6-4AFE-814E-39CC7765EB1B" });
            // Each case gets its own folder name, so the null and set cases do not overwrite each
            // other's files.
            var name = "Legacy" + (templateSetId == null ? "NoSet" : "Set");
            // Old-style file with capitalized keys and no version field; the parser fills in 1.0.0
            // and writes it back to the .proj in lower case, as the last assertion reads.
            var v1 = "{\"ProjectName\":\"" + name + "\",\"ProjectType\":\"Project3D\",\"HorizontalLinespacing\":0.5,"
                + "\"VerticalLinespacing\":0.25,\"TemplateMarkerSetId\":" + (templateSetId == null ? "null" : "\"" + templateSetId + "\"") + "}";
            var folder = HomeFixture.WriteProject(name, v1);

            Assert.True(_projects.ParseProjectInfo(folder, false, out var info));

            Assert.Equal("1.0.0", info.Version);
            Assert.Equal(name, info.ProjectName);
            Assert.Equal(ProjectType.Project3D, info.GetProjectType());
            Assert.Equal(0.25f, info.VerticalLinespacing);
            // With no set of its own, the file gets the fixed default id, not the one held by the
            // open project.
            Assert.Equal(expected, info.TemplateMarkerSetId);
            Assert.Contains("\"version\":\"1.0.0\"", File.ReadAllText(Path.Combine(folder, name + ".proj")));
        }

        // Older .proj files have no dates: they come from the first and last profile's CREATE
        // DATE, or the file time where a profile has none.
        [Fact]
        public void ProjWithoutDates_TakesThemFromTheProfiles()
        {
            var json = "{\"version\":\"1.0.0\",\"projectName\":\"NoDates\",\"projectType\":\"Project2D\"}";
            // The first profile has a CREATE DATE and the second has none, so Created comes from
            // the first header and Modified from the second .rad's file time.
            var folder = HomeFixture.WriteProject("NoDates", json, "2021-03-04T05:06:07Z", null);

            Assert.True(_projects.ParseProjectInfo(folder, false, out var info));

            // Passes the UTC date through the same display formatting the parser uses, so the
            // check does not depend on the format.
            Assert.Equal(DateTimeUtilities.ToDisplayFormat(new DateTime(2021, 3, 4, 5, 6, 7, DateTimeKind.Utc)), info.Created);
            var fileTime = DateTimeUtilities.ToDisplayFormat(new FileInfo(Path.Combine(folder, "p_r_0002.rad")).CreationTime);
            Assert.Equal(fileTime, info.Modified);
            Assert.Equal(2, info.ProfileCount);
        }

        [Fact]
        public void ProjWithoutDatesOrProfiles_TakesTheProjFileTime()
        {
            var folder = HomeFixture.WriteProject("Bare", "{\"version\":\"1.0.0\",\"projectName\":\"Bare\",\"projectType\":\"Project2D\"}");

            Assert.True(_projects.ParseProjectInfo(folder, false, out var info));

            // With no profiles, both dates fall back to the .proj file's own creation time.
            var fileTime = DateTimeUtilities.ToDisplayFormat(new FileInfo(Path.Combine(folder, "Bare.proj")).CreationTime);
            Assert.Equal(fileTime, info.Created);
            Assert.Equal(fileTime, info.Modified);
        }

        [Fact]
        public void FolderWithoutSingleProj_IsNoProject()
        {
            // An empty folder, with no .proj at all, makes parsing return false rather than throw.
            var folder = Path.Combine(HomeFixture.ProjectsFolder, "NotAProject");
            Directory.CreateDirectory(folder);

            Assert.False(_projects.ParseProjectInfo(folder, false, out _));
        }

        // Parsing another project for its details (as selecting a card does) leaves the open
        // project's folder, where markers and the .proj are saved, unchanged.
        [Fact]
        public void ParsingAnotherProjectsDetails_KeepsTheOpenProjectsFolder()
        {
            _projects.CreateNewProject(new ProjectInfo { ProjectName = "StaysOpen", ProjectType = "Project2D" });
            var open = _projects.GetCurrentProjectPath();
            // One dated profile, so a loaded profile list holds exactly one entry.
            var other = HomeFixture.WriteProject("Browsed", "{\"version\":\"1.0.0\",\"projectName\":\"Browsed\",\"projectType\":\"Project2D\"}", "2021-03-04T05:06:07Z");

            Assert.True(_projects.ParseProjectInfo(other, true, out var info));

            Assert.Single(info.Profiles);
            Assert.Equal(open, _projects.GetCurrentProjectPath());
        }

        [Fact]
        public void DeleteProject_ReportsWhetherItDeleted()
        {
            _projects.CreateNewProject(new ProjectInfo { ProjectName = "ToDelete", ProjectType = "Project2D" });

            // Deletion is by name; the second call returns false because the folder is already
            // gone.
            Assert.True(_projects.DeleteProject("ToDelete"));
            Assert.False(Directory.Exists(Path.Combine(HomeFixture.ProjectsFolder, "ToDelete")));
            Assert.False(_projects.DeleteProject("ToDelete"));
        }

        // The status bar and the About page show the stand-in antenna once it is connected.
        [Fact]
        public void StatusBarAndAbout_ShowConnectedAntenna()
        {
            var statusBar = DependencyService.Get<IStatusbarViewModel>();
            var about = (AboutViewModel)DependencyService.Get<IAboutInfoViewModel>();

            HomeFixture.Connect();

            HomeFixture.WaitUntil(() => about.AntennaSerial == "12345678");
            HomeFixture.WaitUntil(() => statusBar.ConnectedImage == "connection.png");
            // The antenna as it is now (another test may have configured another model).
            var props = new Cu4ComLib.AntennaProp();
            // ReadSettings returns 0 when it fills props; the expected model is derived from the
            // same model and type numbers the status bar used.
            Assert.Equal(0, Cu4ComLib.ReadSettings(ref props));
            Assert.Equal(AntennaModels.GetAntennaModel(props.model, props.type), statusBar.AntennaModel);
            Assert.Equal(statusBar.AntennaModel, about.AntennaModel);
            Assert.Equal("143C", about.AntennaFirmware);
            Assert.Equal(props.usa_nsamples.ToString(), about.USASamples);
            Assert.True(about.Connected);
            Assert.Equal(DependencyService.Get<IAppVersion>().GetVersion(), about.VersionNumber);
            Assert.Equal("2023-10-10", about.ExpirationDate);
        }

        // "Upgrade firmware" lists the packages in the firmware folder that fit the antenna's
        // firmware and, once chosen and confirmed, sends them to the antenna until it reports
        // them taken.
        [Fact]
        public void UpgradeFirmware_SendsChosenPackageToAntenna()
        {
            // The firmware folder sits next to the projects under the same storage root, and each
            // package is a zip with the .ggm extension.
            var folder = Path.Combine(TestPlatform.StorageRoot, "OBNEVANController", "fw");
            Directory.CreateDirectory(folder);
            using (var zip = System.IO.Compression.ZipFile.Open(Path.Combine(folder, "gx-5.ggm"), System.IO.Compression.ZipArchiveMode.Create))
            {
                // The configuration names the mcu unit and its image, mcu.bin, which is added
                // below as 2000 zero bytes.
                using (var config = new StreamWriter(zip.CreateEntry("configuration.fmw").Open()))
                    config.Write("{\"version\":\"1\",\"name\":\"gx\",\"firmware\":[{\"unit\":\"mcu\",\"firmwareVersion\":\"0005143D\",\"firmwareVersionFilename\":\"mcu.bin\"}]}");
                using (var image = zip.CreateEntry("mcu.bin").Open())
                    image.Write(new byte[2000], 0, 2000);
            }
            var about = (AboutViewModel)DependencyService.Get<IAboutInfoViewModel>();
            // The screen is shown before the command runs, so its picker and confirm dialogs can
            // take their answers from DialogAnswers.
            HomeFixture.ShowScreen();
            HomeFixture.Connect();
            HomeFixture.WaitUntil(() => about.Connected && about.AntennaFirmware == "143C");

            // Answers are queued in the order the command asks: the package name for the choice,
            // then OK for the confirm.
            DialogAnswers.Enqueue("gx-5.ggm");
            DialogAnswers.Enqueue(HomeFixture.Text("OK"));
            MainLoop.Invoke(() => about.UpgradeFirmwareCommand.Execute(null));

            // Allows 20 s, twice the default, for the image to be sent and acknowledged.
            HomeFixture.WaitUntil(() => HomeFixture.Toasted(HomeFixture.Text("Firmwareupgradesuccess")), 20000);
            Assert.False(Globals.IsUpgradingFirmware);
        }

        // The feature tour pages through its two features and "do not show again" is kept.
        [Fact]
        public void FeatureTour_PagesThroughAndRemembersDoNotShowAgain()
        {
            // Reset to true so the final wait sees this test's Skip turn it false.
            Preferences.Set(Constants.PREF_STARTUPINFO, true);
            var about = new AboutViewModel();
            MainLoop.Invoke(() => about.ShowNewFeaturesCommand.Execute(null));
            // The tour is pushed through the popup service and can arrive after the command
            // returns, so the stack is polled.
            HomeFixture.WaitUntil(() => PopupNavigation.Instance.PopupStack.Any());
            var tour = (StartupInfoPopupPage)PopupNavigation.Instance.PopupStack.Last();
            var title = tour.FindByName<Label>("FeatureTitle");

            Assert.Equal(HomeFixture.Text("MapsInfoTitle"), title.Text);
            // The tour has two features and Next wraps round, so two presses return to the maps
            // title.
            MainLoop.Invoke(() => Press(tour, "TaskNextButton"));
            Assert.Equal(HomeFixture.Text("ProjectManagerInfoTitle"), title.Text);
            MainLoop.Invoke(() => Press(tour, "TaskNextButton"));
            Assert.Equal(HomeFixture.Text("MapsInfoTitle"), title.Text);

            // Ticked before Skip, which then both stores the choice and closes the tour, leaving
            // the popup stack empty.
            MainLoop.Invoke(() => tour.FindByName<CheckBox>("SkipAlwaysCheckbox").IsChecked = true);
            MainLoop.Invoke(() => Press(tour, "TaskSkipButton"));
            HomeFixture.WaitUntil(() => !Preferences.Get(Constants.PREF_STARTUPINFO, true));
            Assert.Empty(PopupNavigation.Instance.PopupStack);
        }

        /// <summary>
        /// Clicks through the button controller, as the platform does, so the page's Clicked
        /// handlers and commands run; callers invoke it on the main loop.
        /// </summary>
        private static void Press(Page page, string button)
        {
            ((IButtonController)page.FindByName<Button>(button)).SendClicked();
        }
    }
}
