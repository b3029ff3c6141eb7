using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Resources;
using System.Threading;
using System.Threading.Tasks;
using RalroNex.Interfaces;
using RalroNex.Messages;
using RalroNex.Models;
using RalroNex.Services;
using RalroNex.Services.Messages;
using RalroNex.UserControls.PopupPages;
using RalroNex.ViewModels;
using RalroNex.ViewModels.Interfaces;
using RalroNex.Views;
using Rg.Plugins.Popup.Services;
using SkiaSharp;
using SkiaSharp.Views.Forms;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Xunit;

namespace RalroNex.Tests
{
    /// <summary>
    /// The settings page, wheel calibration, the developers passcode and the operations page,
    /// against the stand-in antenna (stubs/cu4com) reached through IoActorV2.
    /// </summary>
    public class SettingsAndOperationsTests
    {
        private static readonly object Gate = new object();
        private static bool _started;

        private static readonly ResourceManager Resources = new ResourceManager("RalroNex.Resx.AppResources", typeof(Constants).Assembly);

        private static string R(string key) => Resources.GetString(key, CultureInfo.InvariantCulture);

        private static MeasurementSettingsViewModel Settings => (MeasurementSettingsViewModel)DependencyService.Get<IMeasurementSettingsViewModel>();
        private static IAntennaService Antenna => DependencyService.Get<IAntennaService>();

        /// <summary>
        /// Registers the services as App does and connects to the stand-in antenna once.
        /// </summary>
        private static void StartApp()
        {
            TestPlatform.StartApp();
            Assert.NotNull(Settings);
            Assert.NotNull(DependencyService.Get<IOperationsViewModel>());
        }

        private static void WaitFor(Func<bool> condition, int ms, string what)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(watch.ElapsedMilliseconds < ms, "timed out waiting for " + what);
                Thread.Sleep(50);
            }
        }

        private static Cu4ComLib.AntennaProp ReadAntenna()
        {
            var props = new Cu4ComLib.AntennaProp();
            WaitFor(() => Cu4ComLib.ReadSettings(ref props) == 0, 5000, "antenna settings");
            return props;
        }

        private static T OnMain<T>(Func<T> func) => MainLoop.Invoke(func);

        private static void OnMain(Action action) => MainLoop.Invoke(action);

        private static void Commit(Page page, string entryName, string text) => OnMain(() =>
        {
            // As typed: the platform sets the text without lifting the entry's binding.
            var entry = page.FindByName<Entry>(entryName);
            ((IElementController)entry).SetValueFromRenderer(Entry.TextProperty, text);
            ((IEntryController)entry).SendCompleted();
        });

        private static T WaitForPopup<T>() where T : Page
        {
            WaitFor(() => PopupNavigation.Instance.PopupStack.OfType<T>().Any(), 5000, typeof(T).Name);
            return PopupNavigation.Instance.PopupStack.OfType<T>().Last();
        }

        // Job 1: settings chosen on the page are kept, read back on a new page, and reach the
        // antenna and the measurement page.
        [Fact]
        public void SettingsChosenOnThePageAreKeptAndReachTheAntennaAndTheMeasurementPage()
        {
            StartApp();
            float? velocitySent = null;
            var subscriber = new object();
            MessagingCenter.Subscribe<MsgMeasurementSettings>(subscriber, MsgMeasurementSettings.MsgMeasurementSettingChanged, m => velocitySent = m.Velocity);
            try
            {
                var page = OnMain(() => new MeasurementSettingsPage());
                OnMain(() => page.FindByName<Picker>("UnitsPicker").SelectedIndex = 0);
                OnMain(() => page.FindByName<Picker>("TriggerPicker").SelectedIndex = 0);
                Commit(page, "TraceIntervalEntry", "0.2");
                Commit(page, "VelocityEntry", "120");
                OnMain(() => page.FindByName<Picker>("VerticalScalePicker").SelectedIndex = 0);

                Assert.Equal(0.2f, Preferences.Get("TIMEINTERVAL", 0f));
                Assert.Equal(120f, velocitySent);
                Assert.Equal(120e6, Globals.Vg, 1);
                WaitFor(() => Math.Abs(ReadAntenna().timeInterval - 0.2f) < 1e-6 && ReadAntenna().trigType == 0, 5000, "time trigger 0.2 s on the antenna");

                var reopened = OnMain(() => new MeasurementSettingsPage());
                Assert.Equal("0.2", OnMain(() => reopened.FindByName<Entry>("TraceIntervalEntry").Text));
                Assert.Equal(0, OnMain(() => reopened.FindByName<Picker>("TriggerPicker").SelectedIndex));
                Assert.Equal("120.0", OnMain(() => reopened.FindByName<Entry>("VelocityEntry").Text));
                Assert.Equal(0, OnMain(() => reopened.FindByName<Picker>("VerticalScalePicker").SelectedIndex));
            }
            finally
            {
                MessagingCenter.Unsubscribe<MsgMeasurementSettings>(subscriber, MsgMeasurementSettings.MsgMeasurementSettingChanged);
            }
        }

        // Job 1: an out-of-range sample count is refused with the app's message.
        [Fact]
        public void SampleCountOutOfRangeIsRefusedWithTheAppsMessage()
        {
            StartApp();
            var page = OnMain(() => new MeasurementSettingsPage());
            WaitFor(() => Settings.Samples > 0, 5000, "samples read from the antenna");
            int kept = Settings.Samples;

            Commit(page, "SamplesEntry", "50");

            Assert.Equal(R("MinNrOfSamples") + ": 100", Toaster.Last);
            Assert.Equal(kept, Settings.Samples);
            Assert.Equal(kept.ToString(), OnMain(() => page.FindByName<Entry>("SamplesEntry").Text));
        }

        // Job 2: a wheel calibrated by walking against the stand-in's wheel ticks is stored.
        [Fact]
        public async Task WheelCalibratedAgainstTheAntennasTicksIsStoredAndSelected()
        {
            StartApp();
            string name = "Test wheel " + Guid.NewGuid().ToString("N").Substring(0, 6);
            Wheel walkWheel = Settings.SelectedWheel;
            Task<Wheel> calibration = Task.Run(() => Settings.CalibrateWheel());
            var popup = WaitForPopup<CalibrateWheelPopupPage>();
            OnMain(() => { popup.WheelName = name; popup.Meters = 1; });

            var watch = Stopwatch.StartNew();
            OnMain(() => popup.FindByName<Button>("StartButton").SendClicked());
            Thread.Sleep(2000);
            OnMain(() => popup.FindByName<Button>("StopButton").SendClicked());
            double walked = 0.5 * watch.Elapsed.TotalSeconds; // CU4COM_SPEED, 0.5 m/s
            Wheel wheel = await calibration;

            // The stand-in turns the wheel at its calibration, so the walk gives it back.
            Assert.NotNull(wheel);
            Assert.InRange(wheel.Calibration, walkWheel.Calibration * walked * 0.85, walkWheel.Calibration * walked * 1.05);
            Assert.Contains(name, Settings.WheelChoices);
            Assert.Contains(name, File.ReadAllText(Path.Combine(TestPlatform.StorageRoot, "OBNEVANController", "settings", "customwheels.cwf")));
            Assert.Equal(name, Settings.SelectedWheel.Name);
            Assert.Equal(0u, ReadAntenna().trigType); // the chosen trigger again, not the walk's
        }

        // Job 3: the operations passcode sets level 1, which the menu and the pages read.
        [Fact]
        public async Task OperationsPasscodeUnlocksLevelOne()
        {
            StartApp();
            Preferences.Set("USERSECURITYLEVEL", 0);
            OnMain(() => Application.Current.MainPage = TestPlatform.StartPage);
            Task entering = Task.Run(() => Settings.EnterPasscode());
            var popup = WaitForPopup<DevelopersPopupPage>();
            OnMain(() =>
            {
                var entry = popup.FindByName<Entry>("pwdEntry");
                entry.Text = Constants.OPERATIONS_PASSCODE;
                ((IEntryController)entry).SendCompleted();
            });
            await entering;

            Assert.Equal(1, Preferences.Get("USERSECURITYLEVEL", 0));
            Assert.False(Globals.DevelopersMode);
            // The app's menu now offers Operations.
            var menu = (Views.MenuPage)((Views.MainPage)TestPlatform.StartPage).Master;
            Assert.Contains(OnMain(() => menu.menuItems), item => item.Id == Models.Enums.MenuItemType.Operations);
        }

        // Job 4: the operations page shows the stand-in's A-scan, configures an antenna model
        // and reads the settings back.
        [Fact]
        public void OperationsPageShowsTheAScanAndConfiguresAnAntennaModel()
        {
            StartApp();
            // The A-scan follows the trigger: time, so traces come without a wheel; and the antenna
            // hands out its current trace only when no measurement is running.
            // The measurement page leaves the antenna's own background removal on, which flattens
            // a trace that does not change.
            Cu4ComLib.StopMeasurement();
            Cu4ComLib.EnableAcqFilter(false);
            Antenna.SetTrigTypeTime(0.05f);
            WaitFor(() => ReadAntenna().trigType == 0 && !Globals.Measuring, 5000, "the time trigger");
            var page = OnMain(() =>
            {
                var p = new OperationsPage();
                Application.Current.MainPage = p;
                HeadlessScreen.Render(p);
                p.Layout(new Rectangle(0, 0, 1280, 800));
                return p;
            });
            var vm = (OperationsViewModel)page.BindingContext;
            OnMain(() => ((IPageController)page).SendAppearing());
            try
            {
                WaitFor(() => vm.Connected && vm.AntennaModel != "--", 5000, "antenna settings on the page");
                var view = OnMain(() => page.FindByName<UserControls.TraceView>("TraceView").FindByName<SKGLView>("TraceViewview"));
                // The page reads a trace every 500 ms; a few reads bring the antenna's current one.
                int red = 0, swing = 0;
                var watch = Stopwatch.StartNew();
                while ((red <= 500 || swing <= 5) && watch.ElapsedMilliseconds < 8000)
                {
                    Thread.Sleep(600);
                    OnMain(() => view.InvalidateSurface());
                    using (var bitmap = SKBitmap.FromImage(view.LastSnapshot))
                    {
                        red = bitmap.Pixels.Count(p => p.Red > 200 && p.Green < 80 && p.Blue < 80);
                        var xs = Enumerable.Range(0, bitmap.Width).Where(x => Enumerable.Range(0, bitmap.Height).Any(y => bitmap.GetPixel(x, y).Red > 200 && bitmap.GetPixel(x, y).Green < 80)).ToList();
                        swing = xs.Count == 0 ? 0 : xs.Max() - xs.Min();
                    }
                }
                Assert.True(red > 500, $"trace drawn ({red} red pixels)");
                Assert.True(swing > 5, "the trace swings, not a flat line");

                DialogAnswers.Enqueue("GX 160");
                OnMain(() => page.FindByName<Button>("ConfigureButton").SendClicked());
                WaitFor(() => vm.AntennaModel == "GX160" && vm.NumberOfRuns == 14, 5000, "GX 160 read back");
                var props = ReadAntenna();
                Assert.Equal(new uint[] { 15, 42, 1400, 14, 1, 1399, 330 },
                    new[] { props.model, props.type, props.usa_nsamples, props.runs, props.clippedsamples, props.filesamples, props.antennaSeparation });
                Assert.Equal(1400, vm.NumberOfSamples);
                Assert.Equal(33, vm.AntennaSeparation);
            }
            finally
            {
                OnMain(() => ((IPageController)page).SendDisappearing());
            }
        }

        // Job 5: Wi-Fi pairing from the operations page: the new serial goes to the antenna, which
        // restarts its Wi-Fi; the dialog closes once the link is back, and the new id is read back.
        [Fact]
        public void WifiPairingClosesItsDialogAfterTheReconnectAndReadsTheNewIdBack()
        {
            StartApp();
            int level = Preferences.Get("USERSECURITYLEVEL", 0);
            Preferences.Set("USERSECURITYLEVEL", 1);
            var page = TestPlatform.ShowMenuPage<OperationsPage>(Models.Enums.MenuItemType.Operations);
            var vm = (OperationsViewModel)page.BindingContext;
            var about = (AboutViewModel)DependencyService.Get<IAboutInfoViewModel>();
            int shown = TestPlatform.LoadingDialogs.Count;
            try
            {
                WaitFor(() => vm.Connected, 20000, "the antenna on the page");
                DialogAnswers.Enqueue("12345679");
                OnMain(() => page.FindByName<Button>("ChangeSerialButton").SendClicked());

                WaitFor(() => TestPlatform.LoadingDialogs.Skip(shown).Any(d => d.StartsWith("Wifi pairing in progress")), 5000, "the pairing dialog");
                WaitFor(() => TestPlatform.LoadingDialogs.Skip(shown).Contains("closed"), 30000, "the pairing dialog to close after the reconnect");
                Assert.True(vm.Connected);
                Assert.Equal(12345679u, ReadAntenna().antennaid);
                WaitFor(() => about.AntennaSerial == "12345679" && vm.AntennaID == 12345679, 5000, "the new id on the About and operations pages");
            }
            finally
            {
                OnMain(() => page.SendDisappearing());
                Cu4ComLib.SetAntennaId(12345678);
                Antenna.GetAntennaSettings();
                WaitFor(() => about.AntennaSerial == "12345678", 5000, "the id put back");
                Preferences.Set("USERSECURITYLEVEL", level);
            }
        }

        // Limits: each numeric field refuses values outside its range with its message and
        // keeps its value.
        [Theory]
        [InlineData("ZeroLevel", "101", "Max zero level: 100")]
        [InlineData("ZeroLevel", "-1", "Min zero level: 0")]
        [InlineData("UIVelocity", "32", "Min velocity: 33")]
        [InlineData("UIVelocity", "301", "Max velocity: 300")]
        [InlineData("NoOfStacks", "0", "Min value is 1")]
        [InlineData("NoOfRuns", "65", "Run: Max value is 64")]
        [InlineData("TraceInterval", "0.001", "Trigger interval: Min value is 0.01")]
        public void ValuesOutsideTheirLimitsAreRefused(string property, string text, string message)
        {
            StartApp();
            var vm = Settings;
            vm.MeasurementUnitsSelectionIndex = 0;
            vm.TriggerSelectionIndex = 0;
            var info = vm.GetType().GetProperty(property);
            object kept = info.GetValue(vm);

            info.SetValue(vm, text);

            Assert.Equal(message, Toaster.Last);
            Assert.Equal(kept, info.GetValue(vm));
        }

        [Fact]
        public void DistanceIntervalLimitsFollowTheUnits()
        {
            StartApp();
            var vm = Settings;
            vm.PositioningSelectionIndex = 1;
            vm.MeasurementUnitsSelectionIndex = 0;
            vm.TriggerSelectionIndex = 1;
            vm.DistanceInterval = 0.5f;
            Assert.Equal(R("MinDistanceInterval1cm"), Toaster.Last);

            vm.DistanceInterval = 5f;
            vm.MeasurementUnitsSelectionIndex = 1;
            Assert.Equal(5f / 2.54f, vm.DistanceInterval, 3);
            vm.DistanceInterval = 40f;
            Assert.Equal(R("MaxDistanceIntervalIn") + ": 39.4", Toaster.Last);
            Assert.Equal(0.05f, vm.DistanceIntervalInMeters(), 4);

            vm.MeasurementUnitsSelectionIndex = 0;
            vm.TriggerSelectionIndex = 0;
        }

        // External GPS and the total station tie positions to the wheel, in either order of
        // choosing.
        [Fact]
        public void BluetoothPositioningNeedsTheWheelTrigger()
        {
            StartApp();
            var vm = Settings;
            vm.PositioningSelectionIndex = 1;
            vm.TriggerSelectionIndex = 0;

            vm.PositioningSelectionIndex = 2;
            Assert.Equal(R("ExternalGPSOnlyWheelTrigger"), Toaster.Last);
            Assert.Equal(1, vm.PositioningSelectionIndex);

            vm.TriggerSelectionIndex = 1;
            vm.PositioningSelectionIndex = 3;
            Assert.Equal(3, Preferences.Get("POSITIONING", -1));
            vm.TriggerSelectionIndex = 2;
            Assert.Equal(R("ExternalTotalStationWheelTrigger"), Toaster.Last);
            Assert.Equal(1, vm.TriggerSelectionIndex);

            vm.PositioningSelectionIndex = 1;
            vm.TriggerSelectionIndex = 0;
        }

        [Fact]
        public void NothingChangesWhileMeasuring()
        {
            StartApp();
            var vm = Settings;
            vm.VerticalScaleIndex = 0;
            int trigger = vm.TriggerSelectionIndex;
            Globals.Measuring = true;
            try
            {
                vm.TriggerSelectionIndex = (trigger + 2) % 3;
                Assert.Equal(R("SettingsChangedWhileMeasuring"), Toaster.Last);
                Assert.Equal(trigger, vm.TriggerSelectionIndex);
                // The display stays free to change.
                vm.VerticalScaleIndex = 1;
                Assert.Equal(1, vm.VerticalScaleIndex);
            }
            finally
            {
                Globals.Measuring = false;
                vm.VerticalScaleIndex = 0;
            }
        }

        // Preference round trips: each choice is stored under the key the rest of the code reads
        // and read back from it.
        [Theory]
        [InlineData("RepairModeSelectionIndex", "REPAIRMODE", 2)]
        [InlineData("VerticalScaleIndex", "VERTICALSCALESELECTION", 1)]
        [InlineData("LanguageSelectionIndex", "LANGUAGE", 1)]
        [InlineData("ZeroLevel", "ZEROLEVEL", 42)]
        public void ChoicesRoundTripThroughThePreferences(string property, string key, int value)
        {
            StartApp();
            var vm = Settings;
            var info = vm.GetType().GetProperty(property);
            object old = info.GetValue(vm);
            info.SetValue(vm, info.PropertyType == typeof(string) ? (object)value.ToString() : value);
            try
            {
                object stored = key == "LANGUAGE" ? (object)Preferences.Get(key, "") : Preferences.Get(key, -1);
                Assert.Equal(key == "LANGUAGE" ? (object)Constants.LANGUAGE_SWEDISH : value, stored);
                Assert.Equal(info.PropertyType == typeof(string) ? (object)value.ToString() : value, info.GetValue(vm));
            }
            finally
            {
                info.SetValue(vm, old);
            }
        }

        [Fact]
        public void VelocityIsKeptInMetresPerMicrosecondAndShownInTheChosenUnits()
        {
            StartApp();
            var vm = Settings;
            vm.MeasurementUnitsSelectionIndex = 0;
            vm.UIVelocity = "100";
            vm.MeasurementUnitsSelectionIndex = 1;
            try
            {
                Assert.Equal("328.1", vm.UIVelocity);
                Assert.Equal("328.1  ft/\u00b5s", vm.VelocityWithLabel);
                vm.UIVelocity = "984";
                Assert.Equal(984 / Constants.METRICTOIMPERIAL_FACTOR, Preferences.Get("GROUNDVELOCITY_FLOAT", 0f), 3);
                // The measurement page's slider sends the velocity in the units shown.
                MessagingCenter.Send(new MsgMeasurementSettings(500f), MsgMeasurementSettings.MsgMeasurementSettingChanged);
                Assert.Equal("500.0", vm.UIVelocity);
            }
            finally
            {
                vm.MeasurementUnitsSelectionIndex = 0;
                vm.UIVelocity = "100";
            }
        }

        // A level is reachable only with its own code; other text, cancel included, changes
        // nothing.
        [Theory]
        [InlineData("123456")]
        [InlineData("")]
        [InlineData("Cancel")]
        public void WrongPasscodeChangesNothing(string code)
        {
            StartApp();
            Preferences.Set("USERSECURITYLEVEL", 1);
            Assert.False(Settings.ApplyPasscode(code));
            Assert.Equal(1, Preferences.Get("USERSECURITYLEVEL", 0));

            Assert.True(Settings.ApplyPasscode(Constants.DEVELOPERS_PASSCODE));
            Assert.Equal(2, Preferences.Get("USERSECURITYLEVEL", 0));
            Assert.True(Globals.DevelopersMode);
            Settings.ApplyPasscode(Constants.OPERATIONS_PASSCODE);
            Assert.False(Globals.DevelopersMode);
        }

        /// <summary>
        /// A settings page on the app's settings, as the menu builds it. PutBack takes it off them
        /// again, so that it does not answer what later tests set off the main loop.
        /// </summary>
        private static MeasurementSettingsPage NewSettingsPage() => OnMain(() => new MeasurementSettingsPage());

        /// <summary>Takes the page off the settings and puts a trigger and positioning back, in an order the settings take.</summary>
        private static void PutBack(Page page, int trigger, int positioning)
        {
            Device.BeginInvokeOnMainThread(() => page.BindingContext = null);
            Settings.PositioningSelectionIndex = 0;
            Settings.TriggerSelectionIndex = trigger;
            Settings.PositioningSelectionIndex = positioning;
        }

        // A choice refused in a list, picked as a user picks it: one toast, the old choice shown
        // again, and the main loop free.
        [Fact]
        public void ARefusedChoiceInAListIsToastedOnceAndTheListShowsTheOldChoice()
        {
            StartApp();
            var page = NewSettingsPage();
            var trigger = page.FindByName<Picker>("TriggerPicker");
            int oldTrigger = Settings.TriggerSelectionIndex, oldPositioning = Settings.PositioningSelectionIndex;
            try
            {
                OnMain(() => trigger.SelectedIndex = 1);
                OnMain(() => page.FindByName<Picker>("PositioningPicker").SelectedIndex = 2);
                int before = Toaster.Messages.Count;

                Assert.True(Task.Run(() => OnMain(() => trigger.SelectedIndex = 0)).Wait(5000), "the main loop is stuck");
                Assert.Equal(1, OnMain(() => trigger.SelectedIndex));
                Assert.Equal(new[] { R("ExternalGPSOnlyWheelTrigger") }, Toaster.Messages.Skip(before));
            }
            finally
            {
                PutBack(page, oldTrigger, oldPositioning);
            }
        }

        // A trigger picked on the page is read back: the measurement page's copy of the antenna
        // settings holds it.
        [Fact]
        public void ATriggerPickedOnThePageIsReadBack()
        {
            StartApp();
            var page = NewSettingsPage();
            int oldTrigger = Settings.TriggerSelectionIndex, oldPositioning = Settings.PositioningSelectionIndex;
            try
            {
                OnMain(() => page.FindByName<Picker>("PositioningPicker").SelectedIndex = 0);
                // Two picks: the second comes after anything the app's start reads back.
                foreach (var trigger in new[] { TRIGTYPE.Key, TRIGTYPE.Time })
                {
                    OnMain(() => page.FindByName<Picker>("TriggerPicker").SelectedIndex = trigger == TRIGTYPE.Key ? 2 : 0);
                    TestPlatform.WaitUntil(() => DependencyService.Get<IGXPageService>().TrigType == trigger, 5);
                }
            }
            finally
            {
                PutBack(page, oldTrigger, oldPositioning);
            }
        }

        // Positioning None picked on the page: the status bar's GNSS state says positions are not used.
        [Fact]
        public void PositioningNonePickedOnThePageIsShown()
        {
            StartApp();
            var page = NewSettingsPage();
            var positioning = page.FindByName<Picker>("PositioningPicker");
            var status = DependencyService.Get<IAntennaStatusViewModel>();
            int oldPositioning = Settings.PositioningSelectionIndex;
            try
            {
                OnMain(() => positioning.SelectedIndex = 1);
                TestPlatform.WaitUntil(() => status.GnssFixLevel >= (int)Models.Enums.NmeaFixLevelType.GPSFix, 30);

                OnMain(() => positioning.SelectedIndex = 0);
                TestPlatform.WaitUntil(() => status.GnssFixLevel == (int)Models.Enums.NmeaFixLevelType.NotInUse, 5);
            }
            finally
            {
                PutBack(page, Settings.TriggerSelectionIndex, oldPositioning);
            }
        }

        // External GPS with an emulated receiver picked on the page (developers mode): the receiver
        // is connected, the status bar shows its fix, a profile measured keeps its positions, and
        // the receiver is let go when Internal GPS is picked.
        [Fact]
        public void AnEmulatedReceiverPickedOnThePageGivesTheProfileItsPositions()
        {
            StartApp();
            int oldTrigger = Settings.TriggerSelectionIndex, oldPositioning = Settings.PositioningSelectionIndex, oldLevel = Preferences.Get("USERSECURITYLEVEL", 0);
            bool oldDevelopersMode = Settings.DevelopersMode;
            TestPlatform.MeasurementDefaults();
            Settings.ApplyPasscode(Constants.DEVELOPERS_PASSCODE);
            var page = NewSettingsPage();
            var device = page.FindByName<Picker>("ExternalDevicePicker");
            try
            {
                Assert.False(OnMain(() => device.IsVisible));
                OnMain(() => page.FindByName<Picker>("TriggerPicker").SelectedIndex = 1);
                OnMain(() => page.FindByName<Picker>("PositioningPicker").SelectedIndex = 2);
                Assert.True(OnMain(() => device.IsVisible));
                OnMain(() => device.SelectedIndex = device.Items.IndexOf("Emulated GNSS"));

                Assert.True(Globals.ExternalPositioningDeviceConnected);
                TestPlatform.WaitUntil(() => DependencyService.Get<IAntennaStatusViewModel>().GnssFixLevel == (int)Models.Enums.NmeaFixLevelType.GPSFix, 5);

                string folder = TestPlatform.OpenNew2DProject("external-");
                TestPlatform.ShowMenuPage<GXPage>(Models.Enums.MenuItemType.Measurement);
                TestPlatform.Measure((GxPageViewModel)DependencyService.Get<IGxPageViewModel>(), 2000);
                // With an external device the profile keeps the receiver's sentences (.coa, on its
                // track east from 55 N 13 E) and its traces' times (.cob), which give it positions.
                Assert.Matches(@"\t\$GPGGA,[\d.]+,5500\.\d+,N,0130\d\.\d+,E,1,", File.ReadAllText(Path.Combine(folder, "p_r_0001.coa")));
                Assert.True(Services.Utils.Helpers.OpenAndParseCobFile(folder, "p_r_0001").Count > 1);

                // Internal GPS reads no receiver: the page lets it go.
                OnMain(() => page.FindByName<Picker>("PositioningPicker").SelectedIndex = 1);
                Assert.False(Globals.ExternalPositioningDeviceConnected);
                Assert.False(DependencyService.Get<IBluetoothService>().IsConnected());
            }
            finally
            {
                Globals.UsePositioning = false;
                PutBack(page, oldTrigger, oldPositioning);
                Preferences.Set("USERSECURITYLEVEL", oldLevel);
                Settings.DevelopersMode = oldDevelopersMode;
            }
        }

        // The cloud mode is offered in developers mode and kept where the home page reads it.
        [Fact]
        public void TheCloudModeIsPickedOnThePageInDevelopersMode()
        {
            StartApp();
            var page = NewSettingsPage();
            var mode = page.FindByName<Picker>("PridaVexModePicker");
            int oldLevel = Preferences.Get("USERSECURITYLEVEL", 0), oldMode = Settings.PridaVexModeSelectionIndex;
            bool oldDevelopersMode = Settings.DevelopersMode;
            Settings.ApplyPasscode(Constants.OPERATIONS_PASSCODE);
            try
            {
                Assert.False(OnMain(() => mode.IsVisible));
                Settings.ApplyPasscode(Constants.DEVELOPERS_PASSCODE);
                Assert.True(OnMain(() => mode.IsVisible));
                OnMain(() => mode.SelectedIndex = 2);
                Assert.Equal(2, Preferences.Get(Constants.PREF_OBNEVAN_VISION_MODE, 0));
            }
            finally
            {
                Device.BeginInvokeOnMainThread(() => page.BindingContext = null);
                Settings.PridaVexModeSelectionIndex = oldMode;
                Preferences.Set("USERSECURITYLEVEL", oldLevel);
                Settings.DevelopersMode = oldDevelopersMode;
            }
        }

        [Fact]
        public void CalibrationNeedsAWalkOfAMetre()
        {
            StartApp();
            Assert.Null(Settings.SaveCalibratedWheel("Short walk", 0.5));
            Assert.Equal(R("MustWalk1meter"), Toaster.Last);
        }

        #region Test doubles for the platform

        private static readonly RecordingToaster Toaster = new RecordingToaster();

        private class RecordingToaster
        {
            public ConcurrentQueue<string> Messages => TestPlatform.Toasts;
            public string Last => Messages.LastOrDefault();
        }

        #endregion
    }
}
