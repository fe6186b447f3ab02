using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using Microsoft.Win32;
using System.Security.Principal;
using System.Security.Permissions;
using System.Text;
using System.Threading;



namespace Wave.TCG.ClientServices
{
	/// <summary>
	/// This class can be used to log various level of messages to TCG log.
	/// We will use named event, as process creating the object will have no control of the log file.
	/// </summary>
	public class TCGLog
	{
		#region Variable declaration
		const string REGISTRY_LOG_KEY = "SOFTWARE\\Wave Systems Corp.\\Common"; // Always defined under local system
		const string REGISTRY_LOG_VALUE = "TCGLogEnabled";
		const string LOG_FILE_NAME = "TCGLog.txt";
		const string LOG_FILE_PATH = "\\Wave Systems Corp\\WCLIENTDLL\\";

		// Mutex to protect the file access.
		const string MUTEX_NAME = "WAVE_TCG_55CA36B5-C890-4a64-AAD9-0313B420A894";


		static private int		_iLogLevel;
		static private string	_sFileName;
		static private bool		_bEnabled;

		static private FileStream _fs;

		static private Mutex _m;
		#endregion

		#region External Method references
		// external method for getting thread id
		[DllImport("kernel32.dll")]
		static extern uint GetCurrentThreadId();
		#endregion

		#region methods
		/// <summary>
		/// Constructor to initialize static classes
		/// </summary>
		static TCGLog()
		{
			RegistryKey	k = Registry.LocalMachine;

			try 
			{
				RegistryKey	r = k.OpenSubKey(REGISTRY_LOG_KEY);

				if(r == null)
				{
					_iLogLevel = 0;
				}
				else
				{
					// The registry value doubles as the on/off switch and the minimum level. A
					// value of zero or less disables logging, and a non-integer value ends up in
					// the catch below.
					_iLogLevel = (int)r.GetValue(REGISTRY_LOG_VALUE, 0);
					r.Close();
				}

				// The folder is per user even though the registry key is machine-wide, so each
				// user gets a separate log file.
				if(_iLogLevel > 0)
				{
					// place the log under the local application data folder,
					// where default users have write permission

					string sPath = 
						Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + 
						LOG_FILE_PATH;

					_sFileName	= sPath + 
								  LOG_FILE_NAME;

					if(!Directory.Exists(sPath))
					{
						Directory.CreateDirectory(sPath);
					}
					
					_bEnabled	= true;

					// We use new Mutex(false, ...) so the 'mutex' is created but isn't acquired. 
					// A specific 'well known' Mutex name is used.
					_m = new Mutex(false,MUTEX_NAME);

					// open file handle which will remain open for ClientServices dll life
                   _fs = 
						new FileStream(
						_sFileName, 
						FileMode.Append, 
						FileAccess.Write, 
						FileShare.ReadWrite);
				}	
				else
				{
					_bEnabled	= false;
					_iLogLevel	= 0;
				}
			}
			catch(Exception)
			{
				// If registry is not present or exception is caught,
				// turn logging all off.
				_iLogLevel	= 0;
				// If the exception happens after _bEnabled was set, logging is turned back off, so
				// WriteLogEntry never touches a null mutex or stream.
				_bEnabled	= false;  
			}
		}

		/// <summary>
		/// Write the log message 
		/// </summary>
		/// <param name="LogLevel">message type</param>
		/// <param name="Message">message to be logged</param>
		/// <param name="ErrCode">CAPI error</param>
		static public void WriteLogEntry(TCGLogLevel LogLevel, string Message, long ErrCode = 0)
		{
			string StackTrace=null;

			// If the log is not enabled, then return immediately;
			if(!_bEnabled)
			{
				return;
			}
			
			// If the level of message is less than the verbosity of the log
			// then we do not want to log this message
			if(LogLevel < (TCGLogLevel)_iLogLevel)
			{ 
				return;
			}
			
			// if the logging level is none, then do not log anything.
			if(_iLogLevel == (int)TCGLogLevel.LOG_NONE)
			{
				return;
			}

			// for trace level and above, we need to 
			// also log the stack information.
			if(LogLevel >= TCGLogLevel.LOG_TRACE)
			{
				// The stack is captured before the mutex is taken, so the time spent walking
				// frames is not held under the lock.
				GetStackInfo(out StackTrace);
			}

			_m.WaitOne();

			try
			{
				string writeString;

				// FormattedString can not be null.  It can be an empty string.
				if( ! TCGLog.CreateMsg(LogLevel, Message, ErrCode, out writeString))
				{
					// finally releases the mutex.
					return;
				}

				// if stack trace is not null, append it to the message
				if(StackTrace != null)
				{
					writeString = 
						writeString + 
						Environment.NewLine +
						StackTrace + 
						Environment.NewLine;
				}
				else
				{
					writeString += Environment.NewLine;
				}

				// convert the unicode string into byte[]
				byte[] oBytes = 
					System.Text.Encoding.Unicode.GetBytes(writeString);

				_fs.Write(oBytes, 0, oBytes.Length);
				_fs.Flush();	// sure enough
			}
			catch(Exception)
			{
				// we don't want to do anything if we fail writing the log
				// since the failed write will impact the function calling this
				// api requiring logging.
			}
			finally
			{
				_m.ReleaseMutex();
			}
		}

		/// <summary>
		/// Returns whether logging is enabled
		/// </summary>
		static public bool IsLogEnabled()
		{
			return _bEnabled;
		}

		/// <summary>
		/// Returns the current log level if logging is enabled, else TCGLogLevel.LOG_NONE
		/// </summary>
		static public TCGLogLevel GetLogLevel()
		{
			// This code examines the current log level.  This is needed to address some
			// actually rather rare situations where we need to suppress logging information
			// because generating the logging information itself messes something up.  In those
			// rare cases, we check the logging level and decide whether to emit logging information.
			if(_bEnabled)
			{
				return (TCGLogLevel)_iLogLevel;
			}
			else
			{
				return TCGLogLevel.LOG_NONE;
			}
		}

		/// <summary>
		/// Gets the call stack
		/// </summary>
		static private bool GetStackInfo(out string StackInfo)
		{
			StackInfo = null;

			System.Diagnostics.StackTrace oStack = new System.Diagnostics.StackTrace(true);

			string			oIndent = "   ";
			StringBuilder	oBuilder = new System.Text.StringBuilder();

			try
			{
				// Starts at frame 2 so that GetStackInfo and WriteLogEntry themselves are left out
				// of the trace.
				for(int i=2; i < oStack.FrameCount; i++)
				{
					StackFrame frame = oStack.GetFrame(i);
					if(frame != null)
					{
						oBuilder.Append(oIndent + "Function:" + frame.GetMethod() + Environment.NewLine);
						oIndent += "    ";
					}
				} // for
			}
			catch(Exception)
			{
				return false;
			}

			StackInfo = oBuilder.ToString();
			return true;
		} // method

		/// <summary>
		/// Create the message for logging
		/// </summary>
		/// <param name="level">message type</param>
		/// <param name="Message">message to be logged</param>
		/// <param name="ErrCode">CAPI error</param>
		/// <param name="FormattedString">the formatted message</param>
		static private bool CreateMsg(TCGLogLevel level, string Message, long ErrCode, out string FormattedString)
		{
			FormattedString = null;
			
			try
			{
				string levelstring;
				switch(level)
				{
					case TCGLogLevel.LOG_ERROR:
						levelstring = "E";
						break;
					case TCGLogLevel.LOG_FATAL:
						levelstring = "F";
						break;
					case TCGLogLevel.LOG_INFO:
						levelstring = "I";
						break;
					case TCGLogLevel.LOG_TRACE:
						levelstring = "T";
						break;
					case TCGLogLevel.LOG_WARN :
						levelstring = "W";
						break;
					default :
						// An unknown level returns false, and the message is dropped silently.
						return false;
				}

				DateTime oTime = DateTime.UtcNow;
				TimeZone oZone = TimeZone.CurrentTimeZone;

				DateTime oLocalTime = oZone.ToLocalTime(oTime);

				StringBuilder oBuilder = new StringBuilder();

				// The timestamp is UTC followed by the local offset. Milliseconds are padded to
				// three digits, so 7 ms prints as 007.
				oBuilder.AppendFormat("{0}/{1}/{2} {3}:{4}:{5}.{6} TZ{7}",
					oTime.Year,
					oTime.Month.ToString("00"),
					oTime.Day.ToString("00"),
					oTime.Hour.ToString("00"),
					oTime.Minute.ToString("00"),
					oTime.Second.ToString("00"),
					oTime.Millisecond.ToString("000"),
					oLocalTime.ToString("%z")
					);

				uint dwThreadId = GetCurrentThreadId();

				oBuilder.AppendFormat(" {0} P:[{1}] T:[{2}] Description: {3}",
					levelstring,
					System.Diagnostics.Process.GetCurrentProcess().Id.ToString("######"),
					dwThreadId.ToString("######"),
					Message
					);
                
				// An ErrCode of zero means no code, so no suffix is added.
				if(ErrCode != 0)
				{
					oBuilder.AppendFormat(" Code: {0}", ErrCode.ToString());
				}

				FormattedString = oBuilder.ToString();
			}
			catch(Exception)
			{
				return false;
			}

			return true;
		} // method
		#endregion
	} // End of class TCGLog
} // End of namespace Wave.TCG.ClientServices
