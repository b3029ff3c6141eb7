using System;
using System.ComponentModel;
using RalroNex.Models;

namespace RalroNex.ViewModels.Interfaces
{
    /// <summary>
    /// Collects profile positions for the map page.
    /// </summary>
    public interface IMapPageViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// The Guid ties each point to its profile, so points sharing an id belong to one track.
        /// </summary>
        void AddProfilePoint(GpsPoint gpsPoint, Guid id);
    }
}
