/*
 * Buffers recent log messages for a log window and streams them to the system while a window feed
 * is active. MsgLog entries other than Debug and Trace are wrapped as MsgLogWindowFeed and kept in
 * arrival order, up to 200 of them. MsgStartLogWindowFeed purges the window, replays the whole
 * buffer and announces a refresh. After that, each new entry is sent as it arrives until
 * MsgStopLogWindowFeed. Measuring start and stop only set the flag that IsMeasuring reports.
 */
using System.Linq;
using System.Collections.Generic;
using RalroNex.Services.Messages;
using RalroNex.Services.Utils;

namespace RalroNex.Services.Actors
{
    public class LogWindowFeederActor : Actor
    {
        #region Attributes

        private bool _logging;
        /// <summary>
        /// The feed starts off, so entries are only buffered until a window asks for them.
        /// </summary>
        private bool _feed;
        private bool _measuring;

        private List<MsgLogWindowFeed> _logEntries;

        #endregion Attributes

        #region Constructor 

        public LogWindowFeederActor()
        {
            _logging = true;
            _feed = false;
            _measuring = false;
            _logEntries = new List<MsgLogWindowFeed>();
        }

        #endregion Constructor

        public bool IsMeasuring()
        {
            return _measuring;
        }

		protected override int OnReceived(Message m)
        {
            if (m is MsgMeasuringStarted)
            {
                _measuring = true;
            }
            else if (m is MsgMeasuringStopped)
            {
                _measuring = false;
            }
            else if (m is MsgLogStart)
            {
                _logging = true;
            }
            else if (m is MsgLogStop)
            {
                _logging = false;
            }
            else if (m is MsgLog)
            {
                if (_logging)
                {
                    MsgLog msg = m as MsgLog;

                    if (msg.Severity != SEVERITY.Debug && msg.Severity != SEVERITY.Trace)
                    {
                        _logEntries.Add(new MsgLogWindowFeed(msg.Sender, msg));

                        // Only one entry is added per message, so at most one is removed: with 201
                        // entries, the oldest one at index 0 is dropped.
                        if (_logEntries.Count > 200)
                        {
                            while (_logEntries.Count > 200)
                            {
                                _logEntries.RemoveAt(0);
                            }
                        }

                        if (_feed)
                        {
                            // Sends only the entry just added; the older entries went out during
                            // the replay or when they arrived.
                            System.Tell(_logEntries[_logEntries.Count - 1]);
                        }
                    }
                }
            }
            else if (m is MsgStartLogWindowFeed)
            {
                _feed = true;
                // Receivers get a fixed order: first the purge, then every buffered entry from
                // oldest to newest, then the refresh.
                System.Tell(new MsgLogWindowPurge(this));

                foreach (MsgLogWindowFeed msg in _logEntries)
                {
                    System.Tell(msg);
                }
                System.Tell(new MsgRefreshLogWindow(this));
            }
            else if (m is MsgStopLogWindowFeed)
            {
                _feed = false;
            }
            else if (m is MsgRefreshLogWindow)
            {
                //Ignore --> Message is for consumption from other actors only.
                //It indicates to other actors that the log window changed.
            }

            return Done;
        }
    }
}
