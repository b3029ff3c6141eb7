/*
 * Drives the start and stop of a radar measurement from one toggle command, and handles a few
 * canvas gestures and setting adjustments. A start press runs a chain of checks, each of which can
 * show a dialog and set a cancel flag. It then opens a new profile in the project service and
 * tells the antenna to start. A stop press waits for a position and for the antenna connection,
 * asks the antenna to stop with sync, downloads missed traces in batches, sends the final stop,
 * then post-processes and reloads the project. The fields _stopInProgress, _clickedStop,
 * Measuring, _loadingDialog and _loadingDialogCancelled carry state between presses and between
 * the polling loops.
 */
using System;
using System.Threading.Tasks;
using Xamarin.Forms.Internals;
using System.Diagnostics.CodeAnalysis;
using Xamarin.Forms;
using Xamarin.Essentials;
using System.Linq;
using Acr.UserDialogs;
using RalroNex.Models;
using RalroNex.Models.Enums;
using RalroNex.Messages;
using RalroNex.ViewModels.Interfaces;
using RalroNex.Interfaces;
using RalroNex.Services.Utils;
using RalroNex.Services.Messages;
using RalroNex.Models.UserInteraction;
using RalroNex.Resx;
using SkiaSharp;
using static GXDevice.Models.Device;
using RalroNex.Services;

namespace RalroNex.ViewModels
{
    public partial class GxPageViewModel : BaseViewModel, IGxPageViewModel
    {

        /// <summary>
        /// Chooses the start or stop path from the Measuring flag. Presses during a running stop or
        /// a pending status are absorbed before either path runs. The early returns skip the canvas
        /// refresh at the end, so branches that need a redraw call
        /// RefreshCanvasAfterUserInteraction themselves.
        /// </summary>
        private async Task StartOrStopMeasurement()
        {
            try
            {
                // _stopInProgress is set when the stop procedure begins. It is cleared when that
                // procedure finishes, is declined at its voice dialog, or throws. A press while
                // the awaited stop is still running is therefore only logged.
                if (_stopInProgress == true)
                {
                    ActorSystem.Log(SEVERITY.Warn, "Start pressed but not yet stopped");
                    return;
                }

                // While the status is pending, presses are only counted. Starting from zero,
                // presses one to six just increment the counter. The seventh makes it 7, which
                // exceeds 6 and forces the stop.
                if (Status == Status.Pending)
                {
                    ActorSystem.Log(SEVERITY.Info, $"Status in pending state, pressed stop button {_clickedStop} times");
                    _clickedStop++;
                    if (_clickedStop > 6)
                    {
                        ActorSystem.Log(SEVERITY.Warn, "User forced stop of measurement ...");
                        // The forced stop hides and disposes any open loading dialog and sends the
                        // sync stop and the stop command to the antenna. It then resets the
                        // counter, so another seven pending presses are needed to force again.
                        if (_loadingDialog?.IsShowing == true) _loadingDialog.Hide();
                        _loadingDialog?.Dispose();
                        _antenna.SetSyncStop();
                        _antenna.StopMeasuring(0);
                        _clickedStop = 0;
                    }
                    return;
                }

                ActorSystem.Log(SEVERITY.Info, $"MeasuringCmd: Stop measurement finalized");
                // UpdateStatus(true) is called before either path. Each start branch that gives up
                // before the start logic calls UpdateStatus(false) to undo it.
                UpdateStatus(true);

                if (Measuring == false)
                {
                    // A start while the antenna is disconnected is refused before any dialog. The
                    // canvas is redrawn here because this return skips the refresh at the end.
                    if (_antennaStatus.Connected == false)
                    {
                        ActorSystem.Log(SEVERITY.Warn, "Start pressed but no _antennaStatus.Connected=false, ignoring start press");
                        UpdateStatus(false);
                        RefreshCanvasAfterUserInteraction(true);
                        return;
                    }

                    // Each existing profile in the current project must have been recorded with
                    // the positioning type now selected; one mismatch blocks the start. A project
                    // with no profiles passes, because Any returns false on an empty sequence.
                    if (
                        _projectService.GetCurrentProject().Profiles
                            .Any(x => x.radFile.POSITION_TYPE != (int) Globals.PositioningSetting))
                    {
                        ActorSystem.Log(SEVERITY.Warn,
                            "Pressed start but no invalid positioning, ignoring start press");
                        UpdateStatus(false);
                        _toaster.LongAlert("Mixing positioning types in a project is not allowed. To use " +
                                           Globals.PositioningSetting +
                                           " create a new project.");
                        return;
                    }

                    // A running voice annotation has to end before measuring. When recording, the
                    // user must confirm, and declining leaves the measurement unstarted. After
                    // confirmation RecordAudio is awaited before StopAudio is called.
                    if (_annotationInProgress)
                    {
                        if (Recording)
                        {
                            var stopVoiceConfig = new ConfirmConfig
                            {
                                Title = AppResources.StartMeasurementQuestion,
                                OkText = AppResources.OK,
                                CancelText = AppResources.Cancel
                            };
                            stopVoiceConfig.Message = AppResources.StopVoiceToStartMeasurement;
                            var stopVoiceConfirmed = await UserDialogs.Instance.ConfirmAsync(stopVoiceConfig);
                            if (stopVoiceConfirmed == false)
                            {
                                UpdateStatus(false);
                                RefreshCanvasAfterUserInteraction(true);
                                return;
                            }

                            await RecordAudio();
                        }

                        _annotationsService.StopAudio();
                    }

                    // Measuring is set before the checks run. Each path below that sets
                    // cancelStart relies on the reset at the end of the start branch, and a failed
                    // StartMeasuring clears it itself.
                    Measuring = true;
                    bool cancelStart = false;
                    // One dialog config is shared by the blocking checks, and each check only
                    // replaces Message. The returned answer is not used: a failing check always
                    // sets cancelStart. Each later check tests !cancelStart, so only the first
                    // failing check shows its dialog.
                    var header = AppResources.MeasurementCannotBeStarted;
                    var confirmConfig = new ConfirmConfig
                    {
                        Title = header,
                        OkText = AppResources.OK,
                        CancelText = ""
                    };

                    // This check is not gated by cancelStart because it comes first. When the
                    // global flag is set, the start is refused whatever the user presses.
                    if (Globals.InvalidUSABoardFWMessageDisplayed)
                    {
                        confirmConfig.Message = AppResources.UpdatedAntennaRestart;
                        await UserDialogs.Instance.ConfirmAsync(confirmConfig);
                        cancelStart = true;
                    }

                    // For an unsupported antenna model the stored user security level decides. At
                    // level 1 or higher only a toast is shown and the start continues. Below 1,
                    // including the default 0 when nothing is stored, the start is refused.
                    if (!cancelStart && AntennaModels.IsAntennaModelSupported(AntennaModel) != true)
                    {
                        var securityLevel = Preferences.Get("USERSECURITYLEVEL", 0);
                        if (securityLevel >= 1)
                        {
                            //In highest security level we allow user to start measurement on unknow model.
                            _toaster.LongAlert(AntennaModel + AppResources.NotKnownByApp);
                        }
                        else
                        {
                            confirmConfig.Message = AntennaModel + " " + AppResources.NotSupportedCannotBeStarted;
                            await UserDialogs.Instance.ConfirmAsync(confirmConfig);
                            cancelStart = true;
                        }
                    }

                    // The trigger selection index is read once and reused by the GD, external GNSS
                    // and total station checks below.
                    int trigger = _measurementSettings.TriggerSelectionIndex;
                    // GD antennas refuse trigger index 1, and then accept only positioning index 0
                    // or 1.
                    if (!cancelStart && AntennaModelCode == (uint) AntennaModels.AntennaModelType.GD)
                    {
                        if (trigger == 1)
                        {
                            confirmConfig.Message = AntennaModel + " " + AppResources.OnlyTimeAllowed;
                            await UserDialogs.Instance.ConfirmAsync(confirmConfig);
                            cancelStart = true;
                        }

                        //Positioning.. then allowed options is: 0-Internal/ 1-None
                        if (!cancelStart && _measurementSettings.PositioningSelectionIndex != 0 &&
                            _measurementSettings.PositioningSelectionIndex != 1)
                        {
                            confirmConfig.Message = string.Format(AppResources.OnlyInternalOrNone, AntennaModel);
                            await UserDialogs.Instance.ConfirmAsync(confirmConfig);
                            cancelStart = true;
                        }
                    }

                    // Bluetooth-based positioning needs the Bluetooth service connected at start.
                    // The message names the external RTK receiver for external GNSS and the total
                    // station otherwise.
                    if (!cancelStart && Globals.IsBluetoothUsed())
                    {
                        if (!DependencyService.Get<IBluetoothService>().IsConnected())
                        {
                            string positioning = Globals.PositioningSetting == PositioningSettingType.ExernalGnss
                                ? AppResources.ExternalRTK
                                : AppResources.ExternalTotalStation;
                            positioning = positioning + " " + AppResources.BTDeviceNotConenctedx;
                            confirmConfig.Message = positioning;

                            await UserDialogs.Instance.ConfirmAsync(confirmConfig);
                            cancelStart = true;
                        }
                    }

                    bool ppsUsed = false;

                    // For external GNSS the start needs either PPS or trigger index 1. PPS mode
                    // comes from the global setting, but is forced on when EnablePpsMode accepts
                    // the antenna's model code, type and firmware. It is used only if the model
                    // also has PPS trace support.
                    if (!cancelStart && Globals.PositioningSetting == PositioningSettingType.ExernalGnss)
                    {
                        bool ppsMode = Globals.PPSMode;
                        if (AntennaModels.EnablePpsMode(AntennaModelCode, AntennaType, AntennaFirmware))
                        {
                            ppsMode = true;
                        }

                        bool hasPpsTraceSupport = AntennaModels.HasPpsTraceSupport(AntennaModel);
                        ActorSystem.Log(SEVERITY.Info,
                            $"GxPageViewModel(): PPS check ppsMode:{ppsMode} Globals.PPSMode:{Globals.PPSMode} hasPpsTraceSuppport:{hasPpsTraceSupport} Globals.InternalGnssLockStatus:{Globals.InternalGnssLockStatus}");

                        if ((hasPpsTraceSupport) && (ppsMode == true))
                        {
                            ppsUsed = true;
                            // Without an internal GNSS lock the user may continue or cancel.
                            // Continuing keeps the start going but clears ppsUsed, so the new
                            // profile is added as not using PPS. Cancelling aborts the start.
                            if (Globals.InternalGnssLockStatus != ((uint) antennaSatStatus.LOCK_OK))
                            {

                                var configPps = new ConfirmConfig
                                {
                                    Title = AppResources.GPSLockNotPresent,
                                    OkText = AppResources.CONTINUE,
                                    CancelText = AppResources.Cancel
                                };
                                configPps.Message = AntennaModel + " " +AppResources.NoInternalLockYet;

                                var retPpsContinue =
                                    await UserDialogs.Instance.ConfirmAsync(configPps);
                                cancelStart = !retPpsContinue;
                                ppsUsed = false;
                                if (cancelStart == false)
                                {
                                    ActorSystem.Log(SEVERITY.Info,
                                        $"GxPageViewModel(): User accepted measuring without PPS since Internal GPS has no lock.");
                                }
                            }
                        }
                        else if (trigger != 1 && !ppsUsed)
                        {
                            //display Alert not supported with external RTK gps
                            confirmConfig.Message = AppResources.ExternalGPSOnlyWheelTrigger;
                            await UserDialogs.Instance.ConfirmAsync(confirmConfig);
                            cancelStart = true;
                        }
                    }

                    // A total station likewise requires trigger index 1.
                    if (!cancelStart && Globals.PositioningSetting == PositioningSettingType.TotalStation &&
                        trigger != 1)
                    {
                        confirmConfig.Message = AppResources.ExternalTotalStationWheelTrigger;
                        await UserDialogs.Instance.ConfirmAsync(confirmConfig);
                        cancelStart = true;
                    }

                    if (!cancelStart)
                    {
                        // The SD card status returned by the antenna decides the next step. A
                        // value of 0 is stored and the start continues. NotPresent or CannotWrite
                        // are stored, and the user chooses Yes to go on or Cancel to stop. Any
                        // other value is logged, not stored, and refuses the start.
                        var status = _antenna.SetSDCard(true);
                        switch (status)
                        {
                            case 0:
                            {
                                ActorSystem.Log(SEVERITY.Info, $"GxPageViewModel(): SDCardStatus check returned OK");
                                Globals.SDCardStatus = status;
                            }
                                break;
                            case (int) GXDevice.Models.Device.SDCardWarning.NotPresent:
                            case (int) GXDevice.Models.Device.SDCardWarning.CannotWrite:
                            {
                                ActorSystem.Log(SEVERITY.Warn,
                                    $"GxPageViewModel(): SDCardStatus check returned failure {status}");
                                Globals.SDCardStatus = status;
                                var config = new ConfirmConfig
                                {
                                    Title = AppResources.Storagememorywarning,
                                    Message = AppResources.AnntennaPersistantStorageFailed,
                                    OkText = AppResources.Yes,
                                    CancelText = AppResources.Cancel
                                };
                                var answer = await UserDialogs.Instance.ConfirmAsync(config);
                                cancelStart = !answer;

                            }
                                break;
                            default:
                                ActorSystem.Log(SEVERITY.Warn,
                                    $"GxPageViewModel(): SDCardStatus check return error {status}. Indicating something went wrong in user dialog.");
                                confirmConfig.Message = AppResources.SomethingWentWrongTryAgain;
                                await UserDialogs.Instance.ConfirmAsync(confirmConfig);
                                cancelStart = true;
                                break;
                        }
                    }

                    if (!cancelStart)
                    {
                        // Line adjustment is switched off and the stack reset with SetStack(0,
                        // true) on every start. A nonzero return only logs a warning, and the
                        // start continues.
                        ShowLineAdjustment = false;
                        Globals.LineAdjustment = false;
                        if (Cu4ComLib.SetStack(0, true) != 0)
                        {
                            ActorSystem.Log(SEVERITY.Warn, "MeasuringCmd: Failed to set autostack for normal measurement");
                        }

                        // Only security level exactly 1 offers the line adjustment popup. Level 2
                        // passes the model check above but skips this popup.
                        if (Preferences.Get("USERSECURITYLEVEL", 0) == 1)
                        {
                            // Stored values are four comma-separated integers in the order start,
                            // end, step, trace interval. A missing part throws when indexed, and a
                            // non-number throws in Convert.ToInt32. Both fall back to the defaults
                            // 500, 900, 25 and 50 in the catch below.
                            string setting = Preferences.Get("AUTOMATICLINEADJUSTMENTVALUES",
                                "500,900,25,50");
                            try
                            {
                                string[] settings = setting.Split(',');
                                LineAdjustmentStartValue = Convert.ToInt32(settings[0]);
                                LineAdjustmentEndValue = Convert.ToInt32(settings[1]);
                                LineAdjustmentStepValue = Convert.ToInt32(settings[2]);
                                LineAdjustmenTraceIntervalValue = Convert.ToInt32(settings[3]);
                            }
                            catch
                            {
                                LineAdjustmentStartValue = 500;
                                LineAdjustmentEndValue = 900;
                                LineAdjustmentStepValue = 25;
                                LineAdjustmenTraceIntervalValue = 50;
                            }

                            // The popup is pushed and its PopupClosedTask awaited, so the
                            // selection is read only once the page has closed.
                            Rg.Plugins.Popup.Pages.PopupPage page = new UserControls.PopupPages.LineAdjustmentPopupPage();

                            await Rg.Plugins.Popup.Services.PopupNavigation.Instance.PushAsync(page, true);

                            await ((UserControls.PopupPages.LineAdjustmentPopupPage) page).PopupClosedTask;

                            int option = ((UserControls.PopupPages.LineAdjustmentPopupPage) page).GetSelection();
                            // The four current property values are written back in the same
                            // comma-separated order they are read in, so the next start loads
                            // them.
                            setting = LineAdjustmentStartValue.ToString() + "," + LineAdjustmentEndValue.ToString() +
                                      "," + LineAdjustmentStepValue.ToString() + "," +
                                      LineAdjustmenTraceIntervalValue.ToString();
                            Preferences.Set("AUTOMATICLINEADJUSTMENTVALUES", setting);
                            // A selection of 0 leaves line adjustment off. Any positive selection
                            // turns it on and requests stack 8. A selection of 1 shows the manual
                            // line adjustment control. Any other positive value starts the
                            // automatic mode at the start value, with the next adjustment at trace
                            // 10.
                            if (option > 0)
                            {
                                Globals.LineAdjustment = true;
                                if (Cu4ComLib.SetStack(8, false) != 0)
                                {
                                    _toaster.LongAlert(AppResources.FailedToSetStack);
                                    ActorSystem.Log(SEVERITY.Warn,
                                            "MeasuringCmd: Failed to set stack 8 for line adjustment measurement");
                                }

                                if (option == 1)
                                {
                                    ShowLineAdjustment = true;
                                }
                                else
                                {
                                    _nextLineAdjustmentTraceNumber = 10;
                                    _lineAdjustmentAutoValue = _lineAdjustmentStartValue;
                                }
                            }
                        }
                    }

                    if (!cancelStart)
                    {
                        // UsePositioning is recomputed from the positioning setting on each start,
                        // so a previous choice to measure without positions does not carry over.
                        Globals.UsePositioning = false;
                        if (Globals.PositioningSetting != PositioningSettingType.None)
                        {
                            Globals.UsePositioning = true;

                            // Without a valid fix, the code polls the GNSS status every 100 ms
                            // behind a loading dialog. The loop ends on a valid position or when
                            // _loadingDialogCancelled becomes true; that flag is reset just before
                            // the dialog is shown.
                            if (!Globals.IsPositionValid(Globals.GnssStatus))
                            {
                                _loadingDialogCancelled = false;
                                _loadingDialog = UserDialogs.Instance.Loading(AppResources.NoValidPositionPleaseWait,
                                    CancelDialog, AppResources.Cancel);
                                _loadingDialog.Show();
                                while (!Globals.IsPositionValid(Globals.GnssStatus) && !_loadingDialogCancelled)
                                {
                                    await Task.Delay(100);
                                }

                                // After a cancel, positioning is turned off for this measurement
                                // and the user decides: OK measures without positions, Cancel
                                // aborts the start.
                                if (_loadingDialogCancelled)
                                {
                                    var config = new ConfirmConfig
                                    {
                                        Title = "Measure without collecting position ?",
                                        OkText = AppResources.OK,
                                        CancelText = AppResources.Cancel
                                    };
                                    config.Message = "Do you wish to measure without collecting positions\n\n";
                                    Globals.UsePositioning = false;

                                    var answer = await UserDialogs.Instance.ConfirmAsync(config);
                                    cancelStart = !answer;
                                }

                                //If cancel was requested then dont do anything as we already closed
                                if (!_loadingDialogCancelled)
                                {
                                    _loadingDialog.Hide();
                                }
                            }
                        }

                        if (!cancelStart)
                        {
                            // The connection is checked again because the awaited dialogs and
                            // waits above may take any length of time, during which the antenna
                            // can disconnect.
                            if (_antennaStatus.Connected)
                            {
                                //Remove 5 samples that are added internally in HW side since dont want to process remove them.
                                bool discardSingleTrace = Samples > _antennaProp.filesamples;
                                var lastProfileNumber = _projectService.GetLastProfileNumber(ProfileDirection.Random);
                                if (lastProfileNumber == 0)
                                {
                                    //First measurement in project zero level check if good
                                    _toaster.LongAlert(AppResources.VerifyZeroLevel);
                                }

                                //Clear the marker picture empty since this might cause issues currently taking this time to refactor and 
                                //control marker concept. Markers need to be cleaned up along with project change for current release
                                _markersPicture = null;
                                // The marker slideout is closed and the trace store cleared, so
                                // the new profile starts without traces or an open marker menu
                                // from the previous one.
                                ShowMarkerMenuSlideout(false);
                                _traceStore.Clear();
                                // The setting is in hundredths, for example 5 becomes 0.05. For
                                // non-metric units (inches) that value is then multiplied by 2.54.
                                Globals.DistanceInterval =
                                    Convert.ToDouble(_measurementSettings.DistanceInterval) / 100;
                                if (_measurementSettings.MeasurementUnitsSelectionIndex != 0)
                                {
                                    //Convert from inches to meters
                                    Globals.DistanceInterval *= 2.54f;
                                }

                                _lastTraceNum = UInt32.MaxValue;
                                // The new profile takes the number after the last one; for
                                // example, a last profile of 4 gives 5. _viewProfileNumber and
                                // _profileCount follow it, and SetProfileName shows it.
                                int currentProfileNumber = lastProfileNumber + 1;
                                _viewProfileNumber = currentProfileNumber;
                                _profileCount = _profileCount + 1;
                                SetProfileName(currentProfileNumber);

                                // Marker buffers, marker positions and the selected marker are all
                                // cleared for the new profile.
                                _objectMarkerBufferList.Clear();
                                _surfaceMarkerBufferList.Clear();
                                _combinedMarkerBufferList.Clear();
                                _isMarkerAtPos.Clear();
                                _selectedMarker = null;

                                // Samples is set to the antenna's file sample count, which also
                                // sizes the bitmap reset after a successful start.
                                Samples = _antennaProp.filesamples;
                                // The cursor line is turned on, and hyperbola fitting is switched
                                // off with its settings panel hidden. The cursor line is turned
                                // off again if the start fails, and again when the stop sync
                                // begins.
                                Globals.ShowCursorLine = true;
                                _hyperbolaFittingStatus = false;
                                HyperbolaFittingSettingsPanel.Visible = false;

                                // The same new profile id is given to the project service and to
                                // StartMeasuring, which ties the stored profile to the
                                // measurement. ppsUsed passes on the outcome of the PPS check
                                // above.
                                Guid profileId = Guid.NewGuid();
                                _projectService.AddNewProfile(profileId, ProfileDirection.Random, _antennaProp, ppsUsed);
                                UpdateHorizontalAxis();

                                // On success, the display settings and bitmap are refreshed after
                                // starting. On failure, the stop counter, wheel position and
                                // cursor line are reset, the profile count and shown name go back
                                // by one, Measuring is cleared, and a toast is shown.
                                if (_antenna.StartMeasuring(ProfileDirection.Random, profileId, currentProfileNumber, 0.0))
                                {
                                    UpdateDisplaySettings();

                                    //Reload after starting measurements since need to use new rad file settings for scalings
                                    _bitmapService.ResetBitmap(0, (int) Samples, discardSingleTrace);
                                    _bitmapService.SetZoomFromPreferences();
                                    ActorSystem.Log(SEVERITY.Info, $"Start measurement sent: " + GetMeasurementSettings());
                                }
                                else
                                {
                                    _clickedStop = 0;
                                    Globals.ShowCursorLine = false;
                                    _wheelPos = 0;

                                    // For example, if the new profile was 5, the name shown goes
                                    // back to 4 and _profileCount drops by one.
                                    int failedProfileNumber = currentProfileNumber - 1;
                                    _profileCount = _profileCount - 1;
                                    SetProfileName(failedProfileNumber);
                                    Measuring = false;
                                    _toaster.LongAlert(AppResources.FailedToStartMeasurement);
                                }
                            }
                            else
                            {
                                ActorSystem.Log(SEVERITY.Warn,
                                    $"Start pressed but no _antennaStatus.Connected=false, ignoring start press");
                                cancelStart = true;
                            }
                        }
                        else
                        {
                            ActorSystem.Log(SEVERITY.Warn,
                                "User cancelled measurement start due to no positioning available");
                            cancelStart = true;
                        }
                    }

                    //In case of cancel reset state
                    if (cancelStart)
                    {
                        Measuring = false;
                    }
                }
                else
                {
                    // The stop procedure finishes any voice recording and waits for a position and
                    // for the antenna connection. It then stops with sync and downloads missed
                    // traces, sends the stop, post-processes, and reloads the project.
                    ActorSystem.Log(SEVERITY.Info, $"MeasuringCmd: Stop button pressed. Enter stop  procedure:  " +  ProjectName + " - " +  ProfileName);
                    _stopInProgress = true;
                    // Declining to stop the voice recording aborts the stop and clears
                    // _stopInProgress, so the next press can try again.
                    if (_annotationInProgress)
                    {
                        if (Recording)
                        {
                            var stopVoiceConfig = new ConfirmConfig
                            {
                                Title = AppResources.Stopmeasurement,
                                OkText = AppResources.OK,
                                CancelText = AppResources.Cancel
                            };
                            stopVoiceConfig.Message = AppResources.StopMeasurementAndVoice;
                            var stopVoiceConfirmed = await UserDialogs.Instance.ConfirmAsync(stopVoiceConfig);
                            if (stopVoiceConfirmed == false)
                            {
                                UpdateStatus(false);
                                _stopInProgress = false;
                                return;
                            }

                            //IMPORTANT : Call recording after user confirm , since preference changed sets the text back
                            await RecordAudio();
                        }

                        _annotationsService.StopAudio();
                    }
                    //Use NMEAMessage only since thats the only info received which is common across all boards.. 
                    //if moving then wait for valid gps position..  only do this for gps based positioning
                    if (Globals.PositioningSetting != PositioningSettingType.None &&
                        !Globals.IsPositionValid(Globals.GnssStatus) && Globals.UsePositioning)
                    {
                        if ((Globals.PositioningSetting != PositioningSettingType.AntennaGnss) || (_antennaStatus.Connected == true))  //check if GPS is connected 
                        {
                            bool connected = true;
                            if (Globals.PositioningSetting == PositioningSettingType.ExernalGnss ||
                                Globals.PositioningSetting == PositioningSettingType.TotalStation)
                            {
                                if (!DependencyService.Get<IBluetoothService>().IsConnected())
                                    connected = false;
                            }

                            if (connected)
                            {

                                _loadingDialogCancelled = false;
                                _loadingDialog = UserDialogs.Instance.Loading(AppResources.NoValidPosition,
                                    CancelDialog, AppResources.Cancel);
                                _loadingDialog.Show();

                                while (!Globals.IsPositionValid(Globals.GnssStatus) && !_loadingDialogCancelled)
                                {
                                    await Task.Delay(100);
                                }

                                //If cancel was requested then dont do anything as we already closed
                                if (!_loadingDialogCancelled)
                                {
                                    _loadingDialog.Hide();
                                    _loadingDialog.Dispose();
                                }
                            }
                        }
                    }

                    //---- Check Connectivity if not connected !
                    _loadingDialogCancelled = false;
                    // If the antenna is disconnected, the code waits in 100 ms steps for the
                    // connection. Pressing Force stop ends the wait with the flag set, which skips
                    // the whole sync block and goes straight to sending the stop.
                    if (_antennaStatus.Connected == false)
                    {
                        _loadingDialogCancelled = false;
                        _loadingDialog = UserDialogs.Instance.Loading(
                            "Waiting for connection with antenna...\n\n",
                            CancelDialog, AppResources.Forcestop);
                        _loadingDialog.Show();
                        while (_antennaStatus.Connected == false && !_loadingDialogCancelled)
                        {
                            await Task.Delay(100);
                        }

                        if (!_loadingDialogCancelled)
                        {
                            _loadingDialog.Hide();
                            _loadingDialog.Dispose();
                        }
                    }
                    //---- Here Info Dialog !
                    if (!_loadingDialogCancelled)
                    {
                        //Set Sync to false an Exit Antenna-Thread if still data ?
                        _traceStore.IsSyncReady = false;
                        // IsSyncReady is cleared before asking the antenna to stop with sync, so
                        // the loop below waits for a fresh ready signal. Globals.SyncProcess stays
                        // true until the sync block ends.
                        ActorSystem.Log(SEVERITY.Info, $"MeasuringCmd: Call _antenna.SyncStopMeasuring()");
                        _antenna.SyncStopMeasuring();
                        Globals.SyncProcess = true;
                        //Disable possibility to change values !
                        //Disable - GPS-Info 
                        Globals.ShowCursorLine = false;
                        DateTime syncStopInitiated = DateTime.UtcNow;
                        int cntSyncStop = 0;
                        // _loadingDialog is nulled so that the loop creates its own dialog only
                        // when needed, and the cleanup below can tell whether one was shown.
                        _loadingDialog = null;
                        string syncMessage = "";
                        // The loop polls every 100 ms. Each time 2 seconds pass without sync
                        // ready, SyncStopMeasuring is sent again and cntSyncStop rises. The dialog
                        // first appears when the count reaches 3, roughly 6 seconds in. Its title
                        // follows the antenna connection state while the count is 3, 6, 9 and so
                        // on.
                        while (!_traceStore.IsSyncReady && !_loadingDialogCancelled)
                        {
                            await Task.Delay(100);
                            //Give 2 seconds for antenna to stop measuring and Initiate Sync. if its not able to do
                            //so within 2 seconds try again
                            if (syncStopInitiated.AddSeconds(2) < DateTime.UtcNow)
                            {
                                ActorSystem.Log(SEVERITY.Info, $"MeasuringCmd: Call _antenna.SyncStopMeasuring() retry#{cntSyncStop}");
                                _antenna.SyncStopMeasuring();
                                cntSyncStop++;
                                syncStopInitiated = DateTime.UtcNow;
                            }

                            // While the count stays at a multiple of 3, this runs on every 100 ms
                            // pass, so the title tracks each change in the connection state.
                            if (!_traceStore.IsSyncReady && cntSyncStop > 1 && ((cntSyncStop % 3) == 0))
                            {
                                if (_antennaStatus.Connected)
                                {
                                    syncMessage = AppResources.WaitingForSync;
                                    ActorSystem.Log(SEVERITY.Info, $"MeasuringCmd: Waiting for sync to initiate IsSyncReady is false and Connected");
                                }
                                else
                                {
                                    syncMessage = AppResources.WaitingForConnection;
                                    ActorSystem.Log(SEVERITY.Info, $"MeasuringCmd:  Waiting for sync to initiate and antenna connection lost ");
                                }

                                if (_loadingDialog == null)
                                {
                                    _loadingDialogCancelled = false;
                                    _loadingDialog = UserDialogs.Instance.Loading(
                                        syncMessage,
                                        CancelDialog, AppResources.Cancel);
                                    _loadingDialog.Show();
                                }
                                else
                                {
                                    _loadingDialog.Title = syncMessage;
                                }
                            }
                        }

                        // Cancelling through this dialog ends the loop with IsSyncReady still
                        // false, so the download is skipped and the stop is sent below.
                        if (_loadingDialog != null && !_loadingDialogCancelled)
                        {
                            _loadingDialog.Hide();
                            _loadingDialog.Dispose();
                        }

                        ActorSystem.Log(SEVERITY.Info, $"MeasuringCmd: SyncStopMeasuring IsSyncReady:{_traceStore.IsSyncReady}  cntSyncStop:{cntSyncStop}");
                        if (_traceStore.IsSyncReady)
                        {
                            // Create a list + array to avoid multiple iterations of the enumerable 
                            var missedTraces = _traceStore.GetMissedTraces().ToArray();
                            if (missedTraces?.Count() <= 0)
                            {
                                ActorSystem.Log(SEVERITY.Error,
                                    $"MeasuringCmd: Ignore call SyncMeasurement since {missedTraces?.Length} missedTraces");
                            }
                            else
                            {
                                Globals.SyncMissingTracesFound = false;
                                Globals.SyncSDCardReadFailure = false;

                                _missingBatches = missedTraces.GetMissedBatches();
                                _startAtBatch = 0;
                                bool traceDownloadCompleted = false;
                                // The download repeats until it is done. Completed ends the loop.
                                // Cancelled asks the user: Yes ends it with partial data, while No
                                // tries again. ExceptionThrown leaves the flag false, so the loop
                                // tries again. Before each retry, the missed traces are read again
                                // and their count is logged.
                                while (!traceDownloadCompleted)
                                {
                                    ActorSystem.Log(SEVERITY.Info,
                                        $"MeasuringCmd: Call SyncMeasurement for {missedTraces.Length} missedTraces");
                                    // Issue multiple repetitive  download attempt only if we 
                                    // receive traces which were not downloaded. If user chooses to abort then 
                                    // go with partial data download. 
                                    var response = await SyncMeasurement();
                                    switch (response)
                                    {
                                        case SyncResponse.Completed:
                                            ActorSystem.Log(SEVERITY.Info,
                                                "MeasuringCmd: Sync completed successfully");
                                            traceDownloadCompleted = true;
                                            break;
                                        case SyncResponse.Cancelled:
                                            // DisplayAlert returns true for Yes, which marks the
                                            // download as complete even though traces remain.
                                            traceDownloadCompleted = await Xamarin.Forms.Application.Current.MainPage
                                                .DisplayAlert(AppResources.SyncIncomplere,
                                                    AppResources.SureYouWantToCancelSync,
                                                    AppResources.Yes, AppResources.No);
                                            break;
                                        case SyncResponse.ExceptionThrown:
                                            // Handled above 
                                            break;
                                    }

                                    if (traceDownloadCompleted == false)
                                    {
                                        // Get Again Missed Traces
                                        // Create a list + array to avoid multiple iterations of the enumerable 
                                        missedTraces = _traceStore.GetMissedTraces().ToArray();
                                        ActorSystem.Log(SEVERITY.Info,
                                            $"MeasuringCmd: Call AGAIN SyncMeasurement for remaining {missedTraces.Length} missedTraces");
                                    }
                                }

                                //Inform user that we have found traces with incorrect marker
                                if (Globals.SyncMissingTracesFound)
                                {
                                    await Xamarin.Forms.Application.Current.MainPage
                                        .DisplayAlert(AppResources.Overspeedingoccurred,
                                            AppResources.CheckDataForMissingTraces,
                                            AppResources.OK);
                                }

                                if (Globals.SyncSDCardReadFailure)
                                {
                                    await Xamarin.Forms.Application.Current.MainPage.DisplayAlert(
                                        AppResources.SDCardFailureDuringSync,
                                        AppResources.SomeTracesNotRead,
                                        AppResources.OK);
                                }
                            }

                        }
                        else
                        {
                            ActorSystem.Log(SEVERITY.Warn,
                                "MeasuringCmd: SyncStopMeasuring failed. Sync cannot be done");
                        }

                        // SyncProcess is cleared whether or not the download ran or succeeded.
                        Globals.SyncProcess = false;
                    }

                    ActorSystem.Log(SEVERITY.Info, "MeasuringCmd: Now send stop measurement sent");
                    // The final stop is sent on every stop path that reaches here, including after
                    // a force-stopped connection wait or a failed sync. The stop counter and wheel
                    // position are reset with it.
                    _antenna.StopMeasuring(0);
                    _clickedStop = 0;
                    _wheelPos = 0;
                    ActorSystem.Log(SEVERITY.Info, "MeasuringCmd: Stop measurement sent");

                    //remember the state before measurement..
                    if (Globals.LineAdjustment)
                    {
                        if (Cu4ComLib.SetStack(0, true) != 0)
                        {
                            ActorSystem.Log(SEVERITY.Warn, "MeasuringCmd: Failed to set autostack after stop");
                        }
                    }

                    // GD600 and GD80 antennas always get progressive background removal, each with
                    // its own filter constants, followed by a redraw. ElCore450 gets it only when
                    // developer mode and the progressive background removal setting are both on.
                    if (AntennaModels.IsAntennaModel(AntennaModel, (uint) AntennaModels.AntennaModelType.GD, (uint) AntennaModels.GdType.GD600))
                    {
                        await ProgressiveBackgroundRemoval(Constants.GD600_BG_FILTERLENGTH, Constants.GD600_RAMPFILTER);
                        RefreshCanvasAfterUserInteraction(true);
                    }

                    if (AntennaModels.IsAntennaModel(AntennaModel, (uint) AntennaModels.AntennaModelType.GD, (uint) AntennaModels.GdType.GD80))
                    {
                        await ProgressiveBackgroundRemoval(Constants.GD80_BG_FILTERLENGTH, Constants.GD80_RAMPFILTER);
                        RefreshCanvasAfterUserInteraction(true);
                    }

                    if (Globals.DevelopersMode && Globals.ProgressiveBackgroundRemoval)
                    {
                        if (AntennaModels.IsAntennaModel(AntennaModel, (uint)AntennaModels.AntennaModelType.EasyLocatorCore, (uint)AntennaModels.ElCoreType.ElCore450))
                        {
                            await ProgressiveBackgroundRemoval(Constants.ELCORE450_BG_FILTERLENGTH, Constants.ELCORE450_RAMPFILTER);
                        }
                    }
                    // After a 100 ms pause, the project is reloaded before the map is redrawn and
                    // the current profile selected. The current profile's id is read after the
                    // reload completes.
                    await Task.Delay(100);
                    await _projectService.ReloadCurrentProjectAsync();
                    //Stop measurement finishes need to cleanly come back to main menu page. Currently we do not do so to 
                    //avoid issue with audio ( needs to be fixed with removing of static audio playback

                    _map.RedrawProject();
                    var currentProfileId = _projectService.CurrentProfile.Id.ToString();
                    _map.SetSelectedProfile(currentProfileId);

                    // Reload Profile Name 
                    SetProfileName(_viewProfileNumber);
                    _profileInfoUpdated = false;
                    // Zoom settings are saved and _stopInProgress cleared last, so further presses
                    // are only logged until all of the steps above have finished.
                    SaveZoomSettings();
                    _stopInProgress = false;
                    ActorSystem.Log(SEVERITY.Info, $"MeasuringCmd: Stop measurement finalized");
                }
            }
            catch (Exception ex)
            {
                ActorSystem.Log(SEVERITY.Error, "MeasuringCmd: Unexpected exception: " + ex.ToString());
                _stopInProgress = false;
            }

            // Reached after a normal finish or an exception, but not after the early returns
            // above.
            RefreshCanvasAfterUserInteraction(true);
        }

        /// <summary>
        /// Routes a canvas gesture to its handler by its runtime type: short press, move, pinch and
        /// release. Any other UserInteraction type falls through unhandled, but the canvas is
        /// refreshed in every case.
        /// </summary>
        private void UpdatedUserInteraction(UserInteraction ui)
        {
            switch (ui)
            {
                case ShortPressAction shortPressAction:
                    ShortPressCanvas(shortPressAction);
                    break;

                case MoveAction moveAction:
                    EvaluateMoveAction(moveAction);
                    break;
                case PinchAction pinchAction:
                {
                    ZoomCanvas(pinchAction);
                    break;
                }
                case ReleaseAction releaseAction:
                    ReleaseAction(releaseAction); 
                    break;
            }

            RefreshCanvasAfterUserInteraction();
        }

        /// <summary>
        /// Adds a signed step to LineAdjustmentValue; this method applies no bound itself.
        /// </summary>
        private void ChangeLineAdjValue(int change)
        {
                LineAdjustmentValue += change;
        }
        /// <summary>
        /// With update true, it broadcasts the slider velocity through MessagingCenter as a
        /// measurement-setting change. In either case it then refreshes the slider and resends the
        /// hyperbola fitting with the current fitting status.
        /// </summary>
        private void UpdateVelocity(bool update)
        {
            if (update)
            {
                MessagingCenter.Send<MsgMeasurementSettings>(
                    new MsgMeasurementSettings(SliderVelocity),
                    MsgMeasurementSettings.MsgMeasurementSettingChanged);
            }
            UpdateSliderVelocity();

            // Send fitting command when the velocity is changed
            HyperbolaFittingCommand(_hyperbolaFittingStatus, updateLocation: false);
        }
        /// <summary>
        /// Adds a signed step to MarkerSize, with no bound applied in this method.
        /// </summary>
        private void HandleMarkerSize(int change)
        {
            MarkerSize += change;
        }
    }
}
