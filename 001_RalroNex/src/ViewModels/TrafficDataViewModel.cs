/*
 * Holds the newest packet-counter snapshot from the antenna service and exposes each counter as a
 * read-only property. The constructor registers OnTraficData with the service. Each report is
 * posted to the main thread, where it replaces the snapshot; PropertyChanged is then raised only
 * for counters whose value differs, using the Counters table that pairs each property name with
 * its field.
 */
using System;
using RalroNex.Interfaces;
using RalroNex.ViewModels.Interfaces;
using Xamarin.Forms;
using static RalroNex.Services.Cu4ComLib;

namespace RalroNex.ViewModels
{
    /// <summary>
    /// The antenna link's 15 packet counters, as last reported through IAntennaService.OnTraficData
    /// (the traffic page starts and stops the reports).
    /// </summary>
    public class TrafficDataViewModel : BaseViewModel, ITrafficDataViewModel
    {
        /// <summary>
        /// One entry per property below. A counter added as a property but not here would still
        /// read correctly, but its label would never be told about changes.
        /// </summary>
        private static readonly (string Name, Func<TraficData, uint> Value)[] Counters =
        {
            (nameof(InPkg), d => d.inPkg),
            (nameof(InData), d => d.inData),
            (nameof(InBadAddress), d => d.inBadAddress),
            (nameof(InBadPort), d => d.inBadPort),
            (nameof(InBadProto), d => d.inBadProto),
            (nameof(InBadBlockSize), d => d.inBadBlockSize),
            (nameof(InGoodPkg), d => d.inGoodPkg),
            (nameof(InFirstFrame), d => d.inFirstFrame),
            (nameof(InIncomplMessage), d => d.inIncomplMessage),
            (nameof(InWrongPkgnum), d => d.inWrongPkgnum),
            (nameof(InRespPkg), d => d.inRespPkg),
            (nameof(InRespPkgErr), d => d.inRespPkgErr),
            (nameof(RespPkgLastPCPkgnr), d => d.respPkgLastPCPkgnr),
            (nameof(LastPkgnr), d => d.lastPkgnr),
            (nameof(LastCmd), d => d.lastCmd)
        };

        /// <summary>
        /// Replaced as a whole, and only on the main thread.
        /// </summary>
        private TraficData _data;

        public TrafficDataViewModel()
        {
            DependencyService.Get<IAntennaService>().OnTraficData(OnTraficData);
        }

        public uint InPkg => _data.inPkg;
        public uint InData => _data.inData;
        public uint InBadAddress => _data.inBadAddress;
        public uint InBadPort => _data.inBadPort;
        public uint InBadProto => _data.inBadProto;
        public uint InBadBlockSize => _data.inBadBlockSize;
        public uint InGoodPkg => _data.inGoodPkg;
        public uint InFirstFrame => _data.inFirstFrame;
        public uint InIncomplMessage => _data.inIncomplMessage;
        public uint InWrongPkgnum => _data.inWrongPkgnum;
        public uint InRespPkg => _data.inRespPkg;
        public uint InRespPkgErr => _data.inRespPkgErr;
        public uint RespPkgLastPCPkgnr => _data.respPkgLastPCPkgnr;
        public uint LastPkgnr => _data.lastPkgnr;
        public uint LastCmd => _data.lastCmd;

        /// <summary>
        /// Arrives on the actor's thread; the counters change on the main thread, where the labels
        /// read them, and only the changed ones are announced.
        /// </summary>
        private void OnTraficData(TraficData data)
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                // The previous snapshot is kept for comparison: if only inPkg went from 10 to 11,
                // only InPkg is raised.
                TraficData old = _data;
                _data = data;
                foreach (var counter in Counters)
                {
                    // The same selector is applied to both snapshots, so the name and the field of
                    // each entry always refer to the same counter.
                    if (counter.Value(old) != counter.Value(data))
                    {
                        OnPropertyChanged(counter.Name);
                    }
                }
            });
        }
    }
}
