/*
 * P/Invoke declarations for the CryptoAPI, used in the usual order: CryptAcquireContext opens a
 * provider handle, CryptGetUserKey takes a key from it, CryptGetKeyParam and CryptGetProvParam
 * read from them, and CryptDestroyKey then CryptReleaseContext free the key and the handle.
 * GetWin32ErrorCode turns a failed call's code into readable text.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;

namespace Wave.TCG.CSPHelper
{
	/// <summary>
	/// The CryptoAPI calls TcgGSKS makes on the TCG CSP (advapi32) and on certificates (crypt32).
	/// Failures leave their code for Marshal.GetLastWin32Error.
	/// </summary>
	internal sealed class crypt32API
	{
		/// <summary>
		/// CharSet.Auto binds the Unicode CryptAcquireContextW on Windows NT and later.
		/// </summary>
		[DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
		internal static extern bool CryptAcquireContext(out IntPtr phProv, string pszContainer, string pszProvider, int dwProvType, int dwFlags);

		[DllImport("advapi32.dll", SetLastError = true)]
		internal static extern bool CryptReleaseContext(IntPtr hProv, int dwFlags);

		[DllImport("advapi32.dll", SetLastError = true)]
		internal static extern bool CryptGetUserKey(IntPtr hProv, int dwKeySpec, ref IntPtr phUserKey);

		/// <summary>
		/// A null pbData asks only for the size, which comes back in pdwDataLen.
		/// </summary>
		[DllImport("advapi32.dll", SetLastError = true)]
		internal static extern bool CryptGetKeyParam(IntPtr hKey, uint dwParam, byte[] pbData, ref uint pdwDataLen, uint dwFlags);

		[DllImport("advapi32.dll", SetLastError = true)]
		internal static extern bool CryptDestroyKey(IntPtr hKey);

		[DllImport("advapi32.dll", CharSet = CharSet.Ansi, SetLastError = true)]
		internal static extern bool CryptGetProvParam(IntPtr hProv, uint dwParam, StringBuilder pbData, ref uint pdwDataLen, uint dwFlags);

		/// <summary>
		/// When pfCallerFreeProv comes back true, the caller owns phCryptProv and must free it with
		/// CryptReleaseContext.
		/// </summary>
		[DllImport("crypt32.dll", SetLastError = true)]
		internal static extern bool CryptAcquireCertificatePrivateKey(IntPtr pCert, uint dwFlags, IntPtr pvReserved, ref IntPtr phCryptProv, ref uint pdwKeySpec, ref bool pfCallerFreeProv);

		[DllImport("crypt32.dll", SetLastError = true)]
		internal static extern bool CryptFindCertificateKeyProvInfo(IntPtr pCert, uint dwFlags, IntPtr pvReserved);

		[DllImport("crypt32.dll", SetLastError = true)]
		internal static extern bool CryptDecodeObject(uint dwCertEncodingType, uint lpszStructType, byte[] pbEncoded, uint cbEncoded, uint dwFlags, byte[] pvStructInfo, ref uint pcbStructInfo);

		/// <summary>
		/// The text of a Win32 or CryptoAPI error code, with the code in hex.
		/// </summary>
		internal static string GetWin32ErrorCode(int errorCode)
		{
			// On an English system, 5 gives "Access is denied. (0x00000005)"; an HRESULT such as
			// NTE_BAD_KEYSET, passed as a negative int, prints as 80090016.
			return new Win32Exception(errorCode).Message + " (0x" + errorCode.ToString("X8") + ")";
		}
	}
}
