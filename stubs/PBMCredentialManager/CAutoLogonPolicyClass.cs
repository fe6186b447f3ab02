// Stand-in for the sign-in component's auto-logon policy (PBMCredentialManager). It reports the
// single sign-on setting from the registry value named below, so a test or a user can set it.
using Microsoft.Win32;

namespace PBMCredentialManager
{
	public class CAutoLogonPolicyClass
	{
		/// <summary>HKLM key whose DWORD values "SSO Enabled" and "SSO Locked" hold the policy.</summary>
		public const string SSO_POLICY_KEY = @"SOFTWARE\Policies\PBM\AutoLogon";

		/// <summary>True when the policy could be read.</summary>
		public bool GetSSOPolicy(ref bool enabled, ref bool locked)
		{
			using (RegistryKey key = Registry.LocalMachine.OpenSubKey(SSO_POLICY_KEY))
			{
				if (key == null || key.GetValue("SSO Enabled") == null)
					return false;
				enabled = (int)key.GetValue("SSO Enabled") != 0;
				locked = (int)key.GetValue("SSO Locked", 0) != 0;
				return true;
			}
		}
	}
}
