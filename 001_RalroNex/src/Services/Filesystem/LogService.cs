/*
 * Writes application log messages to rotating text files through NLog, using one static instance
 * shared by every LogService object. The nested instance class builds the NLog configuration once,
 * when the static field is initialised. It creates the log folder under the public external folder
 * that the Xamarin.Forms DependencyService supplies, registers two file targets and installs the
 * configuration globally. Each public method forwards to that instance, which wraps the message in
 * a LogEventInfo named after the caller's type. Messages at Info level and above go to log.txt,
 * and Info-level messages are also written to uxlog.txt in a comma-separated layout.
 */
using System;
using System.IO;
using RalroNex.Interfaces;
using NLog;
using NLog.Config;
using NLog.Targets;
using Xamarin.Forms;
using LogLevel = NLog.LogLevel;

namespace RalroNex.Services.Filesystem
{
    public class LogService : ILogFileService
    {
        #region Static members  

        /// <summary>
        /// Initialised with the static state of LogService, so the NLog setup runs once per
        /// process; an exception escaping the constructor surfaces as a TypeInitializationException
        /// on first use of LogService.
        /// </summary>
        private static readonly LogServiceInstance Instance = new LogServiceInstance();

        private class LogServiceInstance
        {
            private readonly Logger _logger;

            public LogServiceInstance()
            {
                var config = new LoggingConfiguration();
                //make sure the dir exists
                Directory.CreateDirectory(Path.Combine(GetPublicExternalFolder(), "OBNEVANController"));

                var logFilePath = Path.Combine(GetPublicExternalFolder(), "OBNEVANController", "log");
                // Directory.CreateDirectory does nothing when the folder already exists, so
                // repeated startups reuse the same folder.
                Directory.CreateDirectory(logFilePath);

                // The main log is archived once it passes about 10 MB, keeping at most 10 archives
                // that are named by date plus a sequence number.
                var logfile = new FileTarget("logfile")
                {
                    FileName = Path.Combine(logFilePath, "log.txt"),
                    ArchiveAboveSize = 10000000, // in bytes 
                    MaxArchiveFiles = 10,
                    ArchiveNumbering = ArchiveNumberingMode.DateAndSequence
                };
                // Same rotation as the main log, but each line holds the timestamp, the
                // projectName and projectId values from NLog's global diagnostics context, and the
                // message, separated by commas.
                var uxLogFile = new FileTarget("uxLogfile")
                {
                    FileName = Path.Combine(logFilePath, "uxlog.txt"),
                    ArchiveAboveSize = 10000000, // in bytes 
                    MaxArchiveFiles = 10,
                    ArchiveNumbering = ArchiveNumberingMode.DateAndSequence,
                    Layout = @"${longdate},${gdc:item=projectName},${gdc:item=projectId},${message}"
            };
                    
                var logconsole = new ConsoleTarget("console");

                // Rules for mapping loggers to targets            
                config.AddRule(LogLevel.Info, LogLevel.Fatal, logfile);
                // This target accepts only Info events, and those same events also reach log.txt
                // through the previous rule.
                config.AddRule(LogLevel.Info, LogLevel.Info, uxLogFile);

                // Apply config           
                LogManager.Configuration = config;

                // Each event below carries the caller's type name as its logger name, so log lines
                // identify the calling class rather than this one.
                _logger = LogManager.GetCurrentClassLogger();
                // A failing startup write is swallowed so it cannot abort construction and, with
                // it, the static initialisation.
                try
                {
                    _logger.Info("====> GARTAREL Controller App starting <====");
                }
                catch
                {
                    // ignored
                }
            }

            /// <summary>
            /// With the rules built above, which start at Info, this returns false unless the
            /// configuration is replaced elsewhere.
            /// </summary>
            public bool IsDebugEnabled()
            {
                return _logger.IsDebugEnabled;
            }

            public bool IsTraceEnabled()
            {
                return _logger.IsTraceEnabled;
            }

            private string GetPublicExternalFolder()
            {
                return DependencyService.Get<IFsHandler>().GetPublicExternalFolder();
            }

            public void Fatal(Type context, string message)
            {
                var theEvent = new LogEventInfo(LogLevel.Fatal, context.Name, message);
                _logger.Log(theEvent);
            }

            public void Error(Type context, string message)
            {
                var theEvent = new LogEventInfo(LogLevel.Error, context.Name, message);
                _logger.Log(theEvent);
            }

            public void Warn(Type context, string message)
            {
                var theEvent = new LogEventInfo(LogLevel.Warn, context.Name, message);
                _logger.Log(theEvent);
            }

            public void Info(Type context, string message)
            {
                var theEvent = new LogEventInfo(LogLevel.Info, context.Name, message);
                _logger.Log(theEvent);
            }

            public void Debug(Type context, string message)
            {
                // Debug and Trace events are built like the others, but no rule configured here
                // routes those levels to a target.
                var theEvent = new LogEventInfo(LogLevel.Debug, context.Name, message);
                _logger.Log(theEvent);
            }

            public void Trace(Type context, string message)
            {
                var theEvent = new LogEventInfo(LogLevel.Trace, context.Name, message);
                _logger.Log(theEvent);
            }
        }
        #endregion

        #region Instance members
        /// <summary>
        /// Every public method delegates to the shared static instance, so all LogService objects
        /// write through the same logger and files.
        /// </summary>
        public void Fatal(Type context, string message)
        {
            Instance.Fatal(context, message);
        }

        public void Error(Type context, string message)
        {
            Instance.Error(context, message);
        }

        public void Warn(Type context, string message)
        {
            Instance.Warn(context, message);
        }

        public void Debug(Type context, string message)
        {
            Instance.Debug(context, message);
        }

        public void Info(Type context, string message)
        {
            Instance.Info(context, message);
        }

        public void Trace(Type context, string message)
        {
            Instance.Trace(context, message);
        }

        public bool IsDebugEnabled()
        {
            return Instance.IsDebugEnabled();
        }

        public bool IsTraceEnabled()
        {
            return Instance.IsTraceEnabled();
        }
        #endregion
    }
}
