/*
 * Maps the first argument to one call on a vault object, a tab-hiding object or the Common
 * helpers, and prints what that call returns. Any other command returns false, so Program can
 * offer it to the next command class. Both plugin objects are created before the switch, even for
 * commands that use neither.
 */
using System;
using System.Globalization;
using Wave.ESC.Common;
using Wave.SecurityCenter;

namespace Example
{
	/// <summary>Commands for the jobs of 004_Wave: document vaults, tab hiding, help.</summary>
	static class DataEncryptionCommands
	{
		internal static bool Run(string[] args)
		{
			// arg is null when only the command is given; the vault commands pass it on unchanged.
			string arg = args.Length > 1 ? args[1] : null;
			IDataEncryptionPlugin vaults = new IDataEncryptionPlugin();
			WaveApplicationsPlugin tabs = new WaveApplicationsPlugin();
			switch (args[0])
			{
				case "create-vault": Console.WriteLine(vaults.CreateDocMgrVault()); break;
				case "vault-count": Console.WriteLine(vaults.GetNumberOfDocMgrVaults()); break;
				// The list call may show message boxes. The timer from AnswerMessageBoxes presses
				// each box's focused button until the using block disposes it.
				case "vault-list": using (UserInterfaceCommands.AnswerMessageBoxes(null)) Console.WriteLine(vaults.GetDocMgrVaultsList()); break;
				case "open-vault": Console.WriteLine(vaults.OpenDocMgrVault(arg)); break;
				// LogonDocMgrVault is reached through DataEncryptionPlugin, so this cast throws
				// InvalidCastException unless the created object is of that class.
				case "logon-vault": Console.WriteLine(((DataEncryptionPlugin)vaults).LogonDocMgrVault(arg)); break;
				case "archive-vault": Console.WriteLine(vaults.ArchiveDocMgrVault(arg)); break;
				case "restore-vault": Console.WriteLine(vaults.RestoreDocMgrVault(arg)); break;
				case "hide-plugin": Console.WriteLine(vaults.HidePlugin()); break;
				case "hide-passwords-tab": Console.WriteLine(tabs.HidePasswordsTab()); break;
				case "hide-settings-tab": Console.WriteLine(tabs.HideSettingsTab()); break;
				case "hide-scrambls-tab": Console.WriteLine(tabs.HideScramblsTab()); break;
				case "hide-docmgr-tab": Console.WriteLine(tabs.HideDocumentManagerTab()); break;
				case "hide-efs-tab": Console.WriteLine(tabs.HideEFSTab()); break;
				case "rtl-culture":
					// Checks the named culture through the static form first, then the current
					// culture through the instance form.
					Console.WriteLine(arg + ": " + Common.IsRTLCulture(new CultureInfo(arg)));
					Console.WriteLine("current culture " + CultureInfo.CurrentCulture.Name + ": " + new Common().IsRTLCulture());
					break;
				case "is-mscapi": Console.WriteLine(Common.IsMSCAPI()); break;
				case "help-file-name": using (UserInterfaceCommands.AnswerMessageBoxes(null)) Console.WriteLine("\"" + new Common().GetHelpFileName() + "\""); break;
				case "help-file": using (UserInterfaceCommands.AnswerMessageBoxes(null)) Console.WriteLine("\"" + Common.GetHelpFile(null) + "\""); break;
				// False tells Program that this class does not handle the command.
				default: return false;
			}
			return true;
		}
	}
}
