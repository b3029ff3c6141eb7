/*
 * Holds the shared state behind the antenna operations screen. It reads and validates sample, run,
 * clipping, zero-level, delay, separation and stacking settings, sends them to the antenna through
 * Cu4ComLib, and draws a live trace. Every public wrapper forwards its commands, properties and
 * PropertyChanged subscriptions to one lazily created private instance, so all wrappers see the
 * same values. Values flow in from OnAntennaSettings, the setters re-run ValidateSettings, and the
 * Configure methods push values back and usually request fresh settings, which closes the loop.
 * The onSettings flag keeps a settings refresh from echoing writes back to the antenna.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using RalroNex.Interfaces;
using RalroNex.Models;
using RalroNex.Resx;
using RalroNex.Services;
using static RalroNex.Services.Cu4ComLib;
using RalroNex.Services.Messages;
using RalroNex.Services.Utils;
using RalroNex.ViewModels.Interfaces;
using System.Linq;
using Xamarin.Essentials;
using Xamarin.Forms;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Input;
using Acr.UserDialogs;

namespace RalroNex.ViewModels
{
    public class OperationsViewModel : IOperationsViewModel, INotifyPropertyChanged
	{
        /// <summary>
        /// Static, so every wrapper created by the UI shares one OperationsViewModelInstance,
        /// together with its antenna callbacks and its trace polling loop.
        /// </summary>
        private static OperationsViewModelInstance  _instance = null;
        private static object _instanceLock = new object();
        
        public OperationsViewModel()
        {
            // The lock ensures that two wrappers constructed at the same time cannot each create
            // an instance and register duplicate antenna callbacks.
            lock (_instanceLock)
            {
                if (_instance == null)
                {
                    _instance = new OperationsViewModelInstance();
                }
            }
            // Each command only forwards to the shared instance. The async WifiPairing and
            // SelectAntennaModel tasks are started without being awaited here.
            ShowTrace = new Command(() => _instance.ShowTrace());
            StopShowTrace = new Command(() => _instance.StopShowTrace());
            ConfigureAllSettings = new Command(() => _instance.ConfigureAllSettings());
            SelectAntennaModel = new Command(() => _instance.SelectAntennaModel());
            ConfigureAntennaSeparation = new Command(() => _instance.ConfigureAntennaSeparation());
            ConfigureDelayAdjustValue = new Command(() => _instance.ConfigureDelayAdjustValue());
            ConfigureZeroLevel = new Command(() => _instance.ConfigureZeroLevel());
            ConfigureStack = new Command(() => _instance.ConfigureStack());
            WifiPairing = new Command(() => _instance.WifiPairing());
            UpdateSampleSettings = new Command(() => _instance.UpdateSampleSettings());
            ApplySignalPositionCommand = new Command(() => _instance.ApplySignalPosition());
            FindTrace = new Command(() => _instance.FindTrace());
            DecreaseTraceValue = new Command(() => _instance.MoveTracePlusMinus(false));
            IncreaseTraceValue = new Command(() => _instance.MoveTracePlusMinus(true));
        }

        public ICommand ShowTrace { get; private set; }
        public ICommand ConfigureAllSettings { get; private set; }
        public ICommand SelectAntennaModel { get; private set; }
        public ICommand ConfigureAntennaSeparation { get; private set; }
        public ICommand ConfigureDelayAdjustValue { get; private set; }
        public ICommand ConfigureZeroLevel { get; private set; }
        public ICommand ConfigureStack { get; private set; }
        public ICommand WifiPairing { get; private set; }
        public ICommand StopShowTrace { get; private set; }
        public ICommand UpdateSampleSettings { get; private set; }
        public ICommand ApplySignalPositionCommand { get; private set; }
        public ICommand DecreaseTraceValue { get; private set; }
        public ICommand IncreaseTraceValue { get; private set; }
        public ICommand FindTrace { get; private set; }


        /// <summary>
        /// These properties hold no state of their own. Reads and writes go straight to the shared
        /// instance, whose setters raise the change notifications and re-run validation.
        /// </summary>
        public int Stacks
        {
            get => _instance.Stacks; 
            set
            {
                _instance.Stacks = value;
            }
        }
        public int AntennaID
        {
            get => _instance.AntennaID; 
            set
            {
                _instance.AntennaID = value;
            }
        }
        public string AntennaFirmwareFullVersion
        {
            get => _instance.AntennaFirmwareFullVersion;
            set { _instance.AntennaFirmwareFullVersion = value; }
        }
        public int FileSamples
        {
            get => _instance.FileSamples;
            set { _instance.FileSamples = value; }
        }
        public int DelayAdjustment
        {
            get => _instance.DelayAdjustment;
            set { _instance.DelayAdjustment = value; }
        }
        public int ZeroLevel
        {
            get => _instance.ZeroLevel;
            set { _instance.ZeroLevel = value; }
        }
        public int NumberOfRuns
        {
            get => _instance.NumberOfRuns;
            set { _instance.NumberOfRuns = value; }
        }
        public int SignalPosition
        {
            get => _instance.SignalPosition;
            set { _instance.SignalPosition = value; }
        }
        public int ClippedSamples
        {
            get => _instance.ClippedSamples;
            set { _instance.ClippedSamples = value; }
        }
        public int NumberOfSamples
        {
            get => _instance.NumberOfSamples;
            set { _instance.NumberOfSamples = value; }
        }

        public int AutostackSelectionIndex
        {
            get => _instance.AutostackSelectionIndex;
            set
            {
                _instance.AutostackSelectionIndex = value;
            }
        }
        public string AntennaModel
        {
            get => _instance.AntennaModel;
            set
            {
                _instance.AntennaModel = value;
            }
        }
        public int AntennaSeparation
        {
            get => _instance.AntennaSeparation;
            set
            {
                _instance.AntennaSeparation = value;
            }
        }

        public bool Connected
        {
            get => _instance.Connected;
            set
            {
                _instance.Connected = value;
            }
        }
        /// <summary>
        /// Read-only because it is derived. It is true only when developer mode was seen on at the
        /// last ShowTrace call and the antenna is connected.
        /// </summary>
        public bool DeveloperConnected
        {
            get => _instance.DeveloperConnected;
        }
        public bool RunsInvalid
        {
            get => _instance.RunsInvalid;
            set
            {
                _instance.RunsInvalid = value;
            }
        }
        public bool SamplesModRuns
        {
            get => _instance.SamplesModRuns;
            set
           {
                _instance.SamplesModRuns = value;
            }
        }
        public bool IsNotAutostack
        {
            get => _instance.IsNotAutostack;
            set
            {
                _instance.IsNotAutostack = value;
            }
        }
    
        public bool NSamplesInvalid
        {
            get => _instance.NSamplesInvalid;
            set
            {
                _instance.NSamplesInvalid = value;
            }
        }
        public bool FileSamplesTooLow
        {
            get => _instance.FileSamplesTooLow;
            set
            {
                _instance.FileSamplesTooLow = value;
            }
        }
        public bool FileSamplesInvalid
        {
            get => _instance.FileSamplesInvalid;
            set
            {
                _instance.FileSamplesInvalid = value;
            }
        }
        public bool DelayAdjustmentInvalid
        {
            get => _instance.DelayAdjustmentInvalid;
            set
            {
                _instance.DelayAdjustmentInvalid = value;
            }
        }
        public bool ZeroLevelInvalid
        {
            get => _instance.ZeroLevelInvalid;
            set
            {
                _instance.ZeroLevelInvalid = value;
            }
        }
        public bool AntennaSeparationInvalid
        {
            get => _instance.AntennaSeparationInvalid;
            set
            {
                _instance.AntennaSeparationInvalid = value;
            }
        }
        public bool AntennaModelNotSet
        {
            get => _instance.AntennaModelNotSet;
            set
            {
                _instance.AntennaModelNotSet = value;
            }
        }
        public bool ClippedSamplesInvalid
        {
            get => _instance.ClippedSamplesInvalid;
            set
            {
                _instance.ClippedSamplesInvalid = value;
            }
        }
  
        public bool ClippedPlusFileInvalid
        {
            get => _instance.ClippedPlusFileInvalid;
            set
            {
                _instance.ClippedPlusFileInvalid = value;
            }
        }
        public bool SettingsCorrectAndConnected
        {
            get => _instance.SettingsCorrectAndConnected;
            set
            {
                _instance.SettingsCorrectAndConnected = value;
            }
        }

        public List<string> AntennaModels
        {
            get => _instance.AntennaModels;
            set
            {
                _instance.AntennaModels = value;
            }
        }
        /// <summary>
        /// Subscriptions are attached to the shared instance's event, so a handler added through
        /// any wrapper receives changes made through any other wrapper. The sender argument is the
        /// inner instance, not this wrapper.
        /// </summary>
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged
        {
            add => _instance.PropertyChanged += value;
            remove => _instance.PropertyChanged -= value;
            
        }

        /// <summary>
        /// Owns every value and every call to the antenna. The outer class only exposes it through
        /// a static singleton.
        /// </summary>
        private class OperationsViewModelInstance
        {
            #region Local Variables
            /// <summary>
            /// The antenna models offered in the picker, sorted by name. RefreshAntennasInfo
            /// rebuilds it and it is indexed by _antennaModelSelection.
            /// </summary>
            public List<Models.AntennaProductionSettings> AntennasInfo;
       
            /// <summary>
            /// Ratio of samples to runs. The NumberOfRuns setter uses it to derive NumberOfSamples,
            /// and it is recomputed after settings arrive or a model is chosen.
            /// </summary>
            private int _multiplier;

            private readonly IAntennaService _antenna;
            private readonly TraceViewViewModel _traceview;
            private readonly IToaster _toaster;
            /// <summary>
            /// True while OnAntennaSettings copies device values into properties.
            /// UpdateSampleSettings, ApplySignalPosition and the model-default branch of
            /// SelectAntennaModel check it so those assignments are not sent back to the antenna.
            /// </summary>
            private bool onSettings;
            private TraceDataRecord _traceDataRecord;
            /// <summary>
            /// Fixed-size buffer of Constants.MAX_SAMPLES that ReadTraceDataAndDraw fills from the
            /// polling task and FindTrace reads from the UI thread.
            /// </summary>
            private readonly int[] _traceData;
            /// <summary>
            /// ValidateSettings does nothing until this is true, so the defaults set before the
            /// first device read raise no error flags. OnDisconnected clears it again.
            /// </summary>
            private bool _antennaSettingsReceived;

            public IActorSystemService ActorSystem;

            #endregion
            /// <summary>
            /// AntennasInfo has to exist before AntennaModels is projected from it. The callbacks
            /// are registered before _toaster and the trace buffers are assigned, so an early
            /// callback could run while those are still unset.
            /// </summary>
            public OperationsViewModelInstance()
            {
                _antenna = DependencyService.Get<IAntennaService>();
                ActorSystem = DependencyService.Get<IActorSystemService>();
                RefreshAntennasInfo();
                _traceview = new TraceViewViewModel();
                _antenna.OnAntennaSettings(OnAntennaSettings);
                _antenna.OnConnected(OnConnected);
                _antenna.OnDisconnected(OnDisconnected);
                AntennaModels = AntennasInfo.Select(x => x.AntennaName).ToList();


                _toaster = DependencyService.Get<IToaster>();
                // Starts as true so that nothing looks invalid before the first validation.
                // ValidateSettings overwrites it once settings have been received.
                SettingsCorrectAndConnected = true;
                _multiplier=1;
                _traceDataRecord = new TraceDataRecord();
                _traceData = new int[Constants.MAX_SAMPLES];
                _antennaSettingsReceived = false;
                AntennaModel = "--";
                AntennaFirmwareFullVersion = "--";
             }

            #region Commands
            /// <summary>
            /// Besides starting the trace, this applies any change in developer mode and requests
            /// device settings. OnConnected calls it, so a reconnect refreshes both.
            /// </summary>
            public void ShowTrace()
            {

                // A change in developer mode adds or removes the two developer-only models.
                // AntennaModels is not rebuilt here, but the action sheet in SelectAntennaModel
                // reads AntennasInfo directly.
                if (_developerConnected != Globals.DevelopersMode)
                {
                    _developerConnected = Globals.DevelopersMode;
                    OnPropertyChanged("DeveloperConnected");
                    RefreshAntennasInfo();
                }
                if (Connected)
                {
                    _antenna.GetAntennaSettings();
                }
                // The flag keeps repeated calls from starting a second loop. The background task
                // polls every 500 ms and skips the read while disconnected or while
                // Globals.Measuring is set.
                if (!showtrace)
                {
                    showtrace = true;
                    Task.Run(() =>
                            {
                                while (showtrace)
                                {
                                    if (_connected && !Globals.Measuring)
                                    {
                                        ReadTraceDataAndDraw();
                                    }
                                    Task.Delay(500).Wait();
                                }                   
                            }
                        );
                }
            }
            /// <summary>
            /// Only clears the flag. The loop sees it at its next check, so at most one more read
            /// can happen after this call.
            /// </summary>
            public void StopShowTrace()
            {
                showtrace = false;
            }

        #endregion

            /// <summary>
            /// Builds the list of known models plus two extra entries in developer mode, then sorts
            /// it by name. Indexes stored in _antennaModelSelection are only valid for the list as
            /// built here.
            /// </summary>
            private void RefreshAntennasInfo()
            {
                var list = new List<Models.AntennaProductionSettings>{
                    new Models.AntennaProductionSettings("GX 80" ,15,41,48,8,1040),
                    new Models.AntennaProductionSettings("GX 160",15,42,33,14,1400),
                    new Models.AntennaProductionSettings("GX 450",15,44,18,32,1536),
                    new Models.AntennaProductionSettings("GX 600",15,47,14,48,1056),
                    new Models.AntennaProductionSettings("GX 750",15,46,14,60,720),
                    new Models.AntennaProductionSettings("TI600" ,18,48,14,48,1056),
                    new Models.AntennaProductionSettings("TI750" ,18,49,14,60,720),
                    new Models.AntennaProductionSettings("GD 80",16,50,52,8,1040),
                  	new Models.AntennaProductionSettings("EL Core",17,53,18,32,1536)
                };
                if (Globals.DevelopersMode)
                {
                    list.Add(new Models.AntennaProductionSettings("GD 160",16,50,52,8,1040));
                    list.Add(new Models.AntennaProductionSettings("GD 600",16,50,52,8,1040));
                }
                AntennasInfo = list.OrderBy(a =>a.AntennaName).ToList();
            }

            /// <summary>
            /// Setting Connected first matters, because ShowTrace only requests antenna settings
            /// when Connected is true.
            /// </summary>
            private void OnConnected(string antenna)
            {
                Connected = true;
                ShowTrace();
            }

            /// <summary>
            /// Resets the received flag so that validation stays quiet until the next
            /// OnAntennaSettings call, and puts the "--" placeholders back.
            /// </summary>
            private void OnDisconnected()
            {
                Connected = false;
                _antennaSettingsReceived = false;
                AntennaFirmwareFullVersion = "--";
                AntennaModel = "--";
            }

            /// <summary>
            /// Always logs a warning that includes the error code. The toast can be turned off with
            /// showToaster.
            /// </summary>
            private void ShowAlert(string message, int errCode, bool showToaster=true)
            {
                if(showToaster)
                {
                   _toaster.LongAlert(message );
                }
                ActorSystem.Log(SEVERITY.Warn,$"{message} code:{errCode}");
            }
            private void CancelDialog()
            {
                _loadingDialogCancelled = true;
            }
            /// <summary>
            /// Asks for a new serial, sends it as the antenna ID, starts Wi-Fi pairing, then shows
            /// a cancellable dialog until the antenna drops and reconnects.
            /// </summary>
            public async Task WifiPairing()
            {
                // A null reply means the prompt was cancelled. The prompt limits input to 8
                // characters on a numeric keyboard.
                string serialnumberstr =await Xamarin.Forms.Application.Current.MainPage.DisplayPromptAsync("Update Antenna ID", "Input new serial:", "OK", "Cancel", null, 8, Keyboard.Numeric);
                if(serialnumberstr==null)
                    return;
                int serialnumber =0;
                try 
                {
                   // Text that is not a valid Int32 becomes -1, which the range check below
                   // rejects.
                   serialnumber= Convert.ToInt32(serialnumberstr);
                } 
                catch
                {
                    serialnumber = -1;
                }
                // Accepted serials run from 1 to 99999999, the largest value with 8 digits.
                if(serialnumber<1 || serialnumber>99999999)
                {
                     _toaster.LongAlert("Invalid serial provided, allowed values are 0..99999999" );
                    return;
                }
                // A failed ID write only raises an alert. Execution goes on, and AntennaID is
                // updated locally anyway.
                int errCode = Cu4ComLib.SetAntennaId((uint)serialnumber);
                if (errCode != 0)
                {
                    ShowAlert("Failed to send antenna ID",errCode);
                }
                AntennaID = serialnumber;
                errCode = Cu4ComLib.InitializeWifi();
                // Error code 733 is handled the same as 0 and does not stop the pairing.
                if (errCode != 0 && errCode != 733)
                {
                    ShowAlert("Wifipairing failed, please try again",errCode);
                    return;
                }

                 _loadingDialogCancelled = false;
                var text = new StringBuilder();
                text.Append("Wifi pairing in progress\n\n");
                // The ID is zero-padded to 8 digits, so 1234 appears as OBNEVAN00001234.
                text.Append("Update mobile hotspot name to OBNEVAN" + AntennaID.ToString("D8"));
 
                text.Append(" and wait in this dialog for reconnection (approx 120 s).\n\n");
                text.Append("Pressing cancel will just close this dialog.\n\n\n");

                var loadingDialog = UserDialogs.Instance.Loading(text.ToString(), CancelDialog,AppResources.Cancel);

                loadingDialog.Show();
                ActorSystem.Log(SEVERITY.Info,$"Wifipairing successfull code:{errCode}");
                bool disconnected = false;
                // Polls every 100 ms. The first poll that finds the antenna disconnected sets the
                // flag, and the loop leaves on the first reconnect after that, or when the dialog
                // is cancelled.
                while (!_loadingDialogCancelled)
                {

                    if (Connected && disconnected) break;
                    if (!Connected)  disconnected = true;
                    await Task.Delay(100);
                }
                loadingDialog.Hide();
                loadingDialog.Dispose();
            }

            /// <summary>
            /// Called from the background polling task. It fills the shared _traceData buffer that
            /// FindTrace also reads and hands the buffer to the trace view.
            /// </summary>
            public void ReadTraceDataAndDraw()
            {
                int traceIndex = 0;
                int traceIndexMax = 0;
                Cu4ComLib.GetTrace(ref traceIndex, ref traceIndexMax);

                Cu4ComLib.ReadTraceData(ref _traceDataRecord, _traceData);
                if (_traceData.Length >= 1)
                {
                    _traceview.SetTraceData(_traceData);
                }
            }
            /// <summary>
            /// Sends the stack count and the autostack flag. Autostack is on when IsNotAutostack is
            /// false, which means AutostackSelectionIndex is not 0.
            /// </summary>
            public  void ConfigureStack(bool readAnntennaSettings = true)
            {
                if (Connected)
                {
                    if (Cu4ComLib.SetStack(Stacks, !IsNotAutostack) != 0)
                    {
                        _toaster.LongAlert("Failed to send antenna model and variant");
                    }
                    // ConfigureAllSettings passes false so that the settings are read back only
                    // once, after every write.
                    if (readAnntennaSettings)
                    {
                        _antenna.GetAntennaSettings();
                    }
                }
            }
            public void ConfigureDelayAdjustValue(bool readAnntennaSettings = true)
            {
                // Accepted range is 0 to 2000. Anything outside sets the flag and nothing is sent.
                DelayAdjustmentInvalid = DelayAdjustment < 0 || DelayAdjustment > 2000;
                if (!DelayAdjustmentInvalid)
                {
                    var errCode = Cu4ComLib.SetDelayAdjustValue((uint)DelayAdjustment);
                    if (errCode != 0)
                    {
                        ShowAlert("Failed to send antenna delay adjustment value",errCode);
                    }
                    if (readAnntennaSettings)
                    {
                        _antenna.GetAntennaSettings();
                    }
                }
            }
            public void ConfigureZeroLevel(bool readAnntennaSettings = true)
            {
                // Accepted range is 15 to 70, the same bounds that ValidateSettings checks.
                ZeroLevelInvalid = ZeroLevel < 15 || ZeroLevel > 70;
                if (!ZeroLevelInvalid)
                {
                    var errCode = Cu4ComLib.SetZeroLevel(ZeroLevel);
                    if (errCode != 0)
                    {
                        ShowAlert("Failed to send antenna zero level value",errCode);
                    }
                    if (readAnntennaSettings)
                    {
                        _antenna.GetAntennaSettings();
                    }
                }
            }
            /// <summary>
            /// Sends samples, runs, clipped and file samples together, but only when full
            /// validation passes. That includes being connected and having received settings.
            /// </summary>
            private  void ConfigureSampleSettings(bool readAnntennaSettings = true)
            {
                ValidateSettings();
                if (SettingsCorrectAndConnected)
                {
                    var errCode = Cu4ComLib.ConfigureAntenna((uint)NumberOfSamples,
                        (uint)NumberOfRuns,
                        (uint)ClippedSamples,
                        (uint)FileSamples);

                    if (errCode != 0)
                    {
                        ShowAlert("Failed to configure antenna",errCode);
                    }
                    if (readAnntennaSettings)
                    {
                        _antenna.GetAntennaSettings();
                    }
                }
            }
            public void ConfigureAntennaSeparation(bool readAnntennaSettings = true)
            {
                // Accepted range is 0 to 200. The value sent to the antenna is ten times larger,
                // so 50 goes out as 500, which matches the division by 10 in OnAntennaSettings.
                AntennaSeparationInvalid = AntennaSeparation < 0 || AntennaSeparation > 200;
                if (!AntennaSeparationInvalid)
                {
                    var errCode = Cu4ComLib.SetAntennaSeparation((uint)(AntennaSeparation * 10));
                    if (errCode != 0)
                    {
                        ShowAlert("Failed to send antennaseparation to antenna",errCode);
                    }
                    if (readAnntennaSettings)
                    {
                        _antenna.GetAntennaSettings();
                    }
                }
            }
            private void ConfigureAntennaModel(bool readAnntennaSettings = true)
            {
                // _antennaModelSelection is -1 until a model is picked in SelectAntennaModel, and
                // every OnAntennaSettings call sets it back to -1.
                if (Connected && _antennaModelSelection != -1)
                {
                    var errCode = Cu4ComLib.SetAntennaModel((uint)AntennasInfo[_antennaModelSelection].Prodline,
                        (uint)AntennasInfo[_antennaModelSelection].AntennaType);
                    if (errCode != 0)
                    {
                        ShowAlert("Failed to send antennamodel to antenna",errCode);
                    }

                    if (readAnntennaSettings)
                    {
                        _antenna.GetAntennaSettings();
                    }
                }
            }
            /// <summary>
            /// Sends every setting group without individual read-backs, then requests settings
            /// once. The "Done" toast appears even when nothing was sent because the antenna was
            /// disconnected or validation failed.
            /// </summary>
            public void ConfigureAllSettings()
            {
                if (_connected && SettingsCorrectAndConnected)
                {
                    ConfigureSampleSettings(false);
                    ConfigureAntennaSeparation(false);
                    ConfigureAntennaModel(false);
                    ConfigureStack(false);
                    ConfigureDelayAdjustValue(false);
                    ConfigureZeroLevel(false);
                    _antenna.GetAntennaSettings();
                }
                _toaster.LongAlert("Done");
            }
            /// <summary>
            /// Lets the user pick a model from AntennasInfo. The model's default sample settings
            /// are then applied and everything is sent, or only the model is sent.
            /// </summary>
            public async Task SelectAntennaModel()
            {
                if (Connected)
                {
           
            
                    var selectedoption = await Xamarin.Forms.Application.Current.MainPage.DisplayActionSheet("Select antenna:", AppResources.Cancel, null, AntennasInfo.Select(x => x.AntennaName).ToArray());

                    if (!string.IsNullOrEmpty(selectedoption) && selectedoption != AppResources.Cancel)
                    {
                        // The index is looked up by name in AntennasInfo. A name that is missing
                        // from the current list gives -1, which is logged and ends the call.
                        _antennaModelSelection = AntennasInfo.FindIndex(a => a.AntennaName == selectedoption);
                        if (_antennaModelSelection < 0)
                        {
                            ActorSystem.Log(SEVERITY.Error,$"SelectAntennaModel: Invalid _antennaModelSelection {_antennaModelSelection}");
                            return;
                        }

                        bool applyAntennaModelAndSettings = true;
                        if (Globals.DevelopersMode)
                        {
                            var options = new ConfirmConfig
                            {
                                Title = "AntennaModel with/without settings",
                                Message = "Select to apply settings for selected AntennaModel or keep existing settings",
                                OkText = "Skip settings",
                                CancelText = "Apply settings"
                            };
                            // OK means "Skip settings", so the confirm result is inverted. Outside
                            // developer mode the defaults are always applied.
                            applyAntennaModelAndSettings = !await UserDialogs.Instance.ConfirmAsync(options);
                           
                        }
                            // While a settings refresh is being copied in, the choice is stored
                            // but nothing is written or sent.
                            if (!onSettings)
                               {
                                        if (applyAntennaModelAndSettings)
                                        {
                                            //apply default samples/runs/clippedsamples/file samples for selectedmodel and configure antenna
                                            var index = _antennaModelSelection;
                                            // Runs is assigned first because its setter overwrites
                                            // NumberOfSamples using the old multiplier. The next
                                            // line then sets the real sample count, and the
                                            // multiplier is recomputed after that.
                                            NumberOfRuns = AntennasInfo[index].N_Runs;
                                            NumberOfSamples = AntennasInfo[index].N_Samples;
                                            // Clipped 1 plus file samples N_Samples - 1 adds up to
                                            // exactly N_Samples, which satisfies
                                            // ClippedPlusFileInvalid.
                                            FileSamples = AntennasInfo[index].N_Samples - 1;
                                            ClippedSamples = 1;
                                            _multiplier = NumberOfSamples / NumberOfRuns;
                                            AntennaSeparation = AntennasInfo[index].AntennaSeparationInCm;

                                            ConfigureAllSettings();
                                        }
                                        else
                                        {
                                            ConfigureAntennaModel();
                                        }
                               }
                        }
                }
            }

            /// <summary>
            /// Copies a settings report from the antenna into the properties. The onSettings flag
            /// is set for the whole copy so the property setters do not send anything back.
            /// </summary>
            private void OnAntennaSettings(AntennaProp props)
            {
                onSettings = true;
                _antennaModelSelection = -1;
                // The model name is resolved only when the prodline and type pair appears in
                // AntennasInfo. The antenna status view model is updated only when the name
                // differs.
                if (AntennasInfo.FirstOrDefault(a => a.Prodline == props.model && a.AntennaType == props.type) != null)
                {
                    IAntennaStatusViewModel viewModel = DependencyService.Get<IAntennaStatusViewModel>();
                    var newAntennaModel = RalroNex.Services.Utils.AntennaModels.GetAntennaModel(props.model, props.type);            
                    if (newAntennaModel != viewModel.AntennaModel)
                    {
                        viewModel.AntennaModel = newAntennaModel;
                    }
                    AntennaModel = newAntennaModel;
                }
                else
                {

                    AntennaModel = "--";
                }

                // Order matters. The runs setter derives NumberOfSamples from the old multiplier,
                // and the usa_nsamples assignment a few lines later replaces it with the device
                // value.
                NumberOfRuns = (int) props.runs;
                AutostackSelectionIndex = (int) props.autostack;
                Stacks = (int) props.nstacks;
                AntennaID = (int) props.antennaid;
                // The device value is stored inverted against UInt16.MaxValue. A reported 65000 is
                // shown as 535.
                SignalPosition = (int) (UInt16.MaxValue - props.signalPosition);
                ClippedSamples = (int) props.clippedsamples;
                NumberOfSamples = (int) props.usa_nsamples;
                FileSamples = (int) props.filesamples;
                DelayAdjustment = (int) props.delayAdjValue;
                // Recomputed from the values just received, so later edits to runs keep the
                // device's samples-per-run ratio. Integer division truncates, so 1000 samples over
                // 48 runs gives 20.
                _multiplier = NumberOfSamples / NumberOfRuns;
                // The antenna reports separation at ten times the displayed value, so 500 becomes
                // 50.
                AntennaSeparation = (int) props.antennaSeparation / 10;
                ZeroLevel = (int) props.zerolevel;
                _traceview.SetZeroLevel((int) props.zerolevel);   
                _antennaSettingsReceived = true;
                onSettings = false;
                // Formats as low 16 bits of mcu in hex, then the full mcu and fpga words as 8 hex
                // digits split 4+4. For example, mcu 0x0001002A gives "2A (0001 002A  …)".
                AntennaFirmwareFullVersion = String.Format("{0} ({1}  {2})",(props.mcu & 0xffff).ToString("X"), 
                    props.mcu.ToString("X8").Insert(4, " "), 
                    props.fpga.ToString("X8").Insert(4," "));
            }

            /// <summary>
            /// Recomputes every error flag and their combined result. Each setter for a
            /// sample-related property calls this, so the flags follow every edit.
            /// </summary>
            private void ValidateSettings()
            {
                if (!_antennaSettingsReceived)
                {
                    return;
                }
                RunsInvalid=NumberOfRuns < 2;
                NSamplesInvalid = NumberOfSamples >= 4096 || NumberOfSamples < 100;
                // The remainder check is skipped when either value is not positive, which avoids
                // dividing by zero. SamplesModRuns then keeps its previous value.
                if (NumberOfSamples > 0 && NumberOfRuns > 0)
                {
                    SamplesModRuns = NumberOfSamples % NumberOfRuns != 0;
                }

                FileSamplesInvalid = NumberOfSamples < FileSamples;
                ZeroLevelInvalid = ZeroLevel < 15 || ZeroLevel > 70;
                DelayAdjustmentInvalid = DelayAdjustment < 0 || DelayAdjustment > 2000;
                // Clipped samples must be from 1 to NumberOfRuns - 1. This is the same range that
                // SetSignalPosition wraps within.
                ClippedSamplesInvalid = ClippedSamples == 0 || !(ClippedSamples < NumberOfRuns);
                // Clipped plus file samples may not exceed the total sample count.
                ClippedPlusFileInvalid = NumberOfSamples < ClippedSamples + FileSamples;
                FileSamplesTooLow = FileSamples < 100;
                // Connected is part of the combined result, so UpdateSampleSettings and
                // ConfigureAllSettings send nothing while disconnected.
                SettingsCorrectAndConnected =
                    !RunsInvalid &&
                    !AntennaModelNotSet &&
                    !NSamplesInvalid &&
                    !SamplesModRuns &&
                    !FileSamplesInvalid &&
                    !ZeroLevelInvalid &&
                    !DelayAdjustmentInvalid &&
                    !ClippedSamplesInvalid &&
                    !ClippedPlusFileInvalid &&
                    !FileSamplesTooLow && Connected;
            }
            /// <summary>
            /// Moves clipped samples by |offset| steps and carries into SignalPosition, like a
            /// counter in base NumberOfRuns with digits from 1 to runs - 1. A negative offset
            /// increases clipped samples.
            /// </summary>
            private void SetSignalPosition(int offset)
            {
                bool increaseClipped = false;
                if(offset < 0)
                {
                    increaseClipped = !increaseClipped;
                    offset = -1 * offset;
                }
                for (int index = 0; index < offset; index++)
                {
                 // With runs 4 and clipped 3, one increase reaches 4. Because 4 % 4 is 0,
                 // SignalPosition goes up by one and clipped resets to 1.
                 if (increaseClipped)
                 {
                    _clippedSamples++;
                    if (_clippedSamples % _numberOfRuns == 0)
                    {
                        _signalPosition++;
                        _clippedSamples = 1;
                    }
                 }
                 else
                 {
                    // With runs 4 and clipped 1, one decrease reaches 0. SignalPosition goes down
                    // by one and clipped becomes 3.
                    _clippedSamples--;
                    if (_clippedSamples % _numberOfRuns == 0)
                    {
                            _signalPosition--;
                            _clippedSamples = _numberOfRuns - 1;
                    }
                 }
                }
                // Adjusts FileSamples so that clipped plus file equals NumberOfSamples exactly.
                // With 1386 samples, clipped 2 and file 1380, file rises to 1384. Each step runs
                // validation through the setter.
                while(NumberOfSamples > _clippedSamples + FileSamples)
                {
                    FileSamples++;
                }
                while(NumberOfSamples < _clippedSamples + FileSamples)
                {
                    FileSamples--;
                }
                // The backing fields were changed directly and skipped the setters, so change
                // notifications are raised here.
                OnPropertyChanged("ClippedSamples");
                OnPropertyChanged("SignalPosition");
                // Sends the new sample split and then the position. Each call returns early while
                // disconnected or during a settings refresh.
                UpdateSampleSettings();
                ApplySignalPosition();
            }
        /// <summary>
        /// Finds the earliest strong turning point in the current trace and shifts the signal
        /// position so that it lines up with ZeroLevel.
        /// </summary>
        public void FindTrace()
        {
            var tracetmp = new int[Constants.MAX_SAMPLES];

            // Works on a copy so the polling task can refill _traceData during peak detection. The
            // max and min below still read the live buffer.
            Array.Copy(_traceData, tracetmp, Constants.MAX_SAMPLES);
            if (tracetmp.Length == 0)
            {
                return;
            }
            IList<(int, int)> peaks;
            var vals = _traceData;
            double maxVal = vals.Max();
            double minVal = vals.Min();
            // The larger magnitude of max and min+1 becomes the scale, so the strongest sample
            // maps close to Int32.MaxValue in magnitude.
            double absMax = Math.Max(Math.Abs(minVal + 1),Math.Abs(maxVal));
            // A flat trace has no peak to find.
            if (absMax == 0)
            {
                return;
            }
            // After scaling, only turning points above ZERO_LEVEL_THRESHOLD, about half of full
            // scale, count as peaks. With absMax 1000, a sample of 600 qualifies and 400 does not.
            peaks = IntPeakDet(tracetmp.Select(val => (int)(val * ((double)(0x7fffffff) / absMax))).ToList(), ZERO_LEVEL_THRESHOLD);
            if (peaks.Count > 0)
            {
                var indexOfEarliestPeak = peaks.OrderBy(x => x.Item1).First().Item1;
                // With ZeroLevel 30 and a peak at index 40 the offset is -11, so clipped samples
                // rise by 11 steps. A peak at index 20 gives +9, and clipped samples fall.
                var value = ZeroLevel - indexOfEarliestPeak - 1;
                SetSignalPosition(value);
            }

        }
        /// <summary>
        /// Moves the position by one clipping step. A true argument passes -1, which increases
        /// clipped samples.
        /// </summary>
        public void MoveTracePlusMinus(bool down)
        {
            var value = down == true ? -1 : 1;
                    SetSignalPosition(value);

        }
        /// <summary>
        /// Scans neighbouring pairs and records (index, value) wherever the rising/falling
        /// direction flips, meaning local maxima and minima. Only points with magnitude above
        /// triggerDelta are kept.
        /// </summary>
        public static IList<(int, int)> IntPeakDet(List<int> vector, int triggerDelta)
        {
            bool direction = false;
            var peaks = new List<(int, int)>();
            for (int i = 0; i < vector.Count - 1; i++)
            {
                var pos = i;
                var prevVal = vector[pos];
                var nextVal = vector[pos + 1];
                var previousDirection = direction;
                // The direction starts as false (not rising), so a trace that rises at once
                // records index 0 as a turning point when it is large enough.
                direction = prevVal < nextVal;

                if (direction != previousDirection)
                {
                    // Math.Abs(Int32.MinValue) throws OverflowException, so that one value is
                    // nudged by 1 before the magnitude test. The original value is still recorded.
                    var val = prevVal == Int32.MinValue ? prevVal + 1 : prevVal;
                    if (Math.Abs(val) > triggerDelta)
                    {
                        peaks.Add((pos, prevVal));
                    }
                }
            }
            return peaks;
        }

        /// <summary>
        /// Roughly half of Int32.MaxValue, used on traces scaled to the full int range.
        /// </summary>
        private const int ZERO_LEVEL_THRESHOLD = 0x3fffffff;
            int _autostackSelectionIndex;
            public int AutostackSelectionIndex
            {
                get { return _autostackSelectionIndex; }
                set
                {
                    // Index 0 means autostack is off. The flag drives both the IsNotAutostack
                    // property and the value passed to SetStack.
                    _autostackSelectionIndex = value; IsNotAutostack = value == 0; OnPropertyChanged("AutostackSelectionIndex");
                }
            }
            string _antennaModel;
            public string AntennaModel
            {
                get { return _antennaModel; }
                set { _antennaModel = value; OnPropertyChanged("AntennaModel"); }
            }


            #region Samples Tab
            private int _numberOfRuns;
            private int _numberOfSamples;
            private int _clippedSamples;
            private int _fileSamples;
            private int _zeroLevel;
            private int _delayAdjustment;
            private int _signalPosition;
            private int _antennaSeparation;
            private int _antennaID;
            private string _antennaFirmwareFullVersion;



            public int NumberOfRuns
            {
                get { return _numberOfRuns; }
                set { _numberOfRuns = value; 

                    // Changing runs also rescales samples to _multiplier × runs, then lowers it
                    // one run at a time until it is no more than 2000. With multiplier 48 and runs
                    // 45, 2160 drops to 1980.
                    NumberOfSamples = _multiplier * _numberOfRuns;
                    while (NumberOfSamples > 2000)
                    {
                        NumberOfSamples -= _numberOfRuns;
                    }
                    ValidateSettings();
                    OnPropertyChanged("NumberOfRuns");
                }
            }
            public int NumberOfSamples
            {
                get { return _numberOfSamples; }
                // Unlike the runs setter, this raises the notification before validating.
                // Validation then raises its own flag notifications.
                set { _numberOfSamples = value; OnPropertyChanged("NumberOfSamples"); ValidateSettings(); }
            }
            public int ClippedSamples
            {
                get { return _clippedSamples; }
                set { _clippedSamples = value; OnPropertyChanged("ClippedSamples"); ValidateSettings(); }
            }
            public int FileSamples
            {
                get { return _fileSamples; }
                set { _fileSamples = value; OnPropertyChanged("FileSamples"); ValidateSettings(); }
            }
            public int ZeroLevel
            {
                get { return _zeroLevel; }
                set { _zeroLevel = value; OnPropertyChanged("ZeroLevel"); ValidateSettings(); }
            }
            public int DelayAdjustment
            {
                get { return _delayAdjustment; }
                set { _delayAdjustment = value; OnPropertyChanged("DelayAdjustment"); ValidateSettings(); }
            }
            public int SignalPosition
            {
                get { return _signalPosition; }
                // Does not validate and does not send. ApplySignalPosition or SetSignalPosition
                // has to push the value.
                set { _signalPosition = value; OnPropertyChanged("SignalPosition");}

            }
            public int AntennaSeparation
            {
                get { return _antennaSeparation; }
                set { _antennaSeparation = value; OnPropertyChanged("AntennaSeparation"); }
            }
            public int AntennaID
            {
                get { return _antennaID; }
                set { _antennaID = value; OnPropertyChanged("AntennaID"); }
            }
            public string AntennaFirmwareFullVersion
            {
                get { return _antennaFirmwareFullVersion; }
                set { _antennaFirmwareFullVersion = value; OnPropertyChanged("AntennaFirmwareFullVersion"); }
            }
            public bool IsNotAutostack
            {
                // The stored value is masked by Connected. The UI sees false while disconnected,
                // whatever the autostack selection is.
                get { return _isNotAutostack && Connected; }
                set { _isNotAutostack = value; OnPropertyChanged("IsNotAutostack"); }
            }
            private bool _isNotAutostack;
            public bool Connected
            {
                get => _connected;
                // DeveloperConnected depends on this field, so its change is announced here as
                // well.
                set { _connected = value; OnPropertyChanged("Connected");OnPropertyChanged("DeveloperConnected");}
            }
            private bool _connected;
             public bool DeveloperConnected
            {
                // _developerConnected is updated only inside ShowTrace, so a change in developer
                // mode shows up at the next ShowTrace call.
                get => _developerConnected && _connected;
             
            }

            private bool _developerConnected;
            public bool NSamplesInvalid
            {
                // This error flag and the ones below are masked by Connected, so no errors show
                // while disconnected. ValidateSettings still stores the raw result in the backing
                // field.
                get => _nSamplesInvalid && Connected;
                set { _nSamplesInvalid = value; OnPropertyChanged("NSamplesInvalid"); }
            }
            public bool RunsInvalid
            {
                get => _runsInvalid && Connected;
                    set { _runsInvalid = value; OnPropertyChanged("RunsInvalid"); }
            }
            public bool AntennaSeparationInvalid
            {
                get => _antennaSeparationInvalid && Connected;
                set { _antennaSeparationInvalid = value; OnPropertyChanged("AntennaSeparationInvalid"); }
            }
            public bool AntennaModelNotSet
            {
                get => _antennaModelNotSet && Connected;
                set { _antennaModelNotSet = value; OnPropertyChanged("AntennaModelNotSet"); }
            }
            public bool SamplesModRuns
            {
                get => _samplesModRuns && Connected;
                set { _samplesModRuns = value; OnPropertyChanged("SamplesModRuns"); }
            }
            public bool FileSamplesInvalid
            {
                get => _fileSamplesInvalid && Connected;
                set { _fileSamplesInvalid = value; OnPropertyChanged("FileSamplesInvalid"); }
            }
            public bool DelayAdjustmentInvalid
            {
                get => _delayAdjustmentInvalid && Connected;
                set { _delayAdjustmentInvalid = value; OnPropertyChanged("DelayAdjustmentInvalid"); }
            }
            public bool ZeroLevelInvalid
            {
                get => _zeroLevelInvalid && Connected;
                set { _zeroLevelInvalid = value; OnPropertyChanged("ZeroLevelInvalid"); }
            }
            public bool ClippedSamplesInvalid
            {
                get => _clippedSamplesInvalid && Connected;
                set { _clippedSamplesInvalid = value; OnPropertyChanged("ClippedSamplesInvalid"); }
            }
            
            public bool ClippedPlusFileInvalid
            {
                get => _clippedPlusFileInvalid && Connected;
                set { _clippedPlusFileInvalid = value; OnPropertyChanged("ClippedPlusFileInvalid"); }
            }
             public bool FileSamplesTooLow
            {
                get => _fileSamplesTooLow && Connected;
                set { _fileSamplesTooLow = value; OnPropertyChanged("FileSamplesTooLow"); }
            }
            /// <summary>
            /// Not masked by Connected, because ValidateSettings already includes Connected in the
            /// value it stores.
            /// </summary>
            public bool SettingsCorrectAndConnected
            {
                get => _settingsCorrectAndConnected;
                set { _settingsCorrectAndConnected = value; OnPropertyChanged("SettingsCorrectAndConnected");
                }
            }

            private bool _nSamplesInvalid;
            private bool _runsInvalid;
            private bool _antennaSeparationInvalid;
            private bool _antennaModelNotSet;
            private bool _samplesModRuns;
            private bool _fileSamplesInvalid;
            private bool _delayAdjustmentInvalid;
            private bool _zeroLevelInvalid;
            private bool _clippedSamplesInvalid;
            private bool _clippedPlusFileInvalid;
            private bool _fileSamplesTooLow;
            private bool _settingsCorrectAndConnected;
            private int _stacks;
            public int Stacks
            {
                get => _stacks; set
                {
                    _stacks = value; OnPropertyChanged("Stacks");
                }
            }
            private bool _loadingDialogCancelled;
            #endregion

            List<string> _antennaModels;
            public List<string> AntennaModels
            {
                get { return _antennaModels; }
                set
                {
                    _antennaModels = value;
                    OnPropertyChanged("AntennaModels");
                }
            }

            #region AntennaModelPicker
            /// <summary>
            /// -1 means no model has been picked since the last settings report.
            /// ConfigureAntennaModel sends nothing while it is -1.
            /// </summary>
            private int _antennaModelSelection = -1;
            #endregion

            public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
            /// <summary>
            /// The property name is always passed explicitly at the call sites in this class, so
            /// CallerMemberName is used only when a name is left out.
            /// </summary>
            private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string name = null) =>
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
            /// <summary>
            /// Sends the current sample settings when connected, not in a settings refresh, and
            /// valid, then requests a read-back. SetSignalPosition calls it after each move.
            /// </summary>
            public void UpdateSampleSettings()
            {
                if(!_connected || onSettings)
                    return;

                if (SettingsCorrectAndConnected)
                {
                    var errCode =
                        Cu4ComLib.ConfigureAntenna((uint) NumberOfSamples,
                            (uint) NumberOfRuns,
                            (uint) ClippedSamples,
                            (uint) FileSamples);
                    if (errCode != 0)
                    {
                        ShowAlert("Failed to send samples and runs to antenna",errCode);
                    }
                    _antenna.GetAntennaSettings();
                }
            }

            /// <summary>
            /// Written from the UI thread and read by the polling task. Clearing it ends the loop
            /// started in ShowTrace.
            /// </summary>
            bool showtrace =false;

        /// <summary>
        /// Sends the position as stored, without the UInt16.MaxValue inversion applied on read,
        /// then requests settings. It is skipped while disconnected or during a settings refresh.
        /// </summary>
        public void ApplySignalPosition()
        {
            if (!_connected || onSettings)
                return;

            var errCode = Cu4ComLib.SetSignalPosition((uint)SignalPosition);
            if (errCode != 0)
            {
                ShowAlert("Failed to send signalposition to antenna",errCode);
            }
            _antenna.GetAntennaSettings();

        }
    }

    }


}
