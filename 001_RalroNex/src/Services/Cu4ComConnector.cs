/*
 * Implements ICu4ComConnector by passing each call to the static Cu4ComLib wrapper and returning
 * its result, so callers can work through the interface instead of the static class. Following
 * Cu4ComLib's convention, an int result is 0 on success, negative on failure and positive for a
 * warning, except Poll, which returns a bit mask. The class holds no fields, so any state lives in
 * Cu4ComLib and the native library.
 */
using System;
using RalroNex.Interfaces;

namespace RalroNex.Services
{
    /// <summary>
    /// ICu4ComConnector over the static comlib wrapper. The comlib keeps one link, so every
    /// instance talks to the same unit.
    /// </summary>
    public class Cu4ComConnector : ICu4ComConnector
    {
        /// <summary>
        /// Returns "" rather than null when the library hands back no version text.
        /// </summary>
        public string GetComLibVersion() => Cu4ComLib.GetComLibVersion();

        /// <summary>
        /// A null address reaches the library as an empty string.
        /// </summary>
        public int InitComLib(string hotSpotIpAddress) => Cu4ComLib.InitComLib(hotSpotIpAddress);

        public int Connect() => Cu4ComLib.Connect();

        public int GetUnitVersion(ref uint v1, ref uint v2) => Cu4ComLib.GetUnitVersion(ref v1, ref v2);

        public int LastError(ref uint lastSendError, ref uint lastRecvError) => Cu4ComLib.LastError(ref lastSendError, ref lastRecvError);

        public int ReadSettings(ref Cu4ComLib.AntennaProp antennaProp) => Cu4ComLib.ReadSettings(ref antennaProp);

        public int SetTrigTypeKey() => Cu4ComLib.SetTrigTypeKey();

        public int DoTrigKey() => Cu4ComLib.DoTrigKey();

        public int InitSync() => Cu4ComLib.InitSync();

        public int GetSyncState() => Cu4ComLib.GetSyncState();

        /// <summary>
        /// strErr is decoded as ASCII from a 256-byte buffer up to the first zero byte, or from all
        /// 256 bytes if there is none.
        /// </summary>
        public int SyncTraces(uint startpos, uint stoppos, ref string strErr) => Cu4ComLib.SyncTraces(startpos, stoppos, ref strErr);

        public int StopSync() => Cu4ComLib.StopSync();

        public int SetTrigTypeTime(float trigTime) => Cu4ComLib.SetTrigTypeTime(trigTime);

        /// <summary>
        /// distInterval is passed by reference into the native call, so any value the library
        /// writes there reaches the caller.
        /// </summary>
        public int SetTrigtypeWheel(int resolutionTicks360, double dWheelCalibr, float fPointInterval, int direction, ref double distInterval)
        {
            return Cu4ComLib.SetTrigtypeWheel(resolutionTicks360, dWheelCalibr, fPointInterval, direction, ref distInterval);
        }

        public int SetFileSamples(int fileSamples) => Cu4ComLib.SetFileSamples(fileSamples);

        public int SetZeroLevel(int zeroLevel) => Cu4ComLib.SetZeroLevel(zeroLevel);

        public int ConfigureAntenna(uint usa_nsamples, uint runs, uint clippedsamples, uint filesamples)
        {
            return Cu4ComLib.ConfigureAntenna(usa_nsamples, runs, clippedsamples, filesamples);
        }

        public int GetBatteryVoltage(ref float voltage) => Cu4ComLib.GetBatteryVoltage(ref voltage);

        public int EnableGPS(int mode) => Cu4ComLib.EnableGPS(mode);

        public int SetDelayAdjValue(uint value) => Cu4ComLib.SetDelayAdjustValue(value);

        public int GetGPSData() => Cu4ComLib.GetGPSData();

        public int ConfigureAntennaProperties() => Cu4ComLib.ConfigureAntennaProperties();

        public int StartMeasurement() => Cu4ComLib.StartMeasurement();

        public int StopMeasurement() => Cu4ComLib.StopMeasurement();

        /// <summary>
        /// Example: a result of 0x05 combines POLL_TRACEDATA (0x01) and POLL_ERROR (0x04).
        /// </summary>
        public int Poll() => Cu4ComLib.Poll();

        /// <summary>
        /// A null buffer returns DATACOLLECT_ERROR_PARAMETER (-8) without a native call; otherwise
        /// the buffer's length is passed as the word limit.
        /// </summary>
        public int ReadAdditionalData(ref Cu4ComLib.AddDataRecord addDataRecord, uint[] pAddData) => Cu4ComLib.ReadAdditionalData(ref addDataRecord, pAddData);

        public int ReadErrorMsg(ref Cu4ComLib.CollectErrorMsg errMsg) => Cu4ComLib.ReadErrorMsg(ref errMsg);

        public void GetTraficData(ref Cu4ComLib.TraficData data) => Cu4ComLib.GetTraficData(ref data);

        public int SetTestPattern(bool enabled) => Cu4ComLib.SetTestPattern(enabled);

        public void SetComlibDebug(bool enabled) => Cu4ComLib.SetComlibDebug(enabled);

        public int ReadBatteryBank(uint slot, uint type, ref int value) => Cu4ComLib.ReadBatteryBank(slot, type, ref value);

        public int GetPPSLocked(ref UInt32 lockStatus) => Cu4ComLib.GetPPSLocked(ref lockStatus);

        public int Ping(bool waitForResponse) => Cu4ComLib.Ping(waitForResponse);

        public int SetSDCard(bool bOn, ref int resp) => Cu4ComLib.SetSDCard(bOn, ref resp);

        /// <summary>
        /// data must be non-null and size must lie in 0..data.Length, or -8 comes back without a
        /// native call; for example, a 100-byte array with size 120 is rejected.
        /// </summary>
        public int Upgrade(int target, byte[] data, int size) => Cu4ComLib.Upgrade(target, data, size);

        public int UpgradeStatus(ref int progress, ref int error) => Cu4ComLib.UpgradeStatus(ref progress, ref error);

        public void UpgradeAbort() => Cu4ComLib.UpgradeAbort();

        public int ActivateAntenna() => Cu4ComLib.ActivateAntenna();
    }
}
