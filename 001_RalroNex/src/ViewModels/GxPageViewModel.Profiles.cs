/*
 * Drives profile work on the measurement page: syncing missing trace batches from the antenna into
 * the trace store, switching, selecting and deleting profiles, reloading a profile's traces and
 * markers from its file, and setting up the web map. SwitchProfile is the hub; the profile picker,
 * deletion, map clicks and project clearing all route through it, and it refills _traceStore, the
 * marker buffer lists and the bitmap that RefreshCanvasAfterUserInteraction then redraws.
 * SyncMeasurement shares _loadingDialog and _loadingDialogCancelled with the profile picker, and
 * it reads and advances _startAtBatch and _missingBatches so a later call resumes after batches
 * already done. The map is built in OnAppearing; InitMapAsync runs only after the web view
 * navigates successfully, and it requests the token that enables the Mapbox layer.
 */
using RalroNex.Interfaces;
using RalroNex.Map;
using RalroNex.Models;
using RalroNex.Models.Enums;
using RalroNex.Resx;
using RalroNex.Services;
using RalroNex.Services.Actors;
using RalroNex.Services.Messages;
using RalroNex.Services.Utils;
using RalroNex.Utils;
using RalroNex.ViewModels.Interfaces;
using MoreLinq.Extensions;
using Newtonsoft.Json.Linq;
using Acr.UserDialogs;
using Newtonsoft.Json;
using System;
using System.Threading;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Timers;
using Xamarin.Essentials;
using Xamarin.Forms;
using Marker = RalroNex.Models.Marker;


namespace RalroNex.ViewModels
{
    public partial class GxPageViewModel : BaseViewModel, IGxPageViewModel
    {
        /// <summary>
        /// Pulls every batch in _missingBatches from index _startAtBatch onward, one SyncTraces
        /// request per batch, and polls the shared sync state for each. Returns Completed only when
        /// the batch counter reaches the number of entries in _missingBatches (skipped batches
        /// count too), Cancelled whenever the user cancelled, ExceptionThrown on any exception, and
        /// Undefined otherwise, e.g. after retries run out.
        /// </summary>
        private async Task<SyncResponse> SyncMeasurement()
        {
            SyncResponse response = SyncResponse.Undefined;
            try
            {
                // Counts only the traces of batches not yet synced, each inclusively. For example,
                // batches [5,9] and [20,20] with _startAtBatch 1 skip the first batch and give 20
                // - 20 + 1 = 1 trace.
                uint missedBatch = 0;
                uint nrMissedTraces = 0;
                foreach (uint[] fromTo in _missingBatches)
                {
                    if (_startAtBatch <= missedBatch++)
                    {
                        nrMissedTraces = nrMissedTraces + fromTo[1] - fromTo[0] + 1;
                    }
                }

                _loadingDialogCancelled = false;
                _loadingDialog = UserDialogs.Instance.Loading(string.Format(AppResources.SyncInProgessTraces, nrMissedTraces), CancelDialog, AppResources.Cancel, true);
                _loadingDialog.Show();
                ActorSystem.Log(SEVERITY.Info, "Show sync dialog");
                await Task.Delay(500);

                int syncRetryCnt = 0;
                Globals.SyncProcess = true;
                _loadingDialogCancelled = false;

                uint syncedTraces = 0;
                uint syncedBatches = 0;
                bool retrySync;

                // Each pass restarts the antenna sync and walks the batches again; a pass repeats
                // only when retrySync is set, and every other exit leaves the loop.
                while (true)
                {
                    retrySync = false;
                    await Task.Run(() =>
                     {
                         _antenna.SetSyncStart();
                     });
                    ActorSystem.Log(SEVERITY.Info, "Sync: Call SetSyncStart");
                    await Task.Delay(1000);
                    uint startPos = 0;
                    uint stopPos = 0;
                    // Restarting at zero keeps this counter equal to the batch's index in
                    // _missingBatches, which the error path uses to rewrite that batch's start.
                    syncedBatches = 0;
                    foreach (uint[] fromTo in _missingBatches)
                    {
                        if (_startAtBatch > syncedBatches)
                        {
                            ActorSystem.Log(SEVERITY.Info, $"Sync batch: {syncedBatches}  skipping already synced");
                            syncedBatches++;
                            continue;
                        }
                        startPos = fromTo[0];
                        stopPos = fromTo[1];
                        // Resetting to READY before each request means the polling loop reacts
                        // only to a state reported for this batch.
                        Globals.SyncState = SyncStates.READY;
                        ActorSystem.Log(SEVERITY.Info, $"Sync batch: {syncedBatches}  start pos: {startPos}  stop pos: {stopPos}  Connected: {Connected}  SyncState: {Globals.SyncState.ToString()}");
                        // Progress uses traces finished so far, e.g. 30 of 120 gives 25%.
                        uint percentSynced = 100 * syncedTraces / nrMissedTraces;
                        _loadingDialog.Title = AppResources.Syncinprogress + ", " + nrMissedTraces.ToString() + " " + AppResources.tracesPleaseWait + AppResources.InSync + ": " + percentSynced.ToString() + "% (" + syncedTraces.ToString() + "/" + nrMissedTraces.ToString() + ")\n\n\n";
                        ActorSystem.Log(SEVERITY.Info, $"Updating foreach: percentSynced:{percentSynced} syncedTraces: {syncedTraces} syncedTraces: {0}  fromTo[0]:{fromTo[0]} fromTo[1]:{fromTo[1]}  startPos:{startPos} stopPos:{stopPos}");
                        // A one-trace batch is sent with its stop raised by one, so a batch [7,7]
                        // requests SyncTraces(7,8).
                        if (startPos == stopPos)
                        {
                            ActorSystem.Log(SEVERITY.Info, $"ViewModel: Call SyncTraces({startPos},{stopPos + 1}) (stopPos incremented)");
                            _antenna.SyncTraces(startPos, stopPos + 1);
                        }
                        else
                        {
                            ActorSystem.Log(SEVERITY.Info, $"ViewModel: Call SyncTraces({startPos},{stopPos})");
                            _antenna.SyncTraces(startPos, stopPos);
                        }

                        bool syncCompleted = false;
                        bool noResponse = false;
                        // The timer is restarted per batch, so the 120-second limit below applies
                        // to each batch separately.
                        _syncTimer.Restart();

                        // Polls every 200 ms until the user cancels, the state reports
                        // FINISHED_ERROR or FINISHED, or 120 seconds pass.
                        while (true)
                        {
                            if (_loadingDialogCancelled)
                            {
                                ActorSystem.Log(SEVERITY.Info, $"Sync batch: {syncedBatches} cancelled by user");
                                break;
                            }

                            // On error, startPos walks past traces already in the store. With
                            // batch [10,20] and traces 10 to 13 stored, startPos becomes 14 and
                            // the batch entry becomes [14,20], so a retry requests only the rest.
                            // Because progress was made, the retry count is reset. If all traces
                            // up to 20 are stored, startPos reaches 21, the entry is left as is,
                            // and the stored stop trace marks the batch complete.
                            if (Globals.SyncState == SyncStates.FINISHED_ERROR)
                            {
                                for (uint i = fromTo[0]; i <= stopPos; i++)
                                {
                                    if (_traceStore.FindItem(i) == false)
                                    {
                                        break;
                                    }
                                    startPos++;
                                }
                                if (startPos != fromTo[0] && startPos <= fromTo[1])
                                {
                                    ActorSystem.Log(SEVERITY.Info, $"Sync batch: {syncedBatches} got FINISHED_ERROR updating fromto[0] from {fromTo[0]} to {startPos}");
                                    _missingBatches[(int)syncedBatches][0] = startPos;
                                    syncRetryCnt = 0;
                                }
                                syncCompleted = _traceStore.FindItem(stopPos);
                                ActorSystem.Log(SEVERITY.Info, $"Sync batch: {syncedBatches} got FINISHED_ERROR _syncCompleted={syncCompleted}");
                                break;
                            }
                            if (Globals.SyncState == SyncStates.FINISHED)
                            {
                                syncCompleted = true;
                                ActorSystem.Log(SEVERITY.Info, $"Sync batch: {syncedBatches} got FINISHED _syncCompleted={syncCompleted}");
                                if (syncCompleted)
                                {
                                    break;
                                }
                            }
                            // Two minutes without a terminal state counts as no response and takes
                            // the retry path below.
                            if (_syncTimer.Elapsed.TotalSeconds >= 120)
                            {
                                noResponse = true;
                                break;
                            }
                            await Task.Delay(200);
                        }
                        _syncTimer.Stop();

                        // Except after FINISHED, completion is judged by whether the batch's last
                        // trace is in the store. A cancel or timeout after the data already
                        // arrived can therefore still count the batch.
                        if (Globals.SyncState != SyncStates.FINISHED)
                        {
                            syncCompleted = _traceStore.FindItem(stopPos);
                        }
                        // Error and timeout share syncRetryCnt. Each retry stops the antenna sync,
                        // waits 5 s and restarts the outer loop, which skips batches before
                        // _startAtBatch. The fourth consecutive failure leaves both loops with
                        // retrySync false.
                        if (Globals.SyncState == SyncStates.FINISHED_ERROR && !syncCompleted)
                        {
                            if (++syncRetryCnt > 3)
                            {
                                ActorSystem.Log(SEVERITY.Error, $"Aborting (FINISHED_ERROR). Retry Sync batch: {syncedBatches} failed after syncRetryCnt : {syncRetryCnt} times. Connected: {Connected}  SyncState: {Globals.SyncState.ToString()}");
                                syncRetryCnt = 0;
                                break;
                            }
                            ActorSystem.Log(SEVERITY.Info, $"Retry Sync batch: {syncedBatches} (syncRetryCnt : {syncRetryCnt}). Connected: {Connected}  SyncState: {Globals.SyncState.ToString()}");
                            _antenna.SetSyncStop();
                            await Task.Delay(5000);
                            retrySync = true;
                            break;
                        }

                        if (noResponse)
                        {
                            if (++syncRetryCnt > 3)
                            {
                                ActorSystem.Log(SEVERITY.Error, $"Aborting (no response). Retry Sync batch: {syncedBatches} failed after syncRetryCnt : {syncRetryCnt} times. Connected: {Connected}  SyncState: {Globals.SyncState.ToString()}");
                                syncRetryCnt = 0;
                                break;
                            }
                            ActorSystem.Log(SEVERITY.Info, $"Retry Sync batch (no response): {syncedBatches} (syncRetryCnt : {syncRetryCnt}). Connected: {Connected}  SyncState: {Globals.SyncState.ToString()}");
                            _antenna.SetSyncStop();
                            await Task.Delay(5000);
                            retrySync = true;
                            break;
                        }

                        // A cancel with the batch incomplete leaves _startAtBatch unchanged, so
                        // the next call begins with this batch.
                        if (_loadingDialogCancelled && !syncCompleted)
                        {
                            break;
                        }

                        // Advancing _startAtBatch makes retry passes and later calls skip this
                        // batch. syncedTraces adds the inclusive count from the possibly advanced
                        // startPos, e.g. 14 to 20 adds 7.
                        syncRetryCnt = 0;
                        _startAtBatch++;
                        syncedBatches++;
                        syncedTraces = syncedTraces + (stopPos - startPos) + 1;

                        // A cancel that arrives with the batch complete still counts that batch
                        // before stopping.
                        if (_loadingDialogCancelled)
                        {
                            break;
                        }
                    }
                    if (retrySync)
                    {
                        continue;
                    }
                    break;
                }

                // Reached on every exit from the loops; only an exception skips stopping the
                // antenna sync.
                _antenna.SetSyncStop();

                if (syncedBatches == _missingBatches.Count)
                {
                    response = SyncResponse.Completed;
                }
                else
                {
                    response = SyncResponse.Undefined;
                }
                // The dialog is hidden and disposed here only when the run was not cancelled.
                if (_loadingDialogCancelled)
                {
                    response = SyncResponse.Cancelled;
                }
                else
                {
                    _loadingDialog.Hide();
                    _loadingDialog.Dispose();
                }
            }
            catch (Exception ex)
            {
                response = SyncResponse.ExceptionThrown;
                ActorSystem.Log(SEVERITY.Error, $"SyncMeasurementEx: Unexpected exception: {ex.ToString()}");
            }
            return response;
        }

        /// <summary>
        /// Lets the user pick another profile while not measuring. With one profile it shows a
        /// notice, and with none it does nothing. The sheet lists labels like "Profile 7"; the
        /// chosen number is parsed back and padded to the file-style name "p_r_0007".
        /// </summary>
        public async void OnProfileSwitch()
        {
            if (!_measuring)
            {
                if (_profileCount > 1)
                {
                    try
                    {
                        // Generate a list of profiles for this project
                        string[] profiles = _projectService.GetCurrentProject().Profiles.Select(p => "Profile " + p.ProfileNumber.ToString()).ToArray();

                        string selection = await Application.Current.MainPage.DisplayActionSheet("Select Profile", AppResources.Cancel, null, profiles);
                        // A dismissed sheet returns null and the cancel button returns its label;
                        // both leave the current profile.
                        if (selection != AppResources.Cancel && selection != null)
                        {
                            _loadingDialogCancelled = false;
                            string title = AppResources.Loadingprofile;
                            _loadingDialog = UserDialogs.Instance.Loading(title);
                            _loadingDialog.Show();
                            DateTime loadingStarted = DateTime.UtcNow;
                            string profileName = "p_r_" + Convert.ToInt32(selection.Replace("Profile ", "")).ToString("0000");

                            await Task.Run(() =>
                            {
                                // Needs to be ensured that the call is not blocking the Main Thread
                                SwitchProfile(profileName);
                            });

                            // If loading took under a second, the dialog stays up another 500 ms
                            // before it is hidden.
                            if (loadingStarted.AddMilliseconds(1000) > DateTime.UtcNow)
                            {
                                await Task.Delay(500);
                            }

                            RefreshCanvasAfterUserInteraction(true);
                            _loadingDialog.Hide();
                            // Marks the dialog as closed; the catch block hides it only while this
                            // flag is false.
                            _loadingDialogCancelled = true;
                        }
                    }
                    catch (Exception)
                    {
                        // Any failure closes a still-open dialog; the exception itself is not
                        // logged.
                        if (!_loadingDialogCancelled)
                        {
                            _loadingDialog.Hide();
                        }
                    }
                }
                else if (_profileCount == 1)
                {
                    _toaster.LongAlert(AppResources.OneProfileInProj);
                }
            }
            else
            {
                _toaster.LongAlert(AppResources.ProfileToggleDuringMeasurement);
            }
        }

        /// <summary>
        /// Waits 50 ms before setting the gain slider thumb colour.
        /// </summary>
        public async Task InitLinearGainThumbColorCommand()
        {
            await Task.Delay(50);
            InitLinearGainThumbColor();
        }

        /// <summary>
        /// Opening or closing the velocity panel always turns hyperbola fitting off.
        /// </summary>
        public void OnVelocityValueCommand()
        {
            _hyperbolaFittingStatus = false;
            HyperbolaFittingSettingsPanel.Visible = !HyperbolaFittingSettingsPanel.Visible;
            RefreshCanvasAfterUserInteraction(false);
        }

        /// <summary>
        /// Shows a summary of the current profile and deletes it only after two confirmations. It
        /// is refused while measuring, and Measuring is checked again after the first dialog in
        /// case a measurement started meanwhile. If profile info was never loaded, it first
        /// switches to the project's last profile without reloading traces.
        /// </summary>
        public async void OnProfileDelete()
        {
            if (Measuring)
            {
                _toaster.LongAlert(AppResources.ProfileInfoDuringMeas);
                return;
            }
            if (!_profileInfoUpdated)
            {
                ProjectInfo project = _projectService.GetCurrentProject();
                string profileName = project.Profiles.Count > 0 ? project.Profiles.Last().Name : "";
                SwitchProfile(profileName, false);
            }
            ProfileInfo currentProfile = _projectService.CurrentProfile;
            if (currentProfile == null)
            {
                _toaster.LongAlert(AppResources.NoProfileForProj);
                return;
            }

            string info = "Antenna: " + (string.IsNullOrEmpty(currentProfile.radFile.ANTENNAS) ? "?" : currentProfile.radFile.ANTENNAS);
            string trigType = "Trig Type: ";
            string trigInt = "Trig Interval: ";
            string length = "";
            string samplesLine = "Samples: " + currentProfile.Samples.ToString() + Environment.NewLine;
            // A MeasuredDate equal to DateTime(0) is shown as "---".
            string measured = "Measured: " + (currentProfile.MeasuredDate != new DateTime(0) ? DateTimeUtilities.ToLocalTimeString(currentProfile.MeasuredDate) : "---") + Environment.NewLine;

            double interval = currentProfile.GetTriggerInterval();
            switch (currentProfile.GetTriggerSetting())
            {
                case TriggerSetting.Time:
                    trigType += "Time";
                    trigInt = trigInt + interval.ToString("0.0") + " s";
                    // Length is the highest trace number times the interval, e.g. 200 traces at
                    // 0.5 s give "100.0 s (200 traces)".
                    length = "Length: " + ((float)_traceStore.HighestCurrentTraceNumber * interval).ToString("0.0") + " s (" + _traceStore.HighestCurrentTraceNumber.ToString() + " traces)";
                    break;
                case TriggerSetting.Distance:
                    trigType += "Distance";
                    // The distance interval is shown in centimetres and the length in metres, e.g.
                    // 0.05 shows as "5.0 cm", and 400 traces show as "20.0 m".
                    trigInt = trigInt + (interval * 100).ToString("0.0") + " cm";
                    length = "Length: " + ((float)_traceStore.HighestCurrentTraceNumber * interval).ToString("0.0") + " m (" + _traceStore.HighestCurrentTraceNumber.ToString() + " traces)";
                    break;
                case TriggerSetting.Manual:
                    trigType += "Manual";
                    trigInt += "--";
                    length = string.Format(AppResources.ManualLength, _traceStore.HighestCurrentTraceNumber.ToString());
                    break;
                // An unknown setting leaves the trigger type label without a value.
                default:
                    trigInt += AppResources.Unknown;
                    break;
            }

            info += Environment.NewLine;
            trigType += Environment.NewLine;
            trigInt += Environment.NewLine;
            length += Environment.NewLine;

            string message = info + trigType + trigInt + samplesLine + length + measured;

            string title = "Delete profile  - Profile " + _projectService.CurrentProfile.Name + "?";

            if (await UserDialogs.Instance.ConfirmAsync(message, title, AppResources.Delete, AppResources.Cancel) && !Measuring)
            {
                if (await UserDialogs.Instance.ConfirmAsync(AppResources.ProfileDataLostForever, title, AppResources.OK, AppResources.Cancel))
                {
                    DeleteCurrentProfile();
                }
            }
        }

        /// <summary>
        /// Builds the file path as project folder plus profile name plus ".rd7" and deletes it
        /// through the project service. It then clears hyperbola detections for the profile id and
        /// redraws the map. SwitchProfile with an empty name falls back to the profile numbered
        /// LastProfileNumber, or to empty-project settings when none remain.
        /// </summary>
        private void DeleteCurrentProfile()
        {
            string profilePath = System.IO.Path.Combine(_projectService.GetCurrentProject().ProjectFolderPath, _projectService.CurrentProfile.Name) + ".rd7";

            _projectService.DeleteProfile(profilePath);
            string profileId = GetProfileIdString();
            _hyperbolaDetectionService.ResetDetectionsByProfileId(profileId);
            _map.RedrawProject();
            SwitchProfile("");
        }

        /// <summary>
        /// Handles a profile picked on the map; the payload is read as a Map.Profile, and the pick
        /// is ignored while measuring.
        /// </summary>
        public void SelectProfile(JObject data)
        {
            if (_measuring)
            {
                return;
            }

            string profileId = data.ToObject<Map.Profile>().ProfileId;
            SelectAndPanToProfile(profileId);
        }

        /// <summary>
        /// Handles a marker picked on the map and is ignored while measuring. An empty MarkerId
        /// deselects. Ids starting with "S" are looked up by MrkFileId in the surface list and all
        /// others in the object list. The profile is switched first, without panning.
        /// </summary>
        public void SetSelectedMarker(JObject data)
        {
            if (_measuring)
            {
                return;
            }

            Map.Marker marker = data.ToObject<Map.Marker>();
            if (marker.MarkerId != "")
            {
                SelectAndPanToProfile(marker.ProfileId, false);
                Marker fileMarker = (marker.MarkerId.StartsWith("S")) ? SurfaceMarkerBufferList.FirstOrDefault(m => m.MrkFileId == marker.MarkerId) : ObjectMarkerBufferList.FirstOrDefault(m => m.MrkFileId == marker.MarkerId);
                SelectMarker(fileMarker, null);
            }
            else
            {
                DeselectMarker();
            }
        }

        /// <summary>
        /// Ids are compared as strings. Nothing happens when the id is already current, and an
        /// unknown id only logs a warning. After the switch, the map pans to the middle trace,
        /// clamped to at least 1; for example, 301 traces pan to 150, and 1 trace pans to 1.
        /// </summary>
        private void SelectAndPanToProfile(string profileId, bool panToProfile = true)
        {
            ProfileInfo profile = _projectService.CurrentProfile;

            string profileIdStr = profile.Id.ToString();

            if (profileId == profileIdStr)
            {
                return;
            }

            ProfileInfo newProfile = _projectService.GetCurrentProject().Profiles?.FirstOrDefault(p => p.Id.ToString() == profileId);
            if (newProfile == null)
            {
                ActorSystem.Log(SEVERITY.Warn, "Select profile failed for Id: " + profileId);
                return;
            }

            _loadingDialog = UserDialogs.Instance.Loading("Loading profile ..\n\n");
            _loadingDialog.Show();

            SwitchProfile(newProfile.Name);

            _loadingDialog.Hide();
            profile = _projectService.CurrentProfile;
            if (_mapInitated && panToProfile)
            {
                _map.PanToPosition(profile.Id.ToString(), Math.Max((int)(profile.Traces / 2.0), 1));
            }
        }

        /// <summary>
        /// The status-bar text depends on both the profile number and the total profile count.
        /// </summary>
        private void SetProfileName(int profileNumber)
        {
            ProfileName = ProfileNameHelper.GetProfileNumberStatusBar(profileNumber, _profileCount);
        }

        /// <summary>
        /// Makes switchProfileName the current profile and reloads what the page shows. It first
        /// closes the marker slideout, the annotation preview and the fitting panel, and drops the
        /// selected marker. A changed project name triggers a one-time setup of velocity limits and
        /// annotations. With clearTraceStore false, the traces, bitmap and markers stay as loaded,
        /// and only the view number, name, canvas and map selection update. Any exception is logged
        /// and resets the view number to 0.
        /// </summary>
        public void SwitchProfile(string switchProfileName, bool clearTraceStore = true)
        {
            // Gives the view number a value even for an empty project; it is replaced by the
            // current profile's number when one exists.
            int profileNumber = _projectService.GetLastProfileNumber(ProfileDirection.Random);
            _viewProfileNumber = profileNumber;

            ShowMarkerMenuSlideout(false);
            _annotationsService.SetPreviewState(false);

            HyperbolaFittingSettingsPanel.Visible = false;
            _hyperbolaFittingStatus = false;

            DeselectMarker();
            _checkingGainUpdate = false;
            try
            {
                if (_prevProjectName != ProjectName)
                {
                    _prevProjectName = ProjectName;
                    SetMinMaxVelocitySettings();
                    _annotationsService.SetupNewProject();
                }

                TemplateMarkerSet presets = _projectService.GetCurrentTemplateMarkerSet();
                MarkerColors = presets.TemplateMarkerTypes.ToList();
                MarkerColor = MarkerColors.First();

                ProjectInfo projectInfo = _projectService.GetCurrentProject();
                _profileCount = projectInfo.Profiles.Count;
                if (_profileCount <= 0)
                {
                    SetEmtpyProjectSettings();
                }
                else
                {
                    // An empty name, or one the service rejects, falls back to LastProfileNumber
                    // padded to four digits, e.g. 12 becomes "p_r_0012".
                    if (switchProfileName == "" || !_projectService.SetCurrentProfile(switchProfileName))
                    {
                        switchProfileName = "p_r_" + $"{LastProfileNumber:D4}";
                        _projectService.SetCurrentProfile(switchProfileName);
                    }
                    _viewProfileNumber = _projectService.CurrentProfile.ProfileNumber;
                    _annotationsService.RefreshAnnotationThumbnails();
                    foreach (MsgLog log in Rd7FileActor.CheckProfileConsistency(Path.Combine(_projectService.GetCurrentProject().ProjectFolderPath, _projectService.CurrentProfile.Name)))
                    {
                        ActorSystem.Log(log.Severity, log.Message);
                    }
                    UpdateHorizontalAxis();
                    if (_lastProfilePath != _projectService.CurrentProfile.ProfilePath & clearTraceStore)
                    {
                        _traceStore.Clear();
                    }
                    // Order matters: ReadTracesFromFile reads CurrentProfile's path and trace
                    // count, so the profile must be set first. LoadMarkersForProfile reads
                    // _viewProfileNumber, which was set above, and the bitmap is sized to the
                    // profile's traces and samples.
                    if (clearTraceStore)
                    {
                        _traceStore.Clear();
                        ReadTracesFromFile(_traceStore, _projectService.CurrentProfile.Samples);
                        _lastProfilePath = _projectService.CurrentProfile.ProfilePath;
                        _lastTraceNum = (uint)_projectService.CurrentProfile.Traces;
                        _bitmapService.ResetBitmap(_projectService.CurrentProfile.Traces, _projectService.CurrentProfile.Samples, true, true);
                        LoadMarkersForProfile();
                        Samples = (uint)_projectService.CurrentProfile.Samples;
                    }
                }
                // Move-marker state is reset on every full reload, including one for an empty
                // project.
                if (clearTraceStore)
                {
                    _moveMarker = new Marker();
                    _moveMarkerStatus = false;
                }
                SetProfileName(_viewProfileNumber);

                // Tells OnProfileDelete that profile info is loaded, so it need not switch again.
                _profileInfoUpdated = true;

                RefreshCanvasAfterUserInteraction(true);

                // The map highlight is applied only after the map is initialised; InitMapAsync
                // applies it itself when the map finishes loading.
                if (_mapInitated && _projectService.CurrentProfile != null)
                {
                    string profileIdStr = _projectService.CurrentProfile.Id.ToString();
                    _map.SetSelectedProfile(profileIdStr);
                }
            }
            catch (Exception ex)
            {
                _viewProfileNumber = 0;
                ActorSystem.Log(SEVERITY.Error, $"SwitchProfile: Unexpected exception: {ex.ToString()}");
            }
        }

        /// <summary>
        /// Selection index 0 uses the metric velocity range; any other index uses the imperial one.
        /// </summary>
        private void SetMinMaxVelocitySettings()
        {
            if (_measurementSettings.MeasurementUnitsSelectionIndex == 0)
            {
                SliderMinVelocity = Constants.MIN_VELOCITY_METRIC;
                SliderMaxVelocity = Constants.MAX_VELOCITY_METRIC;
            }
            else
            {
                SliderMinVelocity = Constants.MIN_VELOCITY_IMPERIAL;
                SliderMaxVelocity = Constants.MAX_VELOCITY_IMPERIAL;
            }
        }

        /// <summary>
        /// Clears all marker lists, the marker position map and the trace store, and sizes the
        /// bitmap to 0 by 0, so nothing from the previous project remains drawn.
        /// </summary>
        private void SetEmtpyProjectSettings()
        {
            int profileNumber = _projectService.GetLastProfileNumber(ProfileDirection.Random);
            _viewProfileNumber = profileNumber;

            _lastTraceNum = 0xFFFFFFFF;
            _objectMarkerBufferList.Clear();
            _surfaceMarkerBufferList.Clear();
            _combinedMarkerBufferList.Clear();
            _traceStore.Clear();
            _isMarkerAtPos.Clear();
            _bitmapService.ResetBitmap(0, 0, true, true);
        }

        /// <summary>
        /// A null marker list is treated as empty. Markers whose origin string is the user-object
        /// value go to the object list; all others go to the surface list with Sample forced to 0
        /// on the source marker before it is copied. The combined list is rebuilt as a new list,
        /// objects first and then surfaces.
        /// </summary>
        private void LoadMarkersForProfile()
        {
            List<Marker> profileMarkers = _projectService.GetMarkers(_viewProfileNumber);
            if (profileMarkers == null)
            {
                profileMarkers = new List<Marker>();
            }
            _objectMarkerBufferList.Clear();
            _surfaceMarkerBufferList.Clear();
            _combinedMarkerBufferList.Clear();
            _isMarkerAtPos.Clear();
            foreach (Marker marker in profileMarkers)
            {
                if (marker.MarkerOrigin == MarkerOriginType.MARKERFILE_USER_OBJECT.ToString())
                {
                    _objectMarkerBufferList.Add(Marker.CopyMarker(marker));
                }
                else
                {
                    marker.Sample = 0;
                    _surfaceMarkerBufferList.Add(Marker.CopyMarker(marker));
                }
            }
            _combinedMarkerBufferList = _objectMarkerBufferList.Concat(_surfaceMarkerBufferList).ToList();
        }

        /// <summary>
        /// Reads the current profile's file as 4-byte integers per sample and adds one Trace per
        /// whole trace, numbered from 1. The buffer is the smaller of the file length and samples ×
        /// 4 × Traces. With 512 samples and 100 traces, a trace is 2048 bytes; a 102500-byte file
        /// yields 50 traces, and the partial tail is ignored. An exception is logged and leaves
        /// whatever traces were already added.
        /// </summary>
        private void ReadTracesFromFile(IDataStoreService traceStore, int samples)
        {
            try
            {
                using (FileStream fileStream = File.Open(_projectService.CurrentProfile.ProfilePath, FileMode.Open))
                {
                    int sizeOfTraceVal = 4;
                    int nrOfTraces = _projectService.CurrentProfile.Traces;
                    int sizeOfTrace = samples * sizeOfTraceVal;
                    long sizeOfFile = fileStream.Length;
                    long bufferSize = sizeOfFile > sizeOfTrace * nrOfTraces ? sizeOfTrace * nrOfTraces : sizeOfFile;
                    byte[] data = new byte[bufferSize];
                    int[] arr32 = new int[samples];
                    if (fileStream.CanRead)
                    {
                        fileStream.Read(data, 0, (int)bufferSize);
                        for (int i = 0; i < bufferSize / sizeOfTrace; i++)
                        {
                            Buffer.BlockCopy(data, i * sizeOfTrace, arr32, 0, sizeOfTrace);
                            Models.Trace trace = new Models.Trace((uint)(i + 1), arr32, (uint)_projectService.CurrentProfile.Samples);
                            traceStore.AddItem(trace);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ActorSystem.Log(SEVERITY.Error, $"ReadRd7File: ReadProfile Unexpected exception: {ex}");
            }
        }

        /// <summary>
        /// Switches to an empty name, then clears the remembered project name and profile path, so
        /// the next SwitchProfile treats the project as new. It also stores the project id, name
        /// and a 2D project type in Preferences.
        /// </summary>
        public void ClearProject()
        {
            _viewProfileNumber = 0;
            SwitchProfile("");
            _prevProjectName = "";
            _lastProfilePath = "";
            string projId = _projectService.GetProjectId();
            Preferences.Set("CURRENTPROJECID", projId);
            Preferences.Set("CURRENTPROJECTNAME", ProjectName);
            Preferences.Set("CURRENTPROJECTTYPE", ProjectType.Project2D.ToString());
            RefreshCanvasAfterUserInteraction(true);
        }

        /// <summary>
        /// Acts only when the trigger selection index is 2. It sends the trigger key during a
        /// measurement and otherwise shows a notice.
        /// </summary>
        public void DoTrigCommand()
        {
            if (_measurementSettings.TriggerSelectionIndex == 2)
            {
                if (Measuring)
                {
                    _antenna.DoTrigKey();
                }
                else
                {
                    _toaster.LongAlert(AppResources.MeasTrigKey);
                }
            }
        }

        /// <summary>
        /// Rebuilds the web view on every appearance and refreshes velocity and display settings.
        /// Only while measuring does it update the bitmap from received traces, rerender, pan to
        /// the right edge and restart the detection cycle.
        /// </summary>
        public void OnAppearing()
        {
            SetupHybridWebView();

            ShowAllAnnotations = false;
            UpdateSliderVelocity();
            UpdateDisplaySettings();

            if (!Measuring) return;
            _bitmapService.OnTraceRecevied();
            _bitmapService.UpdateBitmap();
            TriggerCanvasRerender();
            _bitmapService.PanToRightEdge();
            StartDetectCycle(false, false);
            return;
        }

        /// <summary>
        /// Resets the map flags, and unhooks InitMapAsync from any previous web view before
        /// replacing it, so only the new view triggers map setup. The token service callback stores
        /// the token; only when the project has a geo reference does it pan there and enable
        /// Mapbox.
        /// </summary>
        private void SetupHybridWebView()
        {
            _mapInitated = false;
            _panToFirstPosition = true;

            if (HybridWebView != null)
            {
                HybridWebView.Navigated -= InitMapAsync;
            }

            HybridWebView = new HybridWebView
            {
                Uri = "index.html",
                Context = this
            };
            HybridWebView.Navigated += InitMapAsync;

            _map = new MeasurementMap(HybridWebView, ActorSystem);

            _mapboxTokenService = new RalroNex.Services.MapboxTokenService(
                "https://maptokens.example/api/v0/", 
                "YOUR_API_KEY", 
                delegate(string token)
            {
                _mapboxToken = token;
                GeoReference geo = GetProjectGeoReference();
                if (geo != null)
                {
                    _map.PanToPosition(geo.ToGpsPoint());
                    InitMapbox(); 
                }
            });
        }
        /// <summary>
        /// Does nothing until a non-empty token has been received.
        /// </summary>
        private void InitMapbox()
        {
            if (String.IsNullOrEmpty(_mapboxToken)) return;
            _map.SetupMapbox(_mapboxToken);
            _mapboxInitialized = true;
        }
        /// <summary>
        /// Runs when the web view finishes navigating and ignores failed navigation. It sets up and
        /// draws the map, zooms to the project, marks the map initialised and highlights the
        /// current profile, then requests the token whose callback continues in SetupHybridWebView.
        /// Any failure is logged as a warning.
        /// </summary>
        private async void InitMapAsync(object sender, WebNavigatedEventArgs args)
        {
            if (args.Result != WebNavigationResult.Success)
            {
                return;
            }

            try
            {
                _map.SetupMap();
                _map.RedrawProject();
                _map.ZoomToProject();
                _mapInitated = true;
                if (_projectService.CurrentProfile != null)
                {
                    string profileIdStr = _projectService.CurrentProfile.Id.ToString();
                    _map.SetSelectedProfile(profileIdStr);
                }
                await _mapboxTokenService.GetMapboxAccessToken();
            }
            catch (Exception ex)
            {
                ActorSystem.Log(SEVERITY.Warn, "Fetch mapbox token failed " + ex.Message);
            }
        }
    }
}
