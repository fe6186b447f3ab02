using System;
using System.Security.Cryptography;
using System.Runtime.InteropServices;

namespace Wave.TCG.ClientServices
{
	/// <summary>
	/// A key in a named container of the TCG enabled CSP: its TCG key parameters and the RSA
	/// provider opened on the same container, store and key number.
	/// </summary>
	[GuidAttribute("D0E00891-7EE9-4F12-9EB8-8ABF522085E2"),
	ClassInterface(ClassInterfaceType.None)]
	public class TcgCryptoServiceProvider
	{
		public const int TCSP_CRYPTO_ERROR		= -10030;
		public const int TCSP_FAIL_DELETE_CONT	= -10031;
		public const int TCSP_KEY_AUTH_FAIL		= -10032;

		// TPM_KEY_FLAGS bit the CSP sets in keyFlags for a migratable key
		internal const int TPM_MIGRATABLE = 0x00000002;

		internal InternalCryptoServiceProvider icsp = new InternalCryptoServiceProvider();
		internal TcgKeyParameters tcgKeyParams = new TcgKeyParameters();
		internal CspParameters cspParams = new CspParameters(InternalCryptoServiceProvider.TYPE, InternalCryptoServiceProvider.NAME);
		internal RSACryptoServiceProvider rsaCsp;
		// PCR selection bitmap for Quote2: PCRs 0-7, the platform's boot measurements
		internal byte[] pcrs = new byte[] { 0xFF, 0x00, 0x00 };

		/// <summary>
		/// default constructor called by COM; no key is loaded
		/// </summary>
		public TcgCryptoServiceProvider()
		{
		}

		/// <summary>
		/// Loads key keyNumber (1 exchange, 2 signature) of the named container, looked for in the
		/// machine store, then in the user store. A missing container throws COMException
		/// E_KEY_NOT_FOUND; a container without that key throws the CSP's CryptographicException.
		/// </summary>
		public void LoadKey(string keyName, int keyNumber)
		{
			CspParameters keyCspParams = new CspParameters(InternalCryptoServiceProvider.TYPE, InternalCryptoServiceProvider.NAME, keyName);
			keyCspParams.KeyNumber = keyNumber;
			keyCspParams.Flags = CspProviderFlags.UseMachineKeyStore;
			try
			{
				try
				{
					this.icsp.AcquireContext(keyName, (int)CryptographicContextFlags.CRYPT_MACHINE_KEYSET);
				}
				catch (COMException comException)
				{
					if (comException.ErrorCode != TcgErrorCodes.E_KEY_NOT_FOUND)
						throw;
					this.icsp.AcquireContext(keyName, (int)CryptographicContextFlags.CRYPT_NONE);
					keyCspParams.Flags = CspProviderFlags.NoFlags;
				}
				TcgKeyParameters keyParams = this.icsp.GetProvParam(keyNumber);

				// The RSA key pair is kept by the RSA provider under the same container; it is
				// made with the key length of the TCG parameters when first used.
				this.rsaCsp = new RSACryptoServiceProvider(keyParams.ProvParams.keyParams.keyLength, keyCspParams);
				this.tcgKeyParams = keyParams;
				this.cspParams = keyCspParams;
			}
			finally
			{
				this.icsp.ReleaseContext();
			}
		}

		public bool IsKeyLoaded()
		{
			return this.rsaCsp != null;
		}

		public Guid UUID
		{
			get{return this.tcgKeyParams.UUID;}
		}

		public string Name
		{
			get{return this.cspParams.KeyContainerName;}
		}

		public int KeyNumber
		{
			get{return this.cspParams.KeyNumber;}
		}

		public bool Migratory
		{
			get{return (this.tcgKeyParams.ProvParams.keyParams.keyFlags & TPM_MIGRATABLE) != 0;}
		}
	}
}
