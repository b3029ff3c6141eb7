/*
 * Drives the 3D grid measurement page as a user would: a new 3D project opened per test, the wheel
 * trigger set, the direction forced to horizontal, and the page shown from the menu. Lines are
 * measured by pressing the page's MeasureButton and waiting on the page service's IsMeasuring flag
 * and the view model's per-direction line count. Results are checked through the profile files in
 * the project folder, the counts, the toasts the page raises and a canvas snapshot, where
 * horizontal lines are counted as bands of rows in one exact colour. Refusals are checked by their
 * localised toast text, read from the app's own resource file.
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
using RalroNex.Services.Messages;
using RalroNex.ViewModels.Interfaces;
using RalroNex.Views;
using SkiaSharp;
using SkiaSharp.Views.Forms;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Xunit;

namespace RalroNex.Tests
{
    /// <summary>
    /// The 3D grid page on an open 3D project with the antenna stand-in connected.
    /// </summary>
    public class GridProjectTests
    {
        /// <summary>
        /// LinesDrawn compares pixels to this colour exactly; if the page draws horizontal lines in
        /// another colour the count becomes zero.
        /// </summary>
        private static readonly SKColor HorizontalLineColor = new SKColor(0xF4, 0x7C, 0x1B);
        /// <summary>
        /// The app's string resources, so expected toast and button texts match whatever culture
        /// the app shows.
        /// </summary>
        private static readonly ResourceManager Resources =
            new ResourceManager("RalroNex.Resx.AppResources", typeof(GridProjectPage).Assembly);

        private readonly IGridProjectViewModel _vm;
        private readonly IGridProjectPageService _service;
        private readonly IAntennaService _antenna;
        private readonly IProjectService _projects;
        private readonly GridProjectPage _page;
        private readonly string _folder;

        public GridProjectTests()
        {
            TestPlatform.StartApp();
            _vm = DependencyService.Get<IGridProjectViewModel>();
            _service = DependencyService.Get<IGridProjectPageService>();
            _antenna = DependencyService.Get<IAntennaService>();
            _projects = DependencyService.Get<IProjectService>();

            // A new 3D project, opened as the menu opens it, with the wheel trigger set.
            var name = "grid-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            // The random suffix keeps project folders of separate tests and runs apart.
            Assert.True(_projects.CreateNewProject(new ProjectInfo
            {
                ProjectName = name,
                ProjectType = "Project3D",
                HorizontalLinespacing = 0.5f,
                VerticalLinespacing = 1.0f,
                TemplateMarkerSetId = "C5F46DD1-5DAA-4EDC-95DB-6218D9C2E7B2"
            }));
            Assert.True(_projects.OpenProject(name));
            _folder = _projects.GetCurrentProject().ProjectFolderPath;
            // SetTrigger waits until the page service reports the wheel trigger, so measuring does
            // not start under the previous trigger.
            SetTrigger(() => _antenna.SetTrigTypeWheel(360, 508.0, 0.025f, 1), TRIGTYPE.Wheel);
            // OrientationCmd toggles, so it runs only when the project did not open horizontal;
            // every test starts horizontal.
            if (_vm.OrientationProperty != "Horizontal")
                _vm.OrientationCmd.Execute(null);

            _page = TestPlatform.ShowMenuPage<GridProjectPage>(MenuItemType.GridMeasurement);
            // Toasts from opening are dropped so each assertion sees only what its own steps
            // raised.
            TestPlatform.Toasts.Clear();
        }

        [Fact]
        public void OpeningThePageShowsTheGridInTheProjectsUnits()
        {
            Assert.True(_vm.IsPageViewed);
            Assert.Equal(0, _vm.HorizontalLineCountProperty);
            Assert.Equal(0, _vm.VerticalLineCountProperty);
            Assert.Equal("[m]", _vm.HorizontalAxisUnits);
            // The label is looked up by its resource key, so the test follows translations.
            Assert.Equal(Text("HorizontalLineSpacingm"), _vm.HlsLabel);
            Assert.Equal(0.5f, _vm.UIHorizontalLineSpacing);
            Assert.Equal(1.0f, _vm.UIVerticalLineSpacing);
            // The axis must cover a positive span even with no lines measured.
            Assert.True(_vm.HorizontalAxisEnd > _vm.HorizontalAxisStart);
            Assert.NotNull(Snapshot());
        }

        [Fact]
        public void StartAndStopALineWritesTheNextHorizontalProfileAndDrawsIt()
        {
            MeasureLine();

            Assert.Equal(1, _vm.HorizontalLineCountProperty);
            Assert.True(File.Exists(Path.Combine(_folder, "p_h_0001.rd7")));
            Assert.True(File.Exists(Path.Combine(_folder, "p_h_0001.rad")));
            // The profile file must hold trace data, not just exist.
            Assert.True(new FileInfo(Path.Combine(_folder, "p_h_0001.rd7")).Length > 0);
            // Exactly one band of the horizontal line colour on the canvas.
            Assert.Equal(1, LinesDrawn());
        }

        [Fact]
        public void ChangingDirectionWhileMeasuringIsRefused()
        {
            _vm.MeasuringGridCmd.Execute(null);
            // Starting is asynchronous; the toggle below must hit a running measurement.
            TestPlatform.WaitUntil(() => _service.IsMeasuring);
            _vm.OrientationCmd.Execute(null);
            // The toggle was refused: the direction is unchanged and the toast says why.
            Assert.Equal("Horizontal", _vm.OrientationProperty);
            Assert.Contains(Text("Pleasestopmeasurementtochangedirection"), TestPlatform.Toasts);
            // Stopping still completes the first line, so the count reaches 1.
            StopLine(1);

            // Once stopped the same command does switch to vertical.
            _vm.OrientationCmd.Execute(null);
            Assert.Equal("Vertical", _vm.OrientationProperty);
        }

        [Fact]
        public void UndoDeletesTheLastLineOfTheDirection()
        {
            MeasureLine();

            _vm.LineUndoCmd.Execute(null);

            Assert.Equal(0, _vm.HorizontalLineCountProperty);
            Assert.Empty(Directory.GetFiles(_folder, "p_h_0001*"));
            // The canvas repaints from the reloaded project; a refresh from the stop may still be on its way.
            TestPlatform.WaitUntil(() => LinesDrawn() == 0, 5);
        }

        [Fact]
        public void ATimeTriggerIsRefusedWithTheAppsMessage()
        {
            SetTrigger(() => _antenna.SetTrigTypeTime(0.05f), TRIGTYPE.Time);

            _vm.MeasuringGridCmd.Execute(null);
            // Gives a refused start time to show; IsMeasuring is then checked false rather than
            // awaited.
            Thread.Sleep(500);

            Assert.False(_service.IsMeasuring);
            Assert.Contains(Text("OnlyDistanceIn3d"), TestPlatform.Toasts);
            // No horizontal profile was created.
            Assert.Equal(0, _projects.GetLastProfileNumber(Models.Enums.ProfileDirection.Horizontal));
        }

        [Fact]
        public void ALineSpacingIsSavedInTheProjectAndNoneAboveZeroIsRefused()
        {
            _vm.UIHorizontalLineSpacing = 2.0f;
            // Zero is not above zero, so this assignment is refused and 2.0 stays.
            _vm.UIHorizontalLineSpacing = 0f;

            Assert.Equal(2.0f, _vm.HorizontalLineSpacing);
            // Reads the saved project file, proving the accepted spacing was written and the
            // vertical spacing untouched.
            Assert.True(_projects.ParseProjectInfo(_folder, false, out var saved));
            Assert.Equal(2.0f, saved.HorizontalLinespacing);
            Assert.Equal(1.0f, saved.VerticalLinespacing);
        }

        [Fact]
        public void LinesAreNumberedPerDirectionAndReadBackOnOpening()
        {
            MeasureLine();
            MeasureLine();
            // Switches to vertical; numbering restarts at 0001 there.
            _vm.OrientationCmd.Execute(null);
            MeasureLine();

            // Sorted so the order of Directory.GetFiles does not matter.
            var names = Directory.GetFiles(_folder, "*.rd7").Select(Path.GetFileNameWithoutExtension).OrderBy(n => n);
            Assert.Equal(new[] { "p_h_0001", "p_h_0002", "p_v_0001" }, names);

            // Reopened from its files, as the menu opens it.
            Assert.True(_projects.OpenProject(Path.GetFileName(_folder)));
            // Setting the flag makes the view model load the reopened project as opening the page
            // would.
            _vm.IsPageViewed = true;
            Assert.Equal(2, _vm.HorizontalLineCountProperty);
            Assert.Equal(1, _vm.VerticalLineCountProperty);

            // The undone vertical line leaves the two horizontal ones on the canvas.
            _vm.LineUndoCmd.Execute(null);
            // Orientation is still vertical after reopening, so undo removes the vertical line.
            Assert.Empty(Directory.GetFiles(_folder, "p_v_*"));
            // Only horizontal lines have the counted colour, so both remain visible after the
            // vertical undo.
            Assert.Equal(2, LinesDrawn());
        }

        [Fact]
        public void UndoIsRefusedWhileMeasuringAndWithoutALineAndTheNumberIsReused()
        {
            // No line exists yet, so undo is refused with a toast.
            _vm.LineUndoCmd.Execute(null);
            Assert.Contains(Text("NoLinestoundointhisdirection"), TestPlatform.Toasts);

            MeasureLine();
            _vm.MeasuringGridCmd.Execute(null);
            TestPlatform.WaitUntil(() => _service.IsMeasuring);
            _vm.LineUndoCmd.Execute(null);
            Assert.Contains(Text("Pleasestopmeasurementtoundoline"), TestPlatform.Toasts);
            StopLine(2);
            Assert.NotEmpty(Directory.GetFiles(_folder, "p_h_0002*"));

            // Undo now removes the last horizontal line, 0002.
            _vm.LineUndoCmd.Execute(null);
            Assert.Empty(Directory.GetFiles(_folder, "p_h_0002*"));
            // The freed number is reused: the new line is 0002 again and 0001 is untouched.
            MeasureLine();
            Assert.True(File.Exists(Path.Combine(_folder, "p_h_0002.rd7")));
            Assert.True(File.Exists(Path.Combine(_folder, "p_h_0001.rd7")));
        }

        [Fact]
        public void EachLineIsReadBackWithItsTracesRightAfterItsStop()
        {
            // Eight lines, four each way: the project read back after each Stop lists the line
            // with the traces its .rd7 holds.
            for (int i = 0; i < 8; i++)
            {
                // After four horizontal lines the direction is switched by the on-screen button
                // rather than the command.
                if (i == 4)
                    Press("OrientationButton");
                MeasureLine();

                // E.g. the third vertical line gives "p_v_0003".
                string name = (_vm.OrientationProperty == "Horizontal" ? "p_h_" : "p_v_") + CurrentCount().ToString("D4");
                // Single also fails if the profile was listed twice or not at all after the stop.
                var profile = _projects.GetCurrentProject().Profiles.Single(p => p.Name == name);
                Assert.True(profile.Traces > 0, name + " was read back with no traces");
                // Four bytes per sample: e.g. 100 traces of 512 samples give 204800 bytes.
                Assert.Equal(new FileInfo(profile.ProfilePath).Length, (long)profile.Traces * profile.Samples * 4);
            }
        }

        [Fact]
        public void TheStartButtonReadsStopWhileALineIsMeasured()
        {
            // The same Button instance is read after each state change, so its Text must be
            // updated in place.
            var button = _page.FindByName<Button>("MeasureButton");
            Assert.Equal(Text("Start"), button.Text);

            Press("MeasureButton");
            TestPlatform.WaitUntil(() => _service.IsMeasuring);
            Assert.Equal(Text("Stopmeasurement"), button.Text);

            StopLine(1);
            Assert.Equal(Text("Start"), button.Text);
        }

        /// <summary>
        /// Measures about a quarter metre in the current direction.
        /// </summary>
        private void MeasureLine()
        {
            // The count before start decides which count StopLine waits for.
            int before = CurrentCount();
            Press("MeasureButton");
            TestPlatform.WaitUntil(() => _service.IsMeasuring);
            // Lets traces accumulate before the stop.
            Thread.Sleep(500);
            StopLine(before + 1);
        }

        private void StopLine(int expectedCount)
        {
            Press("MeasureButton");
            // Waits for the count as well as the stop, because the count changes after IsMeasuring
            // has gone false.
            TestPlatform.WaitUntil(() => !_service.IsMeasuring && CurrentCount() == expectedCount);
        }

        /// <summary>
        /// SendClicked on the main loop runs the button's handlers as a real tap would.
        /// </summary>
        private void Press(string button) =>
            MainLoop.Invoke(() => ((IButtonController)_page.FindByName<Button>(button)).SendClicked());

        /// <summary>
        /// The count for the direction currently set.
        /// </summary>
        private int CurrentCount() => _vm.OrientationProperty == "Horizontal"
            ? _vm.HorizontalLineCountProperty
            : _vm.VerticalLineCountProperty;

        private void SetTrigger(Action set, TRIGTYPE expected)
        {
            set();
            // Makes the antenna service report its settings so the page service picks up the
            // trigger just set.
            _antenna.GetAntennaSettings();
            TestPlatform.WaitUntil(() => _service.TrigType == expected);
        }

        private SKBitmap Snapshot()
        {
            // The redraw is posted to the main loop; this runs after it.
            var image = MainLoop.Invoke(() =>
            {
                var canvas = _page.FindByName<SKGLView>("GridCanvas");
                // Invalidating and reading LastSnapshot happen in one main-loop call.
                canvas.InvalidateSurface();
                return canvas.LastSnapshot;
            });
            // Null when the canvas has not yet produced a snapshot.
            return image == null ? null : SKBitmap.FromImage(image);
        }

        /// <summary>
        /// Horizontal lines on the canvas: bands of rows holding the horizontal line colour.
        /// </summary>
        private int LinesDrawn()
        {
            // Disposed here because the snapshot is only needed to count bands.
            using (var bitmap = Snapshot())
            {
                int bands = 0;
                bool inBand = false;
                // A band starts on a row with a hit whose previous row had none. E.g. hits on rows
                // 10–12 and 41–42 give 2; two lines drawn on touching rows count as 1.
                for (int y = 0; y < bitmap.Height; y++)
                {
                    bool hit = false;
                    // Stops scanning a row at its first matching pixel.
                    for (int x = 0; x < bitmap.Width && !hit; x++)
                        hit = bitmap.GetPixel(x, y) == HorizontalLineColor;
                    if (hit && !inBand)
                        bands++;
                    inBand = hit;
                }
                return bands;
            }
        }

        private static string Text(string key) => Resources.GetString(key);
    }
}
