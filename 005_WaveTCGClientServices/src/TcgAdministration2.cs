using System;
using System.Runtime.InteropServices;
using TrustedPlatformManager;
using System.Security.Cryptography;
using System.Security.Permissions;
[assembly: SecurityPermission (SecurityAction.RequestMinimum, UnmanagedCode = true)]

namespace Wave.TCG.ClientServices
{
	/// <summary>
	/// TcgAdministration2 is derived from TcgAdministration and added
	/// fncs without password parameters. This is function overloading
	/// but in .NET, there is no process to determine which function 
	/// to invoke based on the parameters.
	/// </summary>
	[ClassInterface(ClassInterfaceType.None),
	 Guid("2DC1EA7B-C8BE-4e5d-AEFA-BBDCBFF87446")]
	public class TcgAdministration2 : TcgAdministration , ITcgAdministration2
	{
		/// <summary>
		/// establish ownership of this machine's TPM, only if TPM is currently enabled and deactivated, caller must be elevated user or system, on UAC/Vista caller must use Run as Administrator
		/// </summary>
		public void TakeOwnership()
		{
			// owned is the value cached by the constructor or by the last TpmOwned read. It is not
			// queried again here.
			int iRetCode = 0;

			try
			{

				if ( owned ==true)
					throw new COMException("E_TPM_INVALID_STATE", TA_TPM_GEN_ERROR - 58);

				// This overload reports failure through a nonzero return code rather than an
				// exception.
				iRetCode = pmanager.TakeTpmOwnership();

				if ( iRetCode != 0)
				{
					PLATFORM_MANAGER_ERRORS err = (PLATFORM_MANAGER_ERRORS) iRetCode;
					// TPM_IS_NOT_DEACTIVATED is reported as invalid state, like STATUS_INVALID.
					switch (err)
					{
						case PLATFORM_MANAGER_ERRORS.STATUS_INVALID:
						case PLATFORM_MANAGER_ERRORS.TPM_IS_NOT_DEACTIVATED:
							throw new COMException("E_TPM_INVALID_STATE", TA_TPM_GEN_ERROR - 58);
						case PLATFORM_MANAGER_ERRORS.PRIVILEGED_ACCESS_FAILED:
							throw new COMException("E_AUTH_FAIL", TA_TPM_GEN_ERROR - 57);
						case PLATFORM_MANAGER_ERRORS.USER_CANCELLED:
							throw new COMException("E_CANCEL", TA_TPM_GEN_ERROR - 55);
					}
					throw new COMException("E_UNSPECIFIED", TA_TPM_GEN_ERROR - 54);
				}
			}
			catch (System.Runtime.InteropServices.COMException)
			{
				throw;
			}

			
			catch (Exception ex)
			{
				if (ex.Message != String.Empty)
					throw new COMException(ex.Message, TA_TPM_GEN_ERROR - 54);
				throw new COMException("E_UNSPECIFIED", TA_TPM_GEN_ERROR - 54);
			}
			return;
		}

		/// <summary>
		/// modify ownership of this machine's TPM, only if machine TPM is currently enabled and activated, caller must be elevated user or system, on UAC/Vista caller must use Run as Administrator
		/// </summary>
		public void ChangeOwnership()
		{
			int iRetCode = 0;

			try
			{
				// The return code is mapped with the same table as TakeOwnership(), minus
				// TPM_IS_NOT_DEACTIVATED.
				iRetCode = pmanager.ChangeTpmOwnership();
				if ( iRetCode != 0)
				{
					PLATFORM_MANAGER_ERRORS err = (PLATFORM_MANAGER_ERRORS) iRetCode;
					switch (err)
					{
						case PLATFORM_MANAGER_ERRORS.STATUS_INVALID:
							throw new COMException("E_TPM_INVALID_STATE", TA_TPM_GEN_ERROR - 58);
						case PLATFORM_MANAGER_ERRORS.PRIVILEGED_ACCESS_FAILED:
							throw new COMException("E_AUTH_FAIL", TA_TPM_GEN_ERROR - 57);
						case PLATFORM_MANAGER_ERRORS.USER_CANCELLED:
							throw new COMException("E_CANCEL", TA_TPM_GEN_ERROR - 55);
					}
					throw new COMException("E_UNSPECIFIED", TA_TPM_GEN_ERROR - 54);
				}
			}
			catch (System.Runtime.InteropServices.COMException)
			{
				// A bare rethrow keeps the codes -10055, -10057 and -10058 assigned above.
				throw;
			}
			catch (Exception ex)
			{
				if(ex.Message.Length==0)
					throw new COMException("E_UNSPECIFIED", TA_TPM_GEN_ERROR - 54);
				throw new COMException(ex.Message, TA_TPM_GEN_ERROR - 54);
			}
			return;
		}
	} //class
} // namespace
