// Stand-in for the password vault product's policy component (Interop.PasswordVaultManager): the
// enable, timeout and authentication policies and whether the user may override each, kept in the
// registry key named below.
using Microsoft.Win32;

namespace Interop.PasswordVaultManager
{
	public class CVaultPolicyClass
	{
		/// <summary>HKCU key of the vault policy; "Enable" (DWORD), "Timeout" (DWORD), "Auth" (string),
		/// and "UserEnable", "UserTimeout", "UserAuth" (DWORD, 0 = the user may not change it).</summary>
		public const string POLICY_KEY = @"SOFTWARE\Fabrikam Software\Password Vault\Policy";

		private static object Read(string name, object defaultValue)
		{
			using (RegistryKey key = Registry.CurrentUser.OpenSubKey(POLICY_KEY))
				return key == null ? defaultValue : key.GetValue(name, defaultValue);
		}

		private static void Write(string name, object value)
		{
			using (RegistryKey key = Registry.CurrentUser.CreateSubKey(POLICY_KEY))
				key.SetValue(name, value);
		}

		public bool enablePolicyValue
		{
			get { return (int)Read("Enable", 0) != 0; }
			set { Write("Enable", value ? 1 : 0); }
		}

		public int timeoutPolicyValue
		{
			get { return (int)Read("Timeout", 0); }
			set { Write("Timeout", value); }
		}

		public string authPolicyValue
		{
			get { return (string)Read("Auth", ""); }
			set { Write("Auth", value); }
		}

		public bool IsUserEnablePolicyOverriden()
		{
			return (int)Read("UserEnable", 1) != 0;
		}

		public bool IsUserAuthPolicyOverriden()
		{
			return (int)Read("UserAuth", 1) != 0;
		}

		public bool IsUserTimeoutPolicyOverriden()
		{
			return (int)Read("UserTimeout", 1) != 0;
		}
	}
}
