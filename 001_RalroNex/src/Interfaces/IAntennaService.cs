/*
 * Declares the antenna's control surface as two groups: commands and On… registration methods that
 * take callbacks. Most commands return void, so settings, traces, battery readings and state
 * changes can only reach a caller through the actions it has registered. Some pairs share a name,
 * such as SetTrigTypeKey with OnSetTrigTypeKey and GetBatteryVoltage with OnBatteryVoltage.
 */
#nullable enable

using System;
using RalroNex.Models;
using RalroNex.Models.Enums;
using static RalroNex.Services.Cu4ComLib;
using RalroNex.Services.Messages;

namespace RalroNex.Interfaces
{
    /// <summary>
    /// Provide access to the functions that the antenna (A3.x Actuluy) supports
    /// </summary>
    public interface IAntennaService
    {
        /// <summary>
        /// Returns nothing, so the connection outcome can only reach callers through registered
        /// callbacks such as OnConnected.
        /// </summary>
        void Connect();
        void GetAntennaSettings();
        void GetBatteryVoltage();
        void SetFileSamples(int fileSamples);
        void SetZeroLevel(int zeroLevel);
        void SetTestPattern(bool enable);
        void SetRepairMode(REPAIRMODE repairMode);
        void SetComlibDebug(bool enable);
        /// <summary>
        /// One of four members with a direct result, together with UpgradeStatus, StartMeasuring
        /// and IsConnected.
        /// </summary>
        int SetSDCard(bool enable);
        void Upgrade(int target, byte[] data, int size);
        /// <summary>
        /// Reports progress and error through ref arguments in addition to its int return value.
        /// </summary>
        int UpgradeStatus(ref int progress, ref int error);
        void UpgradeAbort();

        /// <summary>
        /// Trigger-mode setters; each has an On… registration further down with a matching name.
        /// </summary>
        void SetTrigTypeKey();
        void DoTrigKey();
        void SetTrigTypeTime(float trigTime);
        void SetTrigTypeWheel(int resolutionTicks360, double dWheelCalibr, float fPointInterval, int direction);
        /// <summary>
        /// Unlike StopMeasuring, this returns a bool result to the caller.
        /// </summary>
        bool StartMeasuring(ProfileDirection profileDirection, Guid profileId, int profileIndex, double offset);
        void StopMeasuring(double profileLength);

        void SyncStopMeasuring();
        void GetSyncState();
        void SetSyncStart();
        void SetSyncStop();
        void SyncTraces(uint startpos, uint stoppos);
        bool IsConnected();

        /// <summary>
        /// The actions take no argument and only signal that the matching trigger command happened.
        /// </summary>
        void OnSetTrigTypeWheel(Action action);
        void OnSetTrigTypeTime(Action action);
        void OnSetTrigTypeKey(Action action);
        void OnDoTrigKey(Action action);

        /// <summary>
        /// Callbacks that deliver an int or bool value. OnSetClippedSamples has no matching setter
        /// in this interface.
        /// </summary>
        void OnSetClippedSamples(Action<int> action);
        void OnSetFileSamples(Action<int> action);
        void OnSetZeroLevel(Action<int> action);
        void OnSetTestPattern(Action<bool> action);

        void OnConnected(Action<string> action);
        void OnDisconnected(Action action);
        void OnTraceReceived(Action<TraceDataRecord> traceHandler);
        void OnAntennaSettings(Action<AntennaProp> action);
        void OnFault(Action<string> action);
        void OnBatteryVoltage(Action<float> action);
        void OnBatteryStatus(Action<BatteryStatus> action);
        void OnMeasuringStarted(Action onMeasuringStarted);
        void OnTraficData(Action<TraficData> onTraficData);
        void OnMeasuringStopped(Action onMeasuringStopped);

        void OnGnssStatus(Action<int> action);
        void OnHotspotStatus(Action<bool> action);
        /// <summary>
        /// StartTraficData and StopTraficData both return void, so any traffic results can only
        /// come back through a callback such as OnTraficData.
        /// </summary>
        void StartTraficData(uint millis);
        void StopTraficData();
        void OnSystemStarted(Action action);
        void OnWheelPosition(Action<UInt32> action);
        void SetDelayAdjValue(uint value);
    }
}
