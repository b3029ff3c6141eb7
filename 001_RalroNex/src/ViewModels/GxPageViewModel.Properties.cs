/*
 * Holds the bindable state of the main page's view model. Most properties store a backing field
 * and raise OnPropertyChanged so bound controls update. Some setters also clamp or reject input,
 * or pass the value on to the bitmap service, preferences, the antenna or the status bar, and then
 * redraw the canvas. The marker colour setters read the selected marker through _selectedMarker.
 * They change that marker in the project and move it between the object and surface buffer lists.
 * The two slide-out setters notify twice when given the current value, and the marker menu setter
 * also notifies for the three visibility properties that read it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Timers;
using RalroNex.Interfaces;
using RalroNex.Map;
using RalroNex.Models;
using RalroNex.Models.Enums;
using RalroNex.Resx;
using RalroNex.Services;
using RalroNex.Services.Messages;
using RalroNex.ViewModels.Interfaces;
using Newtonsoft.Json;
using SkiaSharp;
using SkiaSharp.Extended;
using Xamarin.Essentials;
using Xamarin.Forms;
using RectangleGraphics = Xamarin.Forms.Rectangle;
using Marker = RalroNex.Models.Marker;

namespace RalroNex.ViewModels
{
    /// <summary>
    /// View Model for the Main Gx Page
    /// </summary>
    public partial class GxPageViewModel : BaseViewModel, IGxPageViewModel
    {
        #region Auto Search

        /// <summary>
        /// Bottom level for the automatic search, kept at or above ZeroLevel. The setter stores
        /// ZeroLevel when given a lower value. The getter clamps again because ZeroLevel can rise
        /// after a value is stored. Example: with ZeroLevel 20, setting 5 stores 20, and if
        /// ZeroLevel later becomes 30, a stored 25 reads back as 30.
        /// </summary>
        public uint AISearchBottomLevel
        {
            get => _aISearchBottomLevel >= ZeroLevel ? _aISearchBottomLevel : (uint)ZeroLevel;
            set
            {
                _aISearchBottomLevel = value < ZeroLevel? (uint)ZeroLevel : value;
                OnPropertyChanged();
            }
        }

        #endregion

        #region Bitmap Parameters

        /// <summary>
        /// Saves the AGC flag under the preference key "AGC" and pushes it to the bitmap service
        /// before SetGainAndContrast runs. It then requests a full canvas refresh (true), unlike
        /// the lighter refreshes (false) used by menu changes.
        /// </summary>
        public bool AgcEnabled
        {
            get => _agcEnabled;
            set
            {
                _agcEnabled = value;
                Preferences.Set("AGC", _agcEnabled);
                _bitmapService.AgcEnabled = value;
                SetGainAndContrast();
                RefreshCanvasAfterUserInteraction(true); // refresh
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Accepts only values from 0 to 1. Values outside that range return early without storing
        /// or notifying, so the bound slider keeps showing the last accepted value.
        /// </summary>
        public float Contrast
        {
            get => _contrastSliderValue;
            set
            {
                if (value > 1f || value < 0f) return;
                _contrastSliderValue = value;
                SetContrast();
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Uses the same 0 to 1 range check as Contrast. _checkingGainUpdate stops a second
        /// CheckForGainUpdate task from starting while the flag is set. During that time later
        /// values only update the field and notify. This setter sets the flag but never clears it.
        /// </summary>
        public float LinearGain
        {
            get => _linearGainSliderValue;
            set
            {
                if (value > 1f || value < 0f) return;
                _linearGainSliderValue = value;
                if (!_checkingGainUpdate)
                {
                    _checkingGainUpdate = true;
                    Task.Run(() => CheckForGainUpdate(value));
                }

                OnPropertyChanged();
            }
        }

        public bool LinearGainEnabled
        {
            get => _linearGainEnabled;
            set
            {
                _linearGainEnabled = value;
                OnPropertyChanged();
            }
        }

        public Color LinearGainThumbColor
        {
            get => _linearGainThumbColor;
            set
            {
                _linearGainThumbColor = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Sets the menu colour and applies it to the selected marker. Any exception inside is
        /// logged and swallowed, and the change notification is raised in every case.
        /// </summary>
        public TemplateMarkerType EditMarkerColor
        {
            get => _editMarkerColor;
            set
            {
                _editMarkerColor = value;
                // Update colour of selected Marker
                try
                {

                    // Takes the first marker in the combined buffer whose Id equals the selected
                    // Id. When nothing is selected, SelectedMarkerId is string.Empty.
                    var matchingMarker =
                        _combinedMarkerBufferList.FindAll(mkr => mkr.Id == SelectedMarkerId).FirstOrDefault();

                    if (matchingMarker != null)
                    {
                        
                        // Recolours only markers that lie inside the data. Example: with
                        // ProfileWidth 500, traces 0 to 499 pass. A marker at Sample 10 with
                        // ZeroLevel 20 fails and shows the ConvertMarkerOutsideData toast instead.
                        if (matchingMarker.Trace <= _bitmapService.ProfileWidth - 1 && matchingMarker.Sample >= ZeroLevel)
                        {
                            matchingMarker.Color = _editMarkerColor.Color;
                            // Finds the first template type in the current set with the same
                            // colour. If there is none, the null-conditional fallbacks keep the
                            // marker's existing template id and name.
                            var matchingTemplate =
                                _projectService.GetCurrentTemplateMarkerSet().TemplateMarkerTypes.FirstOrDefault(s =>
                                    s.Color == _editMarkerColor.Color);
                            matchingMarker.TemplateMarkerTypeId =
                                matchingTemplate?.ObjectID.ToString() ?? matchingMarker.TemplateMarkerTypeId;
                            matchingMarker.TemplateMarkerName = matchingTemplate?.Name ?? matchingMarker.TemplateMarkerName;
                            _projectService.UpdateMarker(matchingMarker, _viewProfileNumber);
                            // Origins are compared as enum name strings. Surface markers stay in
                            // the surface buffer, and every other origin goes to the object
                            // buffer.
                            if (matchingMarker.MarkerOrigin != MarkerOriginType.SURFACE.ToString())
                            {
                                _objectMarkerBufferList.RemoveAll(x => x.Id == SelectedMarkerId);
                                // AI markers become user object markers, and only these are passed
                                // to AddMarkerToProject. Their position is then flagged in
                                // _isMarkerAtPos, keyed by the (Trace, Sample) tuple, and the map
                                // reloads its markers.
                                if (matchingMarker.MarkerOrigin == MarkerOriginType.AI.ToString())
                                {
                                    matchingMarker.MarkerOrigin = MarkerOriginType.MARKERFILE_USER_OBJECT.ToString();
                                    AddMarkerToProject(matchingMarker);
                                    _isMarkerAtPos[(matchingMarker.Trace, matchingMarker.Sample)] = true;
                                    _map.ReloadAndRedrawMarkers();
                                }
                                // Removing by Id and then adding again keeps one entry per Id in
                                // the buffer and moves the edited marker to the end of the list.
                                _objectMarkerBufferList.Add(matchingMarker);
                            }
                            else
                            {
                                _surfaceMarkerBufferList.RemoveAll(x => x.Id == SelectedMarkerId);
                                _surfaceMarkerBufferList.Add(matchingMarker);
                            }

                            // Assigns the field directly, so the SelectedMarker change
                            // notification is not raised here.
                            _selectedMarker = matchingMarker;

                            RefreshCanvasAfterUserInteraction(false);
                        }
                        else
                        {

                            _toaster.LongAlert(AppResources.ConvertMarkerOutsideData);
                        }
                    }
                }
                catch
                {
                    // Errors are logged and then ignored. The marker may be left partly updated,
                    // for example recoloured but not yet moved between buffers.
                    ActorSystem.Log(SEVERITY.Error, "EditMarkerColor: Unexpected error", null);
                }

                OnPropertyChanged(); 
            }
        }

        /// <summary>
        /// Clamps the size into the range from Constants.MIN_MARKERSIZE to Constants.MAX_MARKERSIZE
        /// before notifying, so out-of-range slider values are pinned to the nearest bound.
        /// </summary>
        public double MarkerSize
        {
            get => _markerSize;
            set
            {
                _markerSize = value;
                if (_markerSize < Constants.MIN_MARKERSIZE)
                    _markerSize = Constants.MIN_MARKERSIZE;
                if (_markerSize > Constants.MAX_MARKERSIZE)
                    _markerSize = Constants.MAX_MARKERSIZE;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Returns the profile's trigger interval, treating 0 as unset. A Distance trigger falls
        /// back to 0.05. Any other trigger setting is treated as time and falls back to 0.11. A
        /// non-zero interval such as 0.2 is returned as 0.2f whatever the trigger setting.
        /// </summary>
        private float TraceInterval 
        {
            
            get
            {
                var currentProfile = _projectService.CurrentProfile;
                var interval = currentProfile.GetTriggerInterval();
                return (float)((currentProfile.GetTriggerSetting() == TriggerSetting.Distance)
                    ? (interval == 0 ? 0.05 : interval)
                    : (interval == 0 ? 0.11 : interval)); // Time is the default
            }
        }

        /// <summary>
        /// Get the sampling frequency for the current profile
        /// </summary>
        private int CurrentProfileSamplingFrequency => Convert.ToInt32(_projectService.CurrentProfile.radFile.FREQUENCY);

        /// <summary>
        /// When given the current value, the setter first stores and announces the opposite value,
        /// then the requested one. Binding therefore always sees a change, even when the same state
        /// is assigned twice. The canvas is then refreshed.
        /// </summary>
        public bool ControlsSlideOutVisible
         {
            get => _controlSlideOutVisible;
            set
            {
                if (_controlSlideOutVisible == value)
                {
                    _controlSlideOutVisible = !value;
                    OnPropertyChanged();
                }
                _controlSlideOutVisible = value;
                OnPropertyChanged();
                RefreshCanvasAfterUserInteraction(false);
            }
         }

        /// <summary>
        /// Uses the same double notification as ControlsSlideOutVisible. It also notifies the three
        /// visibility properties, because their getters return false while this menu is open and
        /// have no other trigger when it changes.
        /// </summary>
        public bool MarkerMenuSlideOutVisible 
         {
            get => _markerMenuSlideOutVisible;
            set
            {
                if (_markerMenuSlideOutVisible == value)
                {
                    _markerMenuSlideOutVisible = !value;
                    OnPropertyChanged();
                }
                _markerMenuSlideOutVisible = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(AnnotationsMenuVisiblity));  
                OnPropertyChanged(nameof(MarkerColorVisibility)); 
                OnPropertyChanged(nameof(MarkerTypeVisiblity)); 
                RefreshCanvasAfterUserInteraction(false);
            }
        }

        /// <summary>
        /// Returns the raw stored flag, unlike AnnotationsMenuVisiblity, which reads false while
        /// the marker menu slide-out is open.
        /// </summary>
        public bool AnnotationsMenuVisible => _annotationsMenuVisiblity;

        public bool AnnotationsMenuVisiblity //AnnotationsMenu Visiblity Bindable property under ui
        {
            // Reads false while the marker menu slide-out is open. The setter still stores the
            // requested value, so it shows again once the menu closes.
            get => MarkerMenuSlideOutVisible ? false : _annotationsMenuVisiblity;
            set
            {
                _annotationsMenuVisiblity = value;
                OnPropertyChanged();
            }
        }

        public bool MarkerColorVisibility //MarkerColors Visiblity Bindable property under ui
        {
            get => MarkerMenuSlideOutVisible ? false : _markerColorVisibility;
            set
            {
                _markerColorVisibility = value;
                OnPropertyChanged();
            }
        }


        public bool MarkerTypeVisiblity //MarkerTypes Visiblity Bindable property under ui
        {
            get => MarkerMenuSlideOutVisible ? false : _markerTypeVisiblity;
            set
            {
                _markerTypeVisiblity = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Only enabling starts a detect cycle, with the arguments false and true. Disabling only
        /// clears the flag.
        /// </summary>
        public bool ContinuousDetectionEnabled
        {
            get => _continuousDetectionEnabled;
            set
            {
                _continuousDetectionEnabled = value;
                if (value)
                {
                    StartDetectCycle(false, true);
                }
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Matches the chosen colour against MarkerColors and asks MarkerChangeColor to recolour
        /// the selected marker. If no colour matches, null is passed. The field changes only when
        /// that call returns true, but the canvas refresh and the notification happen either way. A
        /// rejected choice therefore makes the binding read back the previous colour.
        /// </summary>
        public TemplateMarkerType MenuMarkerColor
        {
            get => _menuMarkerColor;
            set
            {
                if (value != _menuMarkerColor)
                {
                    var matchingColor = MarkerColors.FirstOrDefault(mc => mc.Color == value.Color);
                    if (MarkerChangeColor(SelectedMarkerId, matchingColor?.Color))
                    {
                        _menuMarkerColor = value;
                    }
                    
                    RefreshCanvasAfterUserInteraction(false);
                }
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// A fixed upper limit of 1000. AISearchBottomLevel enforces only its lower bound against
        /// ZeroLevel.
        /// </summary>
        public uint AISearchMaxBottomLevel => 1000;

        #endregion

        #region Markers

        /// <summary>
        /// Never returns null: it returns string.Empty when no marker is selected.
        /// </summary>
        private string SelectedMarkerId
        {
            get
            {
                if (_selectedMarker != null)
                {
                    return _selectedMarker.Id;
                }

                return string.Empty;
            }
        }

        /// <summary>
        /// Set the currently selected marker
        ///  - To trigger OnPropertyChanged() event in the associated View's code behind
        /// </summary>
        public Marker SelectedMarker
        {
            // Assigning here notifies the view. Code that writes _selectedMarker directly, as
            // EditMarkerColor does, does not.
            get => _selectedMarker;
            set
            {
                _selectedMarker = value;
                OnPropertyChanged();
            }
        }

        public object Context
        {
            get => _context;
            set
            {
                _context = value;
                OnPropertyChanged();
            }
        }

        public bool ShowLineAdjustment
        {
            get => _showLineAdjustment;
            set
            {
                _showLineAdjustment = value;
                OnPropertyChanged();
            }
        }
        #endregion        

        #region General

        public bool InstantCameraEnabled 
        {
            get => _instantCameraEnabled;
            set
            {
                _instantCameraEnabled = value;
                OnPropertyChanged();
            }
        }

        public Color AudioTextColor
        {
            get => _audioTextColor;
            set
            {
                _audioTextColor = value;
                OnPropertyChanged();
            }
        }

       
        public bool NotRecording
        {
            get => _notRecording;
            set
            {
                _notRecording = value;
                OnPropertyChanged();
            }
        }

        public bool Recording
        {
            get => _recording;
            set
            {
                _recording = value;
                OnPropertyChanged();
            }
        }

        public bool OperationsMode
        {
            get => _operationsMode;
            set
            {
                _operationsMode = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Refreshes the status with UpdateStatus(false) before notifying. Initialized and
        /// Measuring follow the same order.
        /// </summary>
        public bool Connected
        {
            get => _connected;
            private set
            {
                _connected = value;
                UpdateStatus(false);
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// The value lives in the bitmap service, not in this class, and setting it requests a full
        /// canvas refresh. AISearchBottomLevel depends on it, but its change notification is not
        /// raised here.
        /// </summary>
        public int ZeroLevel
        {
            get => _bitmapService.ZeroLevel;
            set
            {
                _bitmapService.ZeroLevel = value;
                RefreshCanvasAfterUserInteraction(true); // refresh
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Each change triggers a light canvas refresh (false). The min and max velocity setters
        /// below only notify.
        /// </summary>
        public float SliderVelocity
        {
            get => _sliderVelocity;
            set
            {
                _sliderVelocity = value;
                RefreshCanvasAfterUserInteraction(false); // refresh
                OnPropertyChanged();
            }
        }

        public float SliderMaxVelocity
        {
            get => _maxVelocity;
            set
            {
                _maxVelocity = value;
                OnPropertyChanged();
            }
        }

        public float SliderMinVelocity
        {
            get => _minVelocity;
            set
            {
                _minVelocity = value;
                OnPropertyChanged();
            }
        }
        public double HyperbolaShape
        {
            get => _hyperbolaShape;
            set
            {
                _hyperbolaShape = value;
                OnPropertyChanged();
            }
        }

        public uint AntennaSeparation
        {
            get => _antennaSeparation;
            set
            {
                _antennaSeparation = value;
                OnPropertyChanged();
            }
        }
        public uint AntennaFirmware
        {
            get => _antennaFirmware;
            set
            {
                _antennaFirmware = value;
                OnPropertyChanged();
            }
        }

        public uint AntennaModelCode
        {
            get => _antennaModelCode;
            set
            {
                _antennaModelCode = value;
                OnPropertyChanged();
            }
        }

        public uint AntennaType
        {
            get => _antennaType;
            set
            {
                _antennaType = value;
                OnPropertyChanged();
            }
        }

        public uint SamplingFrequency
        {
            get => _samplingFrequency;
            set
            {
                _samplingFrequency = value;
                OnPropertyChanged();
            }
        }

        public int WheelDirection
        {
            get => _wheelDirection;
            set
            {
                _wheelDirection = value;
                OnPropertyChanged();
            }
        }


        public bool Initialized
        {
            get => _initialized;
            private set
            {
                _initialized = value;
                UpdateStatus(false);
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Measuring also gates LineAdjustmentValue: the antenna receives delay adjustments only
        /// while this is true.
        /// </summary>
        public bool Measuring
        {
            get => _measuring;
            private set
            {
                _measuring = value;
                UpdateStatus(false);
                OnPropertyChanged();
            }
        }

        public uint Samples
        {
            get => _samples;
            set
            {
                _samples = value;
                OnPropertyChanged();
            }
        }

        #endregion

        #region Axes

        public string HorizontalAxisUnits
        {
            get => _horizontalAxisUnits;
            set
            {
                _horizontalAxisUnits = value;
                OnPropertyChanged();
            }
        }

        public string VerticalAxisUnits
        {
            get => _verticalAxisUnits;
            set
            {
                _verticalAxisUnits = value;
                OnPropertyChanged();
            }
        }

        public double HorizontalAxisStart
        {
            get => _horizontalAxisStart;
            set
            {
                _horizontalAxisStart = value;
                OnPropertyChanged();
            }
        }

        public double HorizontalAxisEnd
        {
            get => _horizontalAxisEnd;
            set
            {
                _horizontalAxisEnd = value;
                OnPropertyChanged();
            }
        }


        public double HorizontalTickInterval
        {
            get => _horizontalTickInterval;
            set
            {
                _horizontalTickInterval = value;
                OnPropertyChanged();
            }
        }

        public double VerticalAxisStart
        {
            get => _verticalAxisStart;
            set
            {
                _verticalAxisStart = value;
                OnPropertyChanged();
            }
        }

        public double VerticalAxisEnd
        {
            get => _verticalAxisEnd;
            set
            {
                _verticalAxisEnd = value;
                OnPropertyChanged();
            }
        }
        #endregion

        #region Buttons

        public bool TrigButtonEnabled
        {
            get => _trigButtonEnabled;
            set
            {
                _trigButtonEnabled = value;
                OnPropertyChanged();
            }
        }
        #endregion

        #region Canvas

        public SKPoint MPoint
        {
            get => _mPoint;
            set
            {
                _mPoint = value;
                OnPropertyChanged();
            }
        }
        public SKPoint MarkerLocation
        {
            get => _markerLocation;
            set
            {
                _markerLocation = value;
                OnPropertyChanged();
            }
        }

        public Status Status
        {
            get => _status;
            set
            {
                _status = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Read from _antennaStatus on every access. No change notification for it is raised in
        /// this file.
        /// </summary>
        public string AntennaModel => _antennaStatus.AntennaModel;

        /// <summary>
        /// Stores the new sensitivity and then calls AddAiMarkers on every assignment, including
        /// one with an unchanged value.
        /// </summary>
        public double HyperbolaDetectionSensitivity
        {
            get => _hyperbolaDetectionSensitivity;
            set
            {
                _hyperbolaDetectionSensitivity = value;
                AddAiMarkers();
                OnPropertyChanged();
            }
        }
        #endregion

        #region Project

        /// <summary>
        /// The getter asks the project service, while the setter writes only to the status bar. An
        /// assigned name is therefore not what the getter returns unless the project service
        /// reports the same name.
        /// </summary>
        public string ProjectName
        {
            get => _projectService.GetProjectName();
            set
            {
                _statusbar.ProjectName = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Kept both in the local field and on the status bar, so the getter returns exactly what
        /// was last assigned.
        /// </summary>
        public string ProfileName
        {
            get => _profileName;
            set
            {
                _profileName = value;
                _statusbar.ProfileName = value;
                OnPropertyChanged();
            }
        }
        #endregion

        #region MarkerClasses

        public List<MarkerType> MarkerTypes
        {
            get => _markerTypes;
            set
            {
                _markerTypes = value;
                OnPropertyChanged();
            }
        }

        public MarkerType MarkerType
        {
            get => _markerType;
            set
            {
                _markerType = value;
                OnPropertyChanged();
            }
        }

        public List<TemplateMarkerType> MarkerColors
        {
            get => _markerColors;
            set
            {
                _markerColors = value;
                OnPropertyChanged();
            }
        }

        public TemplateMarkerType MarkerColor
        {
            get => _markerColor;
            set
            {
                _markerColor = value;
                OnPropertyChanged();
            }
        }

        public string MarkerID
        {
            get => _markerID;
            set
            {
                _markerID = value;
                OnPropertyChanged();
            }
        }

        public RectangleGraphics MarkerMenuLayoutBounds
        {
            get => _markerMenuLayoutBounds;
            set
            {
                _markerMenuLayoutBounds = value;
                OnPropertyChanged();
            }
        }

        public int MarkerMenuFrameWidth
        {
            get=> _markerMenuFrameWidth;
            set
            {
                _markerMenuFrameWidth = value;
                OnPropertyChanged();
            }
        }

        public bool IsObjectMarker
        {
            get => _isObjectMarker;
            set
            {
                _isObjectMarker = value;
                OnPropertyChanged();
            }
        }

        public int LatestSentLineAdj
        {
            get => _latestSentLineAdj;
            set
            {
                _latestSentLineAdj = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// The field is always updated. Within 0.5 s of the last accepted change, the setter
        /// returns before sending to the antenna, notifying or resetting the timestamp. Example:
        /// changes at 0 s, 0.2 s and 0.6 s mean the one at 0.2 s is stored silently and the one at
        /// 0.6 s goes through. The value is sent only while Measuring and when the
        /// USERSECURITYLEVEL preference, default 0, equals 1.
        /// </summary>
        public int LineAdjustmentValue
        {
            get => _lineAdjustmentValue;
            set
            {
                _lineAdjustmentValue = value;
                if (DateTime.UtcNow < _lastLineAdjustmentChange.AddSeconds(0.5)) return;
                if (Measuring && Preferences.Get("USERSECURITYLEVEL", 0) == 1)
                    _antenna.SetDelayAdjValue((uint)_lineAdjustmentValue);             
                OnPropertyChanged(); 
                _lastLineAdjustmentChange = DateTime.UtcNow;
            }
        }

        public string MarkerAnnotation
        {
            get => _markerAnnotation;
            set
            {
                _markerAnnotation = value;
                OnPropertyChanged();
            }
        }

        public int LineAdjustmentStartValue
        {
            get => _lineAdjustmentStartValue;
            set
            {
                _lineAdjustmentStartValue = value;
                OnPropertyChanged();
            }
        }

        public int LineAdjustmentEndValue
        {
            get => _lineAdjustmentEndValue;
            set
            {
                _lineAdjustmentEndValue = value;
                OnPropertyChanged();
            }
        }

        public int LineAdjustmentStepValue
        {
            get => _lineAdjustmentStepValue;
            set
            { 
                _lineAdjustmentStepValue = value;
                OnPropertyChanged();
            }
        }

        public int LineAdjustmenTraceIntervalValue
        {
            get => _lineAdjustmenTraceIntervalValue;
            set
            {
                _lineAdjustmenTraceIntervalValue = value;
                OnPropertyChanged();
            }
        }

        public bool RerenderCanvas
        {
            get => _rerenderCanvas;
            set
            {
                _rerenderCanvas = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Replacing the list notifies the view, but EditMarkerColor changes these buffers in place
        /// without raising a change.
        /// </summary>
        public List<Marker> ObjectMarkerBufferList
        {
            get => _objectMarkerBufferList;
            set
            {
                _objectMarkerBufferList = value;
                OnPropertyChanged();
            }
        }

        public List<Marker> SurfaceMarkerBufferList
        {
            get => _surfaceMarkerBufferList;
            set
            {
                _surfaceMarkerBufferList = value;
                OnPropertyChanged();
            }
        }
        public List<Marker> CombinedMarkerBufferList
        {
            get => _combinedMarkerBufferList;
            set
            {
                _combinedMarkerBufferList = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// EditMarkerColor passes this profile number to the project service when saving a
        /// recoloured marker.
        /// </summary>
        public int ViewProfileNumber
        {
            get => _viewProfileNumber;
            set
            {
                _viewProfileNumber = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Computed from the project service on each read, with ProfileDirection.Random, and never
        /// announced through change notification.
        /// </summary>
        public int LastProfileNumber => _projectService.GetLastProfileNumber(ProfileDirection.Random);

        public float CanvasSurfaceHeight
        {
            get => _canvasSurfaceHeight;
            set
            {
                _canvasSurfaceHeight = value;
                OnPropertyChanged();
            }
        }
        public float CanvasSurfaceWidth
        {
            get => _canvasSurfaceWidth;
            set
            {
                _canvasSurfaceWidth = value;
                OnPropertyChanged();
            }
        }
        /// <summary>
        /// Display metrics have private setters and raise no change notification.
        /// </summary>
        public float DisplayDensity { get; private set; }
        public double DisplayWidth { get; private set; }
        public double DisplayHeight { get; private set; }

        public bool ShowAllAnnotations
        {
            get => _showAllAnnotations;
            set
            {
                _showAllAnnotations = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// A plain auto-property with no change notification, so bindings do not see updates to it.
        /// </summary>
        public bool IsPageViewed { get; set; }

        public HybridWebView HybridWebView
        {
            get => _hybridWebView;
            set
            {
                _hybridWebView = value;
                OnPropertyChanged();
            }
        }


        #endregion
    }
}
