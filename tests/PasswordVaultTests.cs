/*
 * Exercises the password vault and its policy object against the current user's registry and local
 * application data. Most tests seed nothing, call a few methods and compare their return codes as
 * one array, in call order, so each assertion checks several answers at once. Dispose clears the
 * vendor folder and the HKCU vendor key after every test, so each test starts with no vault and no
 * stored policy. One test copies a viewer executable into the program files folder and starts it
 * through the vault.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Interop.PasswordVaultManager;
using Microsoft.Win32;
using Wave.ESC.PVMgr;
using Xunit;

namespace Tests
{
	/// <summary>003_WaveESCPVMgr.</summary>
	public class PasswordVaultTests : IDisposable
	{
		// Where ManagePasswords starts the viewer: Program Files, which Mono names "".
		static readonly string ViewerFolder = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + "\\Fabrikam Software";
		/// <summary>
		/// xUnit builds a new class instance for each test, so these objects are fresh each time;
		/// the only state carried between tests is in the registry and files that Dispose removes.
		/// </summary>
		readonly PasswordVault vault = new PasswordVault();
		readonly Policy policy = new Policy();

		/// <summary>
		/// Runs after every test; the false argument keeps a missing key from throwing, so a test
		/// that never wrote the key still cleans up.
		/// </summary>
		public void Dispose()
		{
			string data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Fabrikam Software");
			if (Directory.Exists(data))
				Directory.Delete(data, true);
			Registry.CurrentUser.DeleteSubKeyTree(@"SOFTWARE\Fabrikam Software", false);
		}

		/// <summary>
		/// Writes straight into the key the policy class reads, bypassing its setters; CreateSubKey
		/// also opens the key when it already exists.
		/// </summary>
		static void SetVaultPolicy(string name, object value)
		{
			using (RegistryKey key = Registry.CurrentUser.CreateSubKey(CVaultPolicyClass.POLICY_KEY))
				key.SetValue(name, value);
		}

		[Fact]
		public void PasswordVault_CreatesChangesAndClears()
		{
			// Before creation, change and clear answer 1; after it, a second create answers 1,
			// change and clear answer 0, and clearing makes the vault report as not created again.
			Assert.Equal(0, vault.WasPasswordVaultCreated());
			Assert.Equal(new[] { 1, 1 }, new[] { vault.ChangeMasterPassword(), vault.ClearVault() });
			Assert.Equal(0, vault.CreateMasterPassword());
			Assert.Equal(1, vault.WasPasswordVaultCreated());
			Assert.Equal(new[] { 1, 0, 0 }, new[] { vault.CreateMasterPassword(), vault.ChangeMasterPassword(), vault.ClearVault() });
			Assert.Equal(0, vault.WasPasswordVaultCreated());
		}

		[Fact]
		public void CreateMasterPassword_AppliesTheDefaultPolicyOnlyWhenCreated()
		{
			// With UserEnable stored as 0, creating the vault is expected to replace the policy,
			// so the timeout of 7 reads back as 0.
			SetVaultPolicy("UserEnable", 0);
			policy.SetTimeout(7);
			Assert.Equal(0, vault.CreateMasterPassword());
			Assert.Equal(new[] { 0, 1, 0 }, new[] { policy.IsPwdVaultEnabled(), policy.GetAuthType(), policy.GetTimeout() });

			// A second create answers 1 and leaves the values set just before it in place: enable
			// 0 reads back as 1 and the timeout stays 7.
			policy.EnablePwdVault(0);
			policy.SetTimeout(7);
			Assert.Equal(1, vault.CreateMasterPassword());
			Assert.Equal(new[] { 1, 7 }, new[] { policy.IsPwdVaultEnabled(), policy.GetTimeout() });
		}

		[Fact]
		public void CreateMasterPassword_LeavesAUserWritablePolicy()
		{
			// Without UserEnable stored, creating keeps the timeout of 7.
			policy.SetTimeout(7);
			Assert.Equal(0, vault.CreateMasterPassword());
			Assert.Equal(new[] { 1, 0, 7 }, new[] { policy.IsPwdVaultEnabled(), policy.GetAuthType(), policy.GetTimeout() });
		}

		[Fact]
		public void ManagePasswords_StartsTheViewerThatIsViewerActiveSees()
		{
			// True only when the folder was absent beforehand, so finally deletes only a folder
			// this test made.
			bool installed = !Directory.Exists(ViewerFolder);
			Directory.CreateDirectory(ViewerFolder + "\\Password Vault Viewer");
			File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PasswordVaultViewer.exe"), ViewerFolder + "\\Password Vault Viewer\\PasswordVaultViewer.exe", true);
			try
			{
				Assert.Equal(0, vault.IsViewerActive());
				Assert.Equal(0, vault.ManagePasswords());
				// Polls at most 50 times at 100 ms, about five seconds, because the viewer process
				// starts asynchronously.
				for (int i = 0; i < 50 && vault.IsViewerActive() == 0; i++)
					Thread.Sleep(100);
				Assert.Equal(1, vault.IsViewerActive());
			}
			finally
			{
				// Kills every process with the viewer's name and waits for each to exit before the
				// folder is deleted.
				foreach (Process viewer in Process.GetProcessesByName("PasswordVaultViewer"))
				{
					viewer.Kill();
					viewer.WaitForExit();
				}
				if (installed)
					Directory.Delete(ViewerFolder, true);
			}
		}

		[Theory]
		[InlineData(1, 0)]
		[InlineData(0, 1)]
		public void Policy_EnableIsReportedInverted(int enable, int reported)
		{
			// Enable 1 is expected to read back as 0, and 0 as 1.
			Assert.Equal(0, policy.EnablePwdVault(enable));
			Assert.Equal(reported, policy.IsPwdVaultEnabled());
		}

		[Theory]
		[InlineData(1, 0, 0)]
		[InlineData(0, 1, 1)]
		public void Policy_WritableIsReportedInverted(int userMayChange, int writable, int authOrTimeoutLocked)
		{
			// All three user-change values get the same number: 1 gives answers 0, 0, 0 and 0
			// gives 1, 1, 1.
			foreach (string name in new[] { "UserEnable", "UserAuth", "UserTimeout" })
				SetVaultPolicy(name, userMayChange);
			Assert.Equal(new[] { writable, authOrTimeoutLocked, authOrTimeoutLocked }, new[] { policy.IsPwdVaultWritable(), policy.IsAuthEnabled(), policy.IsTimeoutWritable() });
		}

		[Theory]
		[InlineData("MWD | BIO", 2)]
		[InlineData("BIO", 4)]
		[InlineData("", 0)]
		[InlineData("MWD|BIO", -2)]
		public void Policy_GetAuthTypeMatchesTheStoredString(string stored, int type)
		{
			// "MWD | BIO" gives 2, "BIO" gives 4 and an empty string gives 0; without spaces
			// around the bar the answer is -2.
			SetVaultPolicy("Auth", stored);
			Assert.Equal(type, policy.GetAuthType());
		}

		[Fact]
		public void Policy_SetsAuthTypeAndTimeoutWithFixedAutoGenerateAnswers()
		{
			// SetAuthType(5) answers 1 and leaves 3 stored; the auto-generate calls answer 1, 1
			// and 0 regardless of earlier calls.
			Assert.Equal(new[] { 0, 0 }, new[] { policy.SetAuthType(3), policy.SetTimeout(12) });
			Assert.Equal(new[] { 3, 12 }, new[] { policy.GetAuthType(), policy.GetTimeout() });
			Assert.Equal(1, policy.SetAuthType(5));
			Assert.Equal(3, policy.GetAuthType());
			Assert.Equal(new[] { 1, 1, 0 }, new[] { policy.IsAutoGenPwdsEnabled(), policy.IsAutoGenPwdsWritable(), policy.EnableAutoGenPwds(0) });
		}
	}
}
