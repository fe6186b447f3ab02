/*
 * Writes an error, a success and an information entry through TcgEventLog and reads them back, in
 * order, from the log of the same name: their types, the error's instance id and a message.
 * MONO_EVENTLOG_TYPE redirects the log to a temporary folder, and Dispose restores the earlier
 * value and deletes the folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using Wave.TCG.ClientServices;
using Xunit;

namespace Tests
{
	public class TcgEventLogTests : IDisposable
	{
		const string Log = "Wave Platform Security";
		readonly string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
		readonly string before = Environment.GetEnvironmentVariable("MONO_EVENTLOG_TYPE");

		public TcgEventLogTests()
		{
			// Mono's event log in a folder of files, read on each use.
			Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + folder);
		}

		public void Dispose()
		{
			Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", before);
			if (Directory.Exists(folder))
				Directory.Delete(folder, true);
		}

		[Fact]
		public void WritesToTheWavePlatformSecurityLog()
		{
			// The source is registered under the same name as the log read back below.
			EventLog.CreateEventSource(Log, Log);
			TcgEventLog eventLog = new TcgEventLog();
			eventLog.SetError("error", 3);
			eventLog.SetSuccess("success");
			eventLog.SetInformation("information", 5);

			EventLogEntryCollection entries = new EventLog(Log).Entries;
			Assert.Equal(3, entries.Count);
			Assert.Equal(EventLogEntryType.Error, entries[0].EntryType);
			// InstanceId carries the number passed to SetError.
			Assert.Equal(3, entries[0].InstanceId);
			Assert.Equal(EventLogEntryType.SuccessAudit, entries[1].EntryType);
			Assert.Equal("information", entries[2].Message);
		}
	}
}
