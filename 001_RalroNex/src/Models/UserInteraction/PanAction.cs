/*
 * Stores where a pan gesture stops, scaling each incoming coordinate down by the display density.
 */
using Xamarin.Essentials;

namespace RalroNex.Models.UserInteraction
{
    public class PanAction : UserInteraction
    {
        private double _stopXPosOfUserAction, _stopYPosOfUserAction;

        /// <summary>
        /// The setter divides by the density, so the getter returns the scaled value: setting 300
        /// at density 2 reads back 150.
        /// </summary>
        public double StopXPosOfUserAction { get => _stopXPosOfUserAction; set => _stopXPosOfUserAction = value/DeviceDisplay.MainDisplayInfo.Density; }
        public double StopYPosOfUserAction { get => _stopYPosOfUserAction; set => _stopYPosOfUserAction = value / DeviceDisplay.MainDisplayInfo.Density; }
    }
}
