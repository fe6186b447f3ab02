/*
 * Exposes password-cache settings to COM callers through fixed GUIDs and dispatch IDs.
 * Construction creates a PolicyManager and reads the same policy area into three collections, by
 * user and machine scope. Every interface method then returns -1 without reading those collections
 * or its arguments.
 */
using System;
using System.Runtime.InteropServices;

namespace Wave.ESC.Policy
{
	[Guid("F2EC81AA-C9F2-4944-8E65-3A6B1121E420")]
	public interface IAMPwdCache
	{
		/// <summary>
		/// Dispatch IDs fix the numbers that late-bound callers invoke, so renumbering a member
		/// breaks existing callers.
		/// </summary>
		[DispId(1)]
		int isEnabled();
		[DispId(2)]
		int Enable(int enabled);
		[DispId(3)]
		int GetAuthType();
		[DispId(4)]
		int SetAuthType(int authType);
		[DispId(5)]
		int GetTimeout();
		[DispId(6)]
		int SetTimeout(int timeoutValue);
		[DispId(7)]
		int ManagePwds();
		[DispId(8)]
		int isEnDisWritable();
		[DispId(9)]
		int isAuthTypeWritable();
		[DispId(10)]
		int isTimeoutWritable();
		[DispId(11)]
		int LockVault();
	}

	/// <summary>
	/// COM clients create instances by this class GUID, so it must stay stable.
	/// </summary>
	[Guid("B50FA74C-24DB-4b41-9170-4DF4DEA9E520")]
	public class AMPwdCache : IAMPwdCache
	{
		
		PolicyCollection bothPolicies;
		PolicyCollection userPolicies;
		PolicyCollection machinePolicies;

		PolicyManager manager;

		private void refreshPolicies()
		{
			// Any exception is swallowed, so a failed read leaves that field and the ones after it
			// null while construction still succeeds.
			try
			{
				// The same policy area is read three times, once per scope, so user, machine and
				// combined settings can be consulted separately. PolicyManager has no combined
				// scope, so the machine policies are read for it.
				bothPolicies = manager.GetPolicyCollection("Embassy Security Center", PolicyManager.PolicyType.POLICY, PolicyManager.Scope.MACHINE);
				userPolicies = manager.GetPolicyCollection("Embassy Security Center", PolicyManager.PolicyType.POLICY, PolicyManager.Scope.USER);
				machinePolicies = manager.GetPolicyCollection("Embassy Security Center", PolicyManager.PolicyType.POLICY, PolicyManager.Scope.MACHINE);
			}
			catch 
			{
			}
		}

		/// <summary>
		/// COM activation needs this public parameterless constructor, and the policies are read
		/// only here.
		/// </summary>
		public AMPwdCache()
		{
			manager = new PolicyManager();
			refreshPolicies();
		}

		public int isEnabled()
		{
			return -1;
		}

		public int Enable(int enabled)
		{
			return -1;
		}

		public int GetAuthType()
		{
			return -1;
		}

		public int SetAuthType(int authType)
		{
			return -1;
		}

		public int GetTimeout()
		{
			return -1;
		}

		public int SetTimeout(int timeoutValue)
		{
			return -1;
		}

		public int ManagePwds()
		{
			return -1;
		}

		public int isEnDisWritable()
		{
			return -1;
		}

		public int isAuthTypeWritable()
		{
			return -1;
		}

		public int isTimeoutWritable()
		{
			return -1;
		}
		public int LockVault()
		{
			return -1;
		}
	}
}
