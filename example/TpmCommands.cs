/*
 * Runs TPM client-service commands: logging, event log, policy and configuration reads, ownership,
 * lockout, dictionary-attack warnings and credentials. Most cases change state through one new
 * object and print the result read from another new object, so the output shows the stored state.
 * Unknown commands return false; exceptions other than the credential case's
 * NotImplementedException reach Program.
 */
using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using Wave.TCG.ClientServices;

namespace Example
{
	/// <summary>Commands for the jobs of 005_WaveTCGClientServices, against the TPM stand-in.</summary>
	static class TpmCommands
	{
		internal static bool Run(string[] args)
		{
			switch (args[0])
			{
				case "tcg-log":
					// TCGLogEnabled level message-level message [code]: sets the registry switch as an
					// administrator would, writes one line and prints the end of the log file.
					RegistryKey key = Registry.LocalMachine.CreateSubKey("SOFTWARE\\Wave Systems Corp.\\Common");
					// Stored as a DWORD; args[1] must parse as an integer.
					key.SetValue("TCGLogEnabled", int.Parse(args[1]), RegistryValueKind.DWord);
					key.Close();
					// This parse is case-sensitive, so the level name must match the enum exactly.
					// The code defaults to 0 when args[4] is absent.
					TCGLog.WriteLogEntry((TCGLogLevel)Enum.Parse(typeof(TCGLogLevel), args[2]), args[3], args.Length > 4 ? long.Parse(args[4]) : 0);
					Console.WriteLine("enabled: " + TCGLog.IsLogEnabled() + ", level: " + TCGLog.GetLogLevel());
					// The log file is looked for under local application data, and the last entry
					// is printed only when the file exists.
					string log = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Wave Systems Corp", "WCLIENTDLL", "TCGLog.txt");
					if (File.Exists(log))
						Console.WriteLine(log + ", last entry: " + LastEntry(log));
					return true;
				case "tcg-eventlog":
					// The product's setup creates the log; the OS's event log is MONO_EVENTLOG_TYPE.
					if (!EventLog.Exists("Wave Platform Security"))
						EventLog.CreateEventSource("Wave Platform Security", "Wave Platform Security");
					TcgEventLog eventLog = new TcgEventLog();
					eventLog.SetInformation(args[1]);
					// The error is written with code 7, which appears among the printed entries'
					// InstanceId values.
					eventLog.SetError(args[1] + " (error)", 7);
					foreach (EventLogEntry entry in new EventLog("Wave Platform Security").Entries)
						Console.WriteLine(entry.EntryType + " " + entry.InstanceId + ": " + entry.Message);
					return true;
				case "tcg-policy":
					System.Collections.Specialized.NameValueCollection policies = TcgPolicyStore.PolicyTable;
					// Enumerating a NameValueCollection yields its keys, and the indexer gives
					// each key's value.
					foreach (string name in policies)
						Console.WriteLine(name + " = " + policies[name]);
					return true;
				case "tcg-config":
					ITcgConfiguration config = new TcgConfiguration();
					// A value is written only when both a name and a value are given. Any name
					// other than KtmUrl or AcmUrl sets KtmClientCertificateHash.
					if (args.Length > 2)
					{
						if (args[1] == "KtmUrl")
							config.KtmUrl = args[2];
						else if (args[1] == "AcmUrl")
							config.AcmUrl = args[2];
						else
							config.KtmClientCertificateHash = args[2];
						// A new object is made so the printed values are read back rather than
						// taken from the one just written.
						config = new TcgConfiguration();
					}
					Console.WriteLine("KtmUrl: " + config.KtmUrl);
					Console.WriteLine("AcmUrl: " + config.AcmUrl);
					Console.WriteLine("KtmClientCertificateHash: " + config.KtmClientCertificateHash);
					return true;
				case "tpm-status":
					ITcgAdministration admin = new TcgAdministration();
					Console.WriteLine("enabled: " + admin.TpmEnabled + ", activated: " + admin.TpmActivated + ", owned: " + admin.TpmOwned);
					Console.WriteLine("manufacturer: " + admin.TpmManufacturer + ", version: " + admin.TpmVersion);
					return true;
				case "tpm-take-ownership":
					// With a password, the TcgAdministration overload is used; without one,
					// TcgAdministration2's parameterless form.
					if (args.Length > 1)
						new TcgAdministration().TakeOwnership(args[1]);
					else
						new TcgAdministration2().TakeOwnership();
					Console.WriteLine("owned: " + new TcgAdministration().TpmOwned);
					return true;
				case "tpm-change-ownership":
					if (args.Length > 2)
						new TcgAdministration().ChangeOwnership(args[1], args[2]);
					else
						new TcgAdministration2().ChangeOwnership();
					Console.WriteLine("ownership changed");
					return true;
				case "tpm-backup":
					new TcgAdministration().BackupTpm();
					return true;
				case "tpm-restore":
					// RestoreTpm is given an empty byte array.
					new TcgAdministration().RestoreTpm(new byte[0]);
					return true;
				case "tpm-lockout":
					Console.WriteLine("auth lockout: " + new TcgAdministration4().IsAuthLockOut());
					return true;
				case "tpm-reset-lockout":
					ITcgAdministration4 admin4 = new TcgAdministration4();
					// The password is optional; without it, the parameterless overload is called.
					if (args.Length > 1)
						admin4.ResetAuthLockOut(args[1]);
					else
						admin4.ResetAuthLockOut();
					Console.WriteLine("auth lockout: " + admin4.IsAuthLockOut());
					return true;
				case "tpm-warning":
					ITcgDictionaryAttack attack = new TcgDictionaryAttack();
					// Any word other than "on" disables the warning.
					if (args[1] == "on")
						attack.EnableWarning();
					else
						attack.DisableWarning();
					Console.WriteLine("dictionary attack warning " + args[1]);
					return true;
				case "tcg-credential":
					// "identity" selects the identity credential; any other word selects the
					// certified one.
					ITcgCredential credential = args[1] == "identity" ? (ITcgCredential)new TcgIdentityCredential() : new TcgCertifiedCredential();
					Console.WriteLine("CA URL: " + credential.CertificationAuthorityUrl);
					try
					{
						// Only NotImplementedException is caught here and its message printed.
						credential.Request();
					}
					catch (NotImplementedException e)
					{
						Console.WriteLine("Request: " + e.Message);
					}
					return true;
			}
			return false;
		}

		/// <summary>The message line of the last entry (the call stack lines after it are indented).</summary>
		static string LastEntry(string log)
		{
			// The log is read as UTF-16 (Encoding.Unicode).
			string[] lines = File.ReadAllLines(log, System.Text.Encoding.Unicode);
			// Returns the last non-empty line that does not start with a space, or null when there
			// is none.
			return Array.FindLast(lines, line => line.Length > 0 && line[0] != ' ');
		}
	}
}
