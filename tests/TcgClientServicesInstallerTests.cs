/*
 * Tests the installer with Mono's event log redirected to a temporary folder through
 * MONO_EVENTLOG_TYPE. Install removes a class registration whose CodeBase names the library's DLL
 * and keeps one that names another file. Commit fails on Mono, and Uninstall deletes the event
 * source. Dispose removes both class keys, restores the earlier variable and deletes the folder.
 */
using System;
using System.Collections;
using System.Configuration.Install;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using Wave.TCG.ClientServices;
using Xunit;

namespace Tests
{
	public class TcgClientServicesInstallerTests : IDisposable
	{
		const string Stale = "CLSID\\{0B0E7F4C-1E8A-4C39-9D56-3F1A2B5C6D7E}", Other = "CLSID\\{5D2C9A61-7B3E-4F08-A1C4-9E8D7F6A5B4C}";
		const string Source = "Wave TCG Client Services";
		readonly string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
		/// <summary>
		/// The earlier value is saved so that Dispose can restore it, including restoring an unset
		/// variable as unset.
		/// </summary>
		readonly string before = Environment.GetEnvironmentVariable("MONO_EVENTLOG_TYPE");
		readonly TcgClientServicesInstaller installer = new TcgClientServicesInstaller();

		public TcgClientServicesInstallerTests()
		{
			Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + folder);
			// The installer gets an empty context: no log file path and no arguments.
			installer.Context = new InstallContext(null, new string[0]);
		}

		public void Dispose()
		{
			Registry.ClassesRoot.DeleteSubKeyTree(Stale, false);
			Registry.ClassesRoot.DeleteSubKeyTree(Other, false);
			Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", before);
			if (Directory.Exists(folder))
				Directory.Delete(folder, true);
		}

		[Fact]
		public void InstallRemovesStaleRegistrations()
		{
			Registry.ClassesRoot.CreateSubKey(Stale + "\\InprocServer32").SetValue("CodeBase", "file:///old/Wave.TCG.ClientServices.dll");
			Registry.ClassesRoot.CreateSubKey(Other + "\\InprocServer32").SetValue("CodeBase", "file:///other.dll");
			installer.Install(new Hashtable());
			Assert.Null(Registry.ClassesRoot.OpenSubKey(Stale));
			Assert.NotNull(Registry.ClassesRoot.OpenSubKey(Other));
		}

		[Fact]
		public void CommitFailsWithoutComAndUninstallDeletesEventSource()
		{
			// Mono has no COM registration: RegisterAssembly throws before the event source is made.
			Assert.Throws<NotImplementedException>(() => installer.Commit(new Hashtable()));
			Assert.False(EventLog.SourceExists(Source));

			// The source is created by hand so that Uninstall has one to delete.
			EventLog.CreateEventSource(Source, null);
			installer.Uninstall(new Hashtable());
			Assert.False(EventLog.SourceExists(Source));
		}
	}
}
