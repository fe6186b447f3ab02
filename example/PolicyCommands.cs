/*
 * Reads and writes policy values through PolicyManager and UserPolicy and prints what comes back;
 * type, scope and value arguments are parsed by the helpers at the end. The CAD commands first
 * prepare registry state under HKEY_LOCAL_MACHINE, then call UserPolicy, then print Winlogon's and
 * the cache key's DisableCAD values side by side through PrintCAD. Unknown commands return false.
 */
using System;
using Microsoft.Win32;
using PBMCredentialManager;
using Wave.ESC.Policy;

namespace Example
{
	/// <summary>Commands for the jobs of 002_WaveESCPolicy.</summary>
	static class PolicyCommands
	{
		// Spelled as UserPolicy spells them: Mono keeps a key opened under another spelling apart
		// until it is flushed.
		const string WinLogon = @"SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion\\WinLogon";
		/// <summary>
		/// A verbatim string, so each doubled backslash stays as two characters, like WinLogon
		/// above.
		/// </summary>
		const string CADCache = @"SOFTWARE\\Wave Systems Corp.";

		internal static bool Run(string[] args)
		{
			switch (args[0])
			{
				case "policy-get":
					// Arguments are component, type, scope; a null collection is reported as a
					// missing key.
					PolicyCollection policies = new PolicyManager().GetPolicyCollection(args[1], Type(args[2]), Scope(args[3]));
					if (policies == null)
						Console.WriteLine("no " + args[2] + " key for " + args[1]);
					else
						foreach (Policy p in policies)
							Console.WriteLine(p.Key + " = " + p.Value + " (" + p.Type + ", " + (p.IsModifiable ? "modifiable" : "read-only") + ")");
					return true;
				case "policy-create":
					// "5" becomes a boxed int and "abc" stays a string. The type code passed below
					// follows that result, INTEGER or STRING.
					object value = Value(args[3]);
					// Argument order is component, name, value, then scope from args[5] and type
					// from args[4].
					Policy created = new PolicyManager().CreateNewPolicy(args[1], args[2], value, Scope(args[5]),
						value is int ? PolicyManager.TypeCode.INTEGER : PolicyManager.TypeCode.STRING, Type(args[4]));
					Console.WriteLine(created == null ? "CreateNewPolicy failed" : "created " + created.Key + " = " + created.Value);
					return true;
				case "policy-set":
					PolicyCollection existing = new PolicyManager().GetPolicyCollection(args[1], Type(args[2]), Scope(args[3]));
					// The policy is looked up by name in the collection; a missing collection or
					// entry ends the command with a message.
					Policy policy = existing == null ? null : existing[args[4]];
					if (policy == null)
					{
						Console.WriteLine("no " + args[2] + " " + args[4] + " for " + args[1]);
						return true;
					}
					// After the assignment, a fresh PolicyManager reads the value back, so the
					// output shows what was stored, not only what this object holds.
					policy.Value = Value(args[5]);
					Console.WriteLine(policy.Key + " = " + policy.Value + "; read back: " + new PolicyManager().GetPolicyCollection(args[1], Type(args[2]), Scope(args[3]))[args[4]].Value);
					return true;
				case "logon-get":
					UserPolicy user = new UserPolicy();
					Console.WriteLine("IsLogonEnabled " + user.IsLogonEnabled() + ", required " + user.getRequiredCreds() + ", optional " + user.getOptionalCreds()
						+ ", isLogonModifiable " + user.isLogonModifiable() + ", areOptionalCredsModifiable " + user.areOptionalCredsModifiable());
					return true;
				case "logon-set":
					// Two numbers go to setCreds as required and optional; one number goes to
					// setRequiredCreds, and its return code is printed.
					if (args.Length > 2)
						new UserPolicy().setCreds(int.Parse(args[1]), int.Parse(args[2]));
					else
						Console.WriteLine("setRequiredCreds returned " + new UserPolicy().setRequiredCreds(int.Parse(args[1])));
					// Shows the Authentication Manager LogonPolicy preference in machine scope, or
					// "(none)" when the collection or entry is missing.
					PolicyCollection preferences = new PolicyManager().GetPolicyCollection("Authentication Manager", PolicyManager.PolicyType.PREFERENCE, PolicyManager.Scope.MACHINE);
					Console.WriteLine("LogonPolicy preference: " + (preferences == null || preferences["LogonPolicy"] == null ? "(none)" : preferences["LogonPolicy"].Value));
					return true;
				case "secure-login-get":
					UserPolicy login = new UserPolicy();
					Console.WriteLine("isSecureLoginSet " + login.isSecureLoginSet() + ", isSecureLoginModifiable " + login.isSecureLoginModifiable());
					return true;
				case "secure-login-set":
					Console.WriteLine("SetSecureLogin returned " + new UserPolicy().SetSecureLogin(int.Parse(args[1])) + "; isSecureLoginSet " + new UserPolicy().isSecureLoginSet());
					return true;
				case "cad-ensure":
					// The machine's state first: the sign-in component's single sign-on policy and
					// Winlogon's DisableCAD when given, and the product's key that keeps the cache.
					if (args.Length > 1)
						using (RegistryKey key = Registry.LocalMachine.CreateSubKey(CAutoLogonPolicyClass.SSO_POLICY_KEY))
							key.SetValue("SSO Enabled", int.Parse(args[1]));
					// args[1] sets "SSO Enabled" and args[2] sets DisableCAD; each is written only
					// when given.
					if (args.Length > 2)
						using (RegistryKey key = Registry.LocalMachine.CreateSubKey(WinLogon))
							key.SetValue("DisableCAD", int.Parse(args[2]));
					// Creates the cache key, empty if new, and closes it straight away, so it
					// exists before EnsureProperCAD runs.
					Registry.LocalMachine.CreateSubKey(CADCache).Close();
					new UserPolicy().EnsureProperCAD();
					PrintCAD();
					return true;
				case "cad-restore":
					new UserPolicy().RestoreCAD();
					PrintCAD();
					return true;
				case "check-services":
					CheckServices services = new CheckServices();
					Console.WriteLine("IsLocalAdmin " + services.IsLocalAdmin() + ", IsTPMLocallyManaged " + services.IsTPMLocallyManaged());
					return true;
				case "am-pwd-cache":
					AMPwdCache cache = new AMPwdCache();
					// Concatenation evaluates left to right, so each getter runs just before its
					// setter and prints the value before the change: GetAuthType before
					// SetAuthType(1), GetTimeout before SetTimeout(5).
					Console.WriteLine("isEnabled " + cache.isEnabled() + ", Enable " + cache.Enable(1) + ", GetAuthType " + cache.GetAuthType() + ", SetAuthType " + cache.SetAuthType(1)
						+ ", GetTimeout " + cache.GetTimeout() + ", SetTimeout " + cache.SetTimeout(5) + ", ManagePwds " + cache.ManagePwds() + ", isEnDisWritable " + cache.isEnDisWritable()
						+ ", isAuthTypeWritable " + cache.isAuthTypeWritable() + ", isTimeoutWritable " + cache.isTimeoutWritable() + ", LockVault " + cache.LockVault());
					return true;
				default:
					return false;
			}
		}

		static PolicyManager.PolicyType Type(string name)
		{
			// The parse ignores case, so "preference" matches PREFERENCE; an unknown name throws
			// ArgumentException.
			return (PolicyManager.PolicyType)Enum.Parse(typeof(PolicyManager.PolicyType), name, true);
		}

		static PolicyManager.Scope Scope(string name)
		{
			return (PolicyManager.Scope)Enum.Parse(typeof(PolicyManager.Scope), name, true);
		}

		/// <summary>A number is stored as a DWORD, anything else as a string.</summary>
		static object Value(string text)
		{
			int number;
			// "12" and "-3" become ints; "12a" and "" stay strings.
			return int.TryParse(text, out number) ? (object)number : text;
		}

		static void PrintCAD()
		{
			// Either key may be missing and open as null; its value then prints as nothing.
			using (RegistryKey winlogon = Registry.LocalMachine.OpenSubKey(WinLogon))
			using (RegistryKey cache = Registry.LocalMachine.OpenSubKey(CADCache))
				Console.WriteLine("Winlogon DisableCAD " + (winlogon == null ? null : winlogon.GetValue("DisableCAD")) + ", cached DisableCAD " + (cache == null ? null : cache.GetValue("DisableCAD")));
		}
	}
}
