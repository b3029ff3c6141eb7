/*
 * Serves as the view model for a measurement page: it receives traces and wheel positions from an
 * antenna service, draws them into a canvas bitmap, and coordinates markers, annotations, a map
 * and hyperbola detection around that canvas. The constructor binds each command property to a
 * handler, resolves services through DependencyService, restores a few preferences, and then
 * registers MessagingCenter subscriptions and antenna callbacks. Those callbacks drive the rest at
 * run time: incoming traces update the bitmap service, trigger a canvas rerender and start a
 * detection cycle, and position messages update the map. The callbacks share flags such as
 * Measuring, IsPageViewed, _mapInitated and _mapboxInitialized, and each checks them before
 * acting. Marker dragging depends on the static MarkerMover conversion delegates, which the
 * constructor points at this instance's bitmap service.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Windows.Input;
using Acr.UserDialogs;
using RalroNex.Map;
using RalroNex.Models;
using RalroNex.Models.Enums;
using RalroNex.Models.UserInteraction;
using RalroNex.ViewModels.Interfaces;
using RalroNex.Services;
using static RalroNex.Services.Cu4ComLib;
using RalroNex.Services.Messages;
using RalroNex.Services.Utils;
using RalroNex.Interfaces;
using RalroNex.Messages;
using RalroNex.Resx;
using RalroNex.Views.Profile;
using SkiaSharp;
using SkiaSharp.Extended.Iconify;
using SkiaSharp.Views.Forms;
using Xamarin.Essentials;
using Xamarin.Forms;
using GeoReference = RalroNex.Models.GeoReference;
using Command = Xamarin.Forms.Command;

namespace RalroNex.ViewModels;

public partial class GxPageViewModel : BaseViewModel, IGxPageViewModel, INotifyPropertyChanged
{
    private AntennaProp _antennaProp;
    private bool _annotationInProgress;
    /// <summary>
    /// Starts at zero ticks, which is the earliest DateTime value, so any elapsed-time comparison
    /// against it sees the last annotation as arbitrarily old.
    /// </summary>
    private DateTime _lastAnnotationTaken = new DateTime(0);
    private bool _checkingGainUpdate;
    private double _depth;
    private double _verticalScale;
    private float _sliderVelocity;
    private int _clickedStop;

    /// <summary>
    /// Receives the main display density, which is read only once, when the view model is
    /// constructed.
    /// </summary>
    private readonly HyperbolaFitter _hyperbolaFitter =
        new HyperbolaFitter((float)DeviceDisplay.MainDisplayInfo.Density);

    /// <summary>
    /// Built with the same display density as the hyperbola fitter.
    /// </summary>
    private readonly IndicatorLines _markerLocationIndicator =
        new IndicatorLines((float)DeviceDisplay.MainDisplayInfo.Density);

    private bool _hyperbolaFittingStatus;

    private bool _isDetecting;
    private bool _loadingDialogCancelled;
    private bool _mapInitated;

    private readonly Models.Marker _marker = new ();
    /// <summary>
    /// Keyed by a pair of integers. Presence of a key records whether a marker occupies that
    /// position.
    /// </summary>
    private readonly Dictionary<(int, int), bool> _isMarkerAtPos = new();
    private bool _moveMarkerStatus;
    /// <summary>
    /// Also built with the display density. The static conversion delegates it uses are assigned at
    /// the end of the constructor.
    /// </summary>
    private readonly MarkerMover _markerMover = new MarkerMover((float)DeviceDisplay.MainDisplayInfo.Density);


    /// <summary>
    /// Consumed only by the MsgPosition handler. When this flag is true and the current project has
    /// no profiles, the first position message sets zoom 20, pans to that position and clears the
    /// flag, so this happens once per arming.
    /// </summary>
    private bool _panToFirstPosition;
    private bool _profileInfoUpdated;
    private bool _stopInProgress;
    private readonly Stopwatch _syncTimer = new Stopwatch();
    private int _lineAdjustmentAutoValue;
    private int _nextLineAdjustmentTraceNumber;
    private string _lastProfilePath = "";
    private string _profileName = "";
    private int _profileCount;
    private string _prevProjectName = "";
    private int _startAtBatch;
    private List<uint[]> _missingBatches;
    private uint _aISearchBottomLevel = 320;

    private MapboxTokenService _mapboxTokenService;
    private string _mapboxToken = "";

    /// <summary>
    ///  Geometry for Hyperbola Fitting Settings Panel
    /// </summary>
    public UIGeometry HyperbolaFittingSettingsPanel { get; set; } = new();

    private SKBitmap _audiobitmap;
    private SKBitmap _notesbitmap;
    private SKBitmap _otherbitmap;
    private SKBitmap _photosbitmap;
    private SKBitmap _screenshotbitmap;
    private SKBitmap _videobitmap;

    #region UI/AppSettings
    private SKPoint _selectedMarkerLocation;

    /// <summary>
    /// Static, so every instance of this view model shares one dialog reference. The disconnect
    /// callback creates a new dialog and assigns it here.
    /// </summary>
    private static IProgressDialog _loadingDialog;

    #endregion

    #region Services

    private readonly AnnotationService _annotationsService;
    private readonly IDataStoreService _traceStore;

    private readonly IGXPageService Service;
    private readonly IActorSystemService ActorSystem;
    private readonly IHyperbolaDetectionService _hyperbolaDetectionService;
    private readonly IToaster _toaster;

    #endregion

    #region Backend
    public ICommand AiDetectionCmd { get; private set; }
    public ICommand ClearProjectCmd { get; private set; }
    public ICommand ClearSelectedMarkerCmd { get; private set; }
    public ICommand DecreaseMarkerSizeCmd { get; private set; }
    public ICommand DeleteMarkerCmd { get; private set; }
    public ICommand DoTrigCmd { get; private set; }
    public ICommand HyperbolaFittingCmd { get; private set; }
    public ICommand IncreaseMarkerSizeCmd { get; private set; }
    public ICommand InitLinearGainThumbColorCmd { get; private set; }
    public ICommand LargeStepDecreaseLineAdjCmd { get; private set; }
    public ICommand LargeStepIncreaseLineAdjCmd { get; private set; }
    public ICommand LongPressPhotoCmd { get; set; }
    public ICommand MarkerCmd { get; private set; }
    public ICommand MarkerMoveCmd { get; private set; }
    public ICommand MeasuringCmd { get; private set; }
    public ICommand OnAxisCompleteResetCmd { get; private set; }
    public ICommand OnAxisResetCmd { get; private set; }
    public ICommand PaintCanvasCmd { get; private set; }
    public ICommand ProfileNameCmd { get; private set; }
    public ICommand ProfileSwitchCmd { get; private set; }
    public ICommand RecordAudioCmd { get; set; }
    public ICommand SaveZoomSettingsCmd { get; private set; }
    public ICommand ScreenshotCmd { get; private set; }
    public ICommand SetAnnotationCmd { get; private set; }
    public ICommand SetKnownDepthCmd { get; private set; }
    public ICommand SmallStepDecreaseLineAdjCmd { get; private set; }
    public ICommand SmallStepIncreaseLineAdjCmd { get; private set; }
    public ICommand StoppedDraggingCmd { get; private set; }
    public ICommand TextButtonCmd { get; set; }
    public ICommand TextButtonMarkerCmd { get; set; }
    public ICommand ToggleAnnotationVisibilityCmd { get; private set; }
    public ICommand ToggleMarkerColorVisibilityCmd { get; private set; }
    public ICommand ToggleMarkerTypeVisibilityCmd { get; private set; }
    public ICommand UpdatedUserInteractionCmd { get; private set; }
    public ICommand UpdateVelocityCmd { get; private set; }
    public ICommand VelocityValueCmd { get; private set; }

    #endregion

    #region Local Vars

    private readonly IAntennaStatusViewModel _antennaStatus;
    private readonly IAntennaService _antenna;
    private readonly BitmapUpdateService _bitmapService;
    private readonly IMediaService _mediaService;
    private readonly IMeasurementSettingsViewModel _measurementSettings;
    private MeasurementMap _map;
    private HybridWebView _hybridWebView;
    private readonly IProjectService _projectService;
    private readonly IStatusbarViewModel _statusbar;

    /// <summary>
    /// Created in the constructor with an initial and maximum count of 1, so at most one holder can
    /// be inside the bitmap-update section at a time.
    /// </summary>
    private readonly SemaphoreSlim
        Updating;

    private uint _lastTraceNum;
    private uint _wheelPos;
    private uint _wheelTracePos;
    private bool _mapboxInitialized;

    #endregion

    #region Backend Variables

    private bool _backgroundRemovalEnabled;
    private bool _agcEnabled;
    private float _contrastSliderValue;
    private float _linearGainSliderValue;
    private bool _linearGainEnabled;
    private Color _linearGainThumbColor = Color.Blue;
    private TemplateMarkerType _editMarkerColor;
    private double _markerSize;
    private bool _controlSlideOutVisible;
    private bool _markerMenuSlideOutVisible;
    private bool _annotationsMenuVisiblity;
    private bool _markerColorVisibility;
    private bool _markerTypeVisiblity;
    private bool _continuousDetectionEnabled;
    private bool _showAllAnnotations;

    private TemplateMarkerType _menuMarkerColor;
    private Models.Marker _selectedMarker;

    
    #endregion


    private object _context;
    private bool _showLineAdjustment;
    private bool _instantCameraEnabled;
    private Color _audioTextColor;
    private bool _notRecording;
    private bool _recording;
    private bool _operationsMode;

    #region UI vars

    private bool _connected;

    private float _maxVelocity;
    private float _minVelocity;
    private double _hyperbolaShape;

    #endregion

    #region Antenna vars

    private uint _antennaSeparation;
    private uint _antennaFirmware;
    private uint _antennaModelCode;
    private uint _antennaType;
    private uint _samplingFrequency;
    private int _wheelDirection;
    private bool _initialized;
    private bool _measuring;
    private uint _samples;
    private double _horizontalAxisStart;
    private double _horizontalAxisEnd;
    private double _verticalAxisStart;
    private double _verticalAxisEnd;
    private string _horizontalAxisUnits = "[s]";
    private string _verticalAxisUnits = "[ns]";
    private double _horizontalTickInterval = 1;

    #endregion

    #region UI Geometry

    private double _axisScaleFactor = 1;
    private float _canvasSurfaceHeight;
    private float _canvasSurfaceWidth;

    #endregion

    private bool _trigButtonEnabled;
    

    
    #region Clipping (Marker, Annotations)

    private SKPicture _markersPicture;
    private SKPoint _mPoint;
    private SKPoint _markerLocation;

    private Status _status;
    private double _hyperbolaDetectionSensitivity;

    private List<MarkerType> _markerTypes;
    private MarkerType _markerType;
    private List<TemplateMarkerType> _markerColors;
    private TemplateMarkerType _markerColor;
    private string _markerID;
    private Models.Marker _moveMarker;
    private Rectangle _markerMenuLayoutBounds;
    private int _markerMenuFrameWidth;
    private bool _isObjectMarker;
    private int _latestSentLineAdj;
    private int _lineAdjustmentValue;
    private string _markerAnnotation;
    private int _lineAdjustmentStartValue;
    private int _lineAdjustmentEndValue;
    private int _lineAdjustmentStepValue;
    private int _lineAdjustmenTraceIntervalValue;
    /// <summary>
    /// Starts at DateTime.MinValue, so the first line adjustment change compares as older than any
    /// real timestamp.
    /// </summary>
    private DateTime _lastLineAdjustmentChange = DateTime.MinValue;
    private bool _rerenderCanvas;
    private List<Models.Marker> _objectMarkerBufferList;
    private List<Models.Marker> _surfaceMarkerBufferList;
    private List<Models.Marker> _combinedMarkerBufferList;
    private int _viewProfileNumber;

    #endregion

    /// <summary>
    /// Builds the commands first, then resolves services. After that it restores preferences and
    /// sets initial axes, buffers and the lock. Subscriptions and antenna callbacks are registered
    /// last, because the handlers use the services and buffers set up earlier.
    /// </summary>
    public GxPageViewModel()
    {
        // The command parameter is passed as forceRerun; the second argument is fixed to false
        // here, unlike the trace callback, which passes false for both.
        AiDetectionCmd = new Command<bool>(forceRerun => { StartDetectCycle(forceRerun, false); });

        ClearProjectCmd = new Command(ClearProject);

        ClearSelectedMarkerCmd = new Command(ClearSelectedMarkerCommand);

        // Marker size changes in steps of 10, matching IncreaseMarkerSizeCmd with +10.
        DecreaseMarkerSizeCmd = new Command(() => HandleMarkerSize(-10));

        DeleteMarkerCmd = new Command(async () => await DeleteMarkerCommand());

        DoTrigCmd = new Command(DoTrigCommand);

        HyperbolaFittingCmd = new Command<bool>(showHyperbolaFittingTool => HyperbolaFittingCommand(showHyperbolaFittingTool, true));

        IncreaseMarkerSizeCmd = new Command(() => HandleMarkerSize(10));

        InitLinearGainThumbColorCmd = new Command(async () => await InitLinearGainThumbColorCommand());

        // Line adjustment has three step sizes: large steps of 5 and small steps of 1, in both
        // directions. The actual value reaches the antenna only in StoppedDragging.
        LargeStepDecreaseLineAdjCmd = new Command(() => ChangeLineAdjValue(-5));

        LargeStepIncreaseLineAdjCmd = new Command(() => ChangeLineAdjValue(5));

        LongPressPhotoCmd = new Command(() => LongPressPhoto());

        // Passes null as the marker argument when invoked from the UI.
        MarkerCmd = new Command(() => MarkerCommand(null));

        MarkerMoveCmd = new Command(MarkerMoveCommand);

        MeasuringCmd = new Command(async () => await StartOrStopMeasurement());
        
        OnAxisCompleteResetCmd = new Command(OnAxisCompleteReset);

        // OnAxisResetCmd and OnAxisCompleteResetCmd both run OnAxisCompleteReset.
        OnAxisResetCmd = new Command(OnAxisCompleteReset); 
             
        // The command parameter carries the GL surface paint arguments, so the canvas draw is
        // routed through this command.
        PaintCanvasCmd = new Command<SKPaintGLSurfaceEventArgs>(r => RefreshCanvas(r));

        ProfileNameCmd = new Command(OnProfileDelete);

        ProfileSwitchCmd = new Command(OnProfileSwitch);

        RecordAudioCmd = new Command(async () => await RecordAudio());
        
        SaveZoomSettingsCmd = new Command(SaveZoomSettings);

        ScreenshotCmd = new Command(async () => await Screenshot());

        SetAnnotationCmd = new Command<string>(markerId => SetAnnotationCommand(markerId));

        SetKnownDepthCmd = new Command(async () => await SetKnownDepthCommand());

        SmallStepDecreaseLineAdjCmd = new Command(() => ChangeLineAdjValue(-1));

        SmallStepIncreaseLineAdjCmd = new Command(() => ChangeLineAdjValue(1));

        StoppedDraggingCmd = new Command(StoppedDragging);

        TextButtonCmd = new Command(TextButton);

        TextButtonMarkerCmd = new Command(TextButtonMarker);

        ToggleAnnotationVisibilityCmd = new Command(ToggleAnnotationVisibility);

        ToggleMarkerColorVisibilityCmd = new Command(ToggleMarkerColorVisibility);

        ToggleMarkerTypeVisibilityCmd = new Command(ToggleMarkerTypeVisibility);   
        
        UpdatedUserInteractionCmd = new Command<Models.UserInteraction.UserInteraction>(ui => UpdatedUserInteraction(ui));

        UpdateVelocityCmd = new Command<bool>(update => UpdateVelocity(update));

        VelocityValueCmd = new Command(OnVelocityValueCommand);

        // Context refers back to this view model.
        Context = this;

        // Registers Font Awesome glyphs with the SkiaSharp text-run lookup so that icon text can
        // be drawn on the canvas.
        SKTextRunLookup.Instance.AddFontAwesome();

        /* ASSIGN REFERENCES TO SERVICES */

        _projectService = DependencyService.Get<IProjectService>();

        // Created directly rather than resolved from DependencyService, so each view model
        // instance gets its own bitmap service.
        _bitmapService = new();

        // The cast requires the registered IAnnotationService implementation to be
        // AnnotationService; any other type throws InvalidCastException here.
        _annotationsService = (AnnotationService)DependencyService.Get<IAnnotationService>();

        /* PERSISTED APP SETTINGS */
        MarkerTypes = new List<MarkerType>() {
            new(MarkerShapeType.SQUARE),
            new(MarkerShapeType.DISK),
            new(MarkerShapeType.CIRCLE),
            new(MarkerShapeType.PLUS),
            new(MarkerShapeType.TRIANGLE)
        };
        
        // Display metrics are captured once at construction and are not refreshed later in this
        // constructor.
        DisplayDensity = (float)DeviceDisplay.MainDisplayInfo.Density;
        DisplayWidth = DeviceDisplay.MainDisplayInfo.Width;
        DisplayHeight = DeviceDisplay.MainDisplayInfo.Height;

        // True only when the stored level equals 1. A missing preference reads as 0, which gives
        // false.
        OperationsMode = Preferences.Get("USERSECURITYLEVEL", 0) == 1;
        ShowLineAdjustment = false;
        // First throws if no DISK entry exists; the list built just above contains one.
        MarkerType = MarkerTypes.First(m => m.MarkerShapeType == MarkerShapeType.DISK);
        MarkerSize = 20.0;

        /* PLATFORM STATUS INITS */
        Connected = false;
        Measuring = false;
        _markersPicture = null;
        _moveMarkerStatus = false;
        TrigButtonEnabled = false;
        ShowAllAnnotations = false;

        InstantCameraEnabled = false;
        AudioTextColor = Color.White;

        _annotationsService.SetPreviewState(false);

        AudioTextColor = Color.White;
        Recording = false;
        NotRecording = true;

        Status = Status.NotInitialized;
        // Defaults apply only when nothing is stored: AGC on, background removal off.
        AgcEnabled = Preferences.Get("AGC", true);
        BackgroundRemovalEnabled = Preferences.Get("BACKGROUNDREMOVAL", false);

        /*Initialize CANVAS axes */
        HorizontalAxisEnd = 2;
        // The axes start at 0 to 2 horizontally and 0 to 100 vertically, in the default units
        // "[s]" and "[ns]".
        HorizontalAxisStart = 0;
        VerticalAxisEnd = 100;
        VerticalAxisStart = 0;

        /* Initialize Marker stuff */
        _objectMarkerBufferList = new List<Models.Marker>();
        _surfaceMarkerBufferList = new List<Models.Marker>();
        _combinedMarkerBufferList = new List<Models.Marker>();
        _moveMarker = new Models.Marker();

        /* lock critical section to synchronize bitmap updates */
        Updating = new SemaphoreSlim(1, 1);


        _projectService = DependencyService.Get<IProjectService>();
        _antenna = DependencyService.Get<IAntennaService>();
        _antennaStatus = DependencyService.Get<IAntennaStatusViewModel>();
        _measurementSettings = DependencyService.Get<IMeasurementSettingsViewModel>();
        _toaster = DependencyService.Get<IToaster>();
        _mediaService = DependencyService.Get<IMediaService>();
        _traceStore = DependencyService.Get<IDataStoreService>();

        ActorSystem = DependencyService.Get<IActorSystemService>();

        UpdateSliderVelocity();

        _hyperbolaDetectionService = DependencyService.Get<IHyperbolaDetectionService>();


        UpdateDisplaySettings();
        
        HyperbolaDetectionSensitivity = Constants.DEFAULT_HYPERBOLA_DETECTION_SENSITIVITY;
        
        ContinuousDetectionEnabled = true;
        
        _isDetecting = false;

        // Resets the pan on both axes, then applies the saved zoom, so the stored zoom is applied
        // on top of a freshly reset pan.
        _bitmapService.ResetPan(true, true);
        _bitmapService.SetZoomFromPreferences();
        
        // Line adjustment slider stuff
        _lineAdjustmentStartValue = 0;
        // The line adjustment slider spans 0 to 2000 in steps of 10. The trace interval is 100.
        _lineAdjustmentEndValue = 2000;
        _lineAdjustmentStepValue = 10;
        _lineAdjustmenTraceIntervalValue = 100;
        
        // Position updates are ignored until a map exists, has been initialised and the page is
        // visible.
        MessagingCenter.Subscribe<MsgPosition>(this, "MsgPosition", msg =>
        {
            if (_map != null && _mapInitated && IsPageViewed)
            {
                _map.DrawCurrentPosition(msg.positionData);

                // The null-conditional chain yields null when there is no service or project, and
                // null == 0 is false, so the first-position pan is skipped in that case.
                if (_projectService?.GetCurrentProject()?.ProfileCount == 0)
                {
                    if (_panToFirstPosition)
                    {
                        _panToFirstPosition = false;

                        _map.SetZoom(20);
                        _map.PanToPosition(msg.positionData);
                    }
                }

                // Mapbox is initialised only once the project has a geo reference. The flag is
                // checked again after InitMapbox so that the map pans only if initialisation
                // reported success.
                if (!_mapboxInitialized && (GetProjectGeoReference() != null))
                {
                    InitMapbox();

                    if (_mapboxInitialized)
                    {
                        _map.PanToPosition(msg.positionData);
                    }
                }
            }
        });

        MessagingCenter.Subscribe<MsgProfilePosition>(this, "MsgProfilePosition", msg =>
        {
            // Each GPS point is attached to the profile id carried by the message.
            _map.AddProfilePoint(msg.gpsPoint, msg.profileId);
        });

        MessagingCenter.Subscribe<MsgRedrawPositions>(this, "MsgRedrawPositions", msg =>
        {
            _map.RedrawCurrentProfile();
        });

        MessagingCenter.Subscribe<MsgDisplaySettings>(this, MsgDisplaySettings.DisplaySettingChanged, msg =>
        {
            // A lifted comparison is used here, so a null result compares false. For example, null
            // or -1 leaves ZeroLevel unchanged, while 0 or 37 is applied.
            int? zeroLevel = _bitmapService.UpdateZeroLevel();
            if (zeroLevel >= 0)
            {
                this.ZeroLevel = zeroLevel.Value;
            }

            // The selected marker is cleared before the new display settings are applied.
            DeselectMarker();
            UpdateDisplaySettings();
            UpdateSliderVelocity();
        });

        Service = DependencyService.Get<IGXPageService>(); // dependency injection - to make shared class with platforms
        

        // The antenna callbacks registered from here on run on whatever thread the antenna service
        // calls them on. The view model only reacts to them.
        _antenna.OnMeasuringStarted(OnMeasuringStarted);

        _antenna.OnMeasuringStopped(OnMeasuringStopped);

        _antenna.OnSystemStarted(() =>
        {
            Initialized = true;
        });

        _antenna.OnTraceReceived(trace =>
        {
            // Traces are dropped unless a measurement is running and the page is visible. In that
            // case the bitmap is not updated for them here.
            if (!Measuring || !IsPageViewed)
            {
                return;
            }

            // The bitmap service is notified first and then rebuilds the bitmap, before the
            // rerender and the pan to the right edge. Detection runs last, on the updated data,
            // without forcing a rerun.
            _bitmapService.OnTraceRecevied();
            _bitmapService.UpdateBitmap();

            TriggerCanvasRerender();

            _bitmapService.PanToRightEdge();

            StartDetectCycle(false, false);
        });

        _antenna.OnWheelPosition(pos =>
        {
            if (!Measuring)
            {
                return;
            }

            // The wheel position is stored and applied even while the page is hidden; only the
            // canvas refresh below needs the page to be visible.
            _wheelPos = pos;

            UpdateWheelPos();
        
            if (!IsPageViewed)
            {
                return;
            }

            RefreshCanvasAfterUserInteraction(false);         
        });

        /* ANTENNA CONNECTED CALLBACK */
        _antenna.OnConnected(x =>
        {
            Connected = true;
        });

        /* ANTENNA DISCONNECTED CALLBACK */
        _antenna.OnDisconnected(() =>
        {
            Connected = false;
            // The reconnect wait applies only during a measurement with a GeoDrone model.
            // Otherwise a disconnect just clears Connected.
            if (Measuring && AntennaModels.IsGeoDrone(AntennaModel))
            {
                _loadingDialogCancelled = false;

                _loadingDialog = UserDialogs.Instance.Loading(AppResources.LostConnectionSyncMessage, CancelDialog, AppResources.OK);
                _loadingDialog.Show();
                
                // This polls every 100 ms and blocks the callback's thread until the antenna
                // status reports Connected again or _loadingDialogCancelled becomes true.
                while (!_antennaStatus.Connected && !_loadingDialogCancelled)
                {
                    Thread.Sleep(100);
                }

                // The dialog is hidden and disposed here only when the wait ended through
                // reconnection, not through cancellation.
                if (!_loadingDialogCancelled)
                {
                    _loadingDialog.Hide();
                    _loadingDialog.Dispose();
                }
            }
        });
        
        /* ANTENNA SETTINGS CALLBACK */
        _antenna.OnAntennaSettings(OnAntennaSettings);
        
        UpdateSliderVelocity();
        _statusbar = DependencyService.Get<IStatusbarViewModel>();

        // These static delegates are shared by all MarkerMover instances, so the view model
        // constructed most recently determines which bitmap service performs the conversions.
        MarkerMover.ConvertTraceSampleToXYFunc = _bitmapService.ConvertToCanvasSurfaceXY;
        MarkerMover.ConvertXYToTraceSampleFunc = _bitmapService.ConvertToSampleNTraceNo;

        // The bitmaps are set up and the battery voltage requested only after all services and
        // callbacks are in place.
        SetupBitmaps();
        Service.GetBatteryVoltage();
    }

    /// <summary>
    /// Returns null when the project service or the current project is null. CoordinateReference
    /// itself is dereferenced directly.
    /// </summary>
    private GeoReference GetProjectGeoReference()
    {
        return _projectService?.GetCurrentProject()?.CoordinateReference.GeoReference;
    }
    /// <summary>
    /// The value is sent to the antenna only when dragging stops, not on every step. The
    /// int-to-uint conversion is unchecked, so a negative value such as -1 would arrive as
    /// 4294967295.
    /// </summary>
    private void StoppedDragging()
    {
        _antenna.SetDelayAdjValue((uint)LineAdjustmentValue);
    }
}
