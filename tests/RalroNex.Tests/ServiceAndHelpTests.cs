/*
 * Drives the service page and the help-and-support page through Xamarin.Forms on a headless
 * platform, then checks view models, preferences, console output and the files a local helpdesk
 * server writes. Each job test calls StartApp, which waits until the antenna service reports a
 * connection. It then builds a page on the main loop, shows it inside a NavigationPage with Show,
 * and swaps it out again in Leave. UI objects are touched only inside MainLoop.Invoke, while the
 * test thread polls with WaitUntil. Tests that send tickets point the helpdesk URL preference at a
 * server on a free loopback port until the run is disposed, and the attachment tests call the
 * static selector on temporary folders.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Helpdesk;
using Newtonsoft.Json.Linq;
using RalroNex.Interfaces;
using RalroNex.Services;
using RalroNex.Services.Messages;
using RalroNex.Services.Utils;
using RalroNex.ViewModels;
using RalroNex.ViewModels.Interfaces;
using RalroNex.Views;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Xunit;

namespace RalroNex.Tests
{
    /// <summary>
    /// The service page (log viewer, traffic data) and Help and Support: the services registered as
    /// App.xaml.cs does, the antenna stand-in (stubs/cu4com) at 127.0.0.1, and the helpdesk
    /// stand-in (stubs/helpdesk) on a free loopback port for the tests that send.
    /// </summary>
    public class ServiceAndHelpTests
    {
        /// <summary>
        /// Default deadline for every WaitUntil call that passes no timeout of its own.
        /// </summary>
        private static readonly TimeSpan Patience = TimeSpan.FromSeconds(40);
        private static readonly object Gate = new object();
        private static bool _started;
        /// <summary>
        /// Reads the platform's shared toast queue, so it also holds toasts from earlier tests; the
        /// test that asserts on a toast clears the queue first.
        /// </summary>
        private static readonly Toasts Toaster = new Toasts();

        #region Jobs

        [Fact]
        public void LogViewer_ShowsTheEntriesAboveDebugAndRefreshReloadsThem()
        {
            // The returned actor system service is what logs the entries the viewer is expected to
            // show.
            var actorSystem = StartApp();
            // A fresh id per run keeps the searched texts apart from entries other tests or runs
            // left in the same log.
            string id = Guid.NewGuid().ToString("N");
            actorSystem.Log(SEVERITY.Info, "kept before " + id);
            var page = MainLoop.Invoke(() => new ServicePage());
            var app = Show(page);
            // The debug flag is global; it is saved here and put back in finally so later tests
            // see it unchanged.
            bool debug = Globals.IsDebugEnabled;
            try
            {
                // Children[0] of the service page is the log tab, and its binding context is the
                // log window view model.
                var vm = MainLoop.Invoke(() => (ILogWindowViewModel)page.Children[0].BindingContext);
                Assert.True(WaitUntil(() => Html(vm).Contains("kept before " + id)), "the kept entries are shown");

                // Debug logging is switched on, yet the Debug entry must still stay out of the
                // viewer while the Warn entry shows.
                Globals.IsDebugEnabled = true;
                actorSystem.Log(SEVERITY.Debug, "debug " + id);
                actorSystem.Log(SEVERITY.Warn, "live " + id);
                Assert.True(WaitUntil(() => Html(vm).Contains("live " + id)), "a new entry comes in while shown");
                // Checked only after the later Warn entry has appeared, so an absent Debug entry
                // is not a matter of timing.
                Assert.DoesNotContain("debug " + id, Html(vm));

                // Refresh counts as done when the view model holds a different HtmlWebViewSource
                // object, compared by reference, not when the text changes.
                HtmlWebViewSource before = MainLoop.Invoke(() => vm.HtmlViewSource);
                // SendClicked runs the button as a tap would, so it has to run on the main loop.
                MainLoop.Invoke(() => FindButton(page, "RefreshLogButton").SendClicked());
                Assert.True(WaitUntil(() => MainLoop.Invoke(() => vm.HtmlViewSource) != before), "refresh reloads");
                // After the reload, both the entry logged before the page opened and the one
                // logged while it was shown are still there.
                Assert.Contains("kept before " + id, Html(vm));
                Assert.Contains("live " + id, Html(vm));
            }
            finally
            {
                Globals.IsDebugEnabled = debug;
                // Runs in finally so a failed assert does not leave this page as MainPage for the
                // next test.
                Leave(app);
            }
        }

        [Fact]
        public void TrafficData_CountersComeEveryFiveSecondsWhileTheTabIsShown()
        {
            // The actor system is not needed here; only the connection wait matters.
            StartApp();
            var page = MainLoop.Invoke(() =>
            {
                var servicePage = new ServicePage();
                // The traffic tab is selected before showing, so the page opens on it.
                servicePage.CurrentPage = servicePage.Children[1];
                return servicePage;
            });
            var app = Show(page);
            try
            {
                // Children[1] is the traffic tab; its binding context is the traffic data view
                // model.
                var vm = MainLoop.Invoke(() => (ITrafficDataViewModel)page.Children[1].BindingContext);
                Assert.True(WaitUntil(() => MainLoop.Invoke(() => vm.InPkg) > 0), "the first counters arrive");
                // Snapshot of the incoming packet count, compared against a later update.
                uint first = MainLoop.Invoke(() => vm.InPkg);
                // A battery read, as the status bar polls it, is more traffic on the link.
                DependencyService.Get<IAntennaService>().GetBatteryVoltage();
                // Twelve seconds span more than two five-second update periods, so one missed
                // update does not fail the test.
                Assert.True(WaitUntil(() => MainLoop.Invoke(() => vm.InPkg) != first, TimeSpan.FromSeconds(12)), "the counters change");
                Assert.True(MainLoop.Invoke(() => vm.InGoodPkg) > 0);
            }
            finally
            {
                Leave(app);
            }
        }

        [Fact]
        public void SupportRequest_RefusesAnEmptyEmailThenSendsTheTicketWithTheLogsZipped()
        {
            StartApp();
            // Disposing the run restores the helpdesk URL preference and stops the server, even
            // when an assert fails.
            using (var helpdesk = StartHelpdesk())
            {
                var page = MainLoop.Invoke(() => new HelpAndSupportPage());
                var app = Show(page);
                try
                {
                    var vm = MainLoop.Invoke(() => (HelpAndSupportViewModel)page.BindingContext);
                    MainLoop.Invoke(() =>
                    {
                        Find<Entry>(page, "HelpAndSupportNameEntry").Text = "Ann Tester";
                        // Name and text are filled, so only the email rule can fail on this send.
                        Find<Entry>(page, "HelpAndSupportEmailEntry").Text = "";
                        Find<Editor>(page, "SupportTextEditor").Text = "The antenna drops the link.";
                        FindButton(page, "SendButton").SendClicked();
                    });
                    // The empty-email label shows while SentRequest stays true, leaving the form
                    // in its editing state, and no ticket reaches the server.
                    Assert.True(MainLoop.Invoke(() => vm.ShowEmailTextNull && vm.SentRequest));
                    Assert.Empty(helpdesk.TicketIds());

                    MainLoop.Invoke(() =>
                    {
                        Find<Entry>(page, "HelpAndSupportEmailEntry").Text = "ann@example.com";
                        // Attach reveals the attachment switches; the wait below makes sure they
                        // exist before they are toggled.
                        FindButton(page, "AttachButton").SendClicked();
                    });
                    Assert.True(WaitUntil(() => MainLoop.Invoke(() => vm.AttachedFilesVisible)));
                    MainLoop.Invoke(() =>
                    {
                        // The switches are taken in logical-tree order, and index 2 is logs per
                        // the trailing note, so only the logs are attached.
                        var switches = Descendants(page).OfType<Switch>().ToList();
                        for (int i = 0; i < switches.Count; i++)
                            switches[i].IsToggled = i == 2; // data, coordinates, logs, annotations
                        FindButton(page, "SendButton").SendClicked();
                    });
                    // Waits for either outcome, so a failed send ends at the assert below rather
                    // than at the timeout.
                    Assert.True(WaitUntil(() => MainLoop.Invoke(() => vm.ThanksVisible || vm.UnableToSendRequest)));
                    // On success the thanks panel shows, the form is gone, and no attach-failure
                    // message is raised.
                    Assert.True(MainLoop.Invoke(() => vm.ThanksVisible && !vm.SentRequest && !vm.ShowFailureToAttach));

                    // Exactly one ticket must be stored, and its id must match the view model's
                    // TicketId.
                    long id = Assert.Single(helpdesk.TicketIds());
                    Assert.Equal((long?)id, MainLoop.Invoke(() => vm.TicketId));
                    // The server keeps each ticket as ticket.json in its own folder, with the
                    // attachment files under attachments.
                    JObject ticket = JObject.Parse(File.ReadAllText(Path.Combine(helpdesk.TicketFolder(id), "ticket.json")));
                    Assert.Equal("ann@example.com", (string)ticket["email"]);
                    // The form sets no subject, so the ticket carries the view model's default
                    // subject.
                    Assert.Equal("Question", (string)ticket["subject"]);
                    Assert.Contains("The antenna drops the link.", (string)ticket["description"]);
                    // The logs arrive as a single zip attachment, and every entry inside lies
                    // under log/ because only logs were toggled.
                    string zipName = (string)Assert.Single(ticket["attachments"])["name"];
                    using (var zip = ZipFile.OpenRead(Path.Combine(helpdesk.TicketFolder(id), "attachments", zipName)))
                    {
                        Assert.Contains(zip.Entries, e => e.FullName == "log/log.txt");
                        Assert.All(zip.Entries, e => Assert.StartsWith("log/", e.FullName));
                    }
                    // A successful send keeps the email in preferences for the next request.
                    Assert.Equal("ann@example.com", Preferences.Get(Constants.PREF_HELP_AND_SUPPORT_EMAIL, ""));

                    // Send another request returns to the form with the support text cleared.
                    MainLoop.Invoke(() => FindButton(page, "SendAnotherRequestButton").SendClicked());
                    Assert.True(MainLoop.Invoke(() => vm.SentRequest && !vm.ThanksVisible && string.IsNullOrEmpty(vm.SupportText)));
                }
                finally
                {
                    Leave(app);
                }
            }
        }

        [Fact]
        public void ProductLinks_OpenThePagesAndTheTroubleshootingPanelComesAndGoes()
        {
            StartApp();
            // Cleared so the toast checked below can only come from these commands.
            TestPlatform.Toasts.Clear();
            // The view model is built without a page; its commands are run directly.
            var vm = MainLoop.Invoke(() => new HelpAndSupportViewModel());
            // The asserts expect each opened link as an "[open] " line on the console, so the
            // console is captured around the commands.
            string opened = CaptureConsole(() =>
            {
                MainLoop.Invoke(() =>
                {
                    // As App sets it on the UI thread; the resources' own culture stays unset.
                    CultureInfo culture = CultureInfo.CurrentUICulture;
                    // A German UI culture selects the German quick guide; the old culture is
                    // restored right after so later main-loop work keeps it.
                    CultureInfo.CurrentUICulture = new CultureInfo("de-DE");
                    vm.QuickGuideCmd.Execute(null);
                    CultureInfo.CurrentUICulture = culture;
                });
                MainLoop.Invoke(() => vm.ProductPageCmd.Execute(null));
                // The timeout result is ignored; the toast assert below fails if the toast never
                // arrived.
                WaitUntil(() => Toaster.Messages.Contains("Version copied to clipboard"));
                // The link opens after the toast, in the command's continuation on the main loop.
                MainLoop.Invoke(() => { });
            });
            Assert.Contains("[open] https://support.example/quickguide_de.html", opened);
            Assert.Contains("[open] https://support.example/product.html", opened);
            Assert.Contains("Version copied to clipboard", Toaster.Messages);

            MainLoop.Invoke(() => vm.ConnectivityTroubleshootingCmd.Execute(null));
            // The troubleshooting panel and the help form are exclusive: showing one hides the
            // other.
            Assert.True(vm.ConnectivityTroubleshooting && !vm.HelpForm);
            MainLoop.Invoke(() => vm.ShowHelpFormCmd.Execute(null));
            Assert.True(!vm.ConnectivityTroubleshooting && vm.HelpForm);
        }

        #endregion

        #region Form validation

        /// <summary>
        /// Each row gives the inputs and which of the four labels should show. A whitespace name
        /// counts as empty; an address with no dot after the @, or with a space and no @, is
        /// invalid; an empty email shows the empty label but not the invalid one, as in the
        /// all-empty row, which shows three labels.
        /// </summary>
        [Theory]
        [InlineData("", "ann@example.com", "text", true, false, false, false)]
        [InlineData("  ", "ann@example.com", "text", true, false, false, false)]
        [InlineData("Ann", "", "text", false, true, false, false)]
        [InlineData("Ann", "ann@example", "text", false, false, true, false)]
        [InlineData("Ann", "ann example.com", "text", false, false, true, false)]
        [InlineData("Ann", "ann@example.com", "", false, false, false, true)]
        [InlineData("", "", "", true, true, false, true)]
        public void Validation_ShowsTheLabelOfEachBrokenRuleAndSendsNothing(string name, string email, string text,
            bool nameLabel, bool emailEmptyLabel, bool emailInvalidLabel, bool textLabel)
        {
            // Only the platform is started, with no app or antenna, so the command runs right on
            // the test thread.
            TestPlatform.Start();
            var vm = new HelpAndSupportViewModel { Name = name, Email = email, SupportText = text };
            vm.SendMailCmd.Execute(null);

            Assert.Equal(nameLabel, vm.ShowNameTextNull);
            Assert.Equal(emailEmptyLabel, vm.ShowEmailTextNull);
            Assert.Equal(emailInvalidLabel, vm.ShowEmailInvalid);
            Assert.Equal(textLabel, vm.ShowSupportTextNull);
            // Whatever rule fails, the form stays in its editing state and neither outcome panel
            // shows.
            Assert.True(vm.SentRequest && !vm.ThanksVisible && !vm.UnableToSendRequest);
        }

        [Fact]
        public void Validation_EditingAFieldClearsItsLabel()
        {
            TestPlatform.Start();
            // "bad" is not empty, so the label that editing must clear is the invalid-email one.
            var vm = new HelpAndSupportViewModel { Name = "", Email = "bad", SupportText = "" };
            Assert.False(vm.Validate());

            vm.Name = "Ann";
            vm.Email = "ann@example.com";
            vm.SupportText = "text";
            // Setting each property clears its own label without another Validate call.
            Assert.False(vm.ShowNameTextNull || vm.ShowEmailInvalid || vm.ShowSupportTextNull);
            Assert.True(vm.Validate());
        }

        [Fact]
        public void Sending_ToAnUnreachableHelpdeskShowsUnableToSendAndTryAgainKeepsTheText()
        {
            StartApp();
            // Saved here and restored in finally; the default constant applies when nothing is
            // set.
            string url = Preferences.Get(Constants.PREF_HELPDESK_URL, Constants.FRESHDESK_URL);
            // Nothing listens on a port FreePort has just released, so the send cannot connect.
            Preferences.Set(Constants.PREF_HELPDESK_URL, $"http://127.0.0.1:{FreePort()}/api/v2/tickets");
            try
            {
                // No attachments are chosen, so the failure comes from the send alone.
                var vm = MainLoop.Invoke(() => NewFilledForm(logs: false, data: false));
                MainLoop.Invoke(() => vm.SendMailCmd.Execute(null));
                Assert.True(WaitUntil(() => MainLoop.Invoke(() => vm.ThanksVisible || vm.UnableToSendRequest)));
                Assert.True(MainLoop.Invoke(() => vm.UnableToSendRequest && !vm.ThanksVisible && !vm.SentRequest));

                // Try again clears the failure state and returns to the form, keeping the typed
                // text.
                MainLoop.Invoke(() => vm.CleanupForResendCmd.Execute(null));
                Assert.True(MainLoop.Invoke(() => vm.SentRequest && !vm.UnableToSendRequest));
                Assert.Equal("The antenna drops the link.", vm.SupportText);
            }
            finally
            {
                Preferences.Set(Constants.PREF_HELPDESK_URL, url);
            }
        }

        [Fact]
        public void Sending_ProjectDataWithoutAProjectSendsTheTicketAndSaysTheDataIsMissing()
        {
            StartApp();
            using (var helpdesk = StartHelpdesk())
            {
                // Project data is requested without an open project: the ticket is still sent,
                // with no attachments, and the data-specific failure flag is set instead of the
                // general one.
                var vm = MainLoop.Invoke(() => NewFilledForm(logs: false, data: true));
                MainLoop.Invoke(() => vm.SendMailCmd.Execute(null));
                Assert.True(WaitUntil(() => MainLoop.Invoke(() => vm.ThanksVisible || vm.UnableToSendRequest)));
                Assert.True(MainLoop.Invoke(() => vm.ThanksVisible && vm.ShowFailureToAttachData && !vm.ShowFailureToAttach));

                JObject ticket = JObject.Parse(File.ReadAllText(Path.Combine(helpdesk.TicketFolder(Assert.Single(helpdesk.TicketIds())), "ticket.json")));
                Assert.Empty(ticket["attachments"]);
            }
        }

        #endregion

        #region Attachment selection

        [Theory]
        [InlineData(true, false, false, false, "P1/P1.proj|P1/p_r_0001.mrkj|P1/p_r_0001.rad|P1/p_r_0001.rd7")]
        [InlineData(false, true, false, false, "P1/p_r_0001.coa|P1/p_r_0001.cor")]
        [InlineData(false, false, true, false, "log/log.txt|log/uxlog.txt")]
        [InlineData(false, false, false, true, "P1/p_r_0001_0000001234__20180806_082208_pho.png|P1/p_r_0001_0000001234__20180806_082208_not.text")]
        [InlineData(false, false, false, false, "")]
        public void AttachmentSelection_TakesTheChosenKindsOfTheProjectAndTheLogFolder(bool data, bool coordinates, bool logs,
            bool annotations, string expected)
        {
            // A unique temp root per run keeps parallel tests apart; it is deleted in finally.
            string root = Path.Combine(Path.GetTempPath(), "ralronex-attach-" + Guid.NewGuid().ToString("N"));
            string project = Path.Combine(root, "P1");
            string log = Path.Combine(root, "log");
            Directory.CreateDirectory(Path.Combine(project, "previews"));
            Directory.CreateDirectory(log);
            try
            {
                foreach (string file in new[]
                {
                    "P1.proj", "p_r_0001.rd7", "p_r_0001.rad", "p_r_0001.mrkj", "p_r_0001.cor", "p_r_0001.coa",
                    "p_r_0001_0000001234__20180806_082208_pho.png", "p_r_0001_0000001234__20180806_082208_not.text",
                    "notes.txt", "previews/p_r_0001.prv"
                })
                {
                    // Each file's content is its own name; only the names and existence of the
                    // files are checked.
                    File.WriteAllText(Path.Combine(project, file), file);
                }
                File.WriteAllText(Path.Combine(log, "log.txt"), "log");
                File.WriteAllText(Path.Combine(log, "uxlog.txt"), "ux");

                // Each result pairs an entry name (Key) with the path of the file on disk (Value).
                var files = HelpAndSupportViewModel.SelectAttachmentFiles(project, log, data, coordinates, logs, annotations);

                // Both sides are sorted ordinally, so selection order does not matter;
                // RemoveEmptyEntries turns the empty row into an empty list.
                Assert.Equal(expected.Split('|', StringSplitOptions.RemoveEmptyEntries).OrderBy(f => f, StringComparer.Ordinal),
                    files.Select(f => f.Key).OrderBy(f => f, StringComparer.Ordinal));
                // Every selected path must point to a file that exists.
                Assert.All(files, f => Assert.True(File.Exists(f.Value)));
            }
            finally
            {
                Directory.Delete(root, true);
            }
        }

        [Fact]
        public void AttachmentSelection_WithoutAProjectTakesOnlyTheLogs()
        {
            string log = Path.Combine(Path.GetTempPath(), "ralronex-attach-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(log);
            try
            {
                File.WriteAllText(Path.Combine(log, "log.txt"), "log");
                // With a null project, every kind is requested, yet only the log folder
                // contributes.
                var files = HelpAndSupportViewModel.SelectAttachmentFiles(null, log, true, true, true, true);
                Assert.Equal("log/log.txt", Assert.Single(files).Key);
            }
            finally
            {
                Directory.Delete(log, true);
            }
        }

        #endregion

        #region Set-up

        /// <summary>
        /// The platform, the app's services as App.xaml.cs registers them, platform doubles, and the
        /// system start and connect App schedules, once per run, with the antenna stand-in here.
        /// </summary>
        private static IActorSystemService StartApp()
        {
            // Waits up to the default 40 seconds for the antenna service to report a connection,
            // then hands back the actor system service.
            TestPlatform.StartApp();
            Assert.True(WaitUntil(() => DependencyService.Get<IAntennaService>().IsConnected()), "the antenna stand-in connects");
            return DependencyService.Get<IActorSystemService>();
        }

        /// <summary>
        /// The helpdesk stand-in on a free loopback port, with the app pointed at it until disposed.
        /// </summary>
        private static HelpdeskRun StartHelpdesk()
        {
            // Each server gets a fresh folder under the platform's storage root, so its tickets do
            // not mix with those of other tests.
            var server = new HelpdeskServer(Path.Combine(TestPlatform.StorageRoot, "helpdesk-" + Guid.NewGuid().ToString("N")));
            // FreePort's listener is stopped before Start, so the port is only very likely still
            // free.
            server.Start(FreePort());
            return new HelpdeskRun(server);
        }

        /// <summary>
        /// Constructing it points the helpdesk URL preference at the server; Dispose puts the old
        /// URL back before stopping the server.
        /// </summary>
        private sealed class HelpdeskRun : IDisposable
        {
            private readonly HelpdeskServer _server;
            private readonly string _url;

            public HelpdeskRun(HelpdeskServer server)
            {
                _server = server;
                // The previous URL, or the default constant if none is set, kept for Dispose.
                _url = Preferences.Get(Constants.PREF_HELPDESK_URL, Constants.FRESHDESK_URL);
                Preferences.Set(Constants.PREF_HELPDESK_URL, server.TicketsUrl);
            }

            public IReadOnlyList<long> TicketIds() => _server.TicketIds();

            public string TicketFolder(long id) => _server.TicketFolder(id);

            public void Dispose()
            {
                Preferences.Set(Constants.PREF_HELPDESK_URL, _url);
                _server.Stop();
            }
        }

        /// <summary>
        /// A form that passes Validate, with coordinates and annotations off; only the logs and
        /// data toggles vary between callers.
        /// </summary>
        private static HelpAndSupportViewModel NewFilledForm(bool logs, bool data)
        {
            return new HelpAndSupportViewModel
            {
                Name = "Ann Tester",
                Email = "ann@example.com",
                SupportText = "The antenna drops the link.",
                DataFilesToggle = data,
                CoordinatesFilesToggle = false,
                LogFilesToggle = logs,
                AnnotationsFilesToggle = false
            };
        }

        /// <summary>
        /// Port 0 lets the OS pick a free port; the listener is stopped at once so the caller can
        /// bind it.
        /// </summary>
        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// The page is wrapped in a NavigationPage and attached to the headless screen, so it is
        /// shown as it would be in the app.
        /// </summary>
        private static Application Show(Page page)
        {
            return MainLoop.Invoke(() =>
            {
                var app = Application.Current;
                app.MainPage = new NavigationPage(page);
                HeadlessScreen.Attach(app);
                return app;
            });
        }

        /// <summary>
        /// Replacing MainPage with an empty page takes the tested page off screen; waits up to 5
        /// seconds for the headless screen to follow, and ignores a timeout.
        /// </summary>
        private static void Leave(Application app)
        {
            MainLoop.Invoke(() => app.MainPage = new ContentPage());
            WaitUntil(() => MainLoop.Invoke(() => HeadlessScreen.CurrentPage == app.MainPage), TimeSpan.FromSeconds(5));
        }

        /// <summary>
        /// Reads HtmlViewSource on the main loop so the test thread can call it.
        /// </summary>
        private static string Html(ILogWindowViewModel vm) => MainLoop.Invoke(() => vm.HtmlViewSource.Html);

        /// <summary>
        /// Walks the logical tree depth first, element before children; ToList copies each child
        /// list so changes during the walk do not break enumeration.
        /// </summary>
        internal static IEnumerable<Element> Descendants(Element element)
        {
            yield return element;
            foreach (Element child in ((IElementController)element).LogicalChildren.ToList())
                foreach (Element descendant in Descendants(child))
                    yield return descendant;
        }

        /// <summary>
        /// First throws when no element of that type has the AutomationId.
        /// </summary>
        private static T Find<T>(Element root, string automationId) where T : Element =>
            Descendants(root).OfType<T>().First(e => e.AutomationId == automationId);

        /// <summary>
        /// Returned as IButtonController so callers can invoke SendClicked.
        /// </summary>
        private static IButtonController FindButton(Element root, string automationId) => Find<Button>(root, automationId);

        /// <summary>
        /// Checks the condition on the calling thread every 100 ms and returns false past the
        /// deadline instead of throwing; with a 5-second timeout that is about 50 checks.
        /// </summary>
        private static bool WaitUntil(Func<bool> condition, TimeSpan? timeout = null)
        {
            DateTime end = DateTime.UtcNow + (timeout ?? Patience);
            while (!condition())
            {
                if (DateTime.UtcNow > end)
                    return false;
                Thread.Sleep(100);
            }
            return true;
        }

        /// <summary>
        /// Copies every write to two writers; only Write(char) and WriteLine(string) are
        /// overridden, and the base TextWriter routes its other writes through Write(char).
        /// </summary>
        private sealed class Tee : TextWriter
        {
            private readonly TextWriter _first, _second;
            public Tee(TextWriter first, TextWriter second) { _first = first; _second = second; }
            /// <summary>
            /// Reports the first writer's encoding, which is the capture's.
            /// </summary>
            public override System.Text.Encoding Encoding => _first.Encoding;
            public override void Write(char value) { _first.Write(value); _second.Write(value); }
            public override void WriteLine(string value) { _first.WriteLine(value); _second.WriteLine(value); }
        }

        private static string CaptureConsole(Action action)
        {
            TextWriter console = Console.Out;
            var capture = new StringWriter();
            // Synchronized because the app may write from other threads during capture; the Tee
            // keeps output reaching the real console too.
            Console.SetOut(TextWriter.Synchronized(new Tee(capture, console)));
            try
            {
                action();
            }
            finally
            {
                // The original console is restored even when the action throws.
                Console.SetOut(console);
            }
            return capture.ToString();
        }

        /// <summary>
        /// Reads the platform's shared toast queue, so it shows toasts from any code running on
        /// that platform.
        /// </summary>
        private sealed class Toasts
        {
            public ConcurrentQueue<string> Messages => TestPlatform.Toasts;
        }

        #endregion
    }
}
