using System;
using System.Runtime.InteropServices;
using TrustedPlatformManager;
using System.Security.Cryptography;
using System.Security.Permissions;
[assembly:SecurityPermission (SecurityAction.RequestMinimum, UnmanagedCode = true)]

namespace Wave.TCG.ClientServices
{
	/// <summary>
	/// ITcgAdministration3 interface exposes additional methods and properties for TcgAdministration
	/// </summary>
	[ClassInterface(ClassInterfaceType.None),
	 Guid("D09459B8-462F-4185-B1B4-5AA4DC4C8E1D")]
	public class TcgAdministration3 : TcgAdministration2 , ITcgAdministration3
	{

		//protected members
		protected String tssManufacturer;
		protected String tssVersion;
		protected String xmlOwnerInfo;
		protected IPlatformManagerExEx pmanagerEx;

		
		//constructor
		/// <summary>
		/// default constructor called by COM
		/// </summary>
		public TcgAdministration3()
		{
			// Base constructors have already run, so pmanager and the TPM fields are filled before
			// this line.
			pmanagerEx = new CPlatformManagerExExClass();
			// TSS details come from pmanager, not pmanagerEx. Both are read once and stay fixed
			// for the object's life.
			tssVersion=pmanager.TssVersion;
			tssManufacturer = pmanager.TssVendor;
			// Never assigned anywhere else, so XmlOwnerInfo always returns an empty string.
			xmlOwnerInfo="";
		 
		}
		// implementation of ITcgAdministration3 abstract interface
		// properties

		/// <summary>
		/// property for getting TSS manufacturer id, only SoftTPM is currently supported, access must have read permission for TPM device
		/// </summary>
		public String TssManufacturer
		{
			get{return tssManufacturer;}
		}

		/// <summary>
		/// property for getting TSS version id only 1.2 supported at this time, access must have read permission for TPM device
		/// </summary>
		public String TssVersion
		{
			get{return tssVersion;}
		}

		/// <summary>
		/// property for getting TPM xml owner info stub, returns empty string at this time
		/// </summary>
		public String XmlOwnerInfo
		{
			get{return xmlOwnerInfo;}
		}


		// public functions: interface impelementation
		/// <summary>
		/// enable or disable TPM device state. This action is supported only for TPM devices that implemnent the specific feature only. Owner password is required if enabling or disabling. 
		/// </summary>
		/// <param name="ownerPassword">owner password declared as string</param>
		/// <param name="bEnable">enable if true, disable if false, declared as boolean</param>
		public void EnableTPM(String ownerPassword, Boolean bEnable)
		{
			try
			{
				// Failures map as in TakeOwnership(String): -10058, -10057, -10055 and -10051 for
				// the known codes, otherwise -10054 with the original message.
				pmanagerEx.EnableTPM(ownerPassword, bEnable);
			}
			catch (System.Runtime.InteropServices.COMException COM_ex)
				{
				PLATFORM_MANAGER_ERRORS ErrorCode = (PLATFORM_MANAGER_ERRORS)COM_ex.ErrorCode;
				switch (ErrorCode)
				{
					// provide own error codes overriding ROT
					case PLATFORM_MANAGER_ERRORS.STATUS_INVALID:
						throw new COMException("E_TPM_INVALID_STATE", TA_TPM_GEN_ERROR - 58);
					case PLATFORM_MANAGER_ERRORS.PRIVILEGED_ACCESS_FAILED:
						throw new COMException("E_AUTH_FAIL", TA_TPM_GEN_ERROR - 57);
					case PLATFORM_MANAGER_ERRORS.USER_CANCELLED:
						throw new COMException("E_CANCEL", TA_TPM_GEN_ERROR - 55);
					// provide own error codes overriding standard classic FF error codes
					case PLATFORM_MANAGER_ERRORS.BAD_PARAMETER:
						throw new COMException("E_BAD_PARAMETER", TA_TPM_GEN_ERROR - 51);
				}
				// last in row if all else fails because PCPGeneric after USER_CANCEL fails even if retried with
				// new owner password; would be nice to get real HRESULT not E_FAIL == 0x80004005 == 2147500037 
				if (COM_ex.Message == String.Empty)
					throw new COMException("E_UNSPECIFIED", TA_TPM_GEN_ERROR - 54);
				throw new COMException(COM_ex.Message, TA_TPM_GEN_ERROR - 54);
				
			}
			catch (Exception ex)
			{
				// Exceptions that are not COM exceptions also come out as a COMException with
				// -10054.
				if(ex.Message.Length==0)
					throw new COMException("E_UNSPECIFIED", TA_TPM_GEN_ERROR - 54);
				throw new COMException(ex.Message, TA_TPM_GEN_ERROR - 54);
			}
			return;
		}

		/// <summary>
		/// clears TPM of all ownership information, specified owner password will be required, user must confirm destruction of ownership data via UAC consent dialog, process and account must have write protect for TPM device and be elevated user or system, fails if TPM is disabled
		/// </summary>
		/// <param name="ownerPassword">owner password declared as string</param>
		/// <returns>bool</returns>
		public void ClearOwnership(String ownerPassword)
		{
            // Always throws -10056 without touching the TPM.
            throw new COMException("E_NOT_IMPLEMENTED", TA_TPM_GEN_ERROR - 56);

		}

		/// <summary>
		/// queries TPM for the current state of a passed capability variable, called on a constructed TcgAdministration3 by app
		/// </summary>
		/// <param name="capibility">capability in long</param>
		/// <param name="subCapibility">value in long</param>
		/// <param name="capValue">result of current state of the capability returned by value as byte array</param>
		/// <returns>returns bool</returns>
		public void GetCapability(long  capibility, long  subCapibility, byte[] capValue)
		{
            // Always throws -10056, and capValue is left unchanged.
            throw new COMException("E_NOT_IMPLEMENTED", TA_TPM_GEN_ERROR - 56);
		}

		/// <summary>
		/// sets a TPM capability value in the TPM, called on a constructed TcgAdministration3 by app
		/// </summary>
		/// <param name="capibility">capability in long</param>
		/// <param name="subCapibility">value in long</param>
		/// <param name="capValue">value to be set byte array</param>
		/// <returns>returns bool</returns>
		public void SetCapability(long capibility, long subCapibility, byte[] capValue)
		{
            // Always throws -10056, and nothing is written to the TPM.
            throw new COMException("E_NOT_IMPLEMENTED", TA_TPM_GEN_ERROR - 56);
		}

		/// <summary>
		/// TPM performs self test. Only implemented for TPM devices that implemnent the specific feature only. 
		/// </summary>
		/// <param name="rgbTestResult">the return not set in the ITcgAdminitration code sample</param>
		/// <returns>returns TPM self test results</returns>
		public void FullSelfTest(out byte[] rgbTestResult)
		{
            // Always throws -10056, so rgbTestResult is never assigned for the caller.
            throw new COMException("E_NOT_IMPLEMENTED", TA_TPM_GEN_ERROR - 56);
		}

		/// <summary>
		/// TPM post-self test reset, fails if TPM is disabled, caller must have read permission for TPM device, and specified owner password is required, only implemented for TPM devices that implemnent the specific feature only. 
		/// </summary>
		/// <param name="ownerPassword">owner password provided as a string</param>
		public void ResetLockValue(String ownerPassword)
		{
            // Always throws -10056.
            throw new COMException("E_NOT_IMPLEMENTED", TA_TPM_GEN_ERROR - 56);
		}

		/// <summary>
		/// create EK value in TPM, this value can be extracted,
		/// </summary>
		/// <param name="ownerPassword">The Trusted Platform owner password.</param>
		/// <param name="xData">The owner or user entropy contribution to the EK seed.</param>
		/// <param name="checksum">The public value of the EK.</param>
		/// <param name="hEKey">Property to get a cryptographic service provider.</param>
		public void CreateEndorsementKey(String ownerPassword, byte[] xData, out byte[] checksum,
										  out TcgCryptoServiceProvider hEKey)
		{
            // Always throws -10056, so neither out parameter is produced.
            throw new COMException("E_NOT_IMPLEMENTED", TA_TPM_GEN_ERROR - 56);
		}

	} //class
}
