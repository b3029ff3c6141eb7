/*
 * Holds app-wide state as public static fields that any part of the app reads and writes: app
 * identity, positioning and GNSS status, measurement and sync flags, screen size, velocities,
 * connection flags and the current project and profile. There is no locking, so each field holds
 * whatever value was written last. Two helpers work from positioning values: one tells whether the
 * current setting goes over Bluetooth, the other whether a given level counts as a usable
 * position.
 */
using System;
using RalroNex.Models;
using RalroNex.Models.Enums;
using RalroNex.Utils;
using Xamarin.Essentials;


namespace RalroNex
{
    public static class Globals
    {
        // App variable members
        public static String AppName = "MALÅControllerApp";
        public static String AppVersion = "--";
        public static String MonitorID = "--";
        public static bool AppVersionExpired = false;
        public static bool DeviceTypeWarningDisplayed = false;

        public static PositioningSettingType PositioningSetting = PositioningSettingType.None;
        public static bool PositionSettingUpdated = false;

        public static bool PPSMode = false;

        public static uint InternalGnssLockStatus = uint.MaxValue;
        public static DateTime LastGnssTimeStamp = new DateTime(1970, 1, 1);

        /// <summary>
        /// Because the status starts at RefreshRequired, IsPositionValid returns false for it until
        /// another part of the app stores a new status.
        /// </summary>
        public static NmeaFixLevelType GnssStatus = NmeaFixLevelType.RefreshRequired;

        public static bool UsePositioning = false;
        public static bool ExternalPositioningDeviceConnected = false;

        public static SyncStates SyncState = SyncStates.READY;
        public static bool Measuring = false;

        public static bool PositionFilesOpen = false;

        public static bool MarkerOnMapRefresh = false;

        public static bool DevelopersMode = false;

        public static bool ProgressiveBackgroundRemoval = false;

        public static RalroNex.Utils.Geometry GpsOffset = new RalroNex.Utils.Geometry() { XPos = 0.0f, YPos = 0.0f, ZPos = 0.0f };

        public static bool SyncProcess = false;
        public static bool ShowCursorLine = true;
        /// <summary>
        /// Fields without an initializer start at their defaults, 0 for the numbers and
        /// default(DateTime) for ShowCursorLineAgain, until set elsewhere.
        /// </summary>
        public static double ScreenDiagonal;
        public static int WidthPixels;
        public static int HeightPixels;
        public static double DistanceInterval;
        public static DateTime ShowCursorLineAgain;

        /// <summary>
        /// Both products are computed in int and fit: 300 × 1000 × 1000 is 3e8, below int.MaxValue.
        /// Read in metres per second, 1e8 equals 100 m/µs.
        /// </summary>
        public static double Vg = 100 * 1000 * 1000; // 100 m/uS [ns/m]
        public static double Vv = 300 * 1000 * 1000; // hardcoded coefficient

        public static bool IsTablet = true;

        public static bool IsDebugEnabled = false;
        public static bool IsTraceEnabled = false;

        public static int AndroidVersion = 0;

        public static bool AntennaVoltageLow = false;
        public static bool SyncMissingTracesFound = false;
        public static bool SyncSDCardReadFailure = false;
        public static int SDCardStatus = -1;

        public static bool InvalidUSABoardFWMessageDisplayed = false;

        public static String ProjectID = "";
        public static String ProfileID = "";

        public static bool BluetoothConnecting = false;
        public static bool BluetoothConnected = false;

        public static bool IsUpgradingFirmware = false;
        public static bool PingInProgress = false;
        public static bool BatteryPollInProgress = false;
        public static int UpgradingStatus = -1;

        public static bool LineAdjustment = false;

        public static bool ShowMarkerIds = false;

        public static Location CurrentLocation = null;

        public static readonly GeoReference FAKE_GEOREF = new GeoReference { Latitude = 0, Longitude = 0, Rotation = 0, Elevation = 0 };

        public static bool IsBluetoothUsed()
        {
            // Only the ExernalGnss and TotalStation settings return true; None and the internal
            // setting return false.
            return PositioningSetting == PositioningSettingType.ExernalGnss || PositioningSetting == PositioningSettingType.TotalStation;
        }

        /// <summary>
        /// Check if position is valid comparing with the stored fix
        /// </summary>
        /// <param name="fixLevel"></param>
        /// <returns></returns>
        public static bool IsPositionValid(NmeaFixLevelType fixLevel)
        {
            // The result depends only on the argument; GnssStatus is not read here, so callers
            // pass the level themselves. Every level not listed, RefreshRequired included, falls
            // to default and returns false.
            switch (fixLevel)
            {
                case NmeaFixLevelType.GPSFix: return true;
                case NmeaFixLevelType.DGPSFix: return true;
                case NmeaFixLevelType.PPSFix: return true;
                case NmeaFixLevelType.RTKFix: return true;
                case NmeaFixLevelType.FloatRTKFix: return true;
                case NmeaFixLevelType.TotalStation: return true;
                default: return false;
            }
        }
    }
}
