/*
 * P/Invoke declarations for one provider session: acquire a context on a container, read or write
 * its key parameters or generate a key, then destroy the key handle before releasing the context.
 */
using System;
using System.Runtime.InteropServices;

namespace Wave.TCG.ClientServices
{
	/// <summary>
	/// The CryptoAPI calls InternalCryptoServiceProvider makes on the TCG CSP. Failures leave
	/// their code for Marshal.GetLastWin32Error.
	/// </summary>
	internal sealed class Win32CryptoApi
	{
		[DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
		internal static extern bool CryptAcquireContext(out IntPtr phProv, string pszContainer, string pszProvider, int dwProvType, int dwFlags);

		/// <summary>
		/// This overload passes the container name as a raw pointer, for a caller that marshals the
		/// string itself or passes IntPtr.Zero.
		/// </summary>
		[DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
		internal static extern bool CryptAcquireContext(out IntPtr phProv, IntPtr pszContainer, string pszProvider, int dwProvType, int dwFlags);

		[DllImport("advapi32.dll", SetLastError = true)]
		internal static extern bool CryptGetProvParam(IntPtr hProv, int dwParam, IntPtr pbData, out int pdwDataLen, int dwFlags);

		/// <summary>
		/// The RSA_KEY_PARAMS forms let the marshaller copy the struct in and back out; pdwDataLen
		/// is its marshalled size, Marshal.SizeOf(typeof(RSA_KEY_PARAMS)).
		/// </summary>
		[DllImport("advapi32.dll", SetLastError = true)]
		internal static extern bool CryptGetProvParam(IntPtr hProv, int dwParam, ref RSA_KEY_PARAMS pbData, ref int pdwDataLen, int dwFlags);

		[DllImport("advapi32.dll", SetLastError = true)]
		internal static extern bool CryptSetProvParam(IntPtr hProv, int dwParam, ref RSA_KEY_PARAMS pbData, int dwFlags);

		/// <summary>
		/// The upper 16 bits of dwFlags give the key length in bits: a 2048-bit key sets 2048
		/// &lt;&lt; 16 = 0x08000000.
		/// </summary>
		[DllImport("advapi32.dll", SetLastError = true)]
		internal static extern bool CryptGenKey(IntPtr hProv, int Algid, int dwFlags, out IntPtr phKey);

		[DllImport("advapi32.dll", SetLastError = true)]
		internal static extern bool CryptDestroyKey(IntPtr hKey);

		[DllImport("advapi32.dll", SetLastError = true)]
		internal static extern bool CryptReleaseContext(IntPtr hProv, int dwFlags);
	}
}
