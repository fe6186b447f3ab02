/*
 * Exposes TPM authorization-lockout operations through a single TPM utility COM object created in
 * the constructor: one query of the lockout state and two resets, one taking the owner password
 * and one taking none. Each method makes one call on that object and turns any failure into a
 * COMException carrying a TcgErrorCodes value. Four platform-manager error codes map one-to-one
 * onto TCG codes; every other COM code and any non-COM exception becomes E_UNSPECIFIED, keeping
 * the original message when it is non-empty. The three methods repeat the same mapping, so
 * changing it means editing all three.
 */
using System ;
namespace Wave.TCG.ClientServices
{
	/// <summary>
	/// Wraps calls into the Administration DLL.
	/// </summary>
	[System.Runtime.InteropServices.GuidAttribute("15C621DF-58CD-4df6-A06F-EBA933DD4766")]
	[System.Runtime.InteropServices.ClassInterface(System.Runtime.InteropServices.ClassInterfaceType.None)]	
	public class TcgAdministration4 : ITcgAdministration4
	{
		/// <summary>
		/// Set once by the constructor and shared by all three methods; every call goes through
		/// this one instance.
		/// </summary>
		protected TrustedPlatformUtil.ITpmUtil tpmUtil  ;

		/// <summary>
		/// Constructs a TcgAdministration4 class with a reference to a TPM utility object.
		/// </summary>
		public TcgAdministration4()
		{
			// This sits outside any try block, so a failure to create the COM object escapes the
			// constructor untranslated.
			this.tpmUtil = new TrustedPlatformUtil.TpmUtilClass() ;
		}

		#region ITcgAdministration4 Members

		/// <summary>
		/// Checks for Auth Lockout.
		/// </summary>
		/// <returns>True if in the Lockout state, false otherwise.</returns>
		public bool IsAuthLockOut()
		{
			try
			{
				// The variable starts false and is passed by reference, so the method returns
				// whatever the COM call writes into it.
				bool locked = false ;
				this.tpmUtil.IsAuthLockOut( ref locked ) ;
				return locked ;
			}
			catch ( System.Runtime.InteropServices.COMException comEx )
			{
				// COMException.ErrorCode holds the HRESULT as an int; the cast only relabels it,
				// and a value matching none of the cases below goes to the default branch.
				TrustedPlatformManager.PLATFORM_MANAGER_ERRORS errorCode = 
					( TrustedPlatformManager.PLATFORM_MANAGER_ERRORS )comEx.ErrorCode ;
				switch( errorCode )
				{
					case TrustedPlatformManager.PLATFORM_MANAGER_ERRORS.E_TPM_INVALID_STATE :
						throw new System.Runtime.InteropServices.COMException( "E_TPM_INVALID_STATE", TcgErrorCodes.E_TPM_INVALID_STATE ) ;
					case TrustedPlatformManager.PLATFORM_MANAGER_ERRORS.E_AUTH_FAIL :
						throw new System.Runtime.InteropServices.COMException( "E_AUTH_FAIL", TcgErrorCodes.E_AUTH_FAIL ) ;
					case TrustedPlatformManager.PLATFORM_MANAGER_ERRORS.E_CANCEL :
						throw new System.Runtime.InteropServices.COMException( "E_CANCEL", TcgErrorCodes.E_CANCEL ) ;
					case TrustedPlatformManager.PLATFORM_MANAGER_ERRORS.E_BAD_PARAMETER :
						throw new System.Runtime.InteropServices.COMException( "E_BAD_PARAMETER", TcgErrorCodes.E_BAD_PARAMETER ) ;
					default :
						// For unlisted codes the original message is kept when present, so the
						// caller still sees the underlying text even though the code collapses to
						// E_UNSPECIFIED.
						if ( comEx.Message != System.String.Empty )
							throw new System.Runtime.InteropServices.COMException( comEx.Message, TcgErrorCodes.E_UNSPECIFIED ) ;

						throw new System.Runtime.InteropServices.COMException( "E_UNSPECIFIED", TcgErrorCodes.E_UNSPECIFIED ) ;
				}
			}
			catch ( System.Exception ex )
			{
				// C# does not pass an exception thrown inside one catch clause to a sibling catch
				// of the same try, so the translated COMExceptions above leave the method
				// unchanged; only non-COM exceptions reach here.
				if ( ex.Message.Length > 0 )
					throw new System.Runtime.InteropServices.COMException( ex.Message, TcgErrorCodes.E_UNSPECIFIED ) ;

				throw new System.Runtime.InteropServices.COMException( "E_UNSPECIFIED", TcgErrorCodes.E_UNSPECIFIED ) ;
			}	
		}

		/// <summary>
		/// Resets the auth lockout defense mechanism.
		/// </summary>
		/// <param name="ownerPassword">The admin passphrase needed to reset the lockout mechanism.</param>
		public void ResetAuthLockOut( string ownerPassword )
		{
			try
			{
				// The password goes to the COM object exactly as supplied; no null or empty check
				// is made here.
				this.tpmUtil.ResetAuthLockOut( ownerPassword ) ;
			}
			catch ( System.Runtime.InteropServices.COMException comEx )
			{
				TrustedPlatformManager.PLATFORM_MANAGER_ERRORS errorCode = 
					( TrustedPlatformManager.PLATFORM_MANAGER_ERRORS )comEx.ErrorCode ;
				switch( errorCode )
				{
					case TrustedPlatformManager.PLATFORM_MANAGER_ERRORS.E_TPM_INVALID_STATE :
						throw new System.Runtime.InteropServices.COMException( "E_TPM_INVALID_STATE", TcgErrorCodes.E_TPM_INVALID_STATE ) ;
					case TrustedPlatformManager.PLATFORM_MANAGER_ERRORS.E_AUTH_FAIL :
						throw new System.Runtime.InteropServices.COMException( "E_AUTH_FAIL", TcgErrorCodes.E_AUTH_FAIL ) ;
					case TrustedPlatformManager.PLATFORM_MANAGER_ERRORS.E_CANCEL :
						throw new System.Runtime.InteropServices.COMException( "E_CANCEL", TcgErrorCodes.E_CANCEL ) ;
					case TrustedPlatformManager.PLATFORM_MANAGER_ERRORS.E_BAD_PARAMETER :
						throw new System.Runtime.InteropServices.COMException( "E_BAD_PARAMETER", TcgErrorCodes.E_BAD_PARAMETER ) ;
					default :
						if ( comEx.Message != System.String.Empty )
							throw new System.Runtime.InteropServices.COMException( comEx.Message, TcgErrorCodes.E_UNSPECIFIED ) ;

						throw new System.Runtime.InteropServices.COMException( "E_UNSPECIFIED", TcgErrorCodes.E_UNSPECIFIED ) ;
				}
			}
			catch ( System.Exception ex )
			{
				if ( ex.Message.Length > 0 )
					throw new System.Runtime.InteropServices.COMException( ex.Message, TcgErrorCodes.E_UNSPECIFIED ) ;

				throw new System.Runtime.InteropServices.COMException( "E_UNSPECIFIED", TcgErrorCodes.E_UNSPECIFIED ) ;
			}	
		}
		/// <summary>
		/// Overload with no password; it calls the Ex variant of the reset and translates errors
		/// exactly as the password overload does.
		/// </summary>
		public void ResetAuthLockOut()
		{
			try
			{
				this.tpmUtil.ResetAuthLockOutEx() ;
			}
			catch ( System.Runtime.InteropServices.COMException comEx )
			{
				TrustedPlatformManager.PLATFORM_MANAGER_ERRORS errorCode = 
					( TrustedPlatformManager.PLATFORM_MANAGER_ERRORS )comEx.ErrorCode ;
				switch( errorCode )
				{
					case TrustedPlatformManager.PLATFORM_MANAGER_ERRORS.E_TPM_INVALID_STATE :
						throw new System.Runtime.InteropServices.COMException( "E_TPM_INVALID_STATE", TcgErrorCodes.E_TPM_INVALID_STATE ) ;
					case TrustedPlatformManager.PLATFORM_MANAGER_ERRORS.E_AUTH_FAIL :
						throw new System.Runtime.InteropServices.COMException( "E_AUTH_FAIL", TcgErrorCodes.E_AUTH_FAIL ) ;
					case TrustedPlatformManager.PLATFORM_MANAGER_ERRORS.E_CANCEL :
						throw new System.Runtime.InteropServices.COMException( "E_CANCEL", TcgErrorCodes.E_CANCEL ) ;
					case TrustedPlatformManager.PLATFORM_MANAGER_ERRORS.E_BAD_PARAMETER :
						throw new System.Runtime.InteropServices.COMException( "E_BAD_PARAMETER", TcgErrorCodes.E_BAD_PARAMETER ) ;
					default :
						if ( comEx.Message != System.String.Empty )
							throw new System.Runtime.InteropServices.COMException( comEx.Message, TcgErrorCodes.E_UNSPECIFIED ) ;

						throw new System.Runtime.InteropServices.COMException( "E_UNSPECIFIED", TcgErrorCodes.E_UNSPECIFIED ) ;
				}
			}
			catch ( System.Exception ex )
			{
				// Same fallback as the other two methods: a non-empty message is kept, and an
				// empty one is replaced by the code name.
				if ( ex.Message.Length > 0 )
					throw new System.Runtime.InteropServices.COMException( ex.Message, TcgErrorCodes.E_UNSPECIFIED ) ;

				throw new System.Runtime.InteropServices.COMException( "E_UNSPECIFIED", TcgErrorCodes.E_UNSPECIFIED ) ;
			}	
		}

		#endregion
	}
}
