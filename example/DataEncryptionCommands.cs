using System;
using System.Collections;
using System.Globalization;
using System.Reflection;
using System.Windows.Forms;
using Wave.ESC.Common;
using Wave.SecurityCenter;

namespace Example
{
	/// <summary>Commands for the jobs of 004_Wave: document vaults, tab hiding, help.</summary>
	static class DataEncryptionCommands
	{
		internal static bool Run(string[] args)
		{
			string arg = args.Length > 1 ? args[1] : null;
			IDataEncryptionPlugin vaults = new IDataEncryptionPlugin();
			WaveApplicationsPlugin tabs = new WaveApplicationsPlugin();
			switch (args[0])
			{
				case "create-vault": Console.WriteLine(vaults.CreateDocMgrVault()); break;
				case "vault-count": Console.WriteLine(vaults.GetNumberOfDocMgrVaults()); break;
				case "vault-list": Console.WriteLine(AnswerMessageBoxes(vaults.GetDocMgrVaultsList)); break;
				case "open-vault": Console.WriteLine(vaults.OpenDocMgrVault(arg)); break;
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
					Console.WriteLine(arg + ": " + Common.IsRTLCulture(new CultureInfo(arg)));
					Console.WriteLine("current culture " + CultureInfo.CurrentCulture.Name + ": " + new Common().IsRTLCulture());
					break;
				case "is-mscapi": Console.WriteLine(Common.IsMSCAPI()); break;
				case "help-file-name": Console.WriteLine("\"" + AnswerMessageBoxes(new Common().GetHelpFileName) + "\""); break;
				case "help-file": Console.WriteLine("\"" + AnswerMessageBoxes(() => Common.GetHelpFile(null)) + "\""); break;
				default: return false;
			}
			return true;
		}

		/// <summary>Runs the call; a message box it shows is printed and closed, as the user would.</summary>
		static string AnswerMessageBoxes(Func<string> call)
		{
			Timer timer = new Timer { Interval = 500 };
			timer.Tick += delegate
			{
				Form[] boxes = new Form[Application.OpenForms.Count];
				((ICollection)Application.OpenForms).CopyTo(boxes, 0);
				foreach (Form box in boxes)
				{
					FieldInfo text = box.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic);
					Console.WriteLine("message box \"" + box.Text + "\": " + (text != null ? text.GetValue(box) : ""));
					box.Close();
				}
			};
			timer.Start();
			try
			{
				return call();
			}
			finally
			{
				timer.Dispose();
			}
		}
	}
}
