/*
 * Declares a store of received traces looked up by trace number, plus a separate set of missed
 * trace numbers. It also holds measuring and sync flags, and the direction and offset passed to
 * ClearAndReset are read back by the getters.
 */
#nullable enable

using System.Collections.Generic;

using RalroNex.Models;
using RalroNex.Models.Enums;

namespace RalroNex.Interfaces
{
    /// <summary>
    /// IDataStoreService interface
    /// </summary>
    public interface IDataStoreService
    {
        bool IsMeasuring { get; set; }

        bool IsSyncReady { get; set; }

        void AddItem(Trace trace);

        void RemoveMissedTrace(uint traceNumber);

        void AddMissedTrace(uint traceNumber);

        void ClearMissedTrace();

        HashSet<uint> GetMissedTraces();

        List<Trace> GetSyncedItems();

        Trace GetSyncedItem(uint traceNumber);

        void Clear();

        void ClearAndReset (ProfileDirection profileDirection, double offset);

        bool AddOrUpdateItem(Trace item, bool filterAfterSync = false);

        bool FindItem(uint traceNumber);

        /// <summary>
        /// Lowest and highest trace numbers bound the range currently held.
        /// </summary>
        uint HighestCurrentTraceNumber { get; }

        uint LowestCurrentTraceNumber { get; }

        ProjectType GetProjectType();

        ProfileDirection GetProfileDirection();

        double GetOffset();
    }
}
