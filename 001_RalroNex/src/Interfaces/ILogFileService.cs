#nullable enable

using System;

namespace RalroNex.Interfaces
{
    /// <summary>
    /// Provide access to the functions that a logger supports
    /// </summary>
    public interface ILogFileService
    {
        /// <summary>
        /// Context is the type that logs. Use the Is*Enabled checks before building costly
        /// messages.
        /// </summary>
        void Fatal(Type context, string message);
        void Error(Type context, string message);
        void Warn(Type context, string message);
        void Info(Type context, string message);
        void Debug(Type context, string message);
        void Trace(Type context, string message);
        bool IsDebugEnabled();
        bool IsTraceEnabled();
    }
}
