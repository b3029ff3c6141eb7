/*
 * Holds the app's fixed values in one static class: folder and file-extension names, timing
 * intervals, default settings, preference keys, device limits and lookup tables that turn numeric
 * codes into display labels. Most members are const, so the compiler copies their values into
 * every calling assembly, and changing one means rebuilding those callers. The lookup tables,
 * filter arrays and a few other values are static readonly instead, built once when the class is
 * first used. Each integer-keyed table is a read-only dictionary with a -1 key next to the real
 * codes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using RalroNex.Resx;

namespace RalroNex
{
    public static class Constants
    {
        #region File related

        /// <summary>
        /// Each folder constant is a single name with no path separator, so callers join it with a
        /// parent directory themselves to build a path.
        /// </summary>
        public const string FOLDER_BASE = "OBNEVANController";
        public const string FOLDER_LOG = "log";
        public const string FOLDER_SETTINGS = "settings";
        public const string FOLDER_PROJECTS = "projects";
        public const string FOLDER_FIRMWARE = "fw";
        public const string FOLDER_TEMPORARY = "tmp";

        public const string CUSTOM_WHEELS_FILE = "customwheels.cwf";

        public const string MARKERFILEHEADER = "HEADER VERSION:101"; // (Columns: ID, prioritized, X, Y, Z, timestamp [milliseconds, GPS-time]

        public const string ANTENNASTATS_FILE_NAME = "antennaStatslog.txt";
        public const string ANTENNASTATSBACKUP_FILE_NAME = "antennaStatslogbak.txt";

        /// <summary>
        /// Every extension includes its leading dot, the same form Path.GetExtension returns, so
        /// values can be compared with it directly or appended to a bare file name.
        /// </summary>
        public const string FILEEXTENSION_RAD_FILE = ".rad";
        public const string FILEEXTENSION_RD7_FILE = ".rd7";
        public const string FILEEXTENSION_COR_FILE = ".cor";
        public const string FILEEXTENSION_CORC_FILE = ".corc";
        public const string FILEEXTENSION_TIME_GGA_FILE = ".coa";
        public const string FILEEXTENSION_TRACE_TIME_FILE = ".cob";
        public const string FILEEXTENSION_TTS_FILE = ".tts";
        public const string FILEEXTENSION_PROJECTFILE = ".proj";
        public const string FILEEXTENSION_MARKERFILE = ".mrk";
        public const string FILEEXTENSION_MARKERJSONFILE = ".mrkj";
        public const string FILEEXTENSION_RAD_SETTINGS_CORRUPT = ".rsc";
        public const string FILEEXTENSION_INVALID = ".invalid";
        public const string FILEEXTENSION_GGM_FILE = ".ggm";

        public const string FILEEXTENSION_PHOTOFORMAT = ".png";
        public const string FILEEXTENSION_VIDEOFORMAT = ".mp4";
        /// <summary>
        /// Screenshots use the same ".png" extension as photos, so the extension alone cannot tell
        /// a screenshot file from a photo file.
        /// </summary>
        public const string FILEEXTENSION_SCREENSHOTFORMAT = ".png";
        public const string FILEEXTENSION_AUDIOFORMAT = ".wav";
        public const string FILEEXTENSION_NOTEFORMAT = ".text";
        public const string FILEEXTENSION_PREVIEW = ".prv";

        /// <summary>
        /// This is the same text as the -1 label in FixNumberToLabel and the "---" key of
        /// LabelToFixNumber, so a comparison by text alone cannot tell these apart.
        /// </summary>
        public const string NO_EXTERNAL_DEVICE = "---";

        /// <summary>
        /// All of these are milliseconds; 10000 ms here is ten seconds.
        /// </summary>
        public const int MEASUREMENT_CONNECTLOST_TIMEMILLISEC = 10000;
        public const int STARTMEASUREMENT_DELAYFAILINTERVAL_MILLISEC = 300;
        public const int BATTERYVOLTAGE_DELAYFAILINTERVAL_MILLISEC = 300;
        public const int BATTERYVOLTAGE_POLLINTERVAL_MILLISEC = 1000;
        public const int PINGCONNECTION_POLLINTERVAL_MILLISEC = 500;
        /// <summary>
        /// While measuring, the ping runs every 5000 ms, ten times the 500 ms poll interval above,
        /// and equal to the 5000 ms ping timeout below.
        /// </summary>
        public const int PING_COMMAND_MS_INTERVAL_DURING_MEASUREMENT = 5000;
        public const int GNSS_STATUS_CHECK_MS_INTERVAL_DURING_MEASUREMENT = 500;
        public const int PINGCONNECTION_TIMEOUT_MILLISEC = 5000;
        public const int MAX_HOTSPOTCHECK_RETRIES = 5;

        // Note that these values differ from AppSettings.MinUserVg, AppSettings.MaxUserVg
        public const int MIN_VELOCITY_METRIC = 33;
        public const int MAX_VELOCITY_METRIC = 300;
        /// <summary>
        /// The imperial limits are the metric ones times METRICTOIMPERIAL_FACTOR, rounded down: 33
        /// × 3.2808 = 108.27 gives 108, and 300 × 3.2808 = 984.24 gives 984.
        /// </summary>
        public const int MIN_VELOCITY_IMPERIAL = 108;
        public const int MAX_VELOCITY_IMPERIAL = 984;

        public const int UDP_SERVICE_RUNNING_NOTIFICATION_ID = 10000;

        public const string UDP_SERVICE_STARTED_KEY = "has_udp_service_been_started";
        public const string LONG_RUNNING_SERVICE_STARTED_KEY = "has_long_running_service_been_started";

        public const string ACTION_START_UDP_SERVICE = "RalroNex.action.START_UDP_SERVICE";
        public const string ACTION_STOP_UDP_SERVICE = "RalroNex.action.STOP_UDP_SERVICE";
        public const string ACTION_START_LONG_RUNNING_SERVICE = "RalroNex.action.START_LR_SERVICE";
        public const string ACTION_STOP_LONG_RUNNING_SERVICE = "RalroNex.action.STOP_LR_SERVICE";
        public const string ACTION_MAIN_ACTIVITY = "RalroNex.action.MAIN_ACTIVITY";

        public const string VELOCITY_LABEL_METRIC = "[m/\u00b5s]";
        public const string VELOCITY_LABEL_IMPERIAL = "[ft/\u00b5s]";

        public const string VELOCITY_UNITS_METRIC = "  m/\u00b5s";
        public const string VELOCITY_UNITS_IMPERIAL = "  ft/\u00b5s";

        /// <summary>
        /// The default sync state is held as the text "0", not as an integer.
        /// </summary>
        public const string DEFAULT_SYNC_STATE = "0";
        #endregion

        #region Settings, default values
        public const int BUTTON_PIC = 0;
        public const int BUTTON_VIDEO = 1;
        public const int BUTTON_MIC = 2;
        public const int DEFAULT_TRIGTYPE = 1;
        public const int DEFAULT_POSITIONING = 1;
        public const int DEFAULT_WHEEL = 0;
        /// <summary>
        /// A 0.05 s time interval gives 20 traces per second.
        /// </summary>
        public const float DEFAULT_TIME_INTERVAL_SEC = 0.05f; // [s]
        /// <summary>
        /// A 2.5 cm distance interval gives 40 traces per metre of travel.
        /// </summary>
        public const float DEFAULT_DISTANCE_INTERVAL = 2.5f; //[cm]
        public const float DEFAULT_MANUAL_INTERVAL = 10; //[s]
        public const float DEFAULT_IMPERIAL_DISTANCE_INTERVAL = 3.93f; // [inch]
        /// <summary>
        /// Metres to feet: 1 m is 3.2808 ft, and the same factor turns m/µs into ft/µs.
        /// </summary>
        public const float METRICTOIMPERIAL_FACTOR = 3.2808f;
        public const bool DEFAULT_TESTPATTERN = false;
        public const bool DEFAULT_PROGRESSIVE_BACKGROUND_REMOVAL = false;
        public const bool DEFAULT_COMLIB_DEBUG_FILE = false;
        public const bool DEFAULT_PPS_MODE = false;
        /// <summary>
        /// C# lets a const refer to a const declared later in the same class, so this equals
        /// REPAIRMODE_ON, which is 1.
        /// </summary>
        public const int DEFAULT_REPAIRMODE = REPAIRMODE_ON;
        public const int REPAIRMODE_OFF = 0;
        public const int REPAIRMODE_ON = 1;
        public const int REPAIRMODE_ONDEBUG = 2;
        public const bool DEFAULT_AUTOMATIC_ZERO_LEVEL_DETECTION_ENABLED = true;
        public const int DEFAULT_ZEROLEVEL = 30;
        public const uint DEFAULT_ANTENNAID = 0;
        public const uint DEFAULT_MONITORID = 0;
        public const float DEFAULT_CONTRAST = 0.31f; // 31%
        public const float DEFAULT_LINEARGAIN = 0.21f; // 21%
        public const float DEFAULT_CONTRAST_AGC = 0.41f; // 41%
        public const float DEFAULT_LINEARGAIN_AGC = 0; // 0%
        /// <summary>
        /// The zero level range is 0 to 100 with a default of 30; MINIMUM_ZERO_LEVEL further down
        /// is a separate value of 10.
        /// </summary>
        public const int MAX_ZEROLEVEL = 100;
        public const int MIN_ZEROLEVEL = 0;
        /// <summary>
        /// These are the same 33 and 300 as MIN_VELOCITY_METRIC and MAX_VELOCITY_METRIC.
        /// </summary>
        public const int MIN_VELOCITY = 33;
        public const int MAX_VELOCITY = 300;
        public const int MIN_ZOOM_TRACES = 50;
        public const int MIN_ZOOM_SAMPLES = 50;
        public const int DEFAULT_GROUNDVELOCITY = 100; // 100 m/µs
        /// <summary>
        /// Multiplied by one million, this 300 and the ground default 100 give the starting values
        /// of Globals.Vv and Globals.Vg.
        /// </summary>
        public const int DEFAULT_VACUMVELOCITY = 300;
        public const int DEFAULT_VERTICALSCALE = 1;
        public const int DEFAULT_MEASUREMENTUNITS = 0;
        public const int DEFAULT_SECURITYLEVEL = 0;
        public const bool DEFAULT_URLTTOGGLE = false;
        /// <summary>
        /// Both delays are in seconds and typed as double, unlike the integer millisecond values
        /// above.
        /// </summary>
        public const double DEFAULT_DOUBLETAPDELAY = 0.3; // seconds
        public const double DEFAULT_TRIGTAPDELAY = 0.2;
        public const float DEFAULT_LINESPACING = 0.5f; // meters
        public const float DEFAULT_IMPERIALLINESPACING = 0.61f; // meters
        public const int DEFAULT_MARKERTEMPLATESELECTION = 0;
        #endregion

        /// <summary>
        /// Each API base ends in a slash, so when a relative path is resolved against it with Uri,
        /// the last base segment is kept only if the relative path has no leading slash.
        /// </summary>
        public const String OBNEVAN_VISION_PROD_API_URL = "https://cloud-api-prod.example/api/v0/";
        public const String OBNEVAN_VISION_PROD_FRONTEND_URL = "https://cloud.example/";
        public const String OBNEVAN_VISION_STAGE_API_URL = "https://cloud-api-preprod.example/api/v0/";
        public const String OBNEVAN_VISION_STAGE_FRONTEND_URL = "https://cloud-preprod.example/";
        public const String OBNEVAN_VISION_DEVELOPERS_API_URL = "https://cloud-api-dev.example/api/v0/";
        public const String OBNEVAN_VISION_DEVELOPERS_FRONTEND_URL = "https://cloud-dev.example/";

        public const String FRESHDESK_URL = "https://helpdesk.example/api/v2/tickets";
        public const String PRODUCT_PAGE = "https://www.vendor.example/product/controller-app/";

        public const String QUICK_GUIDE = "https://www.vendor.example/?pid=21-005050_quickguide";

        public const int FILEUPLOAD_MAX_ATTEMPTS = 3;

        /// <summary>
        /// The key is the cloud environment index stored under PREF_OBNEVAN_VISION_MODE. It matches
        /// the PROD, STAGE and DEVELOPERS address pairs above, and -1 means unknown.
        /// </summary>
        public static readonly IDictionary<int, String> PridaVexUrlToLabel = new ReadOnlyDictionary<int, string>(
            new Dictionary<int, string>()
            {
                { -1, "?" },
                { 0, "PRODUCTION" },
                { 1, "STAGE(PREPROD)" },
                 { 2, "DEVELOPMENT" }
            });

        /// <summary>
        /// Label texts in this and the next two tables are read from AppResources once, when the
        /// class is initialized, so they keep whatever values those properties returned at that
        /// time.
        /// </summary>
        public static readonly IDictionary<int, String> MarkerTemplateToLabel = new ReadOnlyDictionary<int, string>(
            new Dictionary<int, string>()
            {
                { -1, "?" },
                { 0, AppResources.UKUSCanada},
                { 1, AppResources.AustraliaAU}
            });

        /// <summary>
        /// Codes 0 to 3 are the real settings. The dictionary indexer throws KeyNotFoundException
        /// for any other key, so TryGetValue suits unchecked input.
        /// </summary>
        public static readonly IDictionary<int, String> PositionSettingToLabel = new ReadOnlyDictionary<int, string>(
            new Dictionary<int, string>()
            {
                { -1, "?" },
                { 0, AppResources.None},
                { 1, AppResources.InternalGPS},
                { 2, AppResources.ExternalGPS},
                { 3, AppResources.TotalStation}
            });

        public static readonly IDictionary<int, String> TriggerSettingToLabel = new ReadOnlyDictionary<int, string>(
            new Dictionary<int, string>()
            {
                { -1, "?" },
                { 0, AppResources.Time},
                { 1, AppResources.Distance},
                { 2, AppResources.Manual}
            });
        /// <summary>
        /// This table has five real codes, 0 to 4, one more than PositionSettingToLabel, so code 4
        /// has a short label here but no long one there.
        /// </summary>
        public static readonly IDictionary<int, String> PositionSettingToSimpleLabel = new ReadOnlyDictionary<int, string>(
          new Dictionary<int, string>()
          {
                { -1, "?" },
                { 0, "-" },
                { 1, "INT" },
                { 2, "MOB" },
                { 3, "EXT" },
                { 4, "TOS" }
          });

        /// <summary>
        /// The short labels group codes: 1, 2, 3 and 5 all show the GPS text and only 4 shows RTK.
        /// For example, 5, which FixNumberToLabel shows as "RTK FLOAT", appears here as plain GPS,
        /// and -4 and 0 share the no-position text.
        /// </summary>
        public static readonly IDictionary<int, String> FixNumberToSimpleLabel = new ReadOnlyDictionary<int, string>(
            new Dictionary<int, string>()
            {
                { -5, AppResources.NODEVICE },
                { -4, AppResources.NOPOS },
                { -3, ""},
                { -2, AppResources.POSNOTUSED },
                { -1, ""},
                { 0, AppResources.NOPOS},
                { 1, AppResources.GPS },
                { 2, AppResources.GPS },
                { 3, AppResources.GPS },
                { 4, AppResources.RTK },
                { 5, AppResources.GPS },
                { 6, AppResources.ESTIMATED },
                { 7, AppResources.MANUALINPUT },
                { 8, AppResources.SIMULATION },
                { 9, AppResources.TOTALSTATIONCapitalLetters}
            });

        /// <summary>
        /// These long labels are fixed English strings rather than resources, so they stay the same
        /// in every app language.
        /// </summary>
        public static readonly IDictionary<int, String> FixNumberToLabel = new ReadOnlyDictionary<int, string>(
           new Dictionary<int, string>()
           {
                { -5, "NO DEVICE CONNECTED" },
                { -4, "NO DATA" },
                { -3, "REFRESH REQUIRED"},
                { -2, "POS NOT USED" },
                { -1, "---"},
                { 0, "INVALID" },
                { 1, "GPS" },
                { 2, "DGPS FIX" },
                { 3, "PPS FIX" },
                { 4, "RTK FIX" },
                { 5, "RTK FLOAT" },
                { 6, "ESTIMATED" },
                { 7, "MANUAL INPUT" },
                { 8, "SIMULATION" },
                { 9, "TOTAL STATION" }
           });

        /// <summary>
        /// This table maps text back to codes. The default string comparer is ordinal and
        /// case-sensitive, so a lookup only succeeds on the exact key text, such as "RTK FIX"
        /// giving 4.
        /// </summary>
        public static readonly IDictionary<string, int> LabelToFixNumber = new ReadOnlyDictionary<string, int>(
           new Dictionary<string, int>()
           {
                { "NO DEVICE", -5 },
                { "NO DATA", -4 },
                { "REFRESH REQUIRED", -3},
                { "POS NOT USED", -2 },
                { "---", -1},
                { "INVALID", 0 },
                { "GPS", 1 },
                { "DGPS FIX", 2 },
                { "PPS FIX", 3 },
                { "RTK FIX", 4 },
                { "RTK FLOAT", 5 },
                { "ESTIMATED", 6 },
                { "MANUAL INPUT", 7 },
                { "SIMULATION", 8 },
                { "TOTAL STATION", 9 }
           });

        /// <summary>
        /// new DateTime with only a date gives midnight with DateTimeKind.Unspecified.
        /// </summary>
        public static readonly DateTime EXPIRATION_START_TIME = new DateTime(2022,10,10);

        public static readonly double DEFAULT_HYPERBOLA_DETECTION_SENSITIVITY = 0.45;

        public const int NET_MEASUREMENTINPROGRESS = -100;

        #region Preferences

        /// <summary>
        /// Stored values are found by these key strings, not by the member names. A member can be
        /// renamed freely, but changing a string means values saved under the old text are no
        /// longer found.
        /// </summary>
        public const string PREF_STARTUPINFO = "STARTUPINFO";
        public const string PREF_APPVERSION = "APPVERSION";
        public const string PREF_BACKGROUND_REMOVAL = "BACKGROUNDREMOVAL";
        public const string PREF_AGC = "AGC";
        public const string PREF_CONTRAST = "CONTRAST";
        public const string PREF_LINEARGAIN = "LINEARGAIN";
        public const string PREF_AUTOMATIC_ZERO_LEVEL_DETECTION_ENABLED = "AUTOMATICZEROLEVELDETECTIONENABLED";
        public const string PREF_SYNC_STATE = "SYNCSTATE";
        public const string PREF_TRIGGER = "TRIGGER";
        public const string PREF_POSITIONING = "POSITIONING";
        public const string PREF_ZEROLEVEL = "ZEROLEVEL";
        public const string PREF_TIME_INTERVAL = "TIMEINTERVAL";
        public const string PREF_DISTANCE_INTERVAL = "DISTANCEINTERVAL";
        public const string PREF_MANUAL_INTERVAL = "MANUALINTERVAL";
        public const string PREF_WHEELSELECTION = "WHEELSELECTION";
        public const string PREF_TESTPATTERN = "TESTPATTERN";
        public const string PREF_PROGRESSIVE_BACKGROUND_REMOVAL = "PROGRESSIVEBACKGROUNDREMOVAL";
        public const string PREF_COMLIB_DEBUG_FILE = "COMLIBDEBUGFILE";
        public const string PREF_PPS_MODE = "PPSMODE";
        public const string PREF_REPAIRMODE = "REPAIRMODE";
        public const string PREF_BUTTON = "BUTTONMODE";
        public const string PREF_ANTENNAID = "ANTENNAID";
        public const string PREF_MONITORID = "MONITORID";
        public const string PREF_MARKERTEMPLATESELECTION = "MARKERTEMPLATE";
        public const string PREF_GROUNDVELOCITY = "GROUNDVELOCITY";
        public const string PREF_GROUNDVELOCITY_FLOAT = "GROUNDVELOCITY_FLOAT";
        public const string PREF_VACUMVELOCITY = "VACUMVELOCITY";
        public const string PREF_VERTICALSCALESELECTION = "VERTICALSCALESELECTION";
        public const string PREF_MEASUREMENTUNITSSELECTION = "MEASUREMENTUNITSSELECTION";
        public const string PREF_MARKERSMODESELECTION = "MARKERSMODESELECTION";
        public const string PREF_USERSECURITYLEVEL = "USERSECURITYLEVEL";
        public const string PREF_AUTOMATIC_LINE_ADJUSTMENT_VALUES = "AUTOMATICLINEADJUSTMENTVALUES";
        public const string PREF_LANGUAGE = "LANGUAGE";
        /// <summary>
        /// The key text differs from the member name and must stay as written for existing stored
        /// values to be found.
        /// </summary>
        public const string PREF_OBNEVAN_VISION_MODE = "PRIDAVEXMODESELECTION";
        public const string PREF_PROFILE_VIEW_VISIBLE_SELECTION = "VISIBLESELECTION";
        public const string PREF_GPS_OFFSET = "GPSOFFSET";
        public const string PREF_ZOOMSCALEX = "ZOOMSCALEX";
        public const string PREF_ZOOMSCALEY = "ZOOMSCALEY";
        public const string PREF_MOVABLE_HYPERBOLA_FITTING_POSITION = "MOVABLEHYPERBOLAFITTINGPOSITION";
        public const string PREF_MOVABLE_HYPERBOLA_DETECTION_POSITION = "MOVABLEHYPERBOLADETECTIONPOSITION";
        public const string PREF_MOVABLE_FILTER_POSITION = "MOVABLEFILTERPOSITION";
        public const string PREF_MEASUREMENT_SCREEN_MODE = "PREFMEASUREMENTSCREENMODE";
        public const string PREF_MOVABLE_MARKER_TYPE_POSITION = "MOVABLEMARKERTYPEPOSITION";
        public const string PREF_MOVABLE_MARKER_SETTINGS_POSITION = "MOVABLEMARKERSETTINGSPOSITION";
        /// <summary>
        /// The stored key is spelled exactly as written here, which differs from the member name,
        /// and must be kept that way to match what was saved before.
        /// </summary>
        public const string PREF_MOVABLE_LINEADJUSTMENT_POSITION = "MOVABLELINEADJUSTMENPOSITION";
        public const string PREF_MOVABLE_MARKERMENU_POSITION = "MOVABLEMARKERMENUPOSITION";
        public const string PREF_MOVABLE_NOTESMENU_POSITION = "MOVABLENOTESMENUPOSITION";
        public const string PREF_HELP_AND_SUPPORT_NAME = "HELPANDSUPPORTNAME";
        public const string PREF_HELP_AND_SUPPORT_EMAIL = "HELPANDSUPPORTEMAIL";
        public const string PREF_HELP_AND_SUPPORT_DATAFILES = "HELPANDSUPPORTDATAFILES";
        public const string PREF_HELP_AND_SUPPORT_COORDINATESFILES = "HELPANDSUPPORTCOORDINATESFILES";
        public const string PREF_HELP_AND_SUPPORT_LOGFILES = "HELPANDSUPPORTLOGFILES";
        public const string PREF_HELP_AND_SUPPORT_ANNOTATIONFILES = "HELPANDSUPPORTANNOTATIONFILES";
        /// <summary>
        /// The helpdesk ticket address; FRESHDESK_URL unless set (e.g. to the helpdesk stand-in).
        /// </summary>
        public const string PREF_HELPDESK_URL = "HELPDESKURL";

        public const string PREF_CURRENTPROJECTTYPE = "CURRENTPROJECTTYPE"; // app setting that persists if a project is created in 2D or in 3D
        public const string PREF_CURRENTPROJECTNAME = "CURRENTPROJECTNAME";
        public const string PREF_CURRENTPROJECTID = "CURRENTPROJECID"; // app setting that persists project id

        public const string DEFAULT_2D_PROJECTNAME_PREFIX = "Proj2D-";
        public const string DEFAULT_3D_PROJECTNAME_PREFIX = "Proj3D-";

        public const string DEVELOPERS_PASSCODE = "DEVELOPERS_PASSCODE_PLACEHOLDER";
        public const string OPERATIONS_PASSCODE = "OPERATIONS_PASSCODE_PLACEHOLDER";

        public const float BATTERY_LOWVOLTAGE_LEVEL = 10;

        #endregion

        #region Constants, expiration warning
        /// <summary>
        /// Both are day counts. Taking the end as 365 days after the start, adding -5 to it gives a
        /// point five days before the end.
        /// </summary>
        public const int EXPIRATION_WARNING_DAY_OFFSET_FROM_END_TIME = -5;
        public const int EXPIRATION_END_OFFSET_FROM_START_TIME = 365;
        #endregion

        #region Constants, GNSS
        /// <summary>
        /// Both are milliseconds; the internal timeout of 6000 is three times the external 2000.
        /// </summary>
        public const int NMEA_INTERNAL_TIMEOUT_MS = 6000;
        public const int NMEA_EXTERNAL_TIMEOUT_MS = 2000;
        #endregion

        #region Constants, ComLib
        public const string COMLIB_DEFAULT_HOTSPOT_IP = "192.168.43.1";

        /// <summary>
        /// This mask treats the first three octets as the network part, so the hotspot address and
        /// any device on the same 24-bit subnet share them.
        /// </summary>
        public const string COMLIB_NETMASK = "255.255.255.0";
        #endregion

        #region Constants, perimeters

        /// <summary>
        /// Each array holds four values, the last two being -1. readonly fixes only the array
        /// reference, so a write to an element would change the shared array for every user.
        /// </summary>
        public readonly static int[] GD80_RAMPFILTER = new int[] { 199, 699, -1, -1 };
        public readonly static int[] GD600_RAMPFILTER = new int[] { 30, 120, -1, -1 };
        public readonly static int[] ELCORE450_RAMPFILTER = new int[] { 199, 299, -1, -1 };

        public const int GD80_BG_FILTERLENGTH = 50;
        public const int GD600_BG_FILTERLENGTH = 200;
        public const int ELCORE450_BG_FILTERLENGTH = 50;

        /// <summary>
        /// These are plain unsigned numbers, so a version check is a numeric comparison, such as a
        /// reported 21310 passing the 21302 threshold for PPS mode.
        /// </summary>
        public const uint MINIMUM_FIRMWARE_VERSION_FOR_PPS_MODE_ON = 21302;
        public const uint MINIMUM_FIRMWARE_VERSION_FOR_FIRMWARE_UPGRADE_CORE = 21314;
        public const uint MINIMUM_FIRMWARE_VERSION_FOR_FIRMWARE_UPGRADE_GX = 5180;

        #endregion

        #region Constants, OpenGL

        public const int MAX_SAMPLES = 4000;
        public const float SURFACE_MARKERSIZE = 7.5f;
        public const int MIN_MARKERSIZE = 10;
        public const int MAX_MARKERSIZE = 50;

        public const string OBJECTMARKER_PREFIX = "O";
        public const string SURFACEMARKER_PREFIX = "S";

        public const int TRACELENGTH_KEYTRIG = 400;

        #endregion

        #region Other constants

        public const int BATTERY_STATUS_MS_UPDATEINTERVAL = 2000;
        /// <summary>
        /// 2000 × 3 = 6000 ms, which is three battery status update intervals.
        /// </summary>
        public const int MAX_MILLISECONDS_BETWEEN_BATTERYSTATUS_DURING_MEASUREMENT = 2000 * 3;

        public const int MAX_NR_BATTERY_SLOTS = 2;
        public const int BATTERY_TEMP_UPDATEINTERVAL_MIN = 5;

        public const string TEMPLATE_UK_US_CANADA_OBJECTID = "C5F46DD1-5DAA-4EDC-95DB-6218D9C2E7B2";
        public const string TEMPLATE_AU_OBJECTID = "A278C688-E1D6-4AFE-814E-39CC7765EB1B";

        /// <summary>
        /// Starting at 5000 ms and adding 1000 each time, twenty increments reach the 25000 ms
        /// maximum.
        /// </summary>
        public const int INITIAL_INIT_COMLIB_DELAY = 5000;
        public const int MAX_INIT_COMLIB_DELAY = 25000;
        public const int INCREMENT_INIT_COMLIB_DELAY = 1000;
        public const string NULL_IP_ADDRESS = "0.0.0.0";

        public const int MAX_SDCARD_SYNC_TRIALS = 3;

        public const int EXPECTED_USA_BOARD_FPGA_VERSION = 1703;
        public const int EXPECTED_USA_BOARD_MCU_VERSION = 1703;

        /// <summary>
        /// Read as volts, the core range spans 2.75 (9.5 to 12.25) and the GX range spans 2.7 (9.3
        /// to 12.0).
        /// </summary>
        public const float EASY_LOCATOR_CORE_MAX_VOLTAGE = 12.25f;
        public const float EASY_LOCATOR_CORE_MIN_VOLTAGE = 9.5f;

        public const float GX_MAX_VOLTAGE = 12.0f;
        public const float GX_MIN_VOLTAGE = 9.3f;

        public const int MAX_PROJECTNAME_DISPLAYLENGTH = 18;

        /// <summary>
        /// With three attempts and 300 ms between them, the pauses add up to 600 ms before the last
        /// try.
        /// </summary>
        public const int COMLIB_COMMAND_RETRY_ATTEMPTS = 3;

        public const int COMLIB_COMMAND_RETRY_DELAY = 300;

        public const int PREFILL_RTK_BUFFER = 50; // 200 BYTES  , need atleast 15, amount of GGA

        public const float ELCORE_GPS_X_OFFSET = 0.0f;
        public const float ELCORE_GPS_Y_OFFSET = 0.066738f; // 6.7 cm deviation between the antenna to be able to be electrically centered when the antenna is horizontal and the gps when vertical
        public const float ELCORE_GPS_Z_OFFSET = 0.0f;

        public const int XAXIS_UNIT_OFFSET = 10; // The offset in y axis when the chart is flipped.
        public const int YAXIS_MARGIN = 10;

        #endregion

        public const int MINIMUM_ZERO_LEVEL = 10;

        public const string API_KEY_FRESHDESK_IN_BASE64 = "FRESHDESK_API_KEY_BASE64_PLACEHOLDER";

        public const string FIRMWARE_UNIT_MCU = "mcu";

        /// <summary>
        /// The target is given as integers 0 and 1 here, while FIRMWARE_UNIT_MCU names the MCU as
        /// text.
        /// </summary>
        public const int FIRMWARE_TARGET_FPGA = 0;
        public const int FIRMWARE_TARGET_MCU = 1;

        public const int CURSOR_RESEND_HIDE_TIMEOUT = 1000; // hide cursor after 1s if no trace captured in between

        public const int MIN_TRACES_TO_DISPLAY_FILTER_DIALOG = 6000;

        public const int WAIT_FOR_GAIN_SLIDER_VALUE_MS = 100;

        public const String RESOURCE_COLOR_SLIDERTHUMBCOLOR_ENABLED = "SliderThumbColorEnabled";
        public const String RESOURCE_COLOR_SLIDERTHUMBCOLOR_DISABLED = "SliderThumbColorDisabled";

        public const int MARKER_TAPPING_RADIUS = 50; // Screen distance for considering a tap at a marker

        public const string AUDIOVAWE_IMAGE = "audiowave.png";
        public const string AUDIO_IMAGE = "audio.png";
        public const string SCREENSHOT_IMAGE = "screenshot.png";
        public const string PHOTO_IMAGE = "photo.png";
        public const string NOTES_IMAGE = "notes.png";
        public const string VIDEO_IMAGE = "video.png";
        public const string EMPTY_PREVIEW_IMAGE = "blank.png";
        public const string PENDING_IMAGE = "";

        public const string PROJECT2D_IMAGE = "Project2D.png";
        public const string PROJECT3D_IMAGE = "Project3D.png";

        /// <summary>
        /// The two step counts are equal in size and opposite in sign.
        /// </summary>
        public const int NEXTPROFILE_NRSTEPS = 99;
        public const int PREVPROFILE_NRSTEPS = -99;

        public const string PREVIEWIMAGEFOLDER = "previews";
        public const string CAROUSELPREVIEWBAR_PROFILE_SELECTED = "Orange";
        public const string CAROUSELPREVIEWBAR_EMPTY = "White";
        public const string CAROUSELPREVIEWBAR_PROFILE_OTHER = "DarkGray";
        public const string CAROUSELPREVIEWBAR_PROJECT = "Black";

        /// <summary>
        /// Eight thumbnails of 96 pixels each make a row 768 pixels wide.
        /// </summary>
        public const int NUMBER_PREVIEWS_PER_ROW = 8;
        public const int ANNOTATION_THUMBNAIL_PIXELS = 96;
        public const int ANNOTATION_PREVIEW_PIXELS = 600;
        /// <summary>
        /// A preview stays up for 3500 ms, while annotations need at least 500 ms between them.
        /// </summary>
        public const int ANNOTATION_PREVIEW_DISPLAY_MS = 3500;
        public const int MIN_TIME_BETWEEN_ANNOTATION_MS = 500;

        public const int PPS_GPS_TO_ANTENNA_TICK_OFFSET = 10000000;

        /// <summary>
        /// At a 49 ms internal poll, the 6000 ms internal timeout covers about 122 polls; at 200
        /// ms, the 2000 ms external timeout covers 10.
        /// </summary>
        public const int INTERNAL_GPS_POLL_INTERVAL = 49;
        public const int EXTERNAL_GPS_POLL_INTERVAL = 200;

        /// <summary>
        /// The three prefixes share "p_" and differ only in the third character, r, h or v.
        /// </summary>
        public const string PROFILE_2D_PREFIX = "p_r_";
        public const string PROFILE_3D_HORISONTAL_PREFIX = "p_h_";
        public const string PROFILE_3D_VERTICAL_PREFIX = "p_v_";

        /// <summary>
        /// The values are display names compared as text, so the exact string must match, including
        /// the suffix on the French entry.
        /// </summary>
        public const string LANGUAGE_SWEDISH = "Svenska";
        public const string LANGUAGE_ENGLISH = "English";
        public const string LANGUAGE_FRENCH = "Français (machine translated)";
        public const string LANGUAGE_GERMAN = "German";

        public const string LANGUAGE_TEST = "TEST";
    }
}
