/*
 * Tests three parts of an application area: the document vault plugin, the rules that hide
 * application tabs, and shared helpers for right-to-left cultures, the CAPI key check and
 * help-file lookup. Each class sets up registry keys, a certificate, environment variables or temp
 * folders, and removes them in Dispose. Vault calls answer with bracketed, quoted lists of vault
 * names and drive letters. Tab tests drive the Hide methods through HKLM values, a certificate in
 * the user store and a tool file. Help tests place empty .chm files in candidate folders and close
 * the box a miss shows.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Wave.ESC.Common;
using Wave.SecurityCenter;
using Wave.VaultInterface;
using Xunit;

namespace Tests
{
	/// <summary>Document vaults, on the vault product's stand-in marked installed.</summary>
	public class DataEncryptionPluginTests : IDisposable
	{
		readonly IDataEncryptionPlugin plugin = new IDataEncryptionPlugin();
		/// <summary>
		/// The document inside the first vault the tests create; archive and restore are judged by
		/// its content.
		/// </summary>
		readonly string document = Path.Combine(VaultControlClass.VaultFolder, "Vault1", "doc.txt");

		public DataEncryptionPluginTests()
		{
			// Creating this HKLM key marks the vault product installed for every test in the
			// class.
			Registry.LocalMachine.CreateSubKey(VaultControlClass.INSTALLED_KEY).Close();
		}

		public void Dispose()
		{
			Registry.LocalMachine.DeleteSubKeyTree(VaultControlClass.INSTALLED_KEY, false);
			// The vault list sits under the same name in HKCU.
			Registry.CurrentUser.DeleteSubKeyTree(VaultControlClass.INSTALLED_KEY, false);
			if (Directory.Exists(VaultControlClass.VaultFolder))
				Directory.Delete(VaultControlClass.VaultFolder, true);
		}

		[Fact]
		public void CreatedVaultsAreCountedAndListedInTheShapeCreateGives()
		{
			// Each create takes the next name and drive letter, E and then F, and the list joins
			// each create result's pair into one array.
			Assert.Equal("[\"E:Vault1\",\"E\"]", plugin.CreateDocMgrVault());
			Assert.Equal("[\"F:Vault2\",\"F\"]", plugin.CreateDocMgrVault());
			Assert.Equal(2, plugin.GetNumberOfDocMgrVaults());
			Assert.Equal("[\"E:Vault1\",\"E\",\"F:Vault2\",\"F\"]", plugin.GetDocMgrVaultsList());
		}

		[Fact]
		public void OpenStripsTheQuotesAroundTheDriveLetter()
		{
			plugin.CreateDocMgrVault();
			// The drive letter may come wrapped in double quotes, which are removed before
			// opening; the unknown letter Q gives false.
			Assert.True(plugin.OpenDocMgrVault("\"E\""));
			Assert.True(new VaultControlClass().IsVaultOpen("E"));
			Assert.False(plugin.OpenDocMgrVault("Q"));
		}

		[Fact]
		public void RestoreBringsBackTheArchiveAndWithoutADriveSkipsTheLogon()
		{
			plugin.CreateDocMgrVault();
			File.WriteAllText(document, "archived");
			Assert.True(plugin.ArchiveDocMgrVault("\"E\""));
			File.WriteAllText(document, "changed");
			// An unknown drive fails, a known one brings back the archived text, and null still
			// restores it without the logon step.
			Assert.False(plugin.RestoreDocMgrVault("Q"));
			Assert.True(plugin.RestoreDocMgrVault("E"));
			Assert.Equal("archived", File.ReadAllText(document));
			File.WriteAllText(document, "changed");
			Assert.True(plugin.RestoreDocMgrVault(null));
			Assert.Equal("archived", File.ReadAllText(document));
		}

		[Fact]
		public void WithoutTheVaultProductEveryCallAnswersEmpty()
		{
			// Deleting the installed marker makes create and list give null, the count 0 and open
			// false.
			Registry.LocalMachine.DeleteSubKeyTree(VaultControlClass.INSTALLED_KEY);
			Assert.Null(plugin.CreateDocMgrVault());
			Assert.Equal(0, plugin.GetNumberOfDocMgrVaults());
			Assert.Null(plugin.GetDocMgrVaultsList());
			Assert.False(plugin.OpenDocMgrVault("E"));
		}
	}

	/// <summary>Which tabs hide, and the data encryption plugin with them.</summary>
	public class WaveApplicationsPluginTests : IDisposable
	{
		const string SSM_KEY = @"SOFTWARE\Policies\Wave Systems Corp\Installer";
		const string SCRAMBLS_KEY = @"SOFTWARE\Policies\Fabrikam Labs\Scrambls";
		const string WAVE_KEY = @"SOFTWARE\Wave Systems Corp.";
		// A self-signed certificate with the file-encryption key usage (1.3.6.1.4.1.311.10.3.4).
		const string EFS_CERTIFICATE = "MIIBlDCCATqgAwIBAgIUAtc2McC3I3BQ6KUlRzX4OC2760IwCgYIKoZIzj0EAwIwEzERMA8GA1UEAwwIRUZTIHRlc3QwIBcNMjYxMjE0MTIwODA1WhgPMjEyNjExMjAxMjA4MDVaMBMxETAPBgNVBAMMCEVGUyB0ZXN0MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEpZe9eeSGXHa+2MpGmHLF6NBpYTXSeveU7ay5zU9HB3pT9VN9bRexMPJ2xFhpGwM8EsgoceKIoHH1NTfUmoLFQaNqMGgwHQYDVR0OBBYEFEwFZf4HUB14gBTfg0nMwoFOMLOkMB8GA1UdIwQYMBaAFEwFZf4HUB14gBTfg0nMwoFOMLOkMA8GA1UdEwEB/wQFMAMBAf8wFQYDVR0lBA4wDAYKKwYBBAGCNwoDBDAKBggqhkjOPQQDAgNIADBFAiBmIG9xqW/XpLpVabXyDTbPqwm5MB1eOO18empY8rTpRQIhANXyeJ6lbqlUKYw3VNiMc2ZfTs12umLL4nWvk4dC2NxB";

		readonly WaveApplicationsPlugin tabs = new WaveApplicationsPlugin();
		/// <summary>
		/// Parsed once per test instance; the same object is added to and removed from the current
		/// user's personal store.
		/// </summary>
		readonly X509Certificate2 certificate = new X509Certificate2(Convert.FromBase64String(EFS_CERTIFICATE));
		readonly string installPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

		void StoreCertificate(bool add)
		{
			// Dispose calls this with false whether or not the test added the certificate.
			X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
			store.Open(OpenFlags.ReadWrite);
			if (add)
				store.Add(certificate);
			else
				store.Remove(certificate);
			store.Close();
		}

		static void SetValue(string key, string name, object value)
		{
			using (RegistryKey regkey = Registry.LocalMachine.CreateSubKey(key))
				regkey.SetValue(name, value);
		}

		public void Dispose()
		{
			StoreCertificate(false);
			// throwOnMissingSubKey is false, so Dispose works for whatever subset of keys a test
			// created.
			foreach (string key in new[] { SSM_KEY, SCRAMBLS_KEY, WAVE_KEY, VaultControlClass.INSTALLED_KEY })
				Registry.LocalMachine.DeleteSubKeyTree(key, false);
			if (Directory.Exists(installPath))
				Directory.Delete(installPath, true);
		}

		[Theory]
		[InlineData(true, true, true, true)]
		[InlineData(false, true, true, false)]
		[InlineData(true, false, true, false)]
		[InlineData(true, true, false, false)]
		public void PluginHidesOnlyWhenAllThreeTabsHide(bool scrambls, bool efs, bool docMgr, bool expected)
		{
			// A DisableScrambls of 1 hides the first tab. Adding the EFS certificate shows the EFS
			// tab, and the installed vault marker shows the document manager tab.
			if (scrambls)
				SetValue(SCRAMBLS_KEY, "DisableScrambls", 1);
			if (!efs)
				StoreCertificate(true);
			if (!docMgr)
				Registry.LocalMachine.CreateSubKey(VaultControlClass.INSTALLED_KEY).Close();
			Assert.Equal(scrambls, tabs.HideScramblsTab());
			Assert.Equal(efs, tabs.HideEFSTab());
			Assert.Equal(docMgr, tabs.HideDocumentManagerTab());
			// HidePlugin is true only when all three tabs hide; any one tab shown keeps the
			// plugin.
			Assert.Equal(expected, new IDataEncryptionPlugin().HidePlugin());
		}

		[Theory]
		[InlineData(1, true)]
		[InlineData(0, false)]
		[InlineData("1", false)]
		public void DisableClientUIForSSMHidesOnlyAsTheDword1(object value, bool expected)
		{
			// Only the integer 1, stored as a DWORD, hides the tabs. 0 does not, and neither does
			// the string "1", stored as REG_SZ.
			SetValue(SSM_KEY, "DisableClientUIForSSM", value);
			Assert.Equal(expected, tabs.HidePasswordsTab());
			Assert.Equal(expected, tabs.HideSettingsTab());
		}

		[Theory]
		[InlineData(false, false, false)]
		[InlineData(true, true, false)]
		[InlineData(true, false, true)]
		public void EfsTabFollowsTheToolInTheInstallPath(bool installPathSet, bool toolThere, bool expected)
		{
			// The certificate is present in every row, so only the install path and the tool
			// decide. No Install Path value keeps the tab; a path with the tool keeps it; a path
			// without the tool hides it.
			StoreCertificate(true);
			if (installPathSet)
				SetValue(WAVE_KEY, "Install Path", installPath + Path.DirectorySeparatorChar);
			string tool = Path.Combine(installPath, "Security Wizards", "bin");
			// The bin folder exists in every row, so only the presence of the file varies.
			Directory.CreateDirectory(tool);
			if (toolThere)
				File.WriteAllText(Path.Combine(tool, "Secure EFS.exe"), "");
			Assert.Equal(expected, tabs.HideEFSTab());
		}
	}

	/// <summary>Right-to-left cultures, the CAPI check and the help file.</summary>
	public class CommonTests : IDisposable
	{
		/// <summary>
		/// A fresh temp folder per test, used as the current directory and as the parent of the
		/// redirected Program Files.
		/// </summary>
		readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
		readonly string programFiles = Environment.GetEnvironmentVariable("ProgramFiles");
		readonly string currentDirectory = Environment.CurrentDirectory;

		public CommonTests()
		{
			// ProgramFiles points into dir/pf so the product-folder help lookup lands in the test
			// folder. The original values are kept in fields and restored in Dispose.
			Environment.SetEnvironmentVariable("ProgramFiles", Path.Combine(dir, "pf"));
			Environment.CurrentDirectory = dir;
		}

		public void Dispose()
		{
			Environment.SetEnvironmentVariable("ProgramFiles", programFiles);
			Environment.CurrentDirectory = currentDirectory;
			Directory.Delete(dir, true);
			Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Fabrikam Labs\Common\CAPI", false);
		}

		static T InCulture<T>(string name, Func<T> call)
		{
			// Switches the formatting culture, not the UI culture, for the call and restores it
			// even when the call throws.
			CultureInfo culture = Thread.CurrentThread.CurrentCulture;
			Thread.CurrentThread.CurrentCulture = new CultureInfo(name);
			try
			{
				return call();
			}
			finally
			{
				Thread.CurrentThread.CurrentCulture = culture;
			}
		}

		/// <summary>"here" is the current directory, "pf" the product's Program Files folder; "_X" adds the language.</summary>
		string HelpFile(string place)
		{
			string[] parts = place.Split('_');
			// For pf the folder is the product folder under the redirected Program Files. A suffix
			// such as pf_EN adds _EN before .chm.
			string folder = parts[0] == "here" ? dir : Path.Combine(dir, "pf", "Fabrikam Labs", "Embassy Security Center");
			return Path.Combine(folder, "EmbassySecurityCenter" + (parts.Length > 1 ? "_" + parts[1] : "") + ".chm");
		}

		[Theory]
		[InlineData("ar", true)]
		[InlineData("en", false)]
		public void RightToLeftFollowsTheLanguage(string name, bool expected)
		{
			// Both the static overload taking a culture and the instance one reading the current
			// culture are checked.
			Assert.Equal(expected, Common.IsRTLCulture(new CultureInfo(name)));
			Assert.Equal(expected, InCulture(name, () => new Common().IsRTLCulture()));
		}

		[Fact]
		public void MSCAPIFollowsTheCapiKey()
		{
			// The CAPI key's presence alone, with no values, turns the result true.
			Assert.False(Common.IsMSCAPI());
			Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Fabrikam Labs\Common\CAPI").Close();
			Assert.True(Common.IsMSCAPI());
		}

		[Theory]
		[InlineData("en-US", "here_EN here pf_EN pf", "here_EN")]
		[InlineData("en-US", "here pf_EN pf", "pf_EN")]
		[InlineData("en-US", "here pf", "here")]
		[InlineData("en-US", "pf", "pf")]
		[InlineData("pt-BR", "here_PT pf_PTB", "pf_PTB")]
		[InlineData("en-US", "", null)]
		public void HelpFileNameTakesTheFirstFoundOrShowsTheMessage(string culture, string present, string expected)
		{
			// The search order is: suffixed file here, suffixed file in the product folder,
			// unsuffixed here, unsuffixed there. en-US uses EN, and pt-BR uses PTB rather than PT,
			// so here_PT is passed over. With no file the result is empty and the not-found
			// message is shown.
			foreach (string place in present.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
			{
				Directory.CreateDirectory(Path.GetDirectoryName(HelpFile(place)));
				File.WriteAllText(HelpFile(place), "");
			}
			string message = null;
			// GetHelpFileName runs while the timer answers any message box, whose text comes back
			// in message.
			string found = InCulture(culture, () => AnswerMessageBox(new Common().GetHelpFileName, out message));
			// Backslashes become slashes so the result compares with paths built by Path.Combine.
			Assert.Equal(expected == null ? "" : HelpFile(expected), found.Replace('\\', '/'));
			Assert.Equal(expected == null ? "The help file could not be found." : null, message);
		}

		[Fact]
		public void GetHelpFileOpensTheFoundFile()
		{
			// Shell execution runs an executable file itself, so a script in the help file's place
			// shows that it was opened.
			string help = HelpFile("here");
			File.WriteAllText(help, "#!/bin/sh\ntouch '" + dir + "/opened'\n");
			// The script runs as an executable only after chmod +x sets its permission.
			Process.Start("chmod", "+x '" + help + "'").WaitForExit();
			Assert.Equal(help, Common.GetHelpFile(null).Replace('\\', '/'));
			// Polls up to 50 times at 100 ms, since the opened file runs in a separate process.
			for (int i = 0; i < 50 && !File.Exists(Path.Combine(dir, "opened")); i++)
				Thread.Sleep(100);
			Assert.True(File.Exists(Path.Combine(dir, "opened")));
		}

		/// <summary>Runs the call; a message box it shows is closed and its text given back.</summary>
		static string AnswerMessageBox(Func<string> call, out string message)
		{
			string shown = null;
			// A 200 ms WinForms timer ticks while the call's message box pumps messages on this
			// thread.
			using (System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 200 })
			{
				timer.Tick += delegate
				{
					foreach (Form box in Application.OpenForms)
					{
						// The text is read from the non-public msgbox_text field of the box's
						// runtime type. Then the first open form is closed, and the loop stops.
						shown = (string)box.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(box);
						box.Close();
						break;
					}
				};
				timer.Start();
				string result = call();
				// shown stays null when no box appeared, which the tests expect when a file is
				// found.
				message = shown;
				return result;
			}
		}
	}
}
