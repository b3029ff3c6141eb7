/*
 * Works the 2D measurement page on a new 2D project the way a user does: commands and property
 * changes run on the main loop, taps, drags and pinches go through the canvas's touch events, and
 * results are read from the profile files, the view model, preferences and canvas snapshots. The
 * constructor resets measurement defaults, opens a fresh project, shows the page from the menu and
 * resets pan and zoom, so each test starts from the same view. Canvas positions are computed with
 * the page's own trace/sample-to-screen conversion, so taps follow the current pan and zoom. A
 * separate region checks BitmapUpdateService's conversions and filters on small synthetic
 * radargrams built in a store of their own.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Resources;
using System.Threading;
using Rg.Plugins.Popup.Services;
using RalroNex.Interfaces;
using RalroNex.Models;
using RalroNex.Models.Enums;
using RalroNex.Services;
using RalroNex.Services.Messages;
using RalroNex.UserControls;
using RalroNex.UserControls.PopupPages;
using RalroNex.ViewModels;
using RalroNex.Utils;
using RalroNex.ViewModels.Interfaces;
using RalroNex.Views;
using RalroNex.Views.Profile;
using Newtonsoft.Json;
using SkiaSharp;
using SkiaSharp.Views.Forms;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Xunit;
using Trace = RalroNex.Models.Trace;

namespace RalroNex.Tests
{
    /// <summary>
    /// The 2D measurement page on a new 2D project with the antenna stand-in connected, worked
    /// as a user works it: commands on the main loop, taps and drags through the canvas touch.
    /// </summary>
    public class MeasurementPageTests
    {
        private static readonly ResourceManager Resources =
            new ResourceManager("RalroNex.Resx.AppResources", typeof(GXPage).Assembly);

        private readonly GxPageViewModel _vm;
        private readonly IAntennaService _antenna;
        private readonly IProjectService _projects;
        private readonly IDataStoreService _store;
        /// <summary>
        /// A store separate from the app's, so the filter tests never touch traces the page shows.
        /// </summary>
        private readonly IDataStoreService _bitmapStore = new DataStoreService();
        private readonly GXPage _page;
        private readonly string _folder;

        public MeasurementPageTests()
        {
            TestPlatform.StartApp();
            _vm = (GxPageViewModel)DependencyService.Get<IGxPageViewModel>();
            _antenna = DependencyService.Get<IAntennaService>();
            _projects = DependencyService.Get<IProjectService>();
            _store = DependencyService.Get<IDataStoreService>();
            TestPlatform.MeasurementDefaults();

            // The returned folder is where the tests look for p_r_* files.
            _folder = TestPlatform.OpenNew2DProject("gx-");
            // The page comes on screen, as the menu shows it, on the project just opened.
            _page = TestPlatform.ShowMenuPage<GXPage>(MenuItemType.Measurement);
            // Starts each test with no pan or zoom; the pinch test compares against this view.
            Ui(() => _vm.OnAxisResetCmd.Execute(null));
            TestPlatform.Toasts.Clear();
        }

        [Fact]
        public void OpeningThePageShowsCanvasAxesAndStatus()
        {
            Assert.True(_vm.IsPageViewed);
            Assert.Equal(Status.Idle, _vm.Status);
            Assert.Equal(Text("Start"), _page.FindByName<GXPageControlsMenu>("ControlsSlideOut").FindByName<Button>("MeasureButton").Text);
            Assert.Equal("[s]", _vm.HorizontalAxisUnits);
            Assert.Equal(30, _vm.ZeroLevel);
            using (var canvas = Paint())
                Assert.Equal(SKColors.Black, canvas.GetPixel(canvas.Width / 2, canvas.Height / 2));
        }

        [Fact]
        public void StartAndStopWriteTheProfileAndItsFiles()
        {
            Measure(2000);

            var rd7 = new FileInfo(Path.Combine(_folder, "p_r_0001.rd7"));
            Assert.True(rd7.Exists);
            Assert.True(File.Exists(Path.Combine(_folder, "p_r_0001.rad")));
            // Four bytes per sample, so the file length is a whole number of traces: e.g. 512
            // samples give 2048 bytes per trace.
            Assert.Equal(0, rd7.Length % (_vm.Samples * 4));
            // The trace count in the file equals the highest trace number in the app's store.
            Assert.Equal(_store.HighestCurrentTraceNumber, (uint)(rd7.Length / (_vm.Samples * 4)));
            Assert.Equal(Status.Idle, _vm.Status);
            Assert.Equal(1, _projects.GetLastProfileNumber(ProfileDirection.Random));
        }

        [Fact]
        public void TracesAreDrawnAndTheDisplaySettingsChangeWhatIsDrawn()
        {
            Measure(3000);
            // Spread is the grey-level standard deviation; a flat image gives about 0.
            double plain = Spread(Paint());

            Ui(() => _vm.Contrast = 0.9f);
            double contrasted = Spread(Paint());
            Ui(() => _vm.AgcEnabled = false);
            // Redraw is asynchronous, so wait until the picture changes rather than asserting at
            // once.
            TestPlatform.WaitUntil(() => Spread(Paint()) != contrasted);

            Assert.True(plain > 5, "the radargram has structure");
            Assert.True(contrasted > plain);

            // The setting is a string; the view model parses it into ZeroLevel.
            Settings.ZeroLevel = "60";
            Assert.Equal(60, _vm.ZeroLevel);
            // With zero level 60 the vertical axis spans from above zero to below it.
            Assert.True(_vm.VerticalAxisStart < 0 && _vm.VerticalAxisEnd > 0);
            // The settings view model is app-wide, so values changed here are put back for the
            // tests after.
            Settings.ZeroLevel = "30";
            Ui(() => _vm.AgcEnabled = true);
        }

        [Fact]
        public void PinchZoomPanAndAxisResetMoveTheView()
        {
            Measure(3000);
            // Pixel width of ten traces before zooming.
            float before = XOf(10) - XOf(0);

            // Two fingers spread horizontally to seven times their distance.
            Touch(0, SKTouchAction.Pressed, 100, 300);
            // Finger 1 moves from 50 px to 350 px away from finger 0, a sevenfold spread, so ten
            // traces become seven times as wide within 1 px.
            Touch(1, SKTouchAction.Pressed, 150, 300);
            Touch(1, SKTouchAction.Moved, 450, 300);
            Touch(1, SKTouchAction.Released, 450, 300);
            Touch(0, SKTouchAction.Released, 100, 300);
            Assert.Equal(7 * before, XOf(10) - XOf(0), 1);

            float zoomed = XOf(10);
            // A single-finger drag of 50 px right moves trace 10 by the same 50 px.
            Touch(0, SKTouchAction.Pressed, 300, 300);
            Touch(0, SKTouchAction.Moved, 350, 300);
            Touch(0, SKTouchAction.Released, 350, 300);
            Assert.Equal(zoomed + 50, XOf(10), 1);

            Ui(() => _vm.SaveZoomSettingsCmd.Execute(null));
            // The saved horizontal zoom is the sevenfold pinch.
            Assert.Equal(7f, Preferences.Get(Constants.PREF_ZOOMSCALEX, 0f), 2);
            Ui(() => _vm.OnAxisResetCmd.Execute(null));
            // Reset returns the width of ten traces to its value before zooming.
            Assert.Equal(before, XOf(10) - XOf(0), 1);
        }

        [Fact]
        public void MarkersAreAddedSelectedMovedAndSavedToTheProfile()
        {
            StartMeasuring();
            Thread.Sleep(1500);
            // A marker set while measuring is saved as S1 in the profile's marker file.
            Ui(() => _vm.MarkerCmd.Execute(null));
            Thread.Sleep(500);
            StopMeasuring();
            Assert.Contains("\"S1\"", MarkerFile());

            // A tap on the data places an object marker there.
            Tap(At(20, 600));
            // One user object marker, named O1, within a trace of where the tap landed.
            var marker = Assert.Single(_vm.ObjectMarkerBufferList.Where(m => m.MarkerOrigin == MarkerOriginType.MARKERFILE_USER_OBJECT.ToString()));
            Assert.Equal("O1", marker.MrkFileId);
            Assert.InRange(marker.Trace, 19, 21);
            Assert.Contains("\"O1\"", MarkerFile());

            // Tapping it selects it; the menu's tab closes it with a swipe right and opens it
            // again with a swipe left.
            Tap(At(marker.Trace, marker.Sample));
            // Tapping on the marker opens the marker menu with its id.
            Assert.True(_vm.MarkerMenuSlideOutVisible);
            Assert.Equal("O1", _vm.MarkerID);
            var menu = _page.FindByName<GXPageMarkerMenu>("MarkerMenu");
            var tab = ServiceAndHelpTests.Descendants(menu).OfType<View>().First(v => v.GestureRecognizers.OfType<SwipeGestureRecognizer>().Any());
            foreach (var direction in new[] { SwipeDirection.Right, SwipeDirection.Left })
            {
                // The swipe goes to the recogniser of that direction: right hides the menu, left
                // shows it, and it stays visible either way.
                Ui(() => tab.GestureRecognizers.OfType<SwipeGestureRecognizer>().First(r => r.Direction == direction).SendSwiped(tab, direction));
                Assert.True(menu.IsVisible);
                Assert.Equal(direction == SwipeDirection.Left, menu.IsShown);
            }

            // Move, a drag 20 traces on, a press on the left arrow, then OK puts it 19 traces
            // further on.
            Ui(() => _vm.MarkerMoveCmd.Execute(null));
            // Each Paint lets the canvas redraw so the move controls sit where the next tap
            // expects them.
            Paint().Dispose();
            var from = At(marker.Trace, marker.Sample);
            var to = At(marker.Trace + 20, marker.Sample);
            Drag(from, to);
            Paint().Dispose();
            float radius = 80 * 1.5f;
            // Three quarters of a radius left of the marker lands on the left arrow, one trace
            // back.
            Tap(new SKPoint(to.X - radius * 0.75f, to.Y));
            Paint().Dispose();
            to = At(marker.Trace + 19, marker.Sample);
            // One radius right and down lands on OK.
            Tap(new SKPoint(to.X + radius, to.Y + radius));

            var moved = Assert.Single(_vm.ObjectMarkerBufferList.Where(m => m.MarkerOrigin == MarkerOriginType.MARKERFILE_USER_OBJECT.ToString()));
            // 20 traces dragged minus 1 for the arrow gives 19.
            Assert.Equal(marker.Trace + 19, moved.Trace);
            Assert.Equal(marker.Sample, moved.Sample);
            // The saved JSON holds the new trace and sample next to the marker id.
            Assert.Contains($"\"trace\":{moved.Trace},\"sample\":{moved.Sample},\"mrkFileId\":\"O1\"", MarkerFile());
        }

        [Fact]
        public void AKnownDepthSetsTheVelocityAndAMarkerIsRecolouredAndDeleted()
        {
            Measure(2000);
            Tap(At(20, 600));
            var marker = Assert.Single(_vm.ObjectMarkerBufferList.Where(m => m.MarkerOrigin == MarkerOriginType.MARKERFILE_USER_OBJECT.ToString()));
            Tap(At(marker.Trace, marker.Sample));

            double vg = Globals.Vg;
            Ui(() => _vm.SetKnownDepthCmd.Execute(null));
            var popup = (SetKnownDepthPopupPage)WaitForPopup<SetKnownDepthPopupPage>();
            // A decimal comma, as typed on a device in such a locale.
            popup.Depth = "0,50";
            Click(popup, "TaskOkButton");
            TestPlatform.WaitUntil(() => Globals.Vg != vg);
            // The expected velocity recomputed with the app's converter from the marker's sample,
            // the given zero level and a depth of 0.5, then clamped to 33e6–300e6 as the test
            // expects.
            double expected = DepthVelocityConverter.GetVelocity(marker.Sample, 30, 10240, 0, 0.5);
            Assert.Equal(Math.Clamp(expected, 33e6, 300e6), Globals.Vg, 0);

            // Any colour other than the current one, so the saved file must change.
            var other = _vm.MarkerColors.First(c => c.Color != marker.Color);
            Ui(() => _vm.MenuMarkerColor = other);
            // The marker file holds the new colour value.
            Assert.Contains(other.Color, MarkerFile());

            Ui(() => _vm.DeleteMarkerCmd.Execute(null));
            // Deletion is asynchronous; wait until no user object marker remains, then check the
            // file.
            TestPlatform.WaitUntil(() => _vm.ObjectMarkerBufferList.Count(m => m.MarkerOrigin == MarkerOriginType.MARKERFILE_USER_OBJECT.ToString()) == 0);
            Assert.DoesNotContain("\"O1\"", MarkerFile());
        }

        [Fact]
        public void HyperbolaFittingOnAMarkerSetsTheVelocityOnOkAndCancelLeavesIt()
        {
            // Fitting needs a distance-triggered profile.
            TestPlatform.SetTrigger(() => Settings.TriggerSelectionIndex = (int)TriggerSetting.Distance, TRIGTYPE.Wheel);
            Measure(3000);
            Tap(At(20, 600));
            var marker = Assert.Single(_vm.ObjectMarkerBufferList.Where(m => m.MarkerOrigin == MarkerOriginType.MARKERFILE_USER_OBJECT.ToString()));
            Tap(At(marker.Trace, marker.Sample));
            var panel = _page.FindByName<StackLayout>("hyperbolaFittingPanel");
            var slider = panel.Children.OfType<Slider>().Single();
            var fitting = _page.FindByName<GXPageControlsMenu>("ControlsSlideOut").FindByName<Button>("FittingButton");
            double vg = Globals.Vg;
            // Offsets of the fitter's buttons from its centre: OK one radius right and down,
            // Cancel a further gap to the right.
            float radius = 80 * 1.5f, buttonGap = 20 * 1.5f * 2.5f;

            // The fitter opens on the marker; a drag moves it 10 traces on, the slider sets the velocity, OK applies it.
            Ui(() => ((IButtonController)fitting).SendClicked());
            Assert.True(panel.IsVisible);
            // Opening the fitter hides the marker menu.
            Assert.False(_vm.MarkerMenuSlideOutVisible);
            Paint().Dispose();
            var to = At(marker.Trace + 10, marker.Sample);
            // Drags the fitter ten traces on from the marker.
            Drag(At(marker.Trace, marker.Sample), to);
            Ui(() => slider.Value = 150);
            Paint().Dispose();
            // OK applies the slider value: 150 gives 150e6.
            Tap(new SKPoint(to.X + radius, to.Y + radius));
            TestPlatform.WaitUntil(() => Globals.Vg != vg);
            Assert.Equal(150e6, Globals.Vg, 0);
            Assert.False(panel.IsVisible);

            // Opened again with no marker selected it sits in the centre; Cancel leaves the velocity and the slider.
            Ui(() => ((IButtonController)fitting).SendClicked());
            Ui(() => slider.Value = 250);
            SKPoint centre;
            using (var canvas = Paint())
                centre = new SKPoint(canvas.Width / 2f, canvas.Height / 2f);
            // Cancel closes the panel, keeps the applied 150e6 and puts the slider back to 150.
            Tap(new SKPoint(centre.X + radius + buttonGap, centre.Y + radius));
            Assert.False(panel.IsVisible);
            Assert.Equal(150e6, Globals.Vg, 0);
            Assert.Equal(150, _vm.SliderVelocity, 1);
        }

        [Fact]
        public void AiDetectionRunsTheDetectorOverTheProfileAndAddsWhatItFinds()
        {
            Measure(3000);
            var detector = DependencyService.Get<IHyperbolaDetectionService>();
            // Detections are keyed by project id and profile name joined with a colon.
            string profileId = _projects.GetProjectId() + ":" + _vm.ProfileName;
            // Clears detections left for this id so the wait below sees only this run.
            detector.ResetDetectionsByProfileId(profileId);

            Ui(() => _vm.AiDetectionCmd.Execute(true));
            // A non-null list means the run over the profile has finished.
            TestPlatform.WaitUntil(() => detector.GetDetectionsByProfileId(profileId) != null);
            // Lets any markers from the detections reach the view model before checking.
            Thread.Sleep(500);

            // The model stand-in reads each window and finds nothing, so no AI marker comes.
            Assert.Empty(detector.GetDetectionsByProfileId(profileId));
            Assert.DoesNotContain(_vm.ObjectMarkerBufferList, m => m.MarkerOrigin == MarkerOriginType.AI.ToString());
        }

        [Fact]
        public void ProfilesAreSwitchedDeletedAfterTwoConfirmsAndTheProjectCleared()
        {
            Measure(2000);
            // Highest trace number of profile 1, used to tell when it is loaded again.
            uint first = _store.HighestCurrentTraceNumber;
            Measure(3000);

            // Queued answers are taken in order by the dialogs that follow: here the profile
            // picked.
            DialogAnswers.Enqueue("Profile 1");
            Ui(() => _vm.ProfileSwitchCmd.Execute(null));
            TestPlatform.WaitUntil(() => _projects.CurrentProfile.Name == "p_r_0001" && _store.HighestCurrentTraceNumber == first);

            // Deletion needs two confirmations: Delete, then OK.
            DialogAnswers.Enqueue(Text("Delete"));
            DialogAnswers.Enqueue(Text("OK"));
            Ui(() => _vm.ProfileNameCmd.Execute(null));
            TestPlatform.WaitUntil(() => !File.Exists(Path.Combine(_folder, "p_r_0001.rd7")));
            // After deleting the current profile the page switches to p_r_0002.
            TestPlatform.WaitUntil(() => _projects.CurrentProfile?.Name == "p_r_0002");

            Ui(() => _vm.ClearProjectCmd.Execute(null));
            // Clearing keeps the current profile and the stored current project id.
            Assert.Equal("p_r_0002", _projects.CurrentProfile.Name);
            Assert.Equal(_projects.GetProjectId(), Preferences.Get("CURRENTPROJECID", ""));
        }

        [Fact]
        public void TheTriggerKeyMakesOneTraceAPressAndLineAdjustmentIsOfferedAtLevelOne()
        {
            TestPlatform.SetTrigger(() => Settings.TriggerSelectionIndex = (int)TriggerSetting.Manual, TRIGTYPE.Key);
            Ui(() => _vm.DoTrigCmd.Execute(null));
            // A trigger press while not measuring is refused with a toast.
            Assert.Contains(Text("MeasTrigKey"), TestPlatform.Toasts);

            // At security level 1 starting a measurement first asks how to adjust the line.
            Preferences.Set("USERSECURITYLEVEL", 1);
            Ui(() => _vm.MeasuringCmd.Execute(null));
            Click(WaitForPopup<LineAdjustmentPopupPage>(), "ManualButton");
            TestPlatform.WaitUntil(() => _vm.Measuring);
            Assert.True(_vm.ShowLineAdjustment);
            int lineAdjustment = _vm.LineAdjustmentValue;
            Ui(() => _vm.LargeStepIncreaseLineAdjCmd.Execute(null));
            // The large step raises the adjustment by 5.
            Assert.Equal(lineAdjustment + 5, _vm.LineAdjustmentValue);

            for (int i = 0; i < 3; i++)
            {
                Ui(() => _vm.DoTrigCmd.Execute(null));
                Thread.Sleep(300);
            }
            // Key trigger: three presses give three traces and no more.
            TestPlatform.WaitUntil(() => _store.HighestCurrentTraceNumber == 3);
            StopMeasuring();
        }

        [Fact]
        public void TheMapButtonCyclesMixedProfileAndMapAndKeepsTheSplit()
        {
            var button = _page.FindByName<Button>("MapButton");
            var map = _page.FindByName<ContentView>("Mapster");
            var splits = new List<ScreenSplit>();
            // Three taps go round once, back to the split the page had.
            for (int i = 0; i < 3; i++)
            {
                Ui(() => ((IButtonController)button).SendClicked());
                // Each click stores the chosen split as JSON in preferences.
                var split = JsonConvert.DeserializeObject<ScreenSplit>(Preferences.Get(Constants.PREF_MEASUREMENT_SCREEN_MODE, ""));
                splits.Add(split);
                // The map shows in every split but Profile; the canvas has width in every split
                // but Map.
                TestPlatform.WaitUntil(() => map.IsVisible == (split != ScreenSplit.Profile) && (Canvas.Width > 0) == (split != ScreenSplit.Map));
                // The button must stay on the page in each split.
                Assert.True(button.Width > 0 && button.Y + button.Height <= _page.Height);
            }
            var cycle = new[] { ScreenSplit.Mixed, ScreenSplit.Profile, ScreenSplit.Map };
            int first = Array.IndexOf(cycle, splits[0]);
            // Three clicks go once round Mixed, Profile, Map from whichever split came first.
            Assert.Equal(new[] { cycle[first], cycle[(first + 1) % 3], cycle[(first + 2) % 3] }, splits);
        }

        [Fact]
        public void TheMapOpensWithThePageAndDrawsProfilesMarkersAndThePosition()
        {
            // Positions from the antenna's GNSS, chosen on the settings page.
            Ui(() => Settings.PositioningSelectionIndex = (int)PositioningSettingType.AntennaGnss);
            // The finally puts positioning back to None so later tests get no positions.
            try
            {
                TestPlatform.Scripts.Clear();
                // Shown again after the positioning change so the map sets itself up with it.
                TestPlatform.ShowMenuPage<GXPage>(MenuItemType.Measurement);
                TestPlatform.WaitUntil(() => Scripts("setupMap(").Any());

                // Two profiles, each with a marker set while measuring.
                for (int i = 0; i < 2; i++)
                {
                    StartMeasuring();
                    Ui(() => _vm.MarkerCmd.Execute(null));
                    Thread.Sleep(1000);
                    StopMeasuring();
                }

                var profiles = _projects.GetCurrentProject().Profiles.Select(p => p.Id.ToString()).ToList();
                Assert.Equal(2, profiles.Count);
                // Both profiles, and the marker set on each, drawn after the second stop.
                TestPlatform.WaitUntil(() => profiles.All(id => Scripts("drawProfiles(").LastOrDefault()?.Contains("\"Id\":\"" + id) == true
                    && Scripts("drawMarkers(").LastOrDefault()?.Contains("\"ProfileId\":\"" + id) == true));
                TestPlatform.WaitUntil(() => Scripts("drawCurrentPosition(").Any());
            }
            finally
            {
                Ui(() => Settings.PositioningSelectionIndex = (int)PositioningSettingType.None);
            }
        }

        [Fact]
        public void TheTraceViewDrawsTheTraceItIsGiven()
        {
            var traceView = new TraceViewViewModel();
            // Four pixels a sample down, the value across: half the full scale right of centre.
            traceView.SetTraceData(Enumerable.Range(0, 25).Select(i => i < 12 ? int.MaxValue / 2 : 0).ToArray());
            using (var surface = SKSurface.Create(new SKImageInfo(100, 100)))
            {
                surface.Canvas.Clear(SKColors.White);
                traceView.PaintCanvasCommand.Execute(new SKPaintGLSurfaceEventArgs(surface));
                using (var image = SKBitmap.FromImage(surface.Snapshot()))
                {
                    // y = 20 is sample 5, half scale, so 25 px right of the centre at 50; y = 80
                    // is sample 20, value 0, so on the centre line.
                    Assert.Equal(SKColors.Red, image.GetPixel(75, 20));
                    Assert.Equal(SKColors.Red, image.GetPixel(50, 80));
                    // The left half away from the trace shows the background colour.
                    Assert.Equal(SKColors.WhiteSmoke, image.GetPixel(25, 50));
                }
            }
            // A wider canvas widens the scale with it.
            using (var surface = SKSurface.Create(new SKImageInfo(200, 100)))
            {
                traceView.PaintCanvasCommand.Execute(new SKPaintGLSurfaceEventArgs(surface));
                using (var image = SKBitmap.FromImage(surface.Snapshot()))
                    Assert.Equal(SKColors.Red, image.GetPixel(150, 20));
            }
        }

        #region BitmapUpdateService: conversions and filters

        [Fact]
        public void CanvasAndTraceSamplePositionsConvertBothWaysThroughPanAndZoom()
        {
            // 100 traces of 200 samples, all the same value, in an 80 × 100 canvas.
            var bitmap = Radargram(100, 200, (t, i) => 1000);
            bitmap.SetCanvasSize(80, 100);

            // Two pixels a trace and half a pixel a sample: trace 10, sample 50 land at (20, 25).
            Assert.Equal(new SKPoint(20, 25), bitmap.ConvertToCanvasSurfaceXY(10, 50));
            bitmap.Pan(new Models.UserInteraction.MoveAction(50, 50, 30, 40));
            Assert.Equal(new SKPoint(10, 0), bitmap.ConvertToSampleNTraceNo(0, 0));
            // Canvas to sample and back returns the same trace and sample after panning, to three
            // digits.
            var back = bitmap.ConvertToSampleNTraceNo(bitmap.ConvertToCanvasSurfaceXY(33, 77).X, bitmap.ConvertToCanvasSurfaceXY(33, 77).Y);
            Assert.Equal(33, back.X, 3);
            Assert.Equal(77, back.Y, 3);

            var centre = bitmap.ConvertToSampleNTraceNo(40, 50);
            bitmap.Zoom(new Models.UserInteraction.PinchAction { StartXPosOfUserAction = 40, StartYPosOfUserAction = 50, XScale = 2, YScale = 2 });
            // Zooming about (40, 50) keeps the point under it in place.
            Assert.Equal(new SKPoint(40, 50), bitmap.ConvertToCanvasSurfaceXY(centre.X, centre.Y));
        }

        [Fact]
        public void PanStopsAtTheProfileEdges()
        {
            var bitmap = Radargram(100, 200, (t, i) => 1000);
            bitmap.SetCanvasSize(80, 100);

            // A pan far past the start stops with trace 0, sample 0 at the top-left corner.
            bitmap.Pan(new Models.UserInteraction.MoveAction(0, 0, 500, 500));
            Assert.Equal(SKPoint.Empty, bitmap.ConvertToSampleNTraceNo(0, 0));
            bitmap.Pan(new Models.UserInteraction.MoveAction(500, 500, 0, 0));
            // A pan far the other way stops with the last trace and sample at the bottom-right
            // corner.
            Assert.Equal(new SKPoint(100, 200), bitmap.ConvertToSampleNTraceNo(80, 100));

            bitmap.ResetPan();
            // The last trace ends at the right edge.
            bitmap.PanToRightEdge();
            Assert.Equal(100, bitmap.ConvertToSampleNTraceNo(80, 0).X);
            Assert.Equal(200, bitmap.ProfileHeight);
            Assert.Equal(100, bitmap.ProfileWidth);
        }

        [Fact]
        public void BackgroundRemovalLeavesOnlyWhatDiffersFromTheOtherTraces()
        {
            // Every trace but 40 has the same depth ramp; trace 40 is a flat 5000.
            Radargram(60, 100, (t, i) => t == 40 ? 5000 : 1000 + 10 * i, background: true);
            var traces = _bitmapStore.GetSyncedItems();

            // The shared ramp is removed to within ±100.
            Assert.All(traces.Where(t => t.TraceNumber != 40), t => Assert.All(t.FilteredSamples, s => Assert.InRange(s, -100, 100)));
            // The trace that differs keeps most of its value.
            Assert.True(traces.Single(t => t.TraceNumber == 40).FilteredSamples.Min() > 2500);
        }

        [Fact]
        public void LinearGainRampsWithDepthAndAgcZeroesAboveTheZeroLevel()
        {
            // Constant 100 with linear gain 1: sample 0 stays 100, sample 50 becomes 150, sample
            // 100 doubles to 200.
            Radargram(10, 101, (t, i) => 100, gain: 1f);
            var trace = _bitmapStore.GetSyncedItem(1);
            Assert.Equal(100, trace.FilteredSamples[0]);
            Assert.Equal(150, trace.FilteredSamples[50]);
            Assert.Equal(200, trace.FilteredSamples[100]);

            // Values around zero varying with sample and trace; AGC with the zero level at 30.
            Radargram(60, 100, (t, i) => (i % 7 + t % 3) * 100 - 300, agc: true, zeroLevel: 30);
            trace = _bitmapStore.GetSyncedItem(1);
            // The first 20 samples, above the zero level, are zeroed; samples 20–29 are not
            // checked.
            Assert.All(trace.FilteredSamples.Take(20), s => Assert.Equal(0, s));
            Assert.Contains(trace.FilteredSamples.Skip(30), s => s != 0);
            // A zero sample maps to the mid grey level 127.
            Assert.Equal(127, trace.FilteredMonochromeSamples[0]);
        }

        /// <summary>
        /// A radargram of traces with sample(trace number, sample index), from a trace store of
        /// its own (the page's store is the app's).
        /// </summary>
        private BitmapUpdateService Radargram(int traces, int samples, Func<int, int, int> sample, bool agc = false,
            bool background = false, float gain = 0f, int zeroLevel = 0)
        {
            // Clears the previous radargram so trace numbers start again at 1.
            _bitmapStore.Clear();
            for (uint n = 1; n <= traces; n++)
            {
                // The number is copied for the sample lambda, which runs while the enumeration is
                // built.
                int number = (int)n;
                _bitmapStore.AddItem(new Trace(n, Enumerable.Range(0, samples).Select(i => sample(number, i)).ToArray(), (uint)samples));
            }
            var bitmap = new BitmapUpdateService(_bitmapStore) { AgcEnabled = agc, BackgroundRemovalEnabled = background, LinearGain = gain };
            // The bitmap is sized to the traces added before the filters run.
            bitmap.ResetBitmap(traces, samples, true);
            bitmap.ZeroLevel = zeroLevel;
            // Runs the filters, filling each trace's filtered and monochrome samples read by the
            // tests.
            bitmap.UpdateBitmap();
            return bitmap;
        }

        #endregion

        #region Working the page

        private void StartMeasuring() => TestPlatform.StartMeasuring(_vm);

        private void StopMeasuring() => TestPlatform.StopMeasuring(_vm);

        private void Measure(int milliseconds) => TestPlatform.Measure(_vm, milliseconds);

        /// <summary>
        /// Resolved on each use, so it is always the app's current settings view model.
        /// </summary>
        private static IMeasurementSettingsViewModel Settings => DependencyService.Get<IMeasurementSettingsViewModel>();

        /// <summary>The scripts given to the map so far that call the function.</summary>
        private static List<string> Scripts(string call) => TestPlatform.Scripts.Where(s => s.StartsWith(call)).ToList();

        /// <summary>
        /// The page's conversion, so positions follow the current pan and zoom.
        /// </summary>
        private static SKPoint At(float trace, float sample) => MarkerMover.ConvertTraceSampleToXYFunc(trace, sample);

        private static float XOf(float trace) => At(trace, 0).X;

        private SKGLView Canvas => _page.FindByName<SKGLView>("Canvas");

        private void Touch(long id, SKTouchAction action, float x, float y) =>
            Ui(() => Canvas.SendTouch(new SKTouchEventArgs(id, action, new SKPoint(x, y))));

        /// <summary>Press and release in one pass of the main loop: a busy loop must not make it a long press.</summary>
        private void Tap(SKPoint point) => Ui(() =>
        {
            Canvas.SendTouch(new SKTouchEventArgs(0, SKTouchAction.Pressed, point));
            Canvas.SendTouch(new SKTouchEventArgs(0, SKTouchAction.Released, point));
        });

        private void Drag(SKPoint from, SKPoint to)
        {
            // Press, one move and release each run in their own main-loop pass, unlike Tap.
            Touch(0, SKTouchAction.Pressed, from.X, from.Y);
            Touch(0, SKTouchAction.Moved, to.X, to.Y);
            Touch(0, SKTouchAction.Released, to.X, to.Y);
        }

        private SKBitmap Paint() => MainLoop.Invoke(() =>
        {
            Canvas.InvalidateSurface();
            // Each call makes a new bitmap; the caller disposes it.
            return SKBitmap.FromImage(Canvas.LastSnapshot);
        });

        /// <summary>
        /// Standard deviation of the grey levels over the drawn part of the canvas (left 100 px).
        /// </summary>
        private static double Spread(SKBitmap canvas)
        {
            using (canvas)
            {
                var levels = new List<double>();
                // Every third pixel both ways over the left 100 px, with the red channel as the
                // grey level.
                for (int y = 0; y < canvas.Height; y += 3)
                    for (int x = 0; x < 100; x += 3)
                        levels.Add(canvas.GetPixel(x, y).Red);
                double mean = levels.Average();
                return Math.Sqrt(levels.Average(l => (l - mean) * (l - mean)));
            }
        }

        private string MarkerFile()
        {
            string path = Path.Combine(_folder, "p_r_0001.mrkj");
            // An empty string before the file exists lets Contains and DoesNotContain checks work.
            return File.Exists(path) ? File.ReadAllText(path) : "";
        }

        private static Page WaitForPopup<T>()
        {
            TestPlatform.WaitUntil(() => PopupNavigation.Instance.PopupStack.OfType<T>().Any());
            // Cast through object because T is not constrained to Page.
            return (Page)(object)PopupNavigation.Instance.PopupStack.OfType<T>().First();
        }

        private static void Click(Page page, string button) =>
            Ui(() => ((IButtonController)page.FindByName<Button>(button)).SendClicked());

        private static void Ui(Action action) => MainLoop.Invoke(action);

        private static string Text(string key) => Resources.GetString(key);

        #endregion
    }
}
