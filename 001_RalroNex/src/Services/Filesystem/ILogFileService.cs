/*
 * Logging contract with six severity levels, each taking the calling type as context.
 * IsDebugEnabled and IsTraceEnabled let callers check the two most verbose levels before building
 * a message.
 */
using System;

namespace RalroNex.Services.Filesystem
{
    public interface ILogFileService
    {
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
