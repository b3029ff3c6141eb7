#nullable enable

using System;
using RalroNex.Services.Messages;

namespace RalroNex.Interfaces
{
    public interface ILogWindowService
    {
        /// <summary>
        /// Start the logging
        /// </summary>
        void StartLogWindowFeed();

        /// <summary>
        /// Stop log feeding
        /// </summary>
        void StopLogWindowFeed();

        /// <summary>
        /// Subscribe to new log entries
        /// </summary>
        /// <param name="action">Code to execute when new items are added</param>
        void OnLogWindowFeed(Action<MsgLog> action);
        /// <summary>
        /// Purge clears the shown entries, and refresh redraws them.
        /// </summary>
        void OnRefreshLogWindow(Action action);
        void OnLogWindowPurge(Action onLogWindowPurge);
    }
}
