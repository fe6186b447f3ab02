/*
 * Defines the negative TCG error codes used as HRESULTs in this library's COMExceptions, tests
 * whether a value is one of them, and maps a few CSP last-error values to the matching
 * COMException.
 */
using System;
using System.Globalization;
using System.Runtime.InteropServices;

namespace Wave.TCG.ClientServices
{
	/// <summary>
	/// TCG error codes, used in TCG API errors exposed by TCG CSP and COMs.  
	/// Exceptions: Additional codes generated in CSP, These codes are negative
	/// </summary>
	public struct TcgErrorCodes
	{
		public const int E_KEY_NOT_FOUND		= -10050;
		public const int E_BAD_PARAMETER		= -10051;
		public const int E_KEY_EXISTS		    = -10052;
		public const int E_KEY_NOT_LOADED		= -10053;
		public const int E_UNSPECIFIED			= -10054;
		public const int E_CANCEL				= -10055;
		public const int E_NOT_IMPLEMENTED		= -10056;
		public const int E_AUTH_FAIL			= -10057;
		public const int E_TPM_INVALID_STATE	= -10058;

		/// <summary>
		/// True only for the nine constants above; any other value, including zero, gives false.
		/// </summary>
		public static bool IsTcgErrorCode(int ErrorCode)
		{
			switch(ErrorCode)
			{
				case E_TPM_INVALID_STATE:
				case E_AUTH_FAIL:
				case E_NOT_IMPLEMENTED:
				case E_CANCEL:
				case E_UNSPECIFIED:
				case E_KEY_NOT_LOADED:
				case E_KEY_EXISTS:
				case E_BAD_PARAMETER:
				case E_KEY_NOT_FOUND:
					return true;
				default:
					return false;
			}
		}

		public static bool LastErrorToTcgErrorCode(int lastError, out COMException e)
		{
			// Each NTE value is printed as hex and parsed back with HexNumber, which reads the
			// full 32-bit pattern as a signed Int32. So 0x80000000 becomes Int32.MinValue and can
			// equal a negative lastError.
			if(lastError == Int32.Parse(((uint)ICspErrorCodeType.NTE_BAD_FLAGS).ToString("x"), NumberStyles.HexNumber))
			{
				e = new COMException("E_BAD_PARAMETER",
											 TcgErrorCodes.E_BAD_PARAMETER);
				return true;
			}
			else if(lastError == Int32.Parse(((uint)ICspErrorCodeType.NTE_BAD_KEYSET).ToString("x"), NumberStyles.HexNumber) ||
				lastError == Int32.Parse(((uint)ICspErrorCodeType.NTE_BAD_UID).ToString("x"), NumberStyles.HexNumber))
			{
				e = new COMException("E_KEY_NOT_FOUND",
											 TcgErrorCodes.E_KEY_NOT_FOUND);
				return true;
			}
			else if(lastError == Int32.Parse(((uint)ICspErrorCodeType.NTE_EXISTS).ToString("x"), NumberStyles.HexNumber))
			{
				e = new COMException("E_KEY_EXISTS",
											 TcgErrorCodes.E_KEY_EXISTS);
				return true;
			}

			// Unmapped codes return false with e set to null, so callers must check the result
			// before throwing e.
			e = null;
			return false;
		}

	} // End of TcgErrorCodes
}
