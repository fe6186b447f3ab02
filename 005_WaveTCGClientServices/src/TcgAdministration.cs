using System;
using System.Runtime.InteropServices;
using TrustedPlatformManager;
using System.Security.Cryptography;
using System.Security.Permissions;
[assembly:SecurityPermission (SecurityAction.RequestMinimum, UnmanagedCode = true)]

namespace Wave.TCG.ClientServices
{
	/// <summary>
	/// interface for a TcgAdmnistration class used by user application to initialize and configure TPM 1.1b and 1.2
	/// </summary>
	[ClassInterface(ClassInterfaceType.None),
	 Guid("064C1B41-7184-3BB1-9825-4ABB867F66B7")]
	
	public class TcgAdministration : ITcgAdministration
	{
		/// <summary>
		/// TPM general error base
		/// </summary>
		public const int TA_TPM_GEN_ERROR = -10000;

		//protected members
		protected string tpmManufacturer;
		protected string tpmVersion;
		protected bool activated;
		protected bool enabled;
		protected bool owned;
		protected IPlatformManagerEx pmanager;

		[DllImport("tcg15.dll")]
		public static extern bool isEnabled();

		[DllImport("tcg15.dll")]
		public static extern bool isActivated();

		[DllImport("tcg15.dll")]
		public static extern bool isOwned();

		//constructor
		/// <summary>
		/// default constructor used by COM to create an object
		/// </summary>
		public TcgAdministration()
		{
			// The constructor takes a single snapshot. TpmVersion and TpmManufacturer stay fixed
			// for the life of the object, while the three status properties query again on every
			// read.
			TCGLog.WriteLogEntry(TCGLogLevel.LOG_INFO, "TcgAdministration.TcgAdministration() - Enter", 0);
			pmanager= new CPlatformManagerExClass();

			TCGLog.WriteLogEntry(TCGLogLevel.LOG_INFO, "TcgAdministration.TcgAdministration() - TPM Class created... now get info", 0);

			// Each of these reads crosses into COM, and any failure there propagates out of the
			// constructor unmapped.
			tpmVersion=pmanager.TpmVersion;
			tpmManufacturer = pmanager.TpmVendor;
			enabled = pmanager.Enabled;
			owned  = pmanager.Owned;
			activated = pmanager.Activated;

			TCGLog.WriteLogEntry(TCGLogLevel.LOG_INFO, "TcgAdministration.TcgAdministration() - Exit",0);
		}

		// implementation of ITcgAdministration abstract interface
		// properties

		/// <summary>
		/// property for getting TPM activation status, precess and account must have read permissions for TPM device
		/// </summary>
		public bool TpmActivated
		{
			get
			{
				
				// Every read goes to tcg15.dll and overwrites the cached field. TakeOwnership() in
				// the derived class checks the cached owned flag.
				activated=isActivated();
				return  activated;
			}
		}

		/// <summary>
		/// property for getting TPM enabled status, process and account must have read permission for TPM device and must be local system
		/// </summary>
		public bool TpmEnabled
		{
			get
			{
				
				enabled=isEnabled();
				return  enabled;
			}
		}

		/// <summary>
		/// property for getting TPM ownership status, process and account must have read permissions for TPM device
		/// </summary>
		public bool TpmOwned
		{
			get
			{
				
				// Refreshing owned here also updates the value that the password-less
				// TakeOwnership() checks.
				owned =isOwned();
				return owned;
			}
		}

		/// <summary>
		/// property for getting TPM Manufacturer id, only supported by SoftTPM currently, caller must have read permissions for TPM device
		/// </summary>
		public string TpmManufacturer
		{
			get{return tpmManufacturer;}
		}

		/// <summary>
		/// property for getting TPM version currently only 1.1b and 1.2 are implemented
		/// </summary>
		public string TpmVersion
		{
			get{return tpmVersion;}
		}

		// public functions: interface impelementation
		/// <summary>
		/// establish ownership of this machine's TPM, only if TPM is currently enabled and deactivated, caller must be elevated user or system, on UAC/Vista caller must use Run as Administrator
		/// </summary>
		/// <param name="ownerpasswd">new owner password declared as string</param>
		public void TakeOwnership(String ownerpasswd)
		{
			try
			{
				pmanager.TakeTpmOwnershipEx(ownerpasswd);
			}
			catch (System.Runtime.InteropServices.COMException COM_ex)
			{
				// Error codes are offsets from TA_TPM_GEN_ERROR: -51 → -10051 bad parameter, -54 →
				// -10054 unspecified, -55 → -10055 cancel, -56 → -10056 not implemented, -57 →
				// -10057 auth failure, -58 → -10058 invalid state.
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
				// Any unlisted platform manager error keeps its message but always carries -10054.
				// The COM ErrorCode is not passed on.
				throw new COMException(COM_ex.Message, TA_TPM_GEN_ERROR - 54);
				
			}
			catch (Exception ex)
			{
				// A non-COM failure is also converted to a COMException with -10054, so COM
				// callers see only one exception type.
				if(ex.Message.Length==0)
					throw new COMException("E_UNSPECIFIED", TA_TPM_GEN_ERROR - 54);
				throw new COMException(ex.Message, TA_TPM_GEN_ERROR - 54);
			}
			return;
			

		}

		/// <summary>
		/// modify ownership of this machine's TPM, only if machine TPM is currently enabled and activated, caller must be elevated user or system, on UAC/Vista caller must use Run as Administrator
		/// </summary>
		/// <param name="old_pwd">current owner password declared as string</param>
		/// <param name="new_pwd">new owner password declared as string</param>
		public void ChangeOwnership(String old_pwd, String new_pwd)
		{
			try
			{
				// This uses the same mapping as TakeOwnership, except USER_CANCELLED has no case
				// here and ends up as -10054.
				pmanager.ChangeTpmOwnershipEx(old_pwd, new_pwd);
			}
			catch (System.Runtime.InteropServices.COMException COM_ex)
			{
				// provide own error codes overriding ROT
				PLATFORM_MANAGER_ERRORS ErrorCode = (PLATFORM_MANAGER_ERRORS)COM_ex.ErrorCode;
				switch (ErrorCode)
				{
					case PLATFORM_MANAGER_ERRORS.STATUS_INVALID:
						throw new COMException("E_TPM_INVALID_STATE", TA_TPM_GEN_ERROR - 58);
					case PLATFORM_MANAGER_ERRORS.PRIVILEGED_ACCESS_FAILED:
						throw new COMException("E_AUTH_FAIL", TA_TPM_GEN_ERROR - 57);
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
				if (ex.Message.Length == 0)
					throw new COMException("E_UNSPECIFIED", TA_TPM_GEN_ERROR - 54);
				throw new COMException(ex.Message, TA_TPM_GEN_ERROR - 54);
			}
			return;
		}

		/// <summary>
		/// obtain archive of TPM protected storage in byte[] format.
		/// Archive is encrypted to the owner. 
		/// NOT IMPLEMENTED!
		/// </summary>
		/// <returns>Success of client archives TPM PS?.</returns>
		public byte[] BackupTpm()
		{
			// Always throws -10056.
			throw new COMException("E_NOT_IMPLEMENTED", TA_TPM_GEN_ERROR - 56);
		}

		/// <summary>
		/// inject archive of TPM protected storage into TPM hardware. Archive is encrypted to the
		/// storage root key of the TPM. If an archive is currently present on the chip, the restore fails
		/// and the archive is not modified. No properties of the key protected by the restored
		/// data may be changed. Ensure data placed in storage is properly formatted for the TPM
		/// and that when tools for restoring data which is protected by a key also protect the
		/// key, that the keys are packaged together.
		/// NOT IMPLEMENTED!
		/// </summary>
		/// <param name="archive">destructive method must be passed an archive</param>
		/// <returns>Success of client restores TPM PS.</returns>
		public bool RestoreTpm(byte[] archive)
		{
			throw new COMException("E_NOT_IMPLEMENTED", TA_TPM_GEN_ERROR - 56);
		}
	} //class
} // namespace
