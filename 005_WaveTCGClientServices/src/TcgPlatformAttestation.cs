/*
 * Adds TPM identity-key creation and quoting to the inherited CSP class, using a new
 * CryptoManagerLib CryptoMgr2Class instance per call. GenerateIdentityKey creates the key and
 * loads it as a signature key. The keyName overload of Quote2 makes sure the named key is loaded,
 * then calls the overload that quotes with the loaded key's UUID and the inherited pcrs. Four
 * CryptoManager error codes map to this library's codes, other COMExceptions pass through
 * unchanged, and any other exception becomes E_UNSPECIFIED.
 */
using System;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using Wave.TCG.CSPHelper;

using Microsoft.Win32;

namespace Wave.TCG.ClientServices
{
    [GuidAttribute("5AA9F2FA-0027-41c5-B0E3-BF46CFFC60F9"),
    ClassInterface(ClassInterfaceType.None)]
    public class TcgPlatformAttestation : TcgCryptoServiceProvider, ITcgPlatformAttestation
    {
		#region P-AIK support
		/// <summary>
		/// Passes null for both the CA modulus and the name, so the key is loaded under the name
		/// the wrapper returns.
		/// </summary>
		public string GenerateIdentityKey(string TPMOwnerPassword)
		{
			return GenerateIdentityKey(TPMOwnerPassword, null, null);
		}

		public string GenerateIdentityKey(string TPMOwnerPassword, byte[] CAPubKeyModulus, string keyName)
		{
			try
			{
				CryptoManagerLib.CryptoMgr2Class cppWrapper = new CryptoManagerLib.CryptoMgr2Class();

				string intKeyName = cppWrapper.GenerateKey(TPMOwnerPassword, CAPubKeyModulus, keyName);

				// The return value is always the wrapper's name, even when the caller's keyName is
				// the one that gets loaded.
				if (keyName == null)
				{
					this.LoadKey(intKeyName, KEY_SPEC.KEYSPEC_SIGNATURE);
				}
				else
				{
					this.LoadKey(keyName, KEY_SPEC.KEYSPEC_SIGNATURE);
				}

				return intKeyName;
			}		
			catch (COMException comException)
			{
				switch ((CryptoManagerLib.CRYPTO_MANAGER_ERRORS)(comException.ErrorCode))
				{
					case CryptoManagerLib.CRYPTO_MANAGER_ERRORS.E_KEY_AUTH_FAIL:
						throw new COMException("TCSP_KEY_AUTH_FAIL",
													   TCSP_KEY_AUTH_FAIL);

					case CryptoManagerLib.CRYPTO_MANAGER_ERRORS.E_POPUP_CANCEL:
						throw new COMException("E_CANCEL",
													   TcgErrorCodes.E_CANCEL);

					case CryptoManagerLib.CRYPTO_MANAGER_ERRORS.E_BAD_PARAMETER:
						throw new COMException("E_BAD_PARAMETER",
													   TcgErrorCodes.E_BAD_PARAMETER);

					case CryptoManagerLib.CRYPTO_MANAGER_ERRORS.E_TPM_INVALID_STATE:
						throw new COMException("E_TPM_INVALID_STATE",
													   TcgErrorCodes.E_TPM_INVALID_STATE);
				}
				// A bare throw passes unmapped COMExceptions on unchanged. Exceptions thrown
				// inside this catch are not caught by the catch below.
				throw;
			}
			catch (Exception e)
			{
				if (e.Message != String.Empty)
				{
					throw new COMException(e.Message, TcgErrorCodes.E_UNSPECIFIED);
				}
				else
				{
					throw new COMException("E_UNSPECIFIED",
												   TcgErrorCodes.E_UNSPECIFIED);
				}
			}
		}

		public byte[] Quote2(string TPMOwnerPassword, byte[] xData, out byte[] tbqData, out byte[] composite, out byte[] versionInfo)
		{
			// xData must be at least 20 bytes; longer input is passed on as is.
			if (xData == null || xData.Length < 20)
			{
				throw new COMException("E_BAD_PARAMETER",
											   TcgErrorCodes.E_BAD_PARAMETER);
			}

			if (!this.IsKeyLoaded())
			{
				throw new COMException("E_KEY_NOT_LOADED",
											   TcgErrorCodes.E_KEY_NOT_LOADED);
			}

			try
			{
				CryptoManagerLib.CryptoMgr2Class cppWrapper = new CryptoManagerLib.CryptoMgr2Class();

				// Each character of the UUID string is cast to one byte, so a 36-character string
				// yields 36 bytes.
				string uuidStr = this.UUID.ToString();
				byte[] KeyUuid = new byte[uuidStr.Length];
				for (int i = 0; i < uuidStr.Length; i++)
				{
					KeyUuid[i] = (byte)(uuidStr[i]);
				}

				byte[] quote;
				cppWrapper.Quote2(
					TPMOwnerPassword,
					KeyUuid,
					xData,
					this.pcrs,
					out tbqData,
					out quote,
					out composite,
					out versionInfo);

				return quote;
			}
			catch (COMException comException)
			{
				switch ((CryptoManagerLib.CRYPTO_MANAGER_ERRORS)(comException.ErrorCode))
				{
					case CryptoManagerLib.CRYPTO_MANAGER_ERRORS.E_KEY_AUTH_FAIL:
						throw new COMException("TCSP_KEY_AUTH_FAIL",
													   TCSP_KEY_AUTH_FAIL);

					case CryptoManagerLib.CRYPTO_MANAGER_ERRORS.E_POPUP_CANCEL:
						throw new COMException("E_CANCEL",
													   TcgErrorCodes.E_CANCEL);

					case CryptoManagerLib.CRYPTO_MANAGER_ERRORS.E_BAD_PARAMETER:
						throw new COMException("E_BAD_PARAMETER",
													   TcgErrorCodes.E_BAD_PARAMETER);

					case CryptoManagerLib.CRYPTO_MANAGER_ERRORS.E_TPM_INVALID_STATE:
						throw new COMException("E_TPM_INVALID_STATE",
													   TcgErrorCodes.E_TPM_INVALID_STATE);
				}
				throw;
			}
			catch (Exception e)
			{
				if (e.Message != String.Empty)
				{
					throw new COMException(e.Message, TcgErrorCodes.E_UNSPECIFIED);
				}
				else
				{
					throw new COMException("E_UNSPECIFIED",
												   TcgErrorCodes.E_UNSPECIFIED);
				}
			}
		} // Quote2

		public byte[] Quote2(string TPMOwnerPassword, string keyName, byte[] xData,
								out byte[] tbqData, out byte[] composite, out byte[] versionInfo)
		{
			// An empty name is rejected before any key is loaded.
			if(keyName.Length == 0)
			{
				throw new COMException("E_BAD_PARAMETER",
											   TcgErrorCodes.E_BAD_PARAMETER);
			}

			// The named key is loaded when no key is loaded, or when CompareTo finds it differs
			// from Name; otherwise the loaded key is reused.
			if (!this.IsKeyLoaded())
			{
				this.LoadKey(keyName, KEY_SPEC.KEYSPEC_SIGNATURE);
			}
			else
			{
				if (keyName.CompareTo(this.Name) != 0)
				{
					this.LoadKey(keyName, KEY_SPEC.KEYSPEC_SIGNATURE);
				}
			}
			return Quote2(TPMOwnerPassword, xData, out tbqData, out composite, out versionInfo);
		}
		#endregion
	} // End of TcgPlatformAttestation

}
