/*
 * Turns the page's user actions into work on markers, annotations and traces. It covers text,
 * photo, audio and screenshot annotations, AI hyperbola detection, hyperbola fitting, moving,
 * deleting and setting the depth of markers, and rewriting a profile's trace file after background
 * removal. Annotation commands share one gate: AnnotationAllowed checks `_annotationInProgress`
 * and a 500 ms spacing, and each command sets the flag for its duration and clears it afterwards.
 * The marker buffers (`_objectMarkerBufferList`, `_surfaceMarkerBufferList`,
 * `_combinedMarkerBufferList`) and the `_isMarkerAtPos` position index are shared state. Most
 * commands end by refreshing the canvas or the map markers so the view follows the change.
 */
using Acr.UserDialogs;
using RalroNex.Interfaces;
using RalroNex.Models;
using RalroNex.Models.Enums;
using RalroNex.Resx;
using RalroNex.Services;
using RalroNex.Services.Filters;
using RalroNex.Services.Messages;
using RalroNex.ViewModels.Interfaces;
using RalroNex.Views.Profile;
using MoreLinq;
using Newtonsoft.Json.Linq;
using Plugin.Media;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.CommunityToolkit.UI.Views;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration;

namespace RalroNex.ViewModels
{
    public partial class GxPageViewModel : BaseViewModel, IGxPageViewModel
    
    {
        /// <summary>
        /// Drops the current marker selection and turns the annotation preview off, so later
        /// annotations no longer attach to that marker.
        /// </summary>
        public void ClearSelectedMarkerCommand()
        {
            _selectedMarker = null;
            _annotationsService.SetPreviewState(false);
        }

        /// <summary>
        /// Builds a one-line, comma-separated summary of the measurement setup, e.g. "Proj - Prof,
        /// MonitorID:3, AntennaID:5, AntennaModel:X, Trig:Time, Interval:0.5 s, ...".
        /// </summary>
        private String GetMeasurementSettings()
        {
            String projectSettings = "";
            String pSep = ", ";
            projectSettings += ProjectName + " - " + ProfileName;
            projectSettings += pSep + $"MonitorID:{_measurementSettings.MonitorID}";
            projectSettings += pSep + $"AntennaID:{_measurementSettings.AntennaID}";

            projectSettings += pSep + "AntennaModel:" + AntennaModel;
            // Trigger index 0 is time (interval in seconds), 1 is distance (interval in cm) and 2
            // is key press (no interval). Any other index is shown as "??" rather than throwing.
            switch (_measurementSettings.TriggerSelectionIndex)
            {
                case 0:
                    projectSettings += pSep + "Trig:Time";
                    projectSettings += pSep + $"Interval:{_measurementSettings.TimeInterval} s";
                    break;
                case 1:
                    projectSettings += pSep + "Trig:Dist";
                    projectSettings += pSep + $"Interval:{_measurementSettings.DistanceInterval} cm";
                    break;
                case 2:
                    projectSettings += pSep + "Trig:Key";
                    projectSettings += pSep + "Interval:--";
                    break;
                default:
                    projectSettings += pSep + "Trig:??";
                    projectSettings += pSep + "Interval:??";
                    break;
            }
            // Positioning, correction use and antenna voltage come last; Globals supplies the
            // positioning values and the measurement settings supply the voltage.
            projectSettings += pSep + $"Positioning:{Globals.PositioningSetting.ToString()}";
            projectSettings += pSep + $"COR:{(Globals.UsePositioning ? AppResources.Yes : AppResources.No)}";
            projectSettings += pSep + $"Voltage:{_measurementSettings.AntennaVoltage}";
            return projectSettings;
        }



        /// <summary>
        /// Runs every synced trace of the viewed profile through a ramped background removal
        /// filter. The filtered samples are written to a temporary file that then replaces the
        /// profile's .rd7 file, and each filtered trace is also written back into the trace store.
        /// It returns true once the file has been swapped.
        /// </summary>
        private async Task<bool> ProgressiveBackgroundRemoval(int backgroundRemovalFilterLength, int[] backgroundRemovalRampPositions)
        {
            int nrSamples = (int)Samples;
            _loadingDialogCancelled = false;

            _loadingDialog = UserDialogs.Instance.Loading(AppResources.VerifyingSyncedData);
            
            
            _loadingDialog.Show();
            await Task.Delay(50);

            RampedBackgroundRemoval rampedBackgroundRemoval = null;

            // The file name is "p_r_" plus the profile number padded to four digits, e.g. profile
            // 7 gives p_r_0007.rd7. The temporary copy appends ".bg".
            string origRd7File = Path.Combine(_projectService.GetCurrentProjectPath(), "p_r_" + String.Format("{0:D4}",_viewProfileNumber)) + ".rd7";
            string tmpRd7File = origRd7File + ".bg";

            // FileMode.Create truncates any leftover .bg file from an earlier run. The writer is
            // closed before the original is deleted and replaced.
            using (BinaryWriter rd7Writer = new BinaryWriter(File.Open(tmpRd7File, FileMode.Create)))
            {

                uint oldPercentDone = 0;
                for (uint traceIndex = 1; traceIndex <= _traceStore.HighestCurrentTraceNumber; traceIndex++)
                {
                    // Integer percentage of traces processed, e.g. trace 37 of 400 gives 3700/400
                    // = 9. The title only changes when this number changes, so it is updated at
                    // most about 100 times.
                    uint done_percent = (traceIndex * 100) / _traceStore.HighestCurrentTraceNumber;
                    if (oldPercentDone != done_percent)
                    {
                        string text = AppResources.VerifyingSyncedData + done_percent.ToString() + "%\n\n\n";
                        _loadingDialog.Title = text;

                        oldPercentDone = done_percent;
                        // The short delay yields to the UI thread so the updated loading title can
                        // be drawn during the long loop.
                        await Task.Delay(10);
                    }



                    Trace trace = _traceStore.GetSyncedItem(traceIndex);

                    // Background removal
                    if (rampedBackgroundRemoval == null)
                    {
                        // The filter is created lazily from the first trace, because its
                        // initialisation needs that trace's sample array together with the filter
                        // length and ramp positions.
                        rampedBackgroundRemoval = new RampedBackgroundRemoval();
                        rampedBackgroundRemoval.InitBackgroundRemoval(backgroundRemovalFilterLength, backgroundRemovalRampPositions, Samples, trace.Samples);
                    }
                    // The trace is filtered in place through ref. Only the first Samples values
                    // are written, so each trace takes a fixed number of values in the .rd7 file.
                    rampedBackgroundRemoval.Filter(ref trace);
                    for (int sampleIdx = 0; sampleIdx < nrSamples; sampleIdx++)
                    {
                        rd7Writer.Write(trace.Samples[sampleIdx]);
                    }
                    // The filtered trace replaces the stored one, so the in-memory view matches
                    // the rewritten file.
                    _traceStore.AddOrUpdateItem(trace);

                }
            }
            // The delete and move run only after the writer's using block has closed the temporary
            // file; the move would fail on an open handle.
            File.Delete(origRd7File);
            File.Move(tmpRd7File, origRd7File);


            _loadingDialog.Hide();
            _loadingDialog.Dispose();


            return true;
        }

        /// <summary>
        /// Gate shared by the annotation commands. It refuses while another annotation is running,
        /// or within 500 ms of the last accepted one; a request at t+300 ms is refused and one at
        /// t+600 ms is accepted. A refusal shows a toast naming the annotation type and does not
        /// move the timestamp.
        /// </summary>
        private bool AnnotationAllowed(String type)
        {
            if (_annotationInProgress || _lastAnnotationTaken.AddMilliseconds(500) > DateTime.UtcNow)
            {
                _toaster.LongAlert(String.Format(AppResources.CannotCreateAnnotaitonAnotherAnnotationInProgress, type));
                return false;
            }

            // Only accepted requests reset the 500 ms window.
            _lastAnnotationTaken = DateTime.UtcNow;
            return true;
        }
        /// <summary>
        /// Adds a text annotation. While measuring, the text is tied to a marker (the selected one
        /// or a new surface marker); otherwise it is a free text annotation.
        /// </summary>
        public void TextButton()
        {

            if (!AnnotationAllowed("text"))
                return;

            _annotationInProgress = true;
            if (Measuring)
            {
                var markerId = AddSurfaceMarkerForAnnotation();
                _annotationsService.TextAnnotationMarker(markerId);
            }
            else
                _annotationsService.TextAnnotation();
            // The flag is cleared right after the service call returns, and the map is reloaded so
            // a new annotation marker shows.
            _annotationInProgress = false;
            _map.ReloadAndRedrawMarkers();

        }
        /// <summary>
        /// Adds text to the marker currently selected on the page, without creating a surface
        /// marker.
        /// </summary>
        public void TextButtonMarker()
        {

            if (!AnnotationAllowed("text"))
                return;

            _annotationInProgress = true;
            _annotationsService.TextAnnotationMarker(SelectedMarkerId);
            _annotationInProgress = false;
            _map.ReloadAndRedrawMarkers();

        }
    /// <summary>
    /// Redraws the map's markers, e.g. after annotations change outside these commands.
    /// </summary>
    public void ReloadMapMarkers()
    {
      _map.ReloadAndRedrawMarkers();
    }
    /// <summary>
    /// These three toggles flip the visibility of the annotation menu, the marker colour choice and
    /// the marker type choice through their bound properties.
    /// </summary>
    public void ToggleAnnotationVisibility()
        {
            AnnotationsMenuVisiblity = !_annotationsMenuVisiblity;
        }
        public void ToggleMarkerColorVisibility()
        {
            MarkerColorVisibility = !MarkerColorVisibility;
        }
        public void ToggleMarkerTypeVisibility()
        {
            MarkerTypeVisiblity = !MarkerTypeVisiblity;
        }


        /// <summary>
        /// Takes a photo annotation through the camera and attaches it to the selected marker, or
        /// to a new surface marker while measuring.
        /// </summary>
        public async Task LongPressPhoto()
        {

            try
            {
                if (!AnnotationAllowed("photo"))
                    return;

                _annotationInProgress = true;

                // Without a camera the command ends quietly. The flag is cleared here because this
                // return skips the reset after the catch.
                if (!CrossMedia.Current.IsCameraAvailable)
                {
                    _annotationInProgress = false;
                    return;
                }

                var marker = AddSurfaceMarkerForAnnotation();
                await _annotationsService.LongPressPhoto(marker);

            }
            catch (Exception exc)
            {
                ActorSystem.Log(SEVERITY.Error, $"PictureButton failed:  Unexpected exception: " + exc.ToString());
            }
            // Runs after a success or a logged exception, so a failed photo does not leave later
            // annotations blocked.
            _annotationInProgress = false;
            _map.ReloadAndRedrawMarkers();


        }


        /// <summary>
        /// Stores a photo captured by the in-page camera view as an annotation. A capture with no
        /// image only shows a toast.
        /// </summary>
        public void SaveInstantPhoto(MediaCapturedEventArgs e)
        {

            try
            {
                if (!AnnotationAllowed("instant photo"))
                    return;

                _annotationInProgress = true;
                // The instant camera is switched off as soon as a capture is accepted.
                InstantCameraEnabled = false;

                var _imageSource = e.Image;
                if (_imageSource != null)
                {
                    var markerId = AddSurfaceMarkerForAnnotation();
                    // Saving runs on a background task that is not awaited, so the flag is cleared
                    // and the map reloaded before the save has finished.
                    Task.Run(() => { _annotationsService.SaveInstantPhoto(markerId, e.ImageData); });


                }
                else
                {
                    _toaster.LongAlert(AppResources.PhotoNotCaptures);
                }
            }
            catch (Exception e2)
            {
                _toaster.LongAlert(AppResources.PhotoNotCaptures);
                ActorSystem.Log(SEVERITY.Error, $"SaveInstantPhoto: Unexpected exception: " + e2.ToString());
            }
            _annotationInProgress = false;
            _map.ReloadAndRedrawMarkers();
        }


        /// <summary>
        /// Toggles audio recording. The first call starts recording on a marker, and the next call
        /// stops it and refreshes the view.
        /// </summary>
        public async Task RecordAudio()
        {
            if (NotRecording)
            {
                // Playback and preview are stopped before the gate check, so they are stopped even
                // when the recording is then refused.
                _annotationsService.StopAudio();
                _annotationsService.SetPreviewState(false);
                if (!AnnotationAllowed("audio"))
                    return;

                // The flag stays set for the whole recording and is only cleared in the stop
                // branch, so other annotations are refused while audio is being recorded.
                _annotationInProgress = true;
                var id = AddSurfaceMarkerForAnnotation();
                AudioTextColor = Color.Red;
                Recording = true;
                NotRecording = false;

                await _annotationsService.RecordAudio(id);


            }
            else
            {
                AudioTextColor = Color.White;
                Recording = false;
                NotRecording = true;
                // Passing null to the service ends the current recording instead of starting a new
                // one.
                await _annotationsService.RecordAudio(null);
                _annotationInProgress = false;
                RefreshCanvasAfterUserInteraction(true);
                _map.ReloadAndRedrawMarkers();
            }
        }

        /// <summary>
        /// Chooses the marker an annotation belongs to: the selected marker's Id, or while
        /// measuring with nothing selected, a new surface marker. When not measuring and nothing is
        /// selected it returns an empty string.
        /// </summary>
        private String AddSurfaceMarkerForAnnotation()
        {
            var markerId = _selectedMarker == null ? string.Empty : _selectedMarker.Id;
            ActorSystem.Log(SEVERITY.Debug, $"AddSurfaceMarkerForAnnotation(): markerId=" + markerId);
            if (Measuring && markerId == string.Empty)
            {
                markerId = AddSurfaceMarker(null, true).Id;
            }
            return markerId;
        }

        /// <summary>
        /// Captures a screenshot annotation on the marker chosen by AddSurfaceMarkerForAnnotation,
        /// with a vibration and a fade of the view as feedback.
        /// </summary>
        public async Task Screenshot()
        {
            try
            {
                if (!AnnotationAllowed("screenshot"))
                    return;

                _annotationInProgress = true;

                String id = AddSurfaceMarkerForAnnotation();

                // The screenshot task is started before the vibration and fade and awaited after
                // them, so the feedback runs while the capture is in progress.
                Task screenshotTask = _annotationsService.Screenshot(id);
                Vibration.Vibrate(250);
                _mediaService.FadeView();
                await screenshotTask;
            }
            catch (Exception e)
            {
                _toaster.LongAlert(AppResources.ScreenshotNotCaptured);
                ActorSystem.Log(SEVERITY.Error, $"Unexpected exception {e}");
            }
            _annotationInProgress = false;
            _map.ReloadAndRedrawMarkers();
        }

        /// <summary>
        /// Starts a detection pass only when none is running and continuous detection is on, or
        /// when a rerun is forced. `_isDetecting` is set here and cleared by AiDetectionCommand on
        /// every return path.
        /// </summary>
        public void StartDetectCycle(Boolean forceRerun = false, Boolean rerunScreen = false)
        {
            if (!_isDetecting && (ContinuousDetectionEnabled || forceRerun))
            {
                _isDetecting = true;
                // The task is not awaited, so this method returns while detection is still
                // running; the flag keeps a second call from overlapping.
                AiDetectionCommand(forceRerun, rerunScreen);
            }
        }

        /// <summary>
        /// Runs the hyperbola detection model over the profile in overlapping tiles. Trace windows
        /// step leftwards from the newest trace and sample windows step downwards from the zero
        /// level, and after each trace window the AI markers are rebuilt from the stored
        /// detections.
        /// </summary>
        public async Task AiDetectionCommand(Boolean forceRerun = false, Boolean rerunScreen = false)
        {
            String profileId = GetProfileIdString();

            // Fewer than 3 synced traces ends the run at once; the flag is reset so later cycles
            // can start.
            List<Trace> allTraces = _traceStore.GetSyncedItems();
            // there has to be a minimum of traces for the detection
            if (allTraces.Count < 3)
            {
                _isDetecting = false;
                return;
            }

            // The model width is used as both the trace count and the sample height of each tile.
            int maxTrace = (int)_traceStore.HighestCurrentTraceNumber;
            int maxTracesWidth = _hyperbolaDetectionService.GetModelWidth();

            // return if profile detection exists and we don't force to rerun
            if (!forceRerun && _hyperbolaDetectionService.GetDetectionsByProfileId(profileId) != null && !Measuring)
            {
                // Without a forced rerun, a profile that already has detections is skipped when
                // not measuring; during measuring, new traces are still scanned.
                _isDetecting = false;
                return;
            }

            // reset detections as we rerun the detection for the current profile
            if (forceRerun)
            {
                _hyperbolaDetectionService.ResetDetectionsByProfileId(profileId);
            }

            // With rerunScreen, scanning stops at the trace shown at the left edge of the screen,
            // so only the visible part is processed; otherwise it goes down to trace index 0.
            int leftSide = rerunScreen ? (int)_bitmapService.ConvertToSampleNTraceNo(0, 0).X : 0;
            int minTraceCount = 25;
            int overlapCount = 50;
            // Tiles overlap by 50 traces and 50 samples. The vertical search stops 50 samples
            // above the AI bottom level.
            long maxDepth = AISearchBottomLevel - overlapCount;
            int rightSide = allTraces.Count - 1;    // right position of the traces that should be detected
            // Worked example with a model width of 200 and 500 traces: rightSide 499 gives a
            // window starting at index 299 with 200 traces. rightSide then drops by 150 to 349,
            // giving a window starting at 149.
            while (rightSide > leftSide)
            {
                // Near the start of the list the window is clamped to begin at index 0.
                int firstTrace = rightSide < maxTracesWidth ? 0 : rightSide - maxTracesWidth;
                uint lowestCurrentTrace = allTraces[firstTrace].TraceNumber;
                // Near the end of the list the window is cut to the traces that remain, and
                // windows under 25 traces are skipped.
                int traceCount = firstTrace + maxTracesWidth > allTraces.Count
                    ? allTraces.Count - firstTrace
                    : maxTracesWidth;
                // ignore detection with this 'small' amount of traces
                if (traceCount < minTraceCount)
                {
                    // A skipped window still moves rightSide by the usual step, so the loop keeps
                    // moving towards leftSide.
                    rightSide -= maxTracesWidth - overlapCount;
                    continue;
                }

                List<Trace> currentTraces = allTraces.GetRange(firstTrace, traceCount);

                // Worked example with ZeroLevel 10, bottom level 450 (maxDepth 400) and width 200:
                // topOffset 10 gives top 10. topOffset 160 gives top 160. topOffset 310 would
                // overrun, so the top snaps to 400-200+10 = 210. topOffset 460 ends the loop.
                int topOffset = ZeroLevel;
                while (topOffset < maxDepth)
                {
                    if (topOffset > maxDepth)
                    {
                        break;
                    }

                    // Top of the last tile, aligned so its bottom edge sits on maxDepth; it falls
                    // back to ZeroLevel if that value would be negative.
                    long lastWindowTop = maxDepth - maxTracesWidth + ZeroLevel >= 0 ?
                        maxDepth - maxTracesWidth + ZeroLevel :
                        ZeroLevel;
                    long topSamp = topOffset + maxTracesWidth > maxDepth ? lastWindowTop : topOffset;
                    int topSample = (int)topSamp;
                    // Detection runs off the UI thread. The last argument caps the search depth at
                    // the smaller of the sample count and the AI bottom level.
                    await Task.Run(() => _hyperbolaDetectionService.Detect(currentTraces, (int)lowestCurrentTrace, topSample, profileId, maxTrace, Math.Min((int)Samples, (int)AISearchBottomLevel)));
                    topOffset += maxTracesWidth - overlapCount;
                }

                // Markers are rebuilt after every trace window, so detections appear while the
                // scan goes on.
                AddAiMarkers();
                // For live detection on incoming traces, only the newest window is processed.
                if (Measuring && !forceRerun && !rerunScreen)
                { // AI on new incoming traces -> only last full window
                    break;
                }

                // Moves the window left by width minus overlap, e.g. 200 - 50 = 150 traces.
                rightSide -= maxTracesWidth - overlapCount;
            }

            _isDetecting = false;
        }

        /// <summary>
        /// Key used to store and look up detections, formed as
        /// "&lt;projectId&gt;:&lt;ProfileName&gt;".
        /// </summary>
        private string GetProfileIdString()
        {
            return _projectService.GetProjectId() + ":" + ProfileName;
        }

        /// <summary>
        /// Replaces every AI marker in the object buffer with markers built from the stored
        /// detections. It keeps those that pass the sensitivity threshold and do not sit on a
        /// position already in `_isMarkerAtPos`, then redraws the canvas.
        /// </summary>
        private void AddAiMarkers()
        {

            const int SIZE = 20;

            // Removing the old AI markers first means reruns do not pile up duplicates.
            _objectMarkerBufferList.RemoveAll(m => m.MarkerOrigin == MarkerOriginType.AI.ToString());

            String profileId = GetProfileIdString();
            List<DetectedHyperbola> detections = _hyperbolaDetectionService.GetDetectionsByProfileId(profileId);
            if (detections == null)
            {
                return;
            }

            // New AI markers take their colour and type from the template marker type named
            // "UNDEFINED".
            TemplateMarkerType sampleTemplateMarker = _projectService
                .GetCurrentTemplateMarkerSet()
                .TemplateMarkerTypes
                .FirstOrDefault(s => s.Name == "UNDEFINED");
            try
            {
                foreach (DetectedHyperbola hyperbola in detections)
                {
                    // The threshold is the sensitivity squared, e.g. 0.7 gives a minimum
                    // confidence of 0.49.
                    double minConfidence = HyperbolaDetectionSensitivity * HyperbolaDetectionSensitivity;
                    if (hyperbola.Confidence >= minConfidence &&
                        !_isMarkerAtPos.ContainsKey((hyperbola.X, hyperbola.Y)))
                    {
                        // `_marker` is a reused template; each accepted detection is copied out of
                        // it with CopyMarker, so buffer entries do not share one object.
                        _marker.Trace = hyperbola.X;
                        _marker.Sample = hyperbola.Y;
                        _marker.MarkerOrigin = MarkerOriginType.AI.ToString();
                        _marker.TemplateMarkerTypeId = sampleTemplateMarker.ObjectID.ToString();
                        _marker.Color = sampleTemplateMarker.Color;
                        _marker.TemplateMarkerName = sampleTemplateMarker.Name;
                        _marker.MarkerShape = MarkerShapeType.DISK.ToString();

                        int maxIndex = 0;
                        if (_objectMarkerBufferList.Count > 0)
                        {
                            // The file id is "O" plus one more than the largest number after the
                            // first character of the existing ids, e.g. O3 and O7 give O8.
                            maxIndex = _objectMarkerBufferList
                                .Select(x => int.Parse(x.MrkFileId.Substring(1)))
                                .Max();
                        }

                        maxIndex++;
                        _marker.MrkFileId = "O" + maxIndex;
                        _marker.Id = _marker.MrkFileId;

                        // If the Id is already taken, " NEW0", " NEW1" and so on are appended
                        // until it is unique.
                        int newMarkerCount = 0;
                        while (_objectMarkerBufferList.Any(x => x.Id == _marker.Id))
                        {
                            _marker.Id = _marker.MrkFileId + $" NEW{newMarkerCount++}";
                        }

                        // Each copy gets a new GUID object id and a fixed size of 20.
                        Marker newMarker = Marker.CopyMarker(_marker);
                        newMarker.ObjectId = Guid.NewGuid().ToString();
                        newMarker.Size = SIZE;

                        _objectMarkerBufferList.Add(newMarker);
                    }

                }
                // Redraws once after all detections have been added, not once per marker.
                RefreshCanvasAfterUserInteraction(false);
            }
            catch (Exception)
            {
                // ignored
            }
        }

        /// <summary>
        /// The velocity range is set for the current unit before the slider takes the velocity
        /// value in that unit.
        /// </summary>
        public void UpdateSliderVelocity()
        {
            SetMinMaxVelocitySettings();
            SliderVelocity = _measurementSettings.VelocityInCurrentUnit;
        }

        /// <summary>
        /// Shows or hides the hyperbola fitting tool. It refuses while an annotation is running,
        /// when the trigger is not distance-based, and on a surface marker. When shown, the tool is
        /// placed on the selected marker or centred.
        /// </summary>
        public void HyperbolaFittingCommand(bool showHyperbolaFittingTool, bool updateLocation = true)
        {
            if (_annotationInProgress)
            {
                _toaster.LongAlert(AppResources.AnnotationInProgressActionIgnored);
                return;
            }

            // Fitting is only allowed for distance triggers, since the horizontal spacing must be
            // known.
            if (GetTriggerSettings() != TriggerSetting.Distance && showHyperbolaFittingTool)
            {
                HyperbolaFittingSettingsPanel.Visible = false;
                _toaster.LongAlert(AppResources.HyperbolaFittingNotPossible);
                return;
            }

            // The marker is looked up by MrkFileId here, while the move and delete commands look
            // it up by Id.
            Marker selectedMarker =
                _combinedMarkerBufferList.FirstOrDefault(x => x.MrkFileId == SelectedMarkerId);
            if (selectedMarker != null && selectedMarker.IsSurfaceMarker())
            {
                _toaster.LongAlert(AppResources.HyperbolaFittingSurfaceMarker);
                return;
            }

            if (showHyperbolaFittingTool)
            {
                ShowMarkerMenuSlideout(false);
            }
            // The status and panel visibility follow the request; the out-of-bounds check below
            // can still turn both off.
            _hyperbolaFittingStatus = showHyperbolaFittingTool;
            HyperbolaFittingSettingsPanel.Visible = showHyperbolaFittingTool;

            int? hyperbolaTrace = selectedMarker?.Trace;
            int? hyperbolaSample = selectedMarker?.Sample;
            // Location is only set when showing with updateLocation. Otherwise the fitter's
            // current canvas point is converted back to a sample, and a point above the zero level
            // closes the tool with a toast.
            if (updateLocation & showHyperbolaFittingTool)
            {
                if (hyperbolaTrace.HasValue && hyperbolaSample.HasValue)
                {
                    _hyperbolaFitter.Location = _bitmapService.ConvertToCanvasSurfaceXY(
                        hyperbolaTrace.Value,
                        hyperbolaSample.Value);
                    _hyperbolaFitter.PlaceInCenter = false;
                }
                else
                {
                    _hyperbolaFitter.PlaceInCenter = true;
                }
            }
            else
            {
                var traceSamplePoint = _bitmapService.ConvertToSampleNTraceNo(_hyperbolaFitter.Location.X,
                    _hyperbolaFitter.Location.Y);
                int? startPointSample = (int?)traceSamplePoint.Y;
                if(startPointSample < ZeroLevel && showHyperbolaFittingTool)
                {
                  _toaster.LongAlert(AppResources.HyperbolaFittingOutOfBounds);
                  HyperbolaFittingSettingsPanel.Visible = false;
                  _hyperbolaFittingStatus = false;
                }
            }

            // When the tool ends up hidden, the marker selection is cleared as well.
            if (!_hyperbolaFittingStatus)
            {
                _selectedMarker = null;
            }

            RefreshCanvasAfterUserInteraction();
        }
        /// <summary>
        /// Starts a marker move. It copies the selected marker into `_moveMarker` so the drag works
        /// on a copy, sets move mode and places the mover on the marker's canvas position.
        /// </summary>
        public void MarkerMoveCommand()
        {
            try
            {
                if (_annotationInProgress)
                {
                    _toaster.LongAlert(AppResources.AnnotationInProgressActionIgnored);
                    return;
                }

                Marker selectedMarker = _combinedMarkerBufferList.FindAll(
                    mkr => mkr.Id == SelectedMarkerId).FirstOrDefault();

                if (selectedMarker != null)
                {
                    ShowMarkerMenuSlideout(false);

                    // Object markers come from the object buffer and all others from the surface
                    // buffer. Exceptions from these lookups are logged as warnings.
                    if (selectedMarker.MarkerOrigin == MarkerOriginType.MARKERFILE_USER_OBJECT.ToString())
                    {
                        Marker objectMarker = _objectMarkerBufferList.First(mrkr => mrkr.Id == SelectedMarkerId);
                        _moveMarker = Marker.CopyMarker(objectMarker);
                    }
                    else
                    {
                        Marker surfaceMarker = _surfaceMarkerBufferList
                            .Find(mrkr => mrkr.Id == SelectedMarkerId);
                        _moveMarker = Marker.CopyMarker(surfaceMarker);
                    }

                    _moveMarkerStatus = true;
                    _markerMover.Location = _bitmapService.ConvertToCanvasSurfaceXY(
                        _moveMarker.Trace,
                        _moveMarker.Sample);

                    // Surface markers are pinned to the top of the canvas (y = 0); only their
                    // horizontal position moves.
                    if (selectedMarker.MarkerOrigin == MarkerOriginType.SURFACE.ToString())
                    {
                        _markerMover.Location = new SKPoint(
                            _markerMover.Location.X,
                            0);
                    }
                }
            }
            catch (Exception e)
            {
                ActorSystem.Log(SEVERITY.Warn, "MarkerMoveCommand: Exception: " + e.ToString());
            }
            RefreshCanvasAfterUserInteraction();
        }

        /// <summary>
        /// Deletes the selected marker and its annotations, asking first when annotations exist. It
        /// removes the marker from the buffers, the project and the position index, then closes the
        /// menu and redraws.
        /// </summary>
        public async Task DeleteMarkerCommand()
        {
            try
            {
                if (_annotationInProgress)
                {
                    _toaster.LongAlert(AppResources.AnnotationInProgressActionIgnored);
                    return;
                }
                Marker selectedMarker = _combinedMarkerBufferList.FindAll(
                    mkr => mkr.Id == SelectedMarkerId).FirstOrDefault();
                if (selectedMarker != null)
                {
                    // The confirmation is only shown when annotations would be lost; Cancel leaves
                    // everything unchanged.
                    if (_annotationsService.MarkerHasAnnotations(selectedMarker))
                    {
                        var confirmConfig = new ConfirmConfig
                        {
                            Title = AppResources.MarkerHasAnnotation,
                            Message = AppResources.AllAnnotationsWillBeDeleted,
                            OkText = AppResources.OK,
                            CancelText = AppResources.Cancel
                        };

                        var result = await UserDialogs.Instance.ConfirmAsync(confirmConfig);
                        if (result == false)
                        {
                            return;
                        }
                    }

                    // Annotations are removed through the annotation service before the marker is
                    // removed from the buffers and the project store.
                    _annotationsService.DeleteMarker(selectedMarker);

                    if (selectedMarker.MarkerOrigin == MarkerOriginType.MARKERFILE_USER_OBJECT.ToString())
                    {
                        _objectMarkerBufferList.RemoveAll(x => x.Id == MarkerID);
                    }
                    else
                    {
                        _surfaceMarkerBufferList.RemoveAll(x => x.Id == MarkerID);
                    }
                    _projectService.DeleteMarker(selectedMarker.Id, _viewProfileNumber);
                    _selectedMarker = null;
                    // Freeing the position lets AddAiMarkers place a marker there again.
                    _isMarkerAtPos.Remove((selectedMarker.Trace, selectedMarker.Sample));

                    ShowMarkerMenuSlideout(false);
                    RefreshCanvasAfterUserInteraction();
                    _map.ReloadAndRedrawMarkers();
                }
            }
            catch (Exception e)
            {
                ActorSystem.Log(SEVERITY.Warn, "DeleteMarkerCommand: Exception: " + e.ToString());
            }
        }

        /// <summary>
        /// Writes the page's annotation text to the marker with the given Id and saves it to the
        /// project only when the text changed; an unknown Id does nothing.
        /// </summary>
        public void SetAnnotationCommand(String markerId)
        {
            try
            {
                Marker selectedMarker = _combinedMarkerBufferList.FirstOrDefault(mkr => mkr.Id == markerId);
                if (selectedMarker != null)
                {
                    if (selectedMarker.Annotation != MarkerAnnotation)
                    {
            
                        selectedMarker.Annotation = MarkerAnnotation;
                        _projectService.UpdateMarker(selectedMarker, _viewProfileNumber);
                    }

                }

            }
            catch (Exception e)
            {
                ActorSystem.Log(SEVERITY.Warn, "SetAnnotationCommand: Exception: " + e.ToString());
            }
        }


        /// <summary>
        /// Uses the selected marker's sample as a known depth to calibrate against. Surface markers
        /// and samples at or above the zero level are rejected with a toast, and exceptions are
        /// logged.
        /// </summary>
        public async Task SetKnownDepthCommand()
        {
            try
            {
                if (_annotationInProgress)
                {
                    _toaster.LongAlert(AppResources.AnotherAnnotationInProgress);
                    return;
                }

                Marker selectedMarker = _combinedMarkerBufferList.FindAll(
                    mkr => mkr.Id == MarkerID).FirstOrDefault();

                if (selectedMarker != null)
                {
                    if (selectedMarker.IsSurfaceMarker())
                    {
                        _toaster.LongAlert(AppResources.SetDepthSurfaceMarker);
                        return;
                    }

                    // The depth must lie strictly below the zero level, e.g. a sample of 120 with
                    // ZeroLevel 10 passes.
                    int locationDepth = selectedMarker.Sample;
                    if (locationDepth > ZeroLevel)
                    {
                        await UpdateKnownDepth(locationDepth);
                        // Forces the location indicator to redraw with the new depth.
                        _markerLocationIndicator.ForceRedraw = true;
                    }
                    else
                    {
                        _toaster.LongAlert(AppResources.KnownDepthBelowZeroLevel);
                        return;
                    }
                }
            }

            catch (Exception e)
            {
                ActorSystem.Log(SEVERITY.Warn, "SetKnownDepthCommand: Exception: " + e.ToString());
            }
        }

        /// <summary>
        /// Sets the horizontal axis units and tick spacing from the trigger mode. Time uses seconds
        /// with a default tick of 0.05 when the interval is 0. Distance and manual use metres or
        /// feet with a default of 0.11.
        /// </summary>
        private void UpdateHorizontalAxis()
        {
            var triggerSetting = GetTriggerSettings();
            double timeInterval = GetTimeInterval();
            double distanceInterval = GetDistanceInterval();
            if (triggerSetting == TriggerSetting.Time)
            {
                HorizontalAxisUnits = "[s]";
                HorizontalTickInterval = timeInterval == 0 ? 0.05 : timeInterval;
            }
            else
            {
                if (_measurementSettings.MeasurementUnitsSelectionIndex == 0)
                    HorizontalAxisUnits = "[m]";
                else
                    HorizontalAxisUnits = "[ft]";
                HorizontalTickInterval = distanceInterval == 0 ? 0.11 : distanceInterval;
            }

            // The scale factor is reset to 1 and only becomes the metric-to-imperial factor for
            // distance or manual triggers with units index 1, so time axes are never scaled.
            _axisScaleFactor = 1;
            if (triggerSetting == TriggerSetting.Manual ||
                triggerSetting == TriggerSetting.Distance)
            {
                if (_measurementSettings.MeasurementUnitsSelectionIndex == 1)
                {
                    _axisScaleFactor = Constants.METRICTOIMPERIAL_FACTOR;
                }
            }
        }

        /// <summary>
        /// A loaded profile's stored trigger mode wins; without a profile, the live settings index
        /// is cast to TriggerSetting.
        /// </summary>
        private TriggerSetting GetTriggerSettings() =>
            _projectService.CurrentProfile?.GetTriggerSetting() ??
            (TriggerSetting)_measurementSettings.TriggerSelectionIndex;

        /// <summary>
        /// The interval comes from the loaded profile's rad file, or from the live settings when no
        /// profile is loaded; GetDistanceInterval follows the same rule.
        /// </summary>
        private double GetTimeInterval()
        {

            var profile = _projectService.CurrentProfile;
            if (profile == null)
                return _measurementSettings.TimeInterval;

            return profile.radFile.TIME_INTERVAL;
        }

        private double GetDistanceInterval()
        {
            var profile = _projectService.CurrentProfile;
            if (profile == null)
                return _measurementSettings.DistanceInterval;

            return profile.radFile.DISTANCE_INTERVAL;
        }

        /// <summary>
        /// Closes the loading dialog and raises `_loadingDialogCancelled`, which
        /// ProgressiveBackgroundRemoval resets to false when it starts.
        /// </summary>
        private void CancelDialog()
        {
            _loadingDialog.Hide();
            _loadingDialog.Dispose();
            _loadingDialogCancelled = true;
        }
    }
}
