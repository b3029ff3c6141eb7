#nullable enable

using System;
using static RalroNex.Services.Cu4ComLib;

namespace RalroNex.Interfaces
{
    /// <summary>
    /// Provide access to the functions that the comlib supports
    /// </summary>
    public interface ICu4ComConnector
    {
        /// <summary>
        /// The methods below return 0 on success and a negative value on failure, unless noted
        /// otherwise.
        /// </summary>
        string GetComLibVersion();

        /// <summary>
        /// Initialization of the comlib
        /// </summary>
        /// <returns>-xx if fail</returns>
        int InitComLib(string hotSpotIpAddress);
        /// <summary>
        /// Connect to the hotspot created by the antenna
        /// </summary>
        /// <returns>0 if OK, else negative result</returns>
        int Connect();
        /// <summary>
        /// see ObnevanApiGetUnitVersion
        /// </summary>
        /// <returns>0 if OK, else negative result</returns>
        int GetUnitVersion(ref uint v1, ref uint v2);
        /// <summary>
        /// see ObnevanApiLastError
        /// </summary>
        /// <returns>0 if OK, else negative result</returns>
        int LastError(ref uint lastSendError, ref uint lastRecvError);
        /// <summary>
        /// see ObnevanApiReadSettings
        /// </summary>
        /// <returns>0 if OK, else negative result</returns>
        int ReadSettings(ref AntennaProp antennaProp);
        /// <summary>
        /// see ObnevanApiSetTrigTypeKey
        /// </summary>
        /// <returns>0 if OK, else negative result</returns>
        int SetTrigTypeKey();
        /// <summary>
        /// see ObnevanApiDoTrigKey
        /// </summary>
        /// <returns>0 if OK, else negative result</returns>
        int DoTrigKey();
        /// <summary>
        /// see ObnevanApiInitSync
        /// </summary>
        /// <returns>0 if OK, else negative result</returns>
        int InitSync();
        /// <summary>
        /// see ObnevanApiGetSyncState
        /// </summary>
        /// <returns>0 if OK, else negative result</returns>
        int GetSyncState();
        /// <summary>
        /// see ObnevanApiSyncTraces
        /// </summary>
        /// <returns>0 if OK, else negative result</returns>
        int SyncTraces(uint startpos, uint stoppos, ref string strErr);
        /// <summary>
        /// see ObnevanApiStopSync
        /// </summary>
        /// <returns>0 if OK, else negative result</returns>
        int StopSync();
        /// <summary>
        /// see ObnevanApiSetTrigTypeTime
        /// </summary>
        /// <returns>0 if OK, else negative result</returns>
        int SetTrigTypeTime(float trigTime);
        /// <summary>
        /// see ObnevanApiSetTrigtypeWheel
        /// </summary>
        /// <returns>0 if OK, else negative result</returns>
        int SetTrigtypeWheel(int resolutionTicks360, double dWheelCalibr, float fPointInterval, int direction, ref double distInterval);
        /// <summary>
        /// see ObnevanApiSetFileSamples
        /// </summary>
        /// <returns>0 if OK, else negative result</returns>
        int SetFileSamples(int fileSamples);
        /// <summary>
        /// see ObnevanApiSetZeroLevel
        /// </summary>
        /// <returns>0 if OK, else negative result</returns>
        int SetZeroLevel(int zeroLevel);
        /// <summary>
        /// see ObnevanApiConfigureAntenna
        /// </summary>
        /// <returns>0 if OK, else negative result</returns>
        int ConfigureAntenna(uint usa_nsamples, uint runs, uint clippedsamples, uint filesamples);
        /// <summary>
        /// see ObnevanApiBatteryCmd
        /// </summary>
        /// <returns>0 if OK, else negative result</returns>
        int GetBatteryVoltage(ref float voltage);
        /// <summary>
        /// see ObnevanApiEnableGPS
        /// </summary>
        /// <returns>0 if OK, else negative result</returns>
        int EnableGPS(int mode);
        /// <summary>
        /// see ObnevanApiSetDelayAdjValue
        /// </summary>
        /// <returns>0 if OK, else negative result</returns>
        int SetDelayAdjValue(uint value);
        /// <summary>
        /// see ObnevanApiGetGPSData
        /// </summary>
        /// <returns>0 if OK, else negative result</returns>
        int GetGPSData();
        /// <summary>
        /// see ObnevanApiConfigureAntennaProperties
        /// </summary>
        /// <returns>0 if OK, else negative result</returns>
        int ConfigureAntennaProperties();
        /// <summary>
        /// see ObnevanApiStartMeasurement
        /// </summary>
        /// <returns>0 if OK, else negative result</returns>
        int StartMeasurement();
        /// <summary>
        /// see ObnevanApiStopMeasurement
        /// </summary>
        /// <returns>0 if OK, else negative result</returns>
        int StopMeasurement();
        /// <summary>
        /// see ObnevanApiPoll
        /// </summary>
        /// <returns>0 if OK, else negative result</returns>
        int Poll();
        /// <summary>
        /// see ObnevanApiReadAdditionalDataRec
        /// </summary>
        /// <returns>0 if OK, else negative result</returns>
        int ReadAdditionalData(ref AddDataRecord addDataRecord, uint[] pAddData);
        /// <summary>
        /// see ObnevanApiReadErrorMsg
        /// </summary>
        /// <returns>0 if OK, else negative result</returns>
        int ReadErrorMsg(ref CollectErrorMsg errMsg);
        /// <summary>
        /// This one returns nothing. The data is written into the ref argument.
        /// </summary>
        void GetTraficData(ref TraficData data);
        int SetTestPattern(bool enabled);
        void SetComlibDebug(bool enabled);
        /// <summary>
        /// Slot and type pick the reading. The value comes back through ref.
        /// </summary>
        int ReadBatteryBank(uint slot, uint type, ref int value);
        int GetPPSLocked(ref UInt32 lockStatus);
        int Ping(bool waitForResponse);
        /// <summary>
        /// The unit's response code comes back in resp, separately from the call status.
        /// </summary>
        int SetSDCard(bool bOn, ref int resp);
        /// <summary>
        /// The size is in bytes and must not exceed data.Length.
        /// </summary>
        int Upgrade(int target, byte[] data, int size);
        int UpgradeStatus(ref int progress, ref int error);
        void UpgradeAbort();
        int ActivateAntenna();
    }
}
