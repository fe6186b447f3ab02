/*
 * Runs commands for TPM keys, attestation, administration and the client-services installer,
 * creating new objects for each command and printing the state they report. Generated and loaded
 * keys are printed through PrintKey. Quote output is printed as lowercase hex by the local Hex,
 * while the quote nonce is parsed by IdentityCommands.Hex. Unknown commands return false. Only the
 * installer case catches an exception, NotImplementedException; everything else reaches Program.
 */
using System;
using System.Collections;
using System.Configuration.Install;
using Microsoft.Win32;
using Wave.TCG.ClientServices;

namespace Example
{
	/// <summary>Commands for 005's TPM keys, attestation, TcgAdministration3/5 and its installer.</summary>
	static class KeyCommands
	{
		internal static bool Run(string[] args)
		{
			switch (args[0])
			{
				case "tpm-generate-key":
					// name size usage(standard|signing|storage|bind|identity|legacy) storage(user|machine) migratable password
					TcgCryptoServiceProvider2 csp2 = new TcgCryptoServiceProvider2();
					// The prefix is added before a case-insensitive parse, so "signing" becomes
					// USAGE_KEY_signing and matches the enum member whatever its case. An unknown
					// word makes Enum.Parse throw ArgumentException.
					KeyUsageType usage = (KeyUsageType)Enum.Parse(typeof(KeyUsageType), "USAGE_KEY_" + args[3], true);
					StorageType storage = (StorageType)Enum.Parse(typeof(StorageType), "STORAGE_" + args[4], true);
					// args[5] and args[6] go through bool.Parse, so each must be "true" or "false"
					// in any case; the second argument is passed as null.
					csp2.GenerateKey(args[1], null, int.Parse(args[2]), (int)usage, (int)storage, bool.Parse(args[5]), bool.Parse(args[6]));
					PrintKey(csp2);
					return true;
				case "tpm-load-key":
					// name number(1 exchange, 2 signature)
					TcgCryptoServiceProvider csp = new TcgCryptoServiceProvider();
					csp.LoadKey(args[1], int.Parse(args[2]));
					PrintKey(csp);
					return true;
				case "tpm-identity-key":
					// owner-password [name]
					TcgPlatformAttestation identity = new TcgPlatformAttestation();
					// The key name is optional and is passed as null when absent.
					Console.WriteLine("identity key: " + identity.GenerateIdentityKey(args[1], null, args.Length > 2 ? args[2] : null));
					PrintKey(identity);
					return true;
				case "tpm-quote":
				case "tpm-quote-loaded":
					// owner-password name nonce(40 hex digits): by name, or LoadKey first and quote the loaded key
					TcgPlatformAttestation attestation = new TcgPlatformAttestation();
					// Hex takes two digits per byte, so 40 digits give a 20-byte nonce, and an odd
					// last digit is dropped.
					byte[] nonce = IdentityCommands.Hex(args[3]);
					byte[] tbqData, composite, versionInfo, quote;
					if (args[0] == "tpm-quote")
						quote = attestation.Quote2(args[1], args[2], nonce, out tbqData, out composite, out versionInfo);
					else
					{
						// Loads the named key as key number 2, so the Quote2 overload without a
						// name quotes that loaded key.
						attestation.LoadKey(args[2], 2);
						quote = attestation.Quote2(args[1], nonce, out tbqData, out composite, out versionInfo);
					}
					// Prints the name and UUID the attestation object holds after quoting, for
					// either path.
					Console.WriteLine("key: " + attestation.Name + " " + attestation.UUID);
					Console.WriteLine("quoted data: " + Hex(tbqData));
					Console.WriteLine("PCR composite: " + Hex(composite));
					Console.WriteLine("version info: " + Hex(versionInfo));
					Console.WriteLine("signature: " + Hex(quote));
					return true;
				case "tpm-tss":
					ITcgAdministration3 admin3 = new TcgAdministration3();
					Console.WriteLine("TSS manufacturer: " + admin3.TssManufacturer + ", version: " + admin3.TssVersion + ", owner info: \"" + admin3.XmlOwnerInfo + "\"");
					return true;
				case "tpm-enable":
					// owner-password on|off
					new TcgAdministration3().EnableTPM(args[1], args[2] == "on");
					// Reads the enabled flag through a separate TcgAdministration object after
					// EnableTPM.
					Console.WriteLine("enabled: " + new TcgAdministration().TpmEnabled);
					return true;
				case "tpm-fips":
					Console.WriteLine("FIPS mode: " + new TcgAdministration5().FIPSMode);
					return true;
				case "tcg-installer":
					// install|commit|uninstall, as installutil calls the installer
					TcgClientServicesInstaller installer = new TcgClientServicesInstaller();
					// The installer gets a context with no log file and no parameters, as
					// installutil would supply one.
					installer.Context = new InstallContext(null, new string[0]);
					try
					{
						if (args[1] == "install")
						{
							// Counting CLSID subkeys before and after shows how many COM class
							// keys Install added.
							Console.WriteLine("CLSID keys before: " + ClsidCount());
							installer.Install(new Hashtable());
							Console.WriteLine("CLSID keys after: " + ClsidCount());
						}
						else if (args[1] == "commit")
							installer.Commit(new Hashtable());
						else
							installer.Uninstall(new Hashtable());
						Console.WriteLine(args[1] + ": done");
					}
					catch (NotImplementedException e)
					{
						// Reports which method threw, taken from TargetSite, and the command still
						// counts as handled.
						Console.WriteLine(args[1] + ": " + e.GetType().Name + " from " + e.TargetSite.DeclaringType + "." + e.TargetSite.Name);
					}
					return true;
			}
			return false;
		}

		static void PrintKey(TcgCryptoServiceProvider csp)
		{
			Console.WriteLine("loaded: " + csp.IsKeyLoaded() + ", name: " + csp.Name + ", key number: " + csp.KeyNumber + ", UUID: " + csp.UUID + ", migratory: " + csp.Migratory);
		}

		static int ClsidCount()
		{
			RegistryKey clsid = Registry.ClassesRoot.OpenSubKey("CLSID");
			// Returns 0 when HKEY_CLASSES_ROOT has no CLSID key.
			return clsid == null ? 0 : clsid.SubKeyCount;
		}

		static string Hex(byte[] data)
		{
			// BitConverter gives "0A-FF"; removing the dashes and lowercasing yields "0aff".
			return BitConverter.ToString(data).Replace("-", "").ToLowerInvariant();
		}
	}
}
