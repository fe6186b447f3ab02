/*
 * Exercises the policy manager, user policy, service checks and password cache classes against
 * HKLM and HKCU. Helpers write and read HKLM values directly, so a test can seed a registry state
 * and then check what the code under test stored. Most tests seed values, build a fresh object and
 * compare several answers in one array assertion. Dispose deletes the vendor trees under both
 * hives after each test, so no test sees another's values. One test runs a WinForms timer to close
 * any dialog the code under test opens.
 */
using System;
using System.Collections;
using System.Windows.Forms;
using Microsoft.Win32;
using PBMCredentialManager;
using Wave.ESC.Policy;
using Xunit;

namespace Tests
{
	/// <summary>002_WaveESCPolicy.</summary>
	public class PolicyTests : IDisposable
	{
		/// <summary>
		/// Machine policy key; where it holds a value it wins over the preference key below for the
		/// same name.
		/// </summary>
		const string MachinePolicy = @"SOFTWARE\Policies\Wave Systems Corp\Authentication Manager";
		const string MachinePreference = @"SOFTWARE\Wave Systems Corp.\Authentication Manager";
		// Spelled as UserPolicy and CheckServices spell them: Mono keeps a key opened under another
		// spelling apart until it is flushed.
		const string WinLogon = @"SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion\\WinLogon";
		const string CADCache = @"SOFTWARE\\Wave Systems Corp.";
		const string TPMPolicy = @"SOFTWARE\Policies\\Wave Systems Corp\\Common";

		public void Dispose()
		{
			// Keys the code opens under a doubled-backslash spelling go first, under that spelling.
			foreach (string key in new[] { WinLogon, TPMPolicy })
				Registry.LocalMachine.DeleteSubKeyTree(key, false);
			// Covers keys written by the helpers and by the code under test in either hive; false
			// makes a missing key no error.
			foreach (RegistryKey root in new[] { Registry.CurrentUser, Registry.LocalMachine })
				foreach (string key in new[] { @"SOFTWARE\Policies\Wave Systems Corp", @"SOFTWARE\Wave Systems Corp.", @"SOFTWARE\Policies\PBM" })
					root.DeleteSubKeyTree(key, false);
		}

		/// <summary>
		/// Always writes to HKLM; CreateSubKey also makes any missing parent keys.
		/// </summary>
		static void Set(string key, string name, object value)
		{
			using (RegistryKey k = Registry.LocalMachine.CreateSubKey(key))
				k.SetValue(name, value);
		}

		/// <summary>
		/// Null for a missing key or value, so tests can assert that nothing was written.
		/// </summary>
		static object Get(string key, string name)
		{
			using (RegistryKey k = Registry.LocalMachine.OpenSubKey(key))
				return k == null ? null : k.GetValue(name);
		}

		[Fact]
		public void PolicyManager_CreatesReadsAndWritesThrough()
		{
			// The collection is null until CreateNewPolicy makes the application's preference; a
			// new read after setting Value sees 4, so the setter writes through to the registry.
			PolicyManager manager = new PolicyManager();
			Assert.Null(manager.GetPolicyCollection("App", PolicyManager.PolicyType.PREFERENCE, PolicyManager.Scope.USER));
			Assert.NotNull(manager.CreateNewPolicy("App", "Level", 3, PolicyManager.Scope.USER, PolicyManager.TypeCode.INTEGER, PolicyManager.PolicyType.PREFERENCE));

			Policy level = manager.GetPolicyCollection("App", PolicyManager.PolicyType.PREFERENCE, PolicyManager.Scope.USER)["Level"];
			Assert.Equal(new object[] { 3, PolicyManager.TypeCode.INTEGER, true }, new object[] { level.Value, level.Type, level.IsModifiable });
			level.Value = 4;
			Assert.Equal(4, manager.GetPolicyCollection("App", PolicyManager.PolicyType.PREFERENCE, PolicyManager.Scope.USER)["Level"].Value);
			Assert.Null(manager.GetPolicyCollection("App", PolicyManager.PolicyType.POLICY, PolicyManager.Scope.USER));
		}

		[Fact]
		public void PolicyManager_MissingApplicationKeyGivesNull()
		{
			// A policy created for another application must not make "App" appear.
			PolicyManager manager = new PolicyManager();
			manager.CreateNewPolicy("Other", "Level", 3, PolicyManager.Scope.USER, PolicyManager.TypeCode.INTEGER, PolicyManager.PolicyType.PREFERENCE);
			Assert.Null(manager.GetPolicyCollection("App", PolicyManager.PolicyType.PREFERENCE, PolicyManager.Scope.USER));
		}

		[Fact]
		public void Policy_ValueOnReadOnlyKeyBecomesNullAndLeavesRegistry()
		{
			Set(MachinePreference, "Level", 3);
			// Opened without write access and with the modifiable flag false: setting Value is
			// expected to leave it null and the stored 3 untouched.
			Policy level = new Policy(Registry.LocalMachine.OpenSubKey(MachinePreference), "Level", 3, false,
				PolicyManager.Scope.MACHINE, PolicyManager.TypeCode.INTEGER, PolicyManager.PolicyType.PREFERENCE);
			level.Value = 4;
			Assert.Null(level.Value);
			Assert.Equal(3, Get(MachinePreference, "Level"));
		}

		[Theory]
		[InlineData(MachinePolicy, "PWD", 1, 1, 0, 0)]
		[InlineData(MachinePreference, "PWD | BIO", 1, 1, 8, 1)]
		[InlineData(MachinePreference, "PKI & BIO", 1, 12, 0, 1)]
		[InlineData(MachinePreference, "PKI | BIO", 1, 4, 8, 1)]
		[InlineData(MachinePreference, "PKI | PWD", 1, 4, 1, 1)]
		[InlineData(MachinePreference, "SSO", 0, 1, 0, 1)]
		[InlineData(null, null, 0, 1, 0, 1)]
		public void UserPolicy_ReadsLogonPolicyFromPolicyElsePreference(string key, string value, int enabled, int required, int optional, int modifiable)
		{
			// Read as masks from these rows (PWD 1, PKI 4, BIO 8), terms joined by & are all
			// required, while after | the first term is required and the rest optional. For
			// example, "PKI & BIO" gives 4 + 8 = 12 required. SSO or no value gives logon disabled
			// with required 1, and only the policy key makes it unmodifiable.
			if (key != null)
				Set(key, "LogonPolicy", value);
			UserPolicy policy = new UserPolicy();
			Assert.Equal(new[] { enabled, required, optional, modifiable },
				new[] { policy.IsLogonEnabled(), policy.getRequiredCreds(), policy.getOptionalCreds(), policy.isLogonModifiable() });
		}

		[Theory]
		[InlineData(1, 8, "PWD | BIO")]
		[InlineData(9, 2, "PWD & BIO")]
		[InlineData(6, 0, "PKI")]
		[InlineData(2, 4, "PKI")]
		[InlineData(0, 10, "PKI | BIO")]
		[InlineData(1, 1, "PWD")]
		public void UserPolicy_SetCredsStoresTheComposedString(int required, int optional, string expected)
		{
			Set(MachinePreference, "LogonPolicy", "BIO");
			UserPolicy policy = new UserPolicy();
			// Optional credentials are expected to be modifiable when only a preference exists.
			Assert.Equal(1, policy.areOptionalCredsModifiable());
			policy.setCreds(required, optional);
			// The stored string is compared first; the same object is then expected to report
			// logon enabled and hand back the masks that were passed in.
			Assert.Equal(expected, Get(MachinePreference, "LogonPolicy"));
			Assert.Equal(new[] { 1, required, optional }, new[] { policy.IsLogonEnabled(), policy.getRequiredCreds(), policy.getOptionalCreds() });
		}

		[Fact]
		public void UserPolicy_SetCredsCreatesThePreferenceOnAnEmptyRegistry()
		{
			// With no key at all, setCreds creates the preference key and its value.
			new UserPolicy().setCreds(9, 0);
			Assert.Equal("PWD & BIO", Get(MachinePreference, "LogonPolicy"));
		}

		[Fact]
		public void UserPolicy_SetRequiredCredsNeedsThePreference()
		{
			// Answers -1 while no preference value exists; once "PWD" is stored, mask 9 replaces
			// it with "PWD & BIO".
			Assert.Equal(-1, new UserPolicy().setRequiredCreds(9));
			Set(MachinePreference, "LogonPolicy", "PWD");
			Assert.Equal(0, new UserPolicy().setRequiredCreds(9));
			Assert.Equal("PWD & BIO", Get(MachinePreference, "LogonPolicy"));
		}

		[Fact]
		public void UserPolicy_SetRequiredCredsStoresPasswordWithPKIAndRefusesUnlistedMasks()
		{
			Set(MachinePreference, "LogonPolicy", "PWD");
			// Mask 5 stores "PWD & PKI"; mask 11 is refused with -1 and the stored string stays as
			// it was.
			Assert.Equal(0, new UserPolicy().setRequiredCreds(5));
			Assert.Equal("PWD & PKI", Get(MachinePreference, "LogonPolicy"));
			Assert.Equal(-1, new UserPolicy().setRequiredCreds(11));
			Assert.Equal("PWD & PKI", Get(MachinePreference, "LogonPolicy"));
		}

		[Theory]
		[InlineData(null, null, 0, 1)]
		[InlineData(null, 1, 1, 1)]
		[InlineData(1, 0, 1, 0)]
		[InlineData(0, 1, 0, 0)]
		public void UserPolicy_SecureLoginPolicyOverPreference(int? policy, int? preference, int set, int modifiable)
		{
			// With nothing set, secure login is off and modifiable; a preference alone turns it
			// on; any policy value wins over the preference and makes it unmodifiable.
			if (policy != null)
				Set(MachinePolicy, "Enable Wave Secure Login", policy.Value);
			if (preference != null)
				Set(MachinePreference, "Enable Wave Secure Login", preference.Value);
			UserPolicy user = new UserPolicy();
			Assert.Equal(new[] { set, modifiable }, new[] { user.isSecureLoginSet(), user.isSecureLoginModifiable() });
		}

		[Fact]
		public void UserPolicy_SetSecureLoginStoresThePreference()
		{
			// Values 0 and 1 are accepted and 2 answers 1; after the final call the preference
			// holds 0.
			Assert.Equal(0, new UserPolicy().SetSecureLogin(1));
			Assert.Equal(1, new UserPolicy().isSecureLoginSet());
			Assert.Equal(1, new UserPolicy().SetSecureLogin(2));
			Assert.Equal(0, new UserPolicy().SetSecureLogin(0));
			Assert.Equal(0, Get(MachinePreference, "Enable Wave Secure Login"));
		}

		[Theory]
		[InlineData(1, 1, 0, 0)]
		[InlineData(0, 0, 7, 7)]
		public void UserPolicy_EnsureProperCADCachesAndSetsDisableCADThenRestores(int sso, int disableCAD, int cached, int restored)
		{
			// With SSO 1, EnsureProperCAD is expected to cache the current DisableCAD of 0 and set
			// it to 1, and RestoreCAD puts back 0. With SSO 0 both values stay, and RestoreCAD
			// writes the cached 7 into WinLogon.
			Set(CAutoLogonPolicyClass.SSO_POLICY_KEY, "SSO Enabled", sso);
			Set(WinLogon, "DisableCAD", 0);
			Set(CADCache, "DisableCAD", 7);
			// A dialog would stop an unattended caller: any that opens is counted and closed.
			int dialogs = 0;
			// This timer ticks only while a message loop runs, as a modal dialog's does, so it
			// closes forms shown during the call. The forms are copied into an ArrayList because
			// closing a form changes OpenForms while it is being walked.
			using (Timer timer = new Timer())
			{
				timer.Tick += delegate { foreach (Form form in new ArrayList(Application.OpenForms)) { dialogs++; form.Close(); } };
				timer.Start();
				new UserPolicy().EnsureProperCAD();
			}
			Assert.Equal(new object[] { 0, disableCAD, cached }, new[] { dialogs, Get(WinLogon, "DisableCAD"), Get(CADCache, "DisableCAD") });

			new UserPolicy().RestoreCAD();
			Assert.Equal(restored, Get(WinLogon, "DisableCAD"));
		}

		[Theory]
		[InlineData(null, true)]
		[InlineData(0, true)]
		[InlineData(1, false)]
		public void CheckServices_TPMIsLocallyManagedUnlessThePolicyIsOne(int? disable, bool managed)
		{
			// Only the value 1 turns local management off; a missing value or 0 leaves it on.
			if (disable != null)
				Set(TPMPolicy, "Disable local TPM management", disable.Value);
			CheckServices services = new CheckServices();
			Assert.Equal(managed, services.IsTPMLocallyManaged());
			// IsLocalAdmin is expected to be true exactly when the tests run under the user name
			// root.
			Assert.Equal(Environment.UserName == "root", services.IsLocalAdmin());
		}

		[Fact]
		public void AMPwdCache_AnswersMinusOne()
		{
			// Every cache call is expected to answer -1, whatever its argument.
			AMPwdCache cache = new AMPwdCache();
			Assert.Equal(new[] { -1, -1, -1, -1, -1 }, new[] { cache.isEnabled(), cache.Enable(1), cache.GetAuthType(), cache.ManagePwds(), cache.LockVault() });
		}
	}
}
