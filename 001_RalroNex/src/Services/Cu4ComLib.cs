using System;
using System.Runtime.InteropServices;
using System.Text;

namespace RalroNex.Services
{
    /// <summary>
    /// P/Invoke wrapper over the comlib's ObnevanApi* C entry points. The structs below are passed
    /// to the library as they are, so their fields must keep the order and types of the C side.
    /// Functions return 0 (DATACOLLECT_OK) on success, a negative CU4ComStatus on failure and a
    /// positive CU4ComStatus for warnings; Poll returns a Defines.POLL_* bit mask.
    /// </summary>
    public static class Cu4ComLib
    {
        /// <summary>
        /// Resolved by the runtime as libcu4com.so (cu4com.dll on Windows) next to the binaries.
        /// </summary>
        public const string LibraryName = "cu4com";

        public static class Defines
        {
            public const int POLL_TRACEDATA = 0x01;
            public const int POLL_ADDITIONALDATA = 0x02;
            public const int POLL_ERROR = 0x04;
        }

        public enum CU4ComStatus
        {
            DATACOLLECT_OK = 0,
            DATACOLLECT_ERROR_DATA_EMPTY = -1,
            DATACOLLECT_ERROR_NOTCONNECTED = -2,
            DATACOLLECT_ERROR_TIMEOUT = -3,
            DATACOLLECT_ERROR_REPEATEDCALLS = -4,
            DATACOLLECT_ERROR_MISSING_TRACE = -5,
            DATACOLLECT_ERROR_SD_CARD = -6,
            DATACOLLECT_ERROR_SD_CARD_TIMEOUT = -7,
            DATACOLLECT_ERROR_PARAMETER = -8,
            DATACOLLECT_ERROR_NOTINITIALIZED = -9,
            DATACOLLECT_ERROR_OVERFLOW = -10,
            DATACOLLECT_WARN_NOT_ACTIVATED = 1,
            DATACOLLECT_WARN_STATUS_BUSY = 2,
            DATACOLLECT_WARN_STATUS_NEWER_VALUE = 3,
            DATACOLLECT_WARN_NOT_SUPPORTED = 4,
            /// <summary>
            /// Base of the codes the GNSS receiver answers with; its own code is added to it.
            /// </summary>
            NOVATEL_COMMANDRETURNEDRESPONSE = 1000,
        }

        /// <summary>
        /// Battery bank readings for ReadBatteryBank, numbered as Models.BatteryStatusType.
        /// </summary>
        public enum ELEM_V2_ID_BATTERY_BANK
        {
            ELEM_V2_ID_INDEX_BATTERY_BANK_VOLTAGE = 0,
            ELEM_V2_ID_INDEX_BATTERY_BANK_CURRENT = 1,
            ELEM_V2_ID_INDEX_BATTERY_BANK_CAPACITY = 2,
            ELEM_V2_ID_INDEX_AVGTIMEEMPTY = 3,
            ELEM_V2_ID_INDEX_TEMPERATURE = 4,
            ELEM_V2_ID_INDEX_CYCLECOUNT = 5,
            ELEM_V2_ID_INDEX_SERIALNUMBER = 6,
            ELEM_V2_ID_INDEX_DESIGN_CAPACITY = 7,
            ELEM_V2_ID_INDEX_DESIGN_VOLTAGE = 8,
        }

        /// <summary>
        /// Element ids of additional data records. They share one id space with
        /// ELEM_V2_ID_INDEX, so the values of the two enums must not overlap.
        /// </summary>
        public enum V2AdditionalDataId
        {
            ELEM_V2_ID_INDEX_LONGPOS = 1,           // [0] battery reference reading
            ELEM_V2_ID_INDEX_DISTANCE_METER = 2,    // [0] wheel position in ticks
            ELEM_V2_ID_INDEX_TICS_1MS = 3,          // [0] trace number, [1] antenna ms counter
            ELEM_V2_ID_INDEX_ANTGNDATA = 4,         // NMEA text ended by CRLF, packed in the words
            ELEM_V2_ID_INDEX_PERR = 5,
            ELEM_V2_ID_INDEX_PPS_TIME = 6,          // [0] trace, [1] seconds, [2] week, [3] ticks of 3.2 us, [4] leap seconds
        }

        /// <summary>
        /// Smart battery records: [0] slot (1-based), [1] value in its low 16 bits.
        /// </summary>
        public enum ELEM_V2_ID_INDEX
        {
            ELEM_V2_ID_BATTERY_BANK = 16,           // mV
            ELEM_V2_ID_BATTERY_BANK_CAPACITY = 17,  // mAh
            ELEM_V2_ID_BATTERY_BANK_AVG_REM = 18,   // min
            ELEM_V2_ID_BATTERY_BANK_TEMP = 19,      // 0.1 K
        }

        /// <summary>
        /// Antenna settings as the unit reports them; Models.AntennaProperties mirrors it.
        /// trigType: 0 time, 1 wheel, 2 key.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct AntennaProp
        {
            public uint monitorid;
            public uint antennaid;
            public uint model;
            public uint type;
            public uint mcu;
            public uint usa_fpga;
            public uint usa_mcu;
            public uint fpga;
            public uint permission;
            public uint sd_card_enable;
            public uint trigType;
            public char trig_dir;                   // 16-bit on the C side
            public int trigCondition;               // wheel ticks per trace
            public double wheelCalibr;              // wheel ticks per metre
            public double distInterval;             // metres per trace
            public float timeInterval;              // seconds per trace
            public uint antennaSeparation;
            public uint delayAdjValue;
            public uint usa_nsamples;
            public uint reprate;
            public uint reprateDiv;
            public uint mcu_freq;
            public uint adc_freq;
            public uint zerolevel;
            public uint signalPosition;             // counted down from UInt16.MaxValue
            public uint clippedsamples;
            public uint runs;
            public uint autostack;
            public uint nstacks;
            public uint filesamples;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct TraceDataRecord
        {
            public uint traceNr;
            public uint nSamples;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct AddDataRecord
        {
            public int elemId;
            /// <summary>
            /// Number of words written to the data buffer.
            /// </summary>
            public uint nValues;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct CollectErrorMsg
        {
            public int value1;                      // CU4ComStatus code
            public uint value2;                     // detail, e.g. a trace number
        }

        /// <summary>
        /// Packet counters of the link.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct TraficData
        {
            public uint inPkg;
            public uint inData;
            public uint inBadAddress;
            public uint inBadPort;
            public uint inBadProto;
            public uint inBadBlockSize;
            public uint inGoodPkg;
            public uint inFirstFrame;
            public uint inIncomplMessage;
            public uint inWrongPkgnum;
            public uint inRespPkg;
            public uint inRespPkgErr;
            public uint respPkgLastPCPkgnr;
            public uint lastPkgnr;
            public uint lastCmd;
        }

        /// <summary>
        /// One received trace with its own copy of the samples.
        /// </summary>
        public class TraceReceived
        {
            public TraceDataRecord TraceData;
            public int[] Samples;

            public TraceReceived()
            {
            }

            public TraceReceived(TraceDataRecord traceData, int[] samples)
            {
                TraceData = traceData;
                Samples = samples;
            }
        }

        #region Native entry points

        [DllImport(LibraryName)]
        private static extern IntPtr ObnevanApiGetComLibVersion();
        [DllImport(LibraryName)]
        private static extern int ObnevanApiInitComLib([MarshalAs(UnmanagedType.LPStr)] string hotSpotIpAddress);
        [DllImport(LibraryName)]
        private static extern int ObnevanApiConnect();
        [DllImport(LibraryName)]
        private static extern int ObnevanApiGetUnitVersion(ref uint v1, ref uint v2);
        [DllImport(LibraryName)]
        private static extern int ObnevanApiLastError(ref uint lastSendError, ref uint lastRecvError);
        [DllImport(LibraryName)]
        private static extern int ObnevanApiReadSettings(ref AntennaProp antennaProp);
        [DllImport(LibraryName)]
        private static extern int ObnevanApiSetTrigTypeKey();
        [DllImport(LibraryName)]
        private static extern int ObnevanApiDoTrigKey();
        [DllImport(LibraryName)]
        private static extern int ObnevanApiSetTrigTypeTime(float trigTime);
        [DllImport(LibraryName)]
        private static extern int ObnevanApiSetTrigtypeWheel(int resolutionTicks360, double wheelCalibr, float pointInterval, int direction, ref double distInterval);
        [DllImport(LibraryName)]
        private static extern int ObnevanApiInitSync();
        [DllImport(LibraryName)]
        private static extern int ObnevanApiGetSyncState();
        [DllImport(LibraryName)]
        private static extern int ObnevanApiSyncTraces(uint startpos, uint stoppos, byte[] errText, int errTextSize);
        [DllImport(LibraryName)]
        private static extern int ObnevanApiStopSync();
        [DllImport(LibraryName)]
        private static extern int ObnevanApiSetFileSamples(int fileSamples);
        [DllImport(LibraryName)]
        private static extern int ObnevanApiSetZeroLevel(int zeroLevel);
        [DllImport(LibraryName)]
        private static extern int ObnevanApiConfigureAntenna(uint usa_nsamples, uint runs, uint clippedsamples, uint filesamples);
        [DllImport(LibraryName)]
        private static extern int ObnevanApiConfigureAntennaProperties();
        [DllImport(LibraryName)]
        private static extern int ObnevanApiSetStack(uint stacks, int autostack);
        [DllImport(LibraryName)]
        private static extern int ObnevanApiSetDelayAdjValue(uint value);
        [DllImport(LibraryName)]
        private static extern int ObnevanApiSetAntennaSeparation(uint separation);
        [DllImport(LibraryName)]
        private static extern int ObnevanApiSetAntennaModel(uint model, uint type);
        [DllImport(LibraryName)]
        private static extern int ObnevanApiSetSignalPosition(uint signalPosition);
        [DllImport(LibraryName)]
        private static extern int ObnevanApiSetAntennaId(uint antennaId);
        [DllImport(LibraryName)]
        private static extern int ObnevanApiInitializeWifi();
        [DllImport(LibraryName)]
        private static extern int ObnevanApiEnableAcqFilter(int enable);
        [DllImport(LibraryName)]
        private static extern int ObnevanApiSetTestPattern(int enable);
        [DllImport(LibraryName)]
        private static extern void ObnevanApiSetComlibDebug(int enable);
        [DllImport(LibraryName)]
        private static extern int ObnevanApiBatteryCmd(ref float voltage);
        [DllImport(LibraryName)]
        private static extern int ObnevanApiReadBattery(uint slot, uint type, ref int value);
        [DllImport(LibraryName)]
        private static extern int ObnevanApiEnableGPS(int mode);
        [DllImport(LibraryName)]
        private static extern int ObnevanApiGetGPSData();
        [DllImport(LibraryName)]
        private static extern int ObnevanApiGetPPSLocked(ref uint lockStatus);
        [DllImport(LibraryName)]
        private static extern int ObnevanApiPing(int waitForResponse);
        [DllImport(LibraryName)]
        private static extern int ObnevanApiSetSDCard(int on, ref int resp);
        [DllImport(LibraryName)]
        private static extern int ObnevanApiStartMeasurement();
        [DllImport(LibraryName)]
        private static extern int ObnevanApiStopMeasurement();
        [DllImport(LibraryName)]
        private static extern int ObnevanApiActivateAntenna();
        [DllImport(LibraryName)]
        private static extern int ObnevanApiPoll();
        [DllImport(LibraryName)]
        private static extern int ObnevanApiGetTrace(ref int traceIndex, ref int traceIndexMax);
        [DllImport(LibraryName)]
        private static extern int ObnevanApiReadTraceData(ref TraceDataRecord traceDataRecord, [Out] int[] samples, int maxSamples);
        [DllImport(LibraryName)]
        private static extern int ObnevanApiReadAdditionalDataRec(ref AddDataRecord addDataRecord, [Out] uint[] addData, int maxWords);
        [DllImport(LibraryName)]
        private static extern int ObnevanApiReadErrorMsg(ref CollectErrorMsg errMsg);
        [DllImport(LibraryName)]
        private static extern void ObnevanApiGetTraficData(ref TraficData data);
        [DllImport(LibraryName)]
        private static extern int ObnevanApiUpgrade(int target, byte[] data, int size);
        [DllImport(LibraryName)]
        private static extern int ObnevanApiUpgradeStatus(ref int progress, ref int error);
        [DllImport(LibraryName)]
        private static extern void ObnevanApiUpgradeAbort();

        #endregion

        #region Connection

        /// <summary>
        /// The text is owned by the library and is copied here.
        /// </summary>
        public static string GetComLibVersion()
        {
            IntPtr p = ObnevanApiGetComLibVersion();
            return p == IntPtr.Zero ? "" : Marshal.PtrToStringAnsi(p);
        }

        public static int InitComLib(string hotSpotIpAddress) => ObnevanApiInitComLib(hotSpotIpAddress ?? "");
        public static int Connect() => ObnevanApiConnect();
        public static int GetUnitVersion(ref uint v1, ref uint v2) => ObnevanApiGetUnitVersion(ref v1, ref v2);
        public static int LastError(ref uint lastSendError, ref uint lastRecvError) => ObnevanApiLastError(ref lastSendError, ref lastRecvError);
        public static int Ping(bool waitForResponse) => ObnevanApiPing(waitForResponse ? 1 : 0);
        public static int InitializeWifi() => ObnevanApiInitializeWifi();
        public static void SetComlibDebug(bool enabled) => ObnevanApiSetComlibDebug(enabled ? 1 : 0);
        public static void GetTraficData(ref TraficData data) => ObnevanApiGetTraficData(ref data);

        #endregion

        #region Settings

        public static int ReadSettings(ref AntennaProp antennaProp) => ObnevanApiReadSettings(ref antennaProp);
        public static int SetTrigTypeKey() => ObnevanApiSetTrigTypeKey();
        public static int DoTrigKey() => ObnevanApiDoTrigKey();
        public static int SetTrigTypeTime(float trigTime) => ObnevanApiSetTrigTypeTime(trigTime);

        public static int SetTrigtypeWheel(int resolutionTicks360, double wheelCalibr, float pointInterval, int direction, ref double distInterval)
        {
            return ObnevanApiSetTrigtypeWheel(resolutionTicks360, wheelCalibr, pointInterval, direction, ref distInterval);
        }

        public static int SetFileSamples(int fileSamples) => ObnevanApiSetFileSamples(fileSamples);
        public static int SetZeroLevel(int zeroLevel) => ObnevanApiSetZeroLevel(zeroLevel);

        public static int ConfigureAntenna(uint usa_nsamples, uint runs, uint clippedsamples, uint filesamples)
        {
            return ObnevanApiConfigureAntenna(usa_nsamples, runs, clippedsamples, filesamples);
        }

        /// <summary>
        /// Sends the settings the library holds for the unit, after a connect.
        /// </summary>
        public static int ConfigureAntennaProperties() => ObnevanApiConfigureAntennaProperties();

        public static int SetStack(int stacks, bool autostack)
        {
            if (stacks < 0)
                return (int)CU4ComStatus.DATACOLLECT_ERROR_PARAMETER;
            return ObnevanApiSetStack((uint)stacks, autostack ? 1 : 0);
        }

        public static int SetDelayAdjustValue(uint value) => ObnevanApiSetDelayAdjValue(value);
        /// <summary>
        /// The separation is given in tenths of the displayed unit.
        /// </summary>
        public static int SetAntennaSeparation(uint separation) => ObnevanApiSetAntennaSeparation(separation);
        public static int SetAntennaModel(uint model, uint type) => ObnevanApiSetAntennaModel(model, type);
        /// <summary>
        /// Takes the position as shown; the unit reports it back counted down from UInt16.MaxValue.
        /// </summary>
        public static int SetSignalPosition(uint signalPosition) => ObnevanApiSetSignalPosition(signalPosition);
        public static int SetAntennaId(uint antennaId) => ObnevanApiSetAntennaId(antennaId);
        /// <summary>
        /// Background removal inside the unit.
        /// </summary>
        public static int EnableAcqFilter(bool enable) => ObnevanApiEnableAcqFilter(enable ? 1 : 0);
        public static int SetTestPattern(bool enabled) => ObnevanApiSetTestPattern(enabled ? 1 : 0);
        public static int SetSDCard(bool on, ref int resp) => ObnevanApiSetSDCard(on ? 1 : 0, ref resp);

        #endregion

        #region Battery and GNSS

        public static int GetBatteryVoltage(ref float voltage) => ObnevanApiBatteryCmd(ref voltage);

        /// <summary>
        /// Slot is 1-based; type is an ELEM_V2_ID_BATTERY_BANK value.
        /// </summary>
        public static int ReadBatteryBank(uint slot, uint type, ref int value) => ObnevanApiReadBattery(slot, type, ref value);

        /// <summary>
        /// Mode 0 off, 1 NMEA output, 2 NMEA with PPS trace times.
        /// </summary>
        public static int EnableGPS(int mode) => ObnevanApiEnableGPS(mode);
        public static int GetGPSData() => ObnevanApiGetGPSData();
        public static int GetPPSLocked(ref uint lockStatus) => ObnevanApiGetPPSLocked(ref lockStatus);

        #endregion

        #region Measuring

        public static int StartMeasurement() => ObnevanApiStartMeasurement();
        public static int StopMeasurement() => ObnevanApiStopMeasurement();
        public static int ActivateAntenna() => ObnevanApiActivateAntenna();
        public static int Poll() => ObnevanApiPoll();

        /// <summary>
        /// Asks the idle unit for one trace, which the next ReadTraceData returns.
        /// </summary>
        public static int GetTrace(ref int traceIndex, ref int traceIndexMax) => ObnevanApiGetTrace(ref traceIndex, ref traceIndexMax);

        public static int ReadTraceData(ref TraceDataRecord traceDataRecord, int[] traceData)
        {
            if (traceData == null)
                return (int)CU4ComStatus.DATACOLLECT_ERROR_PARAMETER;
            return ObnevanApiReadTraceData(ref traceDataRecord, traceData, traceData.Length);
        }

        public static int ReadAdditionalData(ref AddDataRecord addDataRecord, uint[] addData)
        {
            if (addData == null)
                return (int)CU4ComStatus.DATACOLLECT_ERROR_PARAMETER;
            return ObnevanApiReadAdditionalDataRec(ref addDataRecord, addData, addData.Length);
        }

        public static int ReadErrorMsg(ref CollectErrorMsg errMsg) => ObnevanApiReadErrorMsg(ref errMsg);

        #endregion

        #region Sync

        public static int InitSync() => ObnevanApiInitSync();
        public static int GetSyncState() => ObnevanApiGetSyncState();

        /// <summary>
        /// Replays the stored traces startpos..stoppos through Poll and returns when they have been
        /// read. strErr gets the library's text for a failure, or "" on success.
        /// </summary>
        public static int SyncTraces(uint startpos, uint stoppos, ref string strErr)
        {
            var errText = new byte[256];
            int result = ObnevanApiSyncTraces(startpos, stoppos, errText, errText.Length);
            int length = Array.IndexOf(errText, (byte)0);
            strErr = Encoding.ASCII.GetString(errText, 0, length < 0 ? errText.Length : length);
            return result;
        }

        public static int StopSync() => ObnevanApiStopSync();

        #endregion

        #region Firmware upgrade

        public static int Upgrade(int target, byte[] data, int size)
        {
            if (data == null || size < 0 || size > data.Length)
                return (int)CU4ComStatus.DATACOLLECT_ERROR_PARAMETER;
            return ObnevanApiUpgrade(target, data, size);
        }

        public static int UpgradeStatus(ref int progress, ref int error) => ObnevanApiUpgradeStatus(ref progress, ref error);
        public static void UpgradeAbort() => ObnevanApiUpgradeAbort();

        #endregion
    }
}
