using System;
using System.Diagnostics;

namespace Wave.TCG.ClientServices
{
	/// <summary>
	/// Client Services uses the Windows event log subsystem exclusively
	/// for error, informational, and warning messages.  This class provides 
	/// a simple mechanism for writing these events to the local computer 
	/// where Client Services is installed.
	/// It is the responsibility of the caller to eliminate or add any
	/// security-sensitive information.  We are aware of no such 
	/// security-sensitive information being logged, however.
	/// </summary>
	public class TcgEventLog
	{
		private readonly string  m_logHeader;
		private bool m_eventSourceExists;

		/// <summary>
		/// No-arg constructor.  Logs to the default TCG log section.
		/// </summary>
		public TcgEventLog() : this("Wave Platform Security") 
		{
			// This check has no effect. The chained constructor already records whether the source
			// exists.
			if ( ! System.Diagnostics.EventLog.Exists("Wave Platform Security"))
			{
				// There's no need for setup; the OS does it itself.
			}
		}

		/// <summary>
		/// Constructor.  Logs to the named TCG log section.
		/// </summary>
		/// <param name="header">The name of the TCG log section to be used.</param>
		public TcgEventLog(string header)
		{
			this.m_logHeader = header;
			// The existence check runs once, here. A log created after construction stays unused
			// by this instance, and every Set method silently does nothing.
			if (!System.Diagnostics.EventLog.Exists(header))
			{
				m_eventSourceExists = false;
			}
			else
			{
				m_eventSourceExists = true;
			}
		}

		/// <summary>
		/// Logs an error message in the event log.
		/// </summary>
		/// <param name="message">The message to log.</param>
		public void SetError(string message)
		{
			this.SetError(message, 0);
		}

		/// <summary>
		/// Logs an error message in the event log.
		/// </summary>
		/// <param name="message">
		/// The message to log.
		/// </param>
		/// <param name="eventId">
		/// eventId is application specifc.  You can put anything in it that you want.
		/// </param>
		public void SetError(string message, int eventId)
		{
			try
			{
				if(m_eventSourceExists)
				{
					// Any failure while writing is swallowed, so logging can never make the caller
					// fail.
					System.Diagnostics.EventLog.WriteEntry(m_logHeader, message, System.Diagnostics.EventLogEntryType.Error, eventId);
				}
			}
			catch (Exception)
			{
				// don't do logging if it fails
			}
		}

		/// <summary>
		/// Logs a success message in the event log.
		/// </summary>
		/// <param name="message">The message to log.</param>
		public void SetSuccess(string message)
		{
			this.SetSuccess(message, 0);
		}

		/// <summary>
		/// Logs a success message in the event log.
		/// </summary>
		/// <param name="message">
		/// The message to log.
		/// </param>
		/// <param name="eventId">
		/// eventId is application specifc.  You can put anything in it that you want.
		/// </param>
		public void SetSuccess(string message, int eventId)
		{
			try
			{
				if(m_eventSourceExists)
				{
					// Success messages are written as SuccessAudit entries, not as Information
					// entries.
					System.Diagnostics.EventLog.WriteEntry(m_logHeader, message, System.Diagnostics.EventLogEntryType.SuccessAudit, eventId);
				}
			}
			catch (Exception)
			{
				// don't do logging if it fails
			}
		}

		/// <summary>
		/// Logs an informational message in the event log, such as the
		/// establishment of a connection to a server, or the acquisition
		/// of some resource.  Do not include security-sensitive information
		/// in the message.
		/// </summary>
		/// <param name="message">The message to log.</param>
		public void SetInformation(string message)
		{
			this.SetInformation(message, 0);
		}

		/// <summary>
		/// Logs an informational message in the event log, such as the
		/// establishment of a connection to a server, or the acquisition
		/// of some resource.  Do not include security-sensitive information
		/// in the message.
		/// </summary>
		/// <param name="message">
		/// The message to log.
		/// </param>
		/// <param name="eventId">
		/// eventId is application specifc.  You can put anything in it that you want.
		/// </param>
		public void SetInformation(string message, int eventId)
		{
			try
			{
				if(m_eventSourceExists)
				{
					System.Diagnostics.EventLog.WriteEntry(m_logHeader, message, System.Diagnostics.EventLogEntryType.Information, eventId);
				}
			}
			catch (Exception)
			{
				// don't do logging if it fails
			}
		}
	} // End of TcgEventLog
}
