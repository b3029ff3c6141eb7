#nullable enable

using System;
using System.Threading.Tasks;
using RalroNex.Messages;
using RalroNex.Models;
using RalroNex.Models.Enums;
using RalroNex.Services.Messages;

namespace RalroNex.Interfaces
{
    /// <summary>
    /// IGridProjectPageService interface
    /// </summary>
    public interface IGridProjectPageService
    {
        bool IsMeasuring { get; }

        Task StopMeasuring();

        Task GetBatteryVoltage();

        /// <summary>
        /// Register the On* handlers before Connect so the connected event is seen.
        /// </summary>
        void Connect();

        void OnTrace(Action handler);
        void OnConnect(Action<string> onConnected);
        void OnDisconnect(Action onDisconnected);
        void OnMeasuringStarted(Action onStartMeasuring);
        void OnMeasuringStopped(Action onStopMeasuring);
        /// <summary>
        /// Battery voltage in volts, matching IAntennaService.OnBatteryVoltage.
        /// </summary>
        void OnVoltage(Action<float> onVoltage);
        /// <summary>
        /// Send a text for log
        /// </summary>
        /// <param name="error">Text to log</param>
        Task Log(string error);
        /// <summary>
        /// The wheel position in encoder ticks
        /// </summary>
        uint WheelPos { get; }

        /// <summary>
        /// The trigType
        /// </summary>
        TRIGTYPE TrigType { get; }

        /// <summary>
        /// The distance interval in pratical mode
        /// </summary>
        double DistanceInterval { get; }


        /// <summary>
        /// The time interval
        /// </summary>
        double TimeInterval { get; }
    }
}
