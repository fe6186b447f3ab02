/*
 * Wraps a Windows CryptoAPI provider context and one generated key, both held as raw handles in
 * fields. AcquireContext must run first, because GetProvParam, SetProvParam and GenKey all pass
 * the context handle, and GenKey stores the new key handle. When acquiring, reading, setting or
 * generating fails, the Win32 error goes into lastError and the method throws either the
 * COMException chosen by TcgErrorCodes or a CryptographicException. Dispose destroys the key
 * before releasing the context and zeroes each handle, so repeated calls do nothing more.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace Wave.TCG.ClientServices
{
	//internal call back MSCAPI
	internal sealed class InternalCryptoServiceProvider : IDisposable
	{
		internal InternalCryptoServiceProvider()
		{
			lastError = 0;
		}
	
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		public void Dispose (bool disposing)
		{
			if (disposing)
			{
				//free your own state (managed objects).
			}

			//free your own state
			DestroyKey();
			ReleaseContext();
		}

		/// <summary>
		/// Holds the code from the latest failing call; success never resets it, so it starts at 0
		/// until a failure occurs.
		/// </summary>
		internal int LastError
		{
			get
			{
				return lastError;
			}
		}

		internal void AcquireContext()
		{
			AcquireContext(null,0);
		}

		internal void AcquireContext(String keyContainerName, int dwFlags)
		{
			bool acquired;

			// A null container name goes to CryptoAPI as IntPtr.Zero, which selects the provider's
			// default key container; AcquireContext() takes this path with flags 0.
			if (keyContainerName != null) {
				acquired = Win32CryptoApi.CryptAcquireContext(out tcgCspHandle,  keyContainerName, NAME, TYPE, dwFlags);
			} else {
				acquired = Win32CryptoApi.CryptAcquireContext(out tcgCspHandle,  IntPtr.Zero, NAME, TYPE, dwFlags);
			}

            if (!acquired)
            {
                lastError = Marshal.GetLastWin32Error();
                COMException com = null;
                if (TcgErrorCodes.LastErrorToTcgErrorCode(lastError, out com))
                {
                    throw com;
                }
                else
                {
                    throw new CryptographicException(lastError);
                }
            }

		}

		internal TcgKeyParameters GetProvParam(int dwFlags)
		{
			RSA_KEY_PARAMS rkp= new RSA_KEY_PARAMS();
			int size = 0;
			COMException com = null;

			// This first call passes no buffer and only fills size with the byte count needed; the
			// second call then copies the structure into rkp using that size.
			if ( Win32CryptoApi.CryptGetProvParam(tcgCspHandle, TcgKeyParameters.PP_TCG_KEYPARAM, IntPtr.Zero, out size, dwFlags) )
			{
				// A size larger than the managed RSA_KEY_PARAMS layout is rejected before the
				// second call would be asked to fill it.
				if ( size > Marshal.SizeOf ( typeof (RSA_KEY_PARAMS) ) )
					throw new Exception("TCG key parameter structure is larger than expected");
				// Get structure
				if ( !Win32CryptoApi.CryptGetProvParam(tcgCspHandle, TcgKeyParameters.PP_TCG_KEYPARAM, ref rkp, ref size, dwFlags) )
                {
                    lastError = Marshal.GetLastWin32Error();
                    if (TcgErrorCodes.LastErrorToTcgErrorCode(lastError, out com))
                        throw com;
                    else
                        throw new CryptographicException(lastError);
                }
				return new TcgKeyParameters(rkp);

			}

			// Reached only when the size query itself fails.
			lastError = Marshal.GetLastWin32Error();
			if (TcgErrorCodes.LastErrorToTcgErrorCode(lastError, out com))
			{
				throw com;
			}
			else
			{
                throw new CryptographicException(lastError);
			}
		}

		internal void SetProvParam(TcgKeyParameters tcgParams, int dwFlags)
		{
			RSA_KEY_PARAMS rkp = tcgParams.ProvParams;

			if(!Win32CryptoApi.CryptSetProvParam(tcgCspHandle, TcgKeyParameters.PP_TCG_KEYPARAM,  ref rkp,dwFlags))
			{
                lastError = Marshal.GetLastWin32Error();

                COMException com = null;
                if (TcgErrorCodes.LastErrorToTcgErrorCode(lastError, out com))
                    throw com;
                else
                    throw new CryptographicException(lastError);
            }
		}

		internal void GenKey()
		{
			// AT_KEYEXCHANGE, 1024 bit key length in the upper word
			GenKey(1, 0x04000000);
		}

		/// <summary>
		/// The new handle lands in tcgCurKeyHandle for DestroyKey to free later; for the default
		/// 0x04000000, the upper 16 bits are 0x0400, which is 1024.
		/// </summary>
		internal void GenKey(int algID, int dwFlags)
		{
			COMException com = null;

			if (!Win32CryptoApi.CryptGenKey(this.tcgCspHandle, algID, dwFlags,out this.tcgCurKeyHandle))
			{
				lastError = Marshal.GetLastWin32Error();
				if (TcgErrorCodes.LastErrorToTcgErrorCode(lastError, out com))
                    throw com;
                else
                    throw new CryptographicException(lastError);
			}

		}

		internal void DestroyKey()
		{
			if (tcgCurKeyHandle != System.IntPtr.Zero)
			{
				Win32CryptoApi.CryptDestroyKey(tcgCurKeyHandle);
			    tcgCurKeyHandle = System.IntPtr.Zero;
			}
		}

		internal void ReleaseContext()
		{
			if (tcgCspHandle != System.IntPtr.Zero)
			{
				Win32CryptoApi.CryptReleaseContext(tcgCspHandle,0);
				tcgCspHandle = System.IntPtr.Zero;
			}

		}

		// members
		internal int lastError;
		/// <summary>
		/// IntPtr.Zero means no context is held, which ReleaseContext tests before calling
		/// CryptReleaseContext.
		/// </summary>
		internal IntPtr tcgCspHandle = IntPtr.Zero;
		internal IntPtr tcgCurKeyHandle = IntPtr.Zero;

		//CSP constants
		internal const int TYPE	= 1;
		/// <summary>
		/// NAME and TYPE choose which installed provider CryptAcquireContext opens.
		/// </summary>
		internal const string NAME = "Wave TCG Enabled CSP";


	} // class
}
