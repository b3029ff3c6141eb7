/*
 * Routes log traffic to the log-file service. MsgLogStart and MsgLogStop switch a flag that gates
 * all file output. MsgLog is written through the method that matches its severity, and MsgError is
 * written as an error. Any other message becomes one trace line holding its timestamp, type name
 * and sender URL.
 */
using System;
using Newtonsoft.Json;
using RalroNex.Services.Messages;
using RalroNex.Services.Utils;
using RalroNex.Interfaces;
using RalroNex.Models;
using Xamarin.Forms;

namespace RalroNex.Services.Actors
{
	/// <summary>
	/// Writes log messages and errors to the log file while logging is on, and traces every other
	/// message it receives as one line.
	/// </summary>
	public class LogActor : Actor
	{
		#region Attributes

		[JsonIgnore]
		private readonly ILogFileService _logger;

		[JsonIgnore]
		private bool _logging;

		#endregion Attributes

		#region Constructor
		public LogActor()
		{
			_logging = true;
			// Can be null when no service is registered; the typed branches check for this before
			// writing, and the last branch relies on its try block instead.
			_logger = DependencyService.Get<ILogFileService>();
		}
		#endregion Constructor

		protected override int OnReceived(Message m)
		{
			if (m is MsgLogStart)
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
					String msgStr = " " + msg.Message;
					// A severity without a case here falls through the switch and nothing is
					// written.
					switch (msg.Severity)
					{
						case (SEVERITY.Fatal):
							if (_logger!=null)
								_logger.Fatal(m.Sender.GetType(), msgStr);
							break;
						case (SEVERITY.Error):
							if (_logger != null)
							_logger.Error(m.Sender.GetType(), msgStr);
							break;
						case (SEVERITY.Warn):
							if (_logger != null)
								_logger.Warn(m.Sender.GetType(), msgStr);
							break;
						case (SEVERITY.Info):
							if (_logger != null)
								_logger.Info(m.Sender.GetType(), msgStr);
							break;
						case (SEVERITY.Trace):
							if (_logger != null)
							_logger.Trace(m.Sender.GetType(), msgStr);
							break;
						case (SEVERITY.Debug):
							if (_logger != null)
							_logger.Debug(m.Sender.GetType(), msgStr);
							break;
					}
				}
			}
			else if (m is MsgError)
			{
				if (_logging && _logger != null)
					_logger.Error((m.Sender ?? this).GetType(), " " + (m as MsgError).ErrorMessage);
			}
			else 
			{
				// An exception here, for example from a null sender or a missing log service, is
				// swallowed, so the actor still returns Done.
				try
				{
					if (_logging)
						_logger.Trace(m.Sender.GetType(), string.Format("Timestamp:{0}|{1}|{2}", m.Timestamp, m.GetType().Name,(m.Sender != null) ? m.Sender.URL : ""));
				}
				catch (Exception)
				{
					//ignore
				}
			}
			return Done;
		}

	}
}
