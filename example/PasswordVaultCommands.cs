/*
 * Drives a password vault object and a policy object, one command per call, and prints each call's
 * return value. vault-create and vault-policy-set print the whole policy afterwards through
 * PrintPolicy. vault-manage first places the viewer executable in the folder it is started from,
 * then waits for the viewer to report itself active.
 */
using System;
using System.IO;
using System.Threading;
using Interop.PasswordVaultManager;
using Microsoft.Win32;
using Wave.ESC.PVMgr;

namespace Example
{
	/// <summary>Commands for the jobs of 003_WaveESCPVMgr.</summary>
	static class PasswordVaultCommands
	{
		internal static bool Run(string[] args)
		{
			PasswordVault vault = new PasswordVault();
			Policy policy = new Policy();
			switch (args[0])
			{
				case "vault-created":
					Console.WriteLine("WasPasswordVaultCreated " + vault.WasPasswordVaultCreated());
					return true;
				case "vault-create":
					// "locked": the vault product's policy lets no user change it, so the default
					// policy is applied on creation.
					if (args.Length > 1 && args[1] == "locked")
						using (RegistryKey key = Registry.CurrentUser.CreateSubKey(CVaultPolicyClass.POLICY_KEY))
							key.SetValue("UserEnable", 0);
					// PrintPolicy runs right after creation, so it shows the policy the new vault
					// ended up with.
					Console.WriteLine("CreateMasterPassword " + vault.CreateMasterPassword());
					PrintPolicy(policy);
					return true;
				case "vault-change":
					Console.WriteLine("ChangeMasterPassword " + vault.ChangeMasterPassword());
					return true;
				case "vault-clear":
					Console.WriteLine("ClearVault " + vault.ClearVault());
					return true;
				case "vault-manage":
					InstallViewer();
					// ManagePasswords may show message boxes; each box's focused button is pressed
					// while the call runs.
					using (UserInterfaceCommands.AnswerMessageBoxes(null))
						Console.WriteLine("ManagePasswords " + vault.ManagePasswords());
					// Polls every 100 ms, at most 50 times (about five seconds), and stops as soon
					// as IsViewerActive returns nonzero.
					for (int i = 0; i < 50 && vault.IsViewerActive() == 0; i++)
						Thread.Sleep(100);
					Console.WriteLine("IsViewerActive " + vault.IsViewerActive());
					return true;
				case "viewer-active":
					Console.WriteLine("IsViewerActive " + vault.IsViewerActive());
					return true;
				case "vault-policy-get":
					PrintPolicy(policy);
					return true;
				case "vault-policy-set":
					// args[2] must be an integer, or int.Parse throws FormatException.
					int n = int.Parse(args[2]);
					// "enable", "timeout" and "auth" pick their setters; any other word sets
					// EnableAutoGenPwds.
					int rc = args[1] == "enable" ? policy.EnablePwdVault(n) : args[1] == "timeout" ? policy.SetTimeout(n)
						: args[1] == "auth" ? policy.SetAuthType(n) : policy.EnableAutoGenPwds(n);
					Console.WriteLine(args[1] + " set to " + n + ": returned " + rc);
					PrintPolicy(policy);
					return true;
				default:
					return false;
			}
		}

		static void PrintPolicy(Policy policy)
		{
			Console.WriteLine("IsPwdVaultEnabled " + policy.IsPwdVaultEnabled() + ", IsPwdVaultWritable " + policy.IsPwdVaultWritable()
				+ ", GetTimeout " + policy.GetTimeout() + ", GetAuthType " + policy.GetAuthType() + ", IsAuthEnabled " + policy.IsAuthEnabled()
				+ ", IsTimeoutWritable " + policy.IsTimeoutWritable() + ", IsAutoGenPwdsEnabled " + policy.IsAutoGenPwdsEnabled() + ", IsAutoGenPwdsWritable " + policy.IsAutoGenPwdsWritable());
		}

		/// <summary>
		/// Puts the viewer stand-in where ManagePasswords starts it (Program Files, which Mono
		/// names "", so a folder at the file system's root), when it is not there yet.
		/// </summary>
		static void InstallViewer()
		{
			string folder = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + "\\Fabrikam Software\\Password Vault Viewer";
			// Returns early when the file is already in place, because File.Copy without overwrite
			// would throw on an existing file.
			if (File.Exists(folder + "\\PasswordVaultViewer.exe"))
				return;
			Directory.CreateDirectory(folder);
			// The source is the copy beside the running assembly, in its base directory.
			File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PasswordVaultViewer.exe"), folder + "\\PasswordVaultViewer.exe");
			Console.WriteLine("installed the viewer stand-in in " + folder);
		}
	}
}
