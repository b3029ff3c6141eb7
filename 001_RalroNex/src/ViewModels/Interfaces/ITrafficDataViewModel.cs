/*
 * Read-only bindable counters for incoming traffic: packets and data, rejects by address, port,
 * protocol or block size, first frames, incomplete or misnumbered messages, response packets and
 * errors, and the last package numbers and command.
 */
using System.ComponentModel;

namespace RalroNex.ViewModels.Interfaces
{
    public interface ITrafficDataViewModel : INotifyPropertyChanged
    {
        uint InPkg { get; }
        uint InData { get; }
        uint InBadAddress { get; }
        uint InBadPort { get; }
        uint InBadProto { get; }
        uint InBadBlockSize { get; }
        uint InGoodPkg { get; }
        uint InFirstFrame { get; }
        uint InIncomplMessage { get; }
        uint InWrongPkgnum { get; }
        uint InRespPkg { get; }
        uint InRespPkgErr { get; }
        uint RespPkgLastPCPkgnr { get; }
        uint LastPkgnr { get; }
        uint LastCmd { get; }
    }
}
