/*
 * Represents one named registry value together with the open key it lives in, a cached copy of its
 * data, and the metadata PolicyManager derived when reading or creating it: scope, type code,
 * whether the key was opened writable, and whether it came from the policy or the preference root.
 * Reading Value returns the cache only. Assigning Value writes through to the registry key and
 * updates the cache.
 */
using System;
using Microsoft.Win32;
using System.Runtime.InteropServices;


namespace Wave.ESC.Policy
{
	public class Policy 
	{

		private Policy(RegistryKey regKey, string key, object value , bool modifiable , Wave.ESC.Policy.PolicyManager.Scope scope , Wave.ESC.Policy.PolicyManager.TypeCode type)
		{
			_regKey = regKey;
			_IsModifiable = modifiable;
			_Scope = scope;
			_Type = type;
			_Value = value;
			_Key = key;
		}
		public Policy(RegistryKey regKey, string key, object value , bool modifiable , Wave.ESC.Policy.PolicyManager.Scope scope , Wave.ESC.Policy.PolicyManager.TypeCode type , Wave.ESC.Policy.PolicyManager.PolicyType policyType)
		{
			_regKey = regKey;
			_IsModifiable = modifiable;
			_Scope = scope;
			_Type = type;
			_Value = value;
			_Key = key;
			_policyType = policyType;
		}


		  protected  RegistryKey _Regkey
		  {
			  get
			  {
				  return  _regKey;
			  }
		  }

		 public string Key
		  {
			  get
			  {
				  return  _Key;
			  }

		  }

		  public bool IsModifiable
		  {
			  get
			  {
				  return _IsModifiable;
			  }
		  }

		  public PolicyManager.Scope Scope
		  {
			  get
			  {
				  return _Scope;
			  }
		  }

		  public PolicyManager.TypeCode Type
		  {
			  get
			  {
				  return _Type;
			  }
		  }

		  public PolicyManager.PolicyType PolicyType
		  {
			  get
			  {
				  return _policyType;
			  }
		  }
		  


		  /// <summary>
		  /// The getter never rereads the registry, so a change made through another Policy object
		  /// or another process is not seen until a new collection is built.
		  /// </summary>
		  public object Value
		  {
			  get
			  {
				  return _Value;
			  }
			  set
			  {
				  try
				  {
					  _Value = value;
					  // Fails when the key was opened read-only, so a Policy with IsModifiable
					  // false ends up with a null Value after any assignment. A 64-bit integer is
					  // written as a QWord; without the kind it would be stored as a string.
					  if(_Value is long)
						  _regKey.SetValue(_Key , _Value , RegistryValueKind.QWord);
					  else
						  _regKey.SetValue(_Key , _Value);
				  }
				  catch
				  {
					  _Value = null;
				  }
			  }
		  }
      

	

		  PolicyManager.Scope _Scope;
		  PolicyManager.TypeCode _Type;
		  protected object _Value;
		  protected string _Key;
		  /// <summary>
		  /// Shared by every Policy that one GetPolicies call builds, since they all receive the
		  /// same handle.
		  /// </summary>
		  protected RegistryKey _regKey;
		  PolicyManager.PolicyType _policyType;

	      	private bool _IsModifiable;
	}
}
