/*
 * Checks the static logger against levels set in the registry. Each test stores a DWORD level,
 * reruns the logger's static initialization, writes entries and reads the log file back as UTF-16
 * text. Entries below the level, or with a value outside the enum, are left out, and level zero
 * turns logging off without creating the file. Dispose removes the key, reruns initialization and
 * deletes the file, so the next test starts with neither.
 */
using System;
using System.IO;
using System.Text;
using Microsoft.Win32;
using Wave.TCG.ClientServices;
using Xunit;

namespace Tests
{
	public class TCGLogTests : IDisposable
	{
		const string Key = "SOFTWARE\\Wave Systems Corp.\\Common";
		static readonly string LogFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Wave Systems Corp", "WCLIENTDLL", "TCGLog.txt");

		/// <summary>TCGLog reads its switch once, in its static constructor: run it again.</summary>
		static void Restart(int? level)
		{
			if (level.HasValue)
				Registry.LocalMachine.CreateSubKey(Key).SetValue("TCGLogEnabled", level.Value, RegistryValueKind.DWord);
			else
				Registry.LocalMachine.DeleteSubKeyTree(Key, false);
			// Passing null as the target is how a static constructor is invoked through
			// reflection. The registry write above must come first so that the rerun sees it.
			typeof(TCGLog).TypeInitializer.Invoke(null, null);
		}

		public void Dispose()
		{
			Restart(null);
			File.Delete(LogFile);
		}

		[Fact]
		public void WritesLinesAtOrAboveTheRegistryLevel()
		{
			Restart((int)TCGLogLevel.LOG_WARN);
			TCGLog.WriteLogEntry(TCGLogLevel.LOG_INFO, "below");
			TCGLog.WriteLogEntry(TCGLogLevel.LOG_ERROR, "kept", 42);
			TCGLog.WriteLogEntry(TCGLogLevel.LOG_WARN, "warned");
			TCGLog.WriteLogEntry((TCGLogLevel)9, "unknown level");

			Assert.Equal(TCGLogLevel.LOG_WARN, TCGLog.GetLogLevel());
			string log = File.ReadAllText(LogFile, Encoding.Unicode);
			Assert.DoesNotContain("below", log);
			Assert.DoesNotContain("unknown level", log);
			// A kept line has the date, the time to milliseconds, a TZ token, a one-letter level,
			// the process and thread ids in brackets, then the description and, because a code was
			// passed, Code: 42.
			Assert.Matches(@"(?m)^\d{4}/\d\d/\d\d \d\d:\d\d:\d\d\.\d{3} TZ\S+ E P:\[\d+\] T:\[\d+\] Description: kept Code: 42\r?$", log);
			Assert.Matches(@"(?m) W P:\[\d+\] T:\[\d+\] Description: warned\r?$", log);
			Assert.Contains("Function:", log);
		}

		[Fact]
		public void ZeroLevelTurnsTheLogOff()
		{
			Restart(0);
			TCGLog.WriteLogEntry(TCGLogLevel.LOG_FATAL, "off");
			Assert.False(TCGLog.IsLogEnabled());
			Assert.False(File.Exists(LogFile));
		}
	}
}
