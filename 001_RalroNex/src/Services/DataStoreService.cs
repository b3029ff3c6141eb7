using System.Collections.Generic;
using System.Linq;

using RalroNex.Interfaces;
using RalroNex.Models;
using RalroNex.Models.Enums;

namespace RalroNex.Services
{
    /// <summary>
    /// The traces of the profile being measured or shown, by trace number, with the numbers that
    /// were filled in for missing traces (zeros or interpolated) until the real trace arrives.
    /// IoActorV2 and Rd7FileActor write it from their mailbox threads while the view models read
    /// it, so every member takes the same lock.
    /// </summary>
    public class DataStoreService : IDataStoreService
    {
        private readonly object _lock = new object();
        private readonly Dictionary<uint, Trace> _items = new Dictionary<uint, Trace>();
        private readonly HashSet<uint> _missedTraces = new HashSet<uint>();
        private uint _highest;
        private uint _lowest;
        private ProfileDirection _profileDirection = ProfileDirection.Undefined;
        private double _offset;
        private volatile bool _isMeasuring;
        private volatile bool _isSyncReady;

        public bool IsMeasuring { get => _isMeasuring; set => _isMeasuring = value; }

        /// <summary>
        /// Set once the antenna has stopped for a sync, so the missed traces can be fetched.
        /// </summary>
        public bool IsSyncReady { get => _isSyncReady; set => _isSyncReady = value; }

        public uint HighestCurrentTraceNumber { get { lock (_lock) return _highest; } }

        public uint LowestCurrentTraceNumber { get { lock (_lock) return _lowest; } }

        public void AddItem(Trace trace)
        {
            AddOrUpdateItem(trace);
        }

        /// <summary>
        /// Stores the trace under its number, replacing any earlier one. Returns true when the
        /// number was new. filterAfterSync is not used: the view filters every stored trace
        /// whose FilterVersion is behind, and a new Trace starts at 0.
        /// </summary>
        public bool AddOrUpdateItem(Trace item, bool filterAfterSync = false)
        {
            if (item == null)
                return false;
            lock (_lock)
            {
                bool added = !_items.ContainsKey(item.TraceNumber);
                _items[item.TraceNumber] = item;
                if (_items.Count == 1 || item.TraceNumber > _highest)
                    _highest = item.TraceNumber;
                if (_items.Count == 1 || item.TraceNumber < _lowest)
                    _lowest = item.TraceNumber;
                return added;
            }
        }

        /// <summary>
        /// True when the trace is stored and is a received trace, not a stand-in for a missed one.
        /// </summary>
        public bool FindItem(uint traceNumber)
        {
            lock (_lock)
            {
                return _items.ContainsKey(traceNumber) && !_missedTraces.Contains(traceNumber);
            }
        }

        public Trace GetSyncedItem(uint traceNumber)
        {
            lock (_lock)
            {
                return _items.TryGetValue(traceNumber, out Trace trace) ? trace : null;
            }
        }

        /// <summary>
        /// All stored traces in trace number order.
        /// </summary>
        public List<Trace> GetSyncedItems()
        {
            lock (_lock)
            {
                return _items.Values.OrderBy(t => t.TraceNumber).ToList();
            }
        }

        public void AddMissedTrace(uint traceNumber)
        {
            lock (_lock)
            {
                _missedTraces.Add(traceNumber);
            }
        }

        public void RemoveMissedTrace(uint traceNumber)
        {
            lock (_lock)
            {
                _missedTraces.Remove(traceNumber);
            }
        }

        public void ClearMissedTrace()
        {
            lock (_lock)
            {
                _missedTraces.Clear();
            }
        }

        /// <summary>
        /// A copy, so the caller may enumerate it while traces keep arriving.
        /// </summary>
        public HashSet<uint> GetMissedTraces()
        {
            lock (_lock)
            {
                return new HashSet<uint>(_missedTraces);
            }
        }

        public void Clear()
        {
            lock (_lock)
            {
                _items.Clear();
                _missedTraces.Clear();
                _highest = 0;
                _lowest = 0;
            }
        }

        public void ClearAndReset(ProfileDirection profileDirection, double offset)
        {
            lock (_lock)
            {
                Clear();
                _profileDirection = profileDirection;
                _offset = offset;
            }
        }

        /// <summary>
        /// Follows the direction as MsgStartMeasuring does: Horizontal and Vertical are 3D
        /// profiles, Random is 2D.
        /// </summary>
        public ProjectType GetProjectType()
        {
            switch (GetProfileDirection())
            {
                case ProfileDirection.Horizontal:
                case ProfileDirection.Vertical:
                    return ProjectType.Project3D;
                case ProfileDirection.Random:
                    return ProjectType.Project2D;
                default:
                    return ProjectType.Undefined;
            }
        }

        public ProfileDirection GetProfileDirection()
        {
            lock (_lock)
            {
                return _profileDirection;
            }
        }

        public double GetOffset()
        {
            lock (_lock)
            {
                return _offset;
            }
        }
    }
}
