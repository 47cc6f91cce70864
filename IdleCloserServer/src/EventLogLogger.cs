/*
 * Writes each formatted log message as an entry in the Windows event log, under a fixed source
 * name.
 */
using IdleCloser.Common;
using System.Diagnostics;

namespace IdleCloser.Server
{
	internal class EventLogLogger : ILogger
	{
		public EventLogLogger()
		{
			_eventLog = new EventLog();
			_eventLog.Source = Source;
		}
		
		public void Log(string message, params object[] args)
		{
			// The message follows string.Format rules, so literal braces in it must be doubled or
			// Format throws.
			_eventLog.WriteEntry(string.Format(message, args));
		}
		
		public const string Source = "IdleSoftwareCloser Server";
		
		EventLog _eventLog;
	}
}
