#nullable enable

using System.Threading.Tasks;
using RalroNex.Models;
using RalroNex.Models.Enums;
using RalroNex.Services.Messages;

namespace RalroNex.Interfaces
{
    /// <summary>
    /// Abstract specification of the services provided to the UI
    /// by the core of the Obnevan Controller App
    /// </summary>
    public interface IGXPageService
    {
        Task GetBatteryVoltage();
        /// <summary>
        /// The text is forwarded to the log.
        /// </summary>
        Task Log(string error);
        /// <summary>
        /// The wheel position in encoder ticks
        /// </summary>
        uint WheelPos { get; }

        /// <summary>
        /// The trigType
        /// </summary>
        TRIGTYPE TrigType { get; }
    }
}
