/*
 * Generates a TPM-backed RSA key pair through the inherited icsp helper, then points the inherited
 * RSACryptoServiceProvider at the new container. GenerateKey packs the size and option bits into a
 * flags word and picks a key spec and schemes from the usage. It then checks the storage type,
 * acquires or opens the named container, pushes the parameters, generates the key and reads the
 * parameters back. Each failure is logged through TCGLog and thrown as a COMException. A container
 * this call created is deleted on a COM or crypto failure, and the finally block releases the icsp
 * context on every exit.
 */
using System;
using System.Web.Services.Protocols;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using Wave.TCG.CSPHelper;

namespace Wave.TCG.ClientServices
{
    [GuidAttribute("8d07fdf1-0b88-4bae-8eb5-941eca216f60"),
    ClassInterface(ClassInterfaceType.None)]
    public class TcgCryptoServiceProvider2 : TcgCryptoServiceProvider, ITcgCryptoServiceProvider2
    {
        // Methods

		// Parameters: 
		//		keyUsage:		USAGE_KEY_STANDARD, USAGE_KEY_SIGNING,
		//						USAGE_KEY_STORAGE, USAGE_KEY_BIND, USAGE_KEY_IDENTITY, USAGE_KEY_LEGACY
		//		storageType:	STORAGE_MACHINE, STORAGE_USER.
		//		migratable:		Allow key to be moved to other devices.
		//		passwordProtect	Protect the key with a password


        public void GenerateKey(string keyName, byte [] keyUuid, int keySize, int keyUsage, int storageType, bool migratable, bool passwordProtect)
        {
            // Set only when the first AcquireContext succeeds, so the cleanup paths delete a
            // container only if this call made it, never one that already existed.
            bool               createdContext = false;

            try
            {
                int flags = 0;
                int algID = 0;

                // Key size goes in the high 16 bits, bit 0 marks migratable and bit 1 password
                // protection. For example, 2048 with migratable and no password gives 2048 << 16 =
                // 0x08000000, then | 1 = 0x08000001.
                flags = keySize << 16;
                flags |= (migratable) ? 1 : 0;
                flags |= (passwordProtect) ? 2 : 0;

                // The UUID goes into the shared tcgKeyParams object that SetProvParam later sends
                // to the provider.
                this.tcgKeyParams.ProvParams.keyParams.rgbKeyUuid = keyUuid;

                // Signing and identity keys use KEYSPEC_SIGNATURE with no encryption scheme, and
                // the other usages use KEYSPEC_KEYEXCHANGE. Any unlisted usage value throws
                // E_BAD_PARAMETER.
                switch (keyUsage)
                {
                    case (int)KeyUsageType.USAGE_KEY_IDENTITY:
                        algID = KEY_SPEC.KEYSPEC_SIGNATURE;
                        this.tcgKeyParams.ProvParams.keyParams.encScheme = (int)EncryptionScheme.ES_NONE;
                        this.tcgKeyParams.ProvParams.keyParams.sigScheme = (int)SignatureScheme.SS_RSASSAPKCS1v15_DER;
                        // An identity key keeps its DER signature scheme but is stored as a
                        // signing key, because keyUsage is written into the parameters after the
                        // switch.
                        keyUsage = (int)KeyUsageType.USAGE_KEY_SIGNING;
                        break;
                    case (int)KeyUsageType.USAGE_KEY_SIGNING:
                        algID = KEY_SPEC.KEYSPEC_SIGNATURE;
                        this.tcgKeyParams.ProvParams.keyParams.encScheme = (int)EncryptionScheme.ES_NONE;
                        this.tcgKeyParams.ProvParams.keyParams.sigScheme = (int)SignatureScheme.SS_RSASSAPKCS1v15_SHA1;
                        break;
                    case (int)KeyUsageType.USAGE_KEY_STANDARD:
                        algID = KEY_SPEC.KEYSPEC_KEYEXCHANGE;
                        this.tcgKeyParams.ProvParams.keyParams.encScheme = (int)EncryptionScheme.ES_RSAESPKCSv15;
                        this.tcgKeyParams.ProvParams.keyParams.sigScheme = (int)SignatureScheme.SS_NONE;
                        break;
                    case (int)KeyUsageType.USAGE_KEY_STORAGE:
                    case (int)KeyUsageType.USAGE_KEY_BIND:
                        algID = KEY_SPEC.KEYSPEC_KEYEXCHANGE;
                        this.tcgKeyParams.ProvParams.keyParams.encScheme = (int)EncryptionScheme.ES_RSAESOAEP_SHA1_MGF1;
                        this.tcgKeyParams.ProvParams.keyParams.sigScheme = (int)SignatureScheme.SS_NONE;
                        // Storage and bind keys are accepted only at exactly 2048 bits. Other
                        // sizes throw before any container is touched, so the outer handler logs
                        // and rethrows without deleting anything.
                        if (keySize != 2048)
                        {
                            throw new COMException("E_BAD_PARAMETER", 
														   TcgErrorCodes.E_BAD_PARAMETER);
                        }
                        break;
                    case (int)KeyUsageType.USAGE_KEY_LEGACY:
                        algID = KEY_SPEC.KEYSPEC_KEYEXCHANGE;
                        this.tcgKeyParams.ProvParams.keyParams.encScheme = (int)EncryptionScheme.ES_RSAESPKCSv15;
                        this.tcgKeyParams.ProvParams.keyParams.sigScheme = (int)SignatureScheme.SS_RSASSAPKCS1v15_SHA1;
                        break;
                    default:
                        throw new COMException("E_BAD_PARAMETER",
													   TcgErrorCodes.E_BAD_PARAMETER);
                }

                this.tcgKeyParams.ProvParams.keyParams.keyUsage = keyUsage;

                // Validate storageType
                if (storageType != (int)StorageType.STORAGE_USER && storageType != (int)StorageType.STORAGE_MACHINE)
                {
                    throw new COMException("E_BAD_PARAMETER",
												   TcgErrorCodes.E_BAD_PARAMETER);
                }
                // The storage type also decides CRYPT_MACHINE_KEYSET in every AcquireContext below
                // and UseMachineKeyStore for the RSA provider.
                this.tcgKeyParams.ProvParams.keyParams.storageType = storageType;

                try
                {
                    int dwFlags = (int)CryptographicContextFlags.CRYPT_MSI_KEY_CONTAINER;
                    if (storageType == (int)StorageType.STORAGE_MACHINE)
                        dwFlags |= (int)CryptographicContextFlags.CRYPT_MACHINE_KEYSET;

                    // Errors other than E_KEY_EXISTS are rethrown, and a CryptographicException
                    // becomes TCSP_CRYPTO_ERROR. Both reach the outer COMException handler,
                    // because this try is nested inside the outer one.
                    this.icsp.AcquireContext(keyName, dwFlags);
                    createdContext = true;
                }
                catch (COMException comException)
                {
                    // if the container already exists, open it without creating a new one
                    if (comException.ErrorCode == TcgErrorCodes.E_KEY_EXISTS)
                    {
                        // On E_KEY_EXISTS the existing container is opened with CRYPT_NONE
                        // instead, and createdContext stays false.
                        int dwFlags = (int)CryptographicContextFlags.CRYPT_NONE;
                        if (storageType == (int)StorageType.STORAGE_MACHINE)
                            dwFlags |= (int)CryptographicContextFlags.CRYPT_MACHINE_KEYSET;

                        this.icsp.AcquireContext(keyName, dwFlags);
                    }
                    else
                    { throw comException; }
                }
                catch (CryptographicException cryptoException)
                {
                    // in case we go through here at some point
                    throw new COMException(cryptoException.Message, TCSP_CRYPTO_ERROR);
                }

                // SetProvParam must come before GenKey so the key is generated with the UUID,
                // schemes, usage and storage type set above. GetProvParam then replaces
                // tcgKeyParams with what the provider actually holds.
                this.icsp.SetProvParam(this.tcgKeyParams, algID);
                this.icsp.GenKey(algID, flags);

                // if the parameter struct gets messed with somewhere along the lines,
                // let's be certain that what we store is the defacto of what's in the tcs
                this.tcgKeyParams = this.icsp.GetProvParam(algID);
                this.icsp.DestroyKey();
                this.icsp.ReleaseContext();

                this.cspParams.KeyContainerName = keyName;
                if (storageType == (int)StorageType.STORAGE_MACHINE)
                {
                    this.cspParams.Flags = CspProviderFlags.UseMachineKeyStore;
                }
                else
                {
                    this.cspParams.Flags = CspProviderFlags.NoFlags;
                }
                // KeyNumber uses the same key spec passed to GenKey, so the RSA provider opens the
                // signature or exchange key just made in this container.
                this.cspParams.KeyNumber = algID;

                this.rsaCsp = new RSACryptoServiceProvider(this.cspParams);
                TCGLog.WriteLogEntry(TCGLogLevel.LOG_INFO, "Generated Key Pair: " + keyName + "\nkeySize= " + keySize.ToString(), 0);
            }
            catch (COMException comException)
            {
                // Parameter-check failures also arrive here; with createdContext still false they
                // are only logged and rethrown.
                TCGLog.WriteLogEntry(TCGLogLevel.LOG_ERROR, "TcgCryptoServiceProvider(GenerateKey): CryptographicException code(" +
                    comException.ErrorCode.ToString("X2") + "): " + comException.ToString(), 0);
                // if GenerateKey didn't work for some reason, we need to nuke the CSP container we created
                // lest ye have an unseable wasted key in your future
                try
                {
                    // Deletion reuses AcquireContext with CRYPT_DELETEKEYSET, adding the machine
                    // flag for machine storage so it targets the same keyset.
                    if (createdContext)
                    {
                        int dwFlags = (int)CryptographicContextFlags.CRYPT_DELETEKEYSET;
                        if (storageType == (int)StorageType.STORAGE_MACHINE)
                            dwFlags |= (int)CryptographicContextFlags.CRYPT_MACHINE_KEYSET;
                        this.icsp.AcquireContext(keyName, dwFlags);
                    }
                }
                catch
                {
                    // If deletion fails, this code replaces the original error, which then
                    // survives only in the log.
                    throw new COMException("TCSP_FAIL_DELETE_CONT",
												   TCSP_FAIL_DELETE_CONT);
                }
                throw comException;
            }
            catch (CryptographicException  e)
            {
                TCGLog.WriteLogEntry(TCGLogLevel.LOG_ERROR, "TcgCryptoServiceProvider(GenerateKey): CryptographicException code(" +
                    this.icsp.LastError.ToString("X2") + "): " + e.ToString(), 0);
                // cleanup on aisle eight... if GenerateKey didn't work for some reason, we need to nuke the CSP container we created
                // lest ye have an unseable wasted key in your future
                try
                {
                    if (createdContext)
                    {
                        int dwFlags = (int)CryptographicContextFlags.CRYPT_DELETEKEYSET;
                        if (storageType == (int)StorageType.STORAGE_MACHINE)
                            dwFlags |= (int)CryptographicContextFlags.CRYPT_MACHINE_KEYSET;
                        this.icsp.AcquireContext(keyName, dwFlags);
                    }
                }
                catch
                {
                    throw new COMException("TCSP_FAIL_DELETE_CONT",
												   TCSP_FAIL_DELETE_CONT);
                }
                // After the same cleanup, the crypto error is rethrown as a COMException carrying
                // TCSP_CRYPTO_ERROR.
                throw new COMException(e.Message, TCSP_CRYPTO_ERROR);
            }
            catch (Exception e)
            {
                TCGLog.WriteLogEntry(TCGLogLevel.LOG_ERROR, "TcgCryptoServiceProvider(GenerateKey): Caught unexpected exception: " + e.ToString(), 0);

                // Any other exception becomes E_UNSPECIFIED, keeping its message when it has one.
                // No container cleanup runs on this path.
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
            finally
            {
                // Runs on every exit, including after the ReleaseContext above on success.
                this.icsp.ReleaseContext();
            }
}

    } // End of TcgCryptoServiceProvider2

}
