/*
 * Drives the 2D measurement page through its view model and the shared annotation service, then
 * checks the files that land in the project folder and what the browse window and preview strip
 * show for them. xUnit builds a new instance for each test, so the constructor opens a fresh 2D
 * project and clears the annotation service every time. The tests run commands on the main loop
 * through Ui, wait for each result with WaitForFile, and then read the folder directly: file
 * names, image sizes, the .mrkj marker file and the .proj project file. The theory and the name
 * test only build and parse annotation file names.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using MediaManager;
using RalroNex.Interfaces;
using RalroNex.Models;
using RalroNex.Models.Enums;
using RalroNex.Services;
using RalroNex.Services.Messages;
using RalroNex.UserControls;
using RalroNex.ViewModels;
using RalroNex.ViewModels.Interfaces;
using RalroNex.Views;
using RalroNex.Views.Profile;
using SkiaSharp;
using SkiaSharp.Views.Forms;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Xunit;

namespace RalroNex.Tests
{
    /// <summary>
    /// Annotations as a user makes them on the 2D measurement page of a new 2D project, with the
    /// antenna stand-in measuring on the time trigger; the browse window and the preview strip
    /// bound to the app's annotation service.
    /// </summary>
    public class AnnotationTests : IDisposable
    {
        /// <summary>
        /// The page the menu shows; Tap, ClickNoteButton and AddObjectMarker find their named
        /// controls in it.
        /// </summary>
        private readonly GXPage _page;
        /// <summary>
        /// Cast to the concrete view model, so the tests depend on this registration being a
        /// GxPageViewModel.
        /// </summary>
        private readonly GxPageViewModel _vm;
        /// <summary>
        /// Also cast to its concrete class; every test reads counts, flags and commands from this
        /// one shared instance.
        /// </summary>
        private readonly AnnotationService _annotations;
        private readonly IProjectService _projects;
        /// <summary>
        /// The folder of the project opened for this test; every file the tests look for or write
        /// is relative to it.
        /// </summary>
        private readonly string _folder;

        public AnnotationTests()
        {
            // Runs first, before any DependencyService lookup and before the project is opened.
            TestPlatform.StartApp();
            _vm = (GxPageViewModel)DependencyService.Get<IGxPageViewModel>();
            _annotations = (AnnotationService)DependencyService.Get<IAnnotationService>();
            _projects = DependencyService.Get<IProjectService>();
            TestPlatform.MeasurementDefaults();

            // Each test gets a new project, so its first profile's files start with p_r_0001 and
            // its marker file is p_r_0001.mrkj.
            _folder = TestPlatform.OpenNew2DProject("ann-");
            // The page comes on screen again on the project just opened, as the menu shows it.
            _page = TestPlatform.ShowMenuPage<GXPage>(MenuItemType.Measurement);
            // Nothing left open or selected by an earlier test, and the half second the page
            // waits between two annotations gone by.
            Ui(() => _annotations.StopShowAllAnnotations());
            // 600 ms is the half second between annotations plus a 100 ms margin.
            Thread.Sleep(600);
            // Runs only after the wait, so the new project's annotation state is set up once
            // nothing else is open.
            Ui(() => _annotations.SetupNewProject());
        }

        /// <summary>
        /// The page turns the antenna's own background removal on at each start; off again, as
        /// the antenna starts, for the other areas' measurements.
        /// </summary>
        public void Dispose() => Cu4ComLib.EnableAcqFilter(false);

        /// <summary>
        /// The screenshot is taken while measuring, so it goes on a new surface marker, S1.
        /// </summary>
        [Fact]
        public void AScreenshotGoesOnANewSurfaceMarkerAsAJpegOfTheScreen()
        {
            // The shown annotation's description is bound: it must change on the UI thread.
            var threads = new System.Collections.Concurrent.ConcurrentQueue<bool>();
            // Records, for each change of the description, whether it was raised on the main
            // thread.
            System.ComponentModel.PropertyChangedEventHandler changed = (s, e) =>
            {
                if (e.PropertyName == nameof(AnnotationService.AnnotationsImageDescription))
                    threads.Enqueue(MainLoop.IsMainThread);
            };
            // Subscribed before measuring starts, so the change to S1 is recorded as well.
            _annotations.PropertyChanged += changed;
            StartMeasuring();
            Ui(() => _vm.ScreenshotCmd.Execute(null));
            string file = WaitForFile("_S1_", "_scr.png");
            TestPlatform.WaitUntil(() => _annotations.AnnotationsImageDescription == "S1");
            StopMeasuring();
            // Removed here because the service outlives this test instance; otherwise later
            // changes would still go into this queue.
            _annotations.PropertyChanged -= changed;

            // Each recorded change must have come from the main thread.
            Assert.All(threads, Assert.True);
            // Profile p_r_0001, a trace zero-padded to 10 digits, the marker id, an 8-digit date
            // and a 6-digit time; the file ends in .png although its bytes are checked as a JPEG.
            Assert.Matches(@"^p_r_0001_\d{10}_S1_\d{8}_\d{6}_scr\.png$", file);
            byte[] jpeg = File.ReadAllBytes(Path.Combine(_folder, file));
            // The whole JPEG and nothing after its end marker.
            Assert.Equal(new byte[] { 0xFF, 0xD9 }, jpeg.Skip(jpeg.Length - 2));
            // The decoded screenshot is 1920 by 1200 pixels.
            using (var bitmap = SKBitmap.Decode(jpeg))
                Assert.Equal((1920, 1200), (bitmap.Width, bitmap.Height));
            Assert.Contains(file, MarkerFile());
            // The S1 marker in the view model holds exactly this one annotation file.
            Assert.Equal(file, Assert.Single(_vm.SurfaceMarkerBufferList.Single(m => m.Id == "S1").AnnotationFiles).Filename);
        }

        [Fact]
        public void APhotoIsSavedWithItsThumbnailAndPreview()
        {
            StartMeasuring();
            // A long press on the photo command takes the photo.
            Ui(() => _vm.LongPressPhotoCmd.Execute(null));
            string file = WaitForFile("_S1_", "_pho.png");
            StopMeasuring();

            // The suffix goes in before the extension: p_r_0001_..._pho.png becomes
            // p_r_0001_..._pho_thb.png. Replace changes every dot, and these names have only one.
            string thumbnail = Path.Combine(_folder, "previews", file.Replace(".", "_thb."));
            string preview = Path.Combine(_folder, "previews", file.Replace(".", "_prv."));
            // Only the preview is waited for; the thumbnail is opened right after it.
            TestPlatform.WaitUntil(() => File.Exists(preview));
            // The photo itself is 1632 by 1224.
            using (var photo = SKBitmap.Decode(Path.Combine(_folder, file)))
                Assert.Equal((1632, 1224), (photo.Width, photo.Height));
            using (var codec = SKCodec.Create(thumbnail))
            {
                // The thumbnail is JPEG-encoded even though its name keeps .png.
                Assert.Equal(SKEncodedImageFormat.Jpeg, codec.EncodedFormat);
                // The longer side of the thumbnail is 96 pixels, whatever the orientation; the
                // preview's is 600.
                Assert.Equal(96, Math.Max(codec.Info.Width, codec.Info.Height));
            }
            using (var codec = SKCodec.Create(preview))
                Assert.Equal(600, Math.Max(codec.Info.Width, codec.Info.Height));
            Assert.Contains(file, MarkerFile());
        }

        [Fact]
        public void AThreeSecondRecordingIsSavedAsAWavAndPlaysPausesAndSeeksInThePreview()
        {
            StartMeasuring();
            // The first execution starts the recording and shows the stop button; the second,
            // three seconds later, stops it.
            Ui(() => _vm.RecordAudioCmd.Execute(null));
            Assert.True(_annotations.ShowStopButton);
            Thread.Sleep(3000);
            Ui(() => _vm.RecordAudioCmd.Execute(null));
            string file = WaitForFile("_S1_", "_aud.wav");
            StopMeasuring();

            var player = CrossMediaManager.Current;
            var item = player.Extractor.CreateMediaItem(Path.Combine(_folder, file)).Result;
            // The range leaves room for the time between the two commands and the file being
            // written.
            Assert.InRange(item.Duration.TotalSeconds, 2.9, 3.6);
            Assert.Contains(file, MarkerFile());
            // The Play button comes back before the file's length replaces the recording time.
            TestPlatform.WaitUntil(() => _annotations.ShowPlayButton && _annotations.AudioLabelPosition.StartsWith(Text("Length")), 10);
            // The label then reads as a length below ten seconds, 00:0 followed by a digit.
            Assert.StartsWith(Text("Length") + ": 00:0", _annotations.AudioLabelPosition);

            Ui(() => _annotations.PlayPauseAudioCmd.Execute(null));
            // Play switches the buttons to Pause and starts the shared player.
            Assert.True(_annotations.ShowPauseButton);
            Assert.Equal(MediaPlayerState.Playing, player.State);
            // The slider is set to 50, and the player's position must then fall between 1.4 and
            // 2.2 seconds, which takes in half of a recording about three seconds long.
            Ui(() => _annotations.AudioSliderPosition = 50);
            Assert.InRange(player.Position.TotalSeconds, 1.4, 2.2);
            Ui(() => _annotations.PlayPauseAudioCmd.Execute(null));
            Assert.Equal(MediaPlayerState.Paused, player.State);
            Assert.True(_annotations.ShowPlayButton);
            // Closing the preview stops the player and hides the preview.
            Ui(() => _annotations.ClosePreviewCmd.Execute(null));
            Assert.True(player.IsStopped());
            Assert.False(_annotations.ShowAnnotationsPreview);
        }

        [Fact]
        public void ANoteOnAnObjectMarkerIsSavedAndEditedInPlace()
        {
            // Two seconds of data, so the tap 20 traces in falls on measured data.
            Measure(2000);
            var marker = AddObjectMarker();

            // The note button for a selected marker; the file name carries the object marker's id,
            // O1.
            Note(() => _vm.TextButtonMarkerCmd.Execute(null), "pipe at 0.5 m");
            string file = WaitForFile("_O1_", "_not.text");
            // A second note while the same marker is still selected must overwrite the first file,
            // not add a new one.
            Note(() => _vm.TextButtonMarkerCmd.Execute(null), "pipe at 0.6 m");

            Assert.Single(Directory.GetFiles(_folder, "*_not.text"));
            Assert.Equal("pipe at 0.6 m", File.ReadAllText(Path.Combine(_folder, file)));
            Assert.Contains(file, MarkerFile());
            // The trace in the note's file name is the marker's trace.
            Assert.Equal(marker.Trace, AnnotationFile.GetAnnotationFileFromPath(file).TraceNumber);
        }

        [Fact]
        public void ANoteWithoutAMarkerGoesInTheProjectFileAndANoteOnANewMarkerLeavesItAlone()
        {
            // Not measuring and no marker selected, so the note belongs to the project itself.
            Note(ClickNoteButton, "site note");
            // With no marker the id field is empty, which leaves two underscores between the trace
            // and the date.
            string project = WaitForFile("__", "_not.text");
            Assert.Contains(project, ProjectFile());

            // While measuring the note button makes a surface marker; its note is a file of its own.
            StartMeasuring();
            Note(ClickNoteButton, "kerb");
            string onMarker = WaitForFile("_S1_", "_not.text");
            StopMeasuring();

            // The marker's note must not have overwritten the project note.
            Assert.Equal("site note", File.ReadAllText(Path.Combine(_folder, project)));
            Assert.Equal("kerb", File.ReadAllText(Path.Combine(_folder, onMarker)));
            Assert.Contains(onMarker, MarkerFile());
            Assert.DoesNotContain(onMarker, ProjectFile());
        }

        [Fact]
        public void ThePreviewStripStepsThroughTheAnnotationsOfTheSelectedMarker()
        {
            StartMeasuring();
            Ui(() => _vm.ScreenshotCmd.Execute(null));
            string screenshot = WaitForFile("_S1_", "_scr.png");
            // S1 is selected before the long press, so the photo goes on the same marker as the
            // screenshot.
            Ui(() => _vm.SelectMarker(_vm.SurfaceMarkerBufferList.Single(m => m.Id == "S1"), null));
            Ui(() => _vm.LongPressPhotoCmd.Execute(null));
            string photo = WaitForFile("_S1_", "_pho.png");
            StopMeasuring();

            // Constructing the strip binds it to the shared annotation service.
            var strip = Ui(() => new AnnotationsPreview());
            Assert.Same(_annotations, strip.BindingContext);
            // Selecting the marker again opens the strip with arrows, since S1 now has two
            // annotations.
            Ui(() => _vm.SelectMarker(_vm.SurfaceMarkerBufferList.Single(m => m.Id == "S1"), null));
            Assert.True(_annotations.ShowAnnotationsPreview);
            Assert.True(_annotations.ShowAnnotationsPreviewArrows);
            // The strip opens on the annotation last shown, the photo, at its preview image.
            Assert.Equal(photo, _annotations.AnnotationFileDisplayed.Filename);
            Assert.True(_annotations.PhotoAnnotation);
            Assert.EndsWith(photo.Replace(".", "_prv."), _annotations.AnnotationPreviewImage);

            // With two annotations, Next from the photo gives the screenshot, and Next again wraps
            // back to the photo.
            Ui(() => _annotations.NextPreviewAnnotationCmd.Execute(null));
            Assert.Equal(screenshot, _annotations.AnnotationFileDisplayed.Filename);
            Ui(() => _annotations.NextPreviewAnnotationCmd.Execute(null));
            Assert.Equal(photo, _annotations.AnnotationFileDisplayed.Filename);
            Ui(() => _annotations.PreviousPreviewAnnotationCmd.Execute(null));
            Assert.Equal(screenshot, _annotations.AnnotationFileDisplayed.Filename);
            Ui(() => _annotations.ClosePreviewCmd.Execute(null));
            Assert.False(_annotations.ShowAnnotationsPreview);
        }

        [Fact]
        public void TheWindowGroupsFiltersLocatesAndDeletes()
        {
            StartMeasuring();
            Ui(() => _vm.ScreenshotCmd.Execute(null));
            string screenshot = WaitForFile("_S1_", "_scr.png");
            StopMeasuring();
            // A second measurement after the first stops, giving the project a profile 2 with no
            // annotations.
            Measure(1500);
            Note(ClickNoteButton, "site note");
            string note = WaitForFile("__", "_not.text");

            var window = Ui(() => new AnnotationsWindow());
            Ui(() => _annotations.ShowAllAnnotationsCmd.Execute(null));
            TestPlatform.WaitUntil(() => _annotations.ShowAnnotationsFullView);
            var groups = _annotations.AnnotationThumbnailGroups;
            // Project annotations first, then one group for each profile in order.
            Assert.Equal(new[] { Text("Projectannotations"), Text("Profile") + " 1", Text("Profile") + " 2" }, groups.Select(g => g.GroupLabel));
            // The project note, the screenshot on profile 1 and nothing on profile 2.
            Assert.Equal(new[] { 1, 1, 0 }, groups.Select(g => g.AnnotationThumbnailList.Count));
            // Each count is a string with a trailing space.
            Assert.Equal(("1 ", "0 ", "1 "), (_annotations.ScreenshotCount, _annotations.PhotoCount, _annotations.NoteCount));

            // The group view the window's list shows, with the profile's thumbnails in it.
            var list = window.FindByName<CollectionView>("AnnotationGroups");
            Assert.Same(groups, list.ItemsSource);
            // The template is built by hand and given profile 1's group, to check what the list
            // would show for it.
            var groupView = Ui(() => (StackLayout)list.ItemTemplate.CreateContent());
            groupView.BindingContext = groups[1];
            var thumbnails = (CollectionView)((Grid)groupView.Children[0]).Children.OfType<CollectionView>().Single();
            // The thumbnail's ImageUrl is screenshot.png, not the screenshot's own file name.
            Assert.Equal("screenshot.png", thumbnails.ItemsSource.Cast<AnnotationThumbnail>().Single().ImageUrl);

            // The note filter: the screenshot's profile shows the filter text, the counts stay.
            Tap(window.FindByName<Frame>("FilterNote"));
            // The first tap turns the note filter on, with a black border; the second turns it off
            // again.
            TestPlatform.WaitUntil(() => _annotations.FilterNoteBorderColor == Color.Black);
            // With the filter on, profile 1 shows no thumbnails, while the screenshot count stays
            // at one.
            Assert.Empty(_annotations.AnnotationThumbnailGroups[1].AnnotationThumbnailList);
            Assert.Equal("1 ", _annotations.ScreenshotCount);
            Tap(window.FindByName<Frame>("FilterNote"));
            TestPlatform.WaitUntil(() => _annotations.FilterNoteBorderColor == Color.Transparent);

            // Locate: the window closes on profile 1 with the screenshot's marker selected.
            Ui(() => _annotations.SelectAnnotationFileCmd.Execute(Thumbnail(screenshot)));
            // Locate needs a selected annotation, so SelectAnnotationFileCmd runs first.
            Ui(() => _annotations.LocateAnnotationCmd.Execute(null));
            TestPlatform.WaitUntil(() => _vm.MarkerID == "S1");
            // Locate moves the view to the profile the screenshot was taken on.
            Assert.Equal(1, _vm.ViewProfileNumber);
            Assert.False(_annotations.ShowAnnotationsFullView);

            // Delete, from the window's menu: the file and its entry in the marker file.
            Ui(() => _annotations.ShowAllAnnotationsCmd.Execute(null));
            TestPlatform.WaitUntil(() => _annotations.ShowAnnotationsFullView);
            Ui(() => _annotations.SelectAnnotationFileCmd.Execute(Thumbnail(screenshot)));
            Ui(() => _annotations.RemoveAnnotationFileCmd.Execute(null));
            // The delete removes the file and, separately, its entry in the marker file; the test
            // waits for each.
            TestPlatform.WaitUntil(() => !File.Exists(Path.Combine(_folder, screenshot)));
            TestPlatform.WaitUntil(() => !MarkerFile().Contains(screenshot));
            Assert.True(File.Exists(Path.Combine(_folder, note)));
            // The note, added after the screenshot, is still listed after the profile switch.
            TestPlatform.WaitUntil(() => _annotations.ShowAnnotationsFullView && (_annotations.ScreenshotCount, _annotations.NoteCount) == ("0 ", "1 "));
        }

        [Theory]
        [InlineData(AnnotationFileType.SCREENSHOT, "_scr.png")]
        [InlineData(AnnotationFileType.PHOTO, "_pho.png")]
        [InlineData(AnnotationFileType.AUDIO, "_aud.wav")]
        [InlineData(AnnotationFileType.NOTE, "_not.text")]
        [InlineData(AnnotationFileType.VIDEO, "_vid.mp4")]
        public void AnAnnotationFileNameReadsBackAsWhatItWasMadeFrom(AnnotationFileType type, string ending)
        {
            // Trace 1234 is written zero-padded to ten digits, 0000001234, between the profile
            // name and the marker id.
            string path = AnnotationFile.GetAnnotationFilepath("/p", "p_r_0003", 1234, "O7", type);
            string name = Path.GetFileName(path);
            // The folder and the name are joined with a forward slash.
            Assert.Equal("/p/" + name, path);
            Assert.Matches(@"^p_r_0003_0000001234_O7_\d{8}_\d{6}" + ending.Replace(".", @"\.") + "$", name);

            var file = AnnotationFile.GetAnnotationFileFromPath(path);
            // Every part of the name parses back, and Filetype is the enum's name as a string.
            Assert.Equal(("p_r_0003", 1234, "O7", type.ToString(), name), (file.ProfileName, file.TraceNumber, file.MarkerId, file.Filetype, file.Filename));
            Assert.True(file.IsMarker());
            // ModifiedDate is read in UTC and must be no more than a minute old.
            Assert.InRange(DateTime.UtcNow - file.ModifiedDate, TimeSpan.Zero, TimeSpan.FromMinutes(1));
        }

        [Fact]
        public void AProjectAnnotationHasNoMarkerNoTraceAndMalformedNamesAreRefused()
        {
            // int.MaxValue, 2147483647, still fits the ten-digit trace field and comes back
            // unchanged.
            var file = AnnotationFile.GetAnnotationFileFromPath(AnnotationFile.GetAnnotationFilepath("/p", "p_r_0002", int.MaxValue, "", AnnotationFileType.NOTE));
            Assert.False(file.IsMarker());
            Assert.Equal(int.MaxValue, file.TraceNumber);
            // An unknown ending still parses, as UNDEFINED.
            Assert.Equal(AnnotationFileType.UNDEFINED, AnnotationFile.GetAnnotationFileFromPath("p_r_0001_0000000001_S1_20240101_120000_xyz.bin").GetAnnotationFileType());
            // A trace that is not a number makes the whole name unparsable, as does a name without
            // the underscore-separated parts.
            Assert.Null(AnnotationFile.GetAnnotationFileFromPath("p_r_0001_trace_S1_20240101_120000_scr.png"));
            Assert.Null(AnnotationFile.GetAnnotationFileFromPath("notes.txt"));
        }

        [Fact]
        public void CountersCountEveryTypeAFileOfUnknownTypeAsOtherAndFollowAMarkersDeletion()
        {
            StartMeasuring();
            Ui(() => _vm.ScreenshotCmd.Execute(null));
            string screenshot = WaitForFile("_S1_", "_scr.png");
            StopMeasuring();
            // TextButtonCmd with nothing selected and no measurement running makes a project note.
            Note(() => _vm.TextButtonCmd.Execute(null), "site note");
            WaitForFile("__", "_not.text");
            string unknown = "p_r_0001_0000000002__20240101_120000_xyz.bin";
            File.WriteAllText(Path.Combine(_folder, unknown), "?");
            // The unknown file is added to the project list by hand, so it shows up only after the
            // refresh below.
            _annotations.ProjectAnnotationFiles.Add(AnnotationFile.GetAnnotationFileFromPath(unknown));

            Ui(() => _annotations.RefreshAnnotationThumbnails());
            // One screenshot, one note and the .bin file counted as other.
            Assert.Equal(("1 ", "0 ", "0 ", "1 ", "1 "),
                (_annotations.ScreenshotCount, _annotations.PhotoCount, _annotations.AudioCount, _annotations.NoteCount, _annotations.OtherCount));
            // Three thumbnails in all: the screenshot, the note and the unknown file.
            Assert.Equal(3, _annotations.AnnotationThumbnailGroups.Sum(g => g.AnnotationThumbnailList.Count));

            // Deleting the marker deletes its annotation and its entry in the marker file.
            Ui(() => _vm.SelectMarker(_vm.SurfaceMarkerBufferList.Single(m => m.Id == "S1"), null));
            // The answer is queued before the delete command so its confirmation dialog is
            // answered OK.
            Xamarin.Forms.Platform.Android.DialogAnswers.Enqueue(Text("OK"));
            Ui(() => _vm.DeleteMarkerCmd.Execute(null));
            // The quoted id matches only the marker's entry, not the _S1_ inside an annotation
            // file name.
            TestPlatform.WaitUntil(() => !MarkerFile().Contains("\"S1\""));
            Assert.False(File.Exists(Path.Combine(_folder, screenshot)));
            Assert.Equal("0 ", _annotations.ScreenshotCount);
        }

        [Fact]
        public void AMarkerIsDeletedFromTheMarkerFileByItsId()
        {
            Measure(1500);
            var marker = AddObjectMarker();
            // A copy of the marker with its own id and a trace five further on, so the two differ
            // in both.
            var twin = Marker.CopyMarker(marker);
            twin.Id = marker.MrkFileId + " NEW0";
            twin.Trace = marker.Trace + 5;
            Assert.True(_projects.AddMarker(twin, 1));

            // A marker file that cannot be written fails the delete, and the marker stays saved.
            string mrk = Path.Combine(_folder, "p_r_0001.mrk");
            File.Delete(mrk);
            // A directory at the path of the .mrk file makes writing that file fail.
            Directory.CreateDirectory(mrk);
            Assert.False(_projects.DeleteMarker(twin.Id, 1));
            // The failed delete left the marker in the .mrkj file.
            Assert.Contains(twin.Id, MarkerFile());
            Directory.Delete(mrk);

            Assert.True(_projects.DeleteMarker(twin.Id, 1));
            // Only the twin goes; the original marker's quoted id is still listed.
            Assert.Contains("\"" + marker.Id + "\"", MarkerFile());
            Assert.DoesNotContain(twin.Id, MarkerFile());
        }

        [Fact]
        public void ATabSeparatedMarkerFileLineWithoutAnIdIsRead()
        {
            Measure(1500);
            // With the .mrkj file gone, the markers come from the tab-separated .mrk file written
            // next.
            File.Delete(Path.Combine(_folder, "p_r_0001.mrkj"));
            File.WriteAllLines(Path.Combine(_folder, "p_r_0001.mrk"), new[] { Constants.MARKERFILEHEADER, "12\t45\t104" });

            var marker = Assert.Single(_projects.GetMarkers(1));
            // The line has no id and no origin, yet it reads as one marker at trace 12 with a
            // SURFACE origin.
            Assert.Equal(12, marker.Trace);
            Assert.Equal(MarkerOriginType.SURFACE.ToString(), marker.MarkerOrigin);
        }

        #region Working the page

        private void StartMeasuring() => TestPlatform.StartMeasuring(_vm);

        private void StopMeasuring() => TestPlatform.StopMeasuring(_vm);

        private void Measure(int milliseconds) => TestPlatform.Measure(_vm, milliseconds);

        /// <summary>A tap on the data 20 traces in places an object marker; a second tap selects it.</summary>
        private Marker AddObjectMarker()
        {
            // The screen point for trace 20 at sample 600 on the page's data view.
            var at = MarkerMover.ConvertTraceSampleToXYFunc(20, 600);
            Tap(at);
            var marker = Assert.Single(_vm.ObjectMarkerBufferList);
            // A second tap on the marker's own trace and sample selects it, which the MarkerID
            // check proves.
            Tap(MarkerMover.ConvertTraceSampleToXYFunc(marker.Trace, marker.Sample));
            Assert.Equal(marker.Id, _vm.MarkerID);
            return marker;
        }

        private void Tap(SKPoint point)
        {
            var canvas = _page.FindByName<SKGLView>("Canvas");
            // Press and release in one pass of the main loop: a busy loop must not make it a long press.
            Ui(() =>
            {
                // Finger 0 is pressed and released at the same point.
                canvas.SendTouch(new SKTouchEventArgs(0, SKTouchAction.Pressed, point));
                canvas.SendTouch(new SKTouchEventArgs(0, SKTouchAction.Released, point));
            });
        }

        /// <summary>The page's note button, beside the annotations.</summary>
        private void ClickNoteButton() => ((IButtonController)_page.FindByName<Button>("NoteButton")).SendClicked();

        /// <summary>The note button, text typed in the editor, then Save.</summary>
        private void Note(Action button, string text)
        {
            // The button must open the note editor, and Save must close it again.
            Ui(button);
            Assert.True(_annotations.NoteEditor);
            Ui(() => _annotations.AnnotationTextEntry = text);
            Ui(() => _annotations.SaveTextAnnotationCmd.Execute(null));
            Assert.False(_annotations.NoteEditor);
        }

        private AnnotationThumbnail Thumbnail(string file) =>
            _annotations.AnnotationThumbnailGroups.SelectMany(g => g.AnnotationThumbnailList).Single(t => t.Filename == file);

        /// <summary>
        /// Taps through the view's first gesture recognizer, which the filter frame is taken to
        /// have.
        /// </summary>
        private static void Tap(View view) =>
            Ui(() => ((TapGestureRecognizer)view.GestureRecognizers[0]).SendTapped(view));

        private string WaitForFile(string marker, string ending)
        {
            string found = null;
            // The first file in the folder whose name has the given part and ending; found is set
            // inside the condition so it can be returned.
            TestPlatform.WaitUntil(() => (found = Directory.GetFiles(_folder).Select(Path.GetFileName)
                .FirstOrDefault(f => f.Contains(marker) && f.EndsWith(ending))) != null);
            // The annotation is done when it is shown; the next may follow half a second later.
            TestPlatform.WaitUntil(() => _annotations.AnnotationFileDisplayed?.Filename == found);
            Ui(() => { });
            // Again 600 ms, past the half second before the next annotation can be made.
            Thread.Sleep(600);
            return found;
        }

        private string MarkerFile()
        {
            string path = Path.Combine(_folder, "p_r_0001.mrkj");
            // An empty string when the file is absent, so Contains and DoesNotContain checks work
            // before any marker is saved.
            return File.Exists(path) ? File.ReadAllText(path) : "";
        }

        /// <summary>
        /// Single throws unless the folder holds exactly one .proj file.
        /// </summary>
        private string ProjectFile() => File.ReadAllText(Directory.GetFiles(_folder, "*.proj").Single());

        private static void Ui(Action action) => MainLoop.Invoke(action);

        private static T Ui<T>(Func<T> func) => MainLoop.Invoke(func);

        /// <summary>
        /// The app's text for a key, so labels and dialog answers match what the app shows.
        /// </summary>
        private static string Text(string key) => HomeFixture.Text(key);

        #endregion
    }
}
