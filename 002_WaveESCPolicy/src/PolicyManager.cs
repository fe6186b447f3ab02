/*
 * Reads and writes the registry values that an application keeps under a fixed policy root or
 * preference root, in either the local-machine or the current-user hive. GetPolicyCollection opens
 * the application's key, writable if permitted and read-only otherwise, and GetPolicies wraps each
 * value there in a Policy that carries that key and the writability flag. CreateNewPolicy creates
 * the keys as needed and writes one value. Both public methods report any failure by returning
 * null rather than throwing.
 */
using System;
using Microsoft.Win32;


namespace Wave.ESC.Policy
{
	public class PolicyManager
	{

		private const string POLICY_KEY = @"SOFTWARE\Policies\Wave Systems Corp";
		private const string PREFERENCE_KEY = @"SOFTWARE\Wave Systems Corp.";
		public enum Scope {USER , MACHINE};
		public enum TypeCode {UNKNOWN , STRING , INTEGER};
		public enum PolicyType {POLICY , PREFERENCE};

		public PolicyManager()
		{

		}

		public PolicyCollection GetPolicyCollection(String application, Wave.ESC.Policy.PolicyManager.PolicyType policytype , Wave.ESC.Policy.PolicyManager.Scope scope)
		{
			PolicyCollection pc = new PolicyCollection();
			RegistryKey regKey = null;
			bool isModifiable = false;
			try
			{
				if(policytype == Wave.ESC.Policy.PolicyManager.PolicyType.POLICY)
				{

					if(scope == Wave.ESC.Policy.PolicyManager.Scope.MACHINE)
					{

						try
						{	
							isModifiable = true;
							// Only the application key is asked for write access; the root stays
							// read-only. A SecurityException makes the catch reopen the key
							// read-only, and that flag becomes IsModifiable on every Policy built
							// from it. A missing root or application key makes a later call on
							// null throw, and the outer catch returns null.
							regKey = (Registry.LocalMachine.OpenSubKey(POLICY_KEY , false).OpenSubKey(application , isModifiable));
							
						}
						catch(System.Security.SecurityException sex)
						{
							isModifiable = false;
							regKey = (Registry.LocalMachine.OpenSubKey(POLICY_KEY , false).OpenSubKey(application , isModifiable));

						}			
					}
					if(scope == Wave.ESC.Policy.PolicyManager.Scope.USER)
					{
						try
						{
							isModifiable = true;
							regKey = (Registry.CurrentUser.OpenSubKey(POLICY_KEY , false).OpenSubKey(application , isModifiable));
						}
						catch(System.Security.SecurityException sex)
						{
							isModifiable = false;
							regKey = (Registry.CurrentUser.OpenSubKey(POLICY_KEY , false).OpenSubKey(application , isModifiable));							
						}			
					}
					GetPolicies(regKey , pc , scope , isModifiable , policytype);
				}
				else if(policytype == Wave.ESC.Policy.PolicyManager.PolicyType.PREFERENCE)
				{
					
					if(scope == Wave.ESC.Policy.PolicyManager.Scope.MACHINE)
					{
						try
						{
							isModifiable = true;
							regKey = (Registry.LocalMachine.OpenSubKey(PREFERENCE_KEY , false).OpenSubKey(application , isModifiable));
						}
						catch(System.Security.SecurityException sex)
						{
							isModifiable = false;
							regKey = (Registry.LocalMachine.OpenSubKey(PREFERENCE_KEY ,false).OpenSubKey(application , isModifiable));							
						}			
					}
					if(scope == Wave.ESC.Policy.PolicyManager.Scope.USER)
					{
						try
						{
							isModifiable = true;
							regKey = (Registry.CurrentUser.OpenSubKey(PREFERENCE_KEY ,false).OpenSubKey(application , isModifiable));
						}
						catch(System.Security.SecurityException sex)
						{
							isModifiable = false;
							regKey = (Registry.CurrentUser.OpenSubKey(PREFERENCE_KEY ,false).OpenSubKey(application , isModifiable));							
						}	
					}
					GetPolicies(regKey , pc , scope , isModifiable , policytype);
				}
			}
			catch(Exception e)
			{
				pc = null;
			}

			return pc;
		}

		private void GetPolicies(RegistryKey regKey , PolicyCollection pc , Wave.ESC.Policy.PolicyManager.Scope scope , bool isModifiable , PolicyManager.PolicyType policyType)
		{
			try
			{
				// A key with no values gives an empty collection, not null.
				foreach(String key in regKey.GetValueNames())
				{
					Wave.ESC.Policy.PolicyManager.TypeCode code;
					RegistryValueKind rvkind;
					rvkind = regKey.GetValueKind(key);
					// The registry kind only chooses the type code: both string kinds and
					// multi-string count as STRING, both integer widths as INTEGER, and anything
					// else as UNKNOWN.
					switch(rvkind)
					{
						case RegistryValueKind.String:
						case RegistryValueKind.ExpandString:
						case RegistryValueKind.MultiString:
						code = Wave.ESC.Policy.PolicyManager.TypeCode.STRING;
						break;
						case RegistryValueKind.DWord:
						case RegistryValueKind.QWord:
						code = Wave.ESC.Policy.PolicyManager.TypeCode.INTEGER;
						break;
						default:
						code = Wave.ESC.Policy.PolicyManager.TypeCode.UNKNOWN;
						break;
					}
					// GetValue returns an int for a DWORD, a long for a QWORD and a string array
					// for a multi-string, so a STRING Policy can hold string[]. Callers that cast
					// Value must expect the matching runtime type.
					object val = regKey.GetValue(key);
					Policy p = new Policy(regKey , key , val , isModifiable , scope , code , policyType);
					pc.Add(p);
				}
			}
			catch
			{
				// Clearing the parameter alone would leave the caller an empty or partial
				// collection; rethrown, the caller's catch returns null.
				pc = null;
				throw;
			}
		}

		/// <summary>
		/// Overwrites any existing value of the same name and returns a Policy marked modifiable.
		/// The type code is only recorded: the registry kind follows the runtime type of value, so
		/// an int is stored as a DWORD and a string as a string value.
		/// </summary>
		public Policy CreateNewPolicy(string AppName , string PolicyName , Object value , Wave.ESC.Policy.PolicyManager.Scope scope , Wave.ESC.Policy.PolicyManager.TypeCode type , Wave.ESC.Policy.PolicyManager.PolicyType policytype)
		{
			RegistryKey regKey = null;
			Policy retVal = null;

			try
			{
				if(scope == Wave.ESC.Policy.PolicyManager.Scope.USER)
				{
					if(policytype == PolicyType.POLICY)
					{						
						regKey = ((Registry.CurrentUser.CreateSubKey(POLICY_KEY)).CreateSubKey(AppName));
					}
					else if(policytype == PolicyType.PREFERENCE)
					{
						regKey = ((Registry.CurrentUser.CreateSubKey(PREFERENCE_KEY)).CreateSubKey(AppName));
					}
				}
				else
				{
					if(policytype == PolicyType.POLICY)
					{
						
						regKey = ((Registry.LocalMachine.CreateSubKey(POLICY_KEY)).CreateSubKey(AppName));
					}
					else if(policytype == PolicyType.PREFERENCE)
					{
						regKey = ((Registry.LocalMachine.CreateSubKey(PREFERENCE_KEY)).CreateSubKey(AppName));
					}
				}
				if(regKey != null)
				{
					regKey.SetValue(PolicyName , value);
					retVal = new Policy(regKey , PolicyName , value , true , scope , type , policytype);
				}
			}
			catch(Exception e)
			{
				// A failure, such as denied write access to the machine hive, closes the
				// application key if it was opened and returns null.
				if(regKey != null)
					regKey.Close();
				retVal = null;
			}
			return retVal;
		}
	}
}
