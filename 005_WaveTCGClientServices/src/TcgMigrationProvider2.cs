/*
 * Backs up and restores a single TPM-protected key as an XML string, using the inherited migration
 * manager and its own key manager. Backup checks the key number and TPM state, then loads the key
 * through the crypto provider. It finds the matching entry in the trusted key collection by
 * container name and UUID, and packs the current SRK public key, application data, parent UUID,
 * UUID, storage type and blob into a KeyData document. Restore parses that document and refuses it
 * unless its SRK matches the current one. It then either registers the key or, if the UUID already
 * exists with the same blob, only rewrites its application data. Exceptions raised inside each
 * method's main try block leave as COMExceptions, with codes chosen by a shared mapping switch.
 */
using System;
using System.Configuration.Install;
using System.Security;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using System.Xml;
using Microsoft.Win32;

namespace Wave.TCG.ClientServices
{
    /// <summary>
    /// TcgMigrationProvider2 the Component Services Component for migration
    /// </summary>
    [Guid("A9AF6645-B1AD-4df4-8CF1-7E29FC8A3596")]
    [ClassInterface(ClassInterfaceType.None)]
    public class TcgMigrationProvider2 : TcgMigrationProvider, ITcgMigrationProvider2
    {
        /// <summary>
        /// These are the provider codes this class puts on the COMExceptions it throws; the catch
        /// blocks choose among them and the inherited TM_ codes.
        /// </summary>
        private const int E_KEY_NOT_LOADED = -10053;
        private const int E_KEY_MIGRATION_FAILED = -10054;
        private const int E_KEY_MGMT_PERMISSION_DENIED = -10055;
        private const int E_KEY_MGMT_INVALID_PASSWORD = -10057;
        private const int E_TPM_INVALID_STATE = -10058;

        /// <summary>
        /// The key manager is created once per instance; Backup reads application data and blobs
        /// through it, and Restore writes them back.
        /// </summary>
        protected MigrationManager.CKeyManagerClass keyMgr;

        public TcgMigrationProvider2() : base()
        {
            keyMgr = new MigrationManager.CKeyManagerClass();
        }

        #region ITcgMigrationProvider2 Members

        /// <summary>
        /// Backup - Backs up a key
        /// </summary>
        /// <param name="keyName">Name of the key file.</param>
        /// <param name="keyNumber">Encryption (1) / Signing (2).</param>
        /// <param name="keyData">[out] Key file data.</param>
        public void Backup(String keyName, int keyNumber, out String keyData)
        {
            String errMsg;
            // keyData stays empty if no trusted key matches the loaded key, and in that case
            // Backup returns normally without raising an error.
            keyData = "";
            try
            {
                // Only 1 and 2 are accepted. Any other value raises a plain Exception, which the
                // last outer catch turns into E_KEY_MIGRATION_FAILED.
                if ((keyNumber != 1) && (keyNumber != 2))
                {
                    errMsg = "Invalid key number: key number should be either AT_KEYEXCHANGE(1) or AT_SIGNATURE(2).";
                    TCGLog.WriteLogEntry(TCGLogLevel.LOG_ERROR, "TcgMigrationProvider2(Backup): Caught exception:" + errMsg);

                    throw new System.Exception(errMsg);
                }

                TcgAdministration adminInstance = new TcgAdministration();
                // The TPM must be enabled, owned and activated. This throw is inside the outer
                // try, so its code passes through the mapping switch below. It is kept only if
                // TcgErrorCodes.IsTcgErrorCode accepts it, and otherwise becomes
                // E_KEY_MIGRATION_FAILED.
                if ((!adminInstance.TpmEnabled) || (!adminInstance.TpmOwned) || (!adminInstance.TpmActivated))
                {
                    throw new COMException("E_TPM_INVALID_STATE", E_TPM_INVALID_STATE);
                }

                TcgCryptoServiceProvider cspInstance = null;
                // Errors from creating the provider or loading the key are logged and rethrown as
                // the same exception, so a CryptographicException still reaches the outer handler
                // and becomes TM_CRYPTO_ERROR.
                try
                {
                    cspInstance = new TcgCryptoServiceProvider();
                    cspInstance.LoadKey(keyName, keyNumber);
                }
                catch (CryptographicException cryptEx)
                {
                    TCGLog.WriteLogEntry(TCGLogLevel.LOG_ERROR, "TcgMigrationProvider2(Backup): CryptographicException: " + cryptEx.ToString());
                    throw cryptEx;
                }
                catch (System.Exception exp)
                {
                    TCGLog.WriteLogEntry(TCGLogLevel.LOG_ERROR, "TcgMigrationProvider2(Backup): Caught exception:" + exp.StackTrace);
                    throw exp;
                }

                if (!cspInstance.IsKeyLoaded())
                {
                    errMsg = "CSP is not initialized with a key.";
                    TCGLog.WriteLogEntry(TCGLogLevel.LOG_ERROR, "TcgMigrationProvider2(Backup): Caught exception:" + errMsg);

                    // Like the TPM state error, E_KEY_NOT_LOADED survives only if the mapping
                    // switch's default branch accepts it as a TCG error code.
                    throw new COMException("E_KEY_NOT_LOADED", E_KEY_NOT_LOADED);
                }

                try
                {
                    MigrationManager.ITrustedKeyCollection collection = migrMgr.GetTrustedKeyCollection();

                    MigrationManager.ITrustedKeyEnum enumerator = collection.Enum();
                    MigrationManager.CTrustedKey trustedKey;

                    Int32 count = collection.Count;

                    // Builds a GUID whose 16 bytes are all zero except the last, which is 1, and
                    // looks it up as the SRK entry. Its public key goes into the backup so that
                    // Restore can compare it with the SRK present at restore time.
                    Byte[] b = new Byte[16];
                    b[15] = 1;
                    Guid uuidOfSRK = new Guid(b);

                    MigrationManager.CTrustedKey srkKey = (MigrationManager.CTrustedKey)collection.Find(uuidOfSRK.ToString());

                    // The loop takes one Next per pass, in step with the collection count, and
                    // stops at the first key whose container name matches the provider's. That
                    // key's UUID must also equal the provider's UUID in upper case. The comparison
                    // is an exact string match, so a stored UUID in lower case or in another
                    // format is not found.
                    for (int i = 0; i < collection.Count; i++)
                    {

                        trustedKey = (MigrationManager.CTrustedKey)enumerator.Next();
                        if (cspInstance.Name == trustedKey.ContainerName)
                        {

                            //If the container name matches, verify the uuid
                            String uuid;
                            uuid = cspInstance.UUID.ToString().ToUpper();
                            if (uuid == trustedKey.UUID)
                            {

                                //We have a matching key in the trustedkeycollection
                                String srkPubB64;
                                srkPubB64 = srkKey.B64ASN1EncodedPublicKey;

                                String appData;
                                // Stored application data is parsed as XML after surrounding CR
                                // and LF characters are trimmed. Only the root element's CLSID
                                // attribute and its inner text are carried into the backup.
                                appData = keyMgr.GetApplicationData(trustedKey.UUID);
                                String trimSet = "\r\n";
                                appData = appData.Trim(trimSet.ToCharArray());
                                XmlDocument doc = new XmlDocument();
                                // With a null XmlResolver the parser does not fetch external DTDs
                                // or entities referenced by the stored data.
                                doc.XmlResolver = null;
                                doc.LoadXml(appData);
                                String clsid = doc.DocumentElement.GetAttribute("CLSID");
                                String appDataQW = doc.DocumentElement.InnerText;
                                String parentUUID = trustedKey.ParentUuid;
                                String uuidKey = trustedKey.UUID;
                                String storageType = trustedKey.StorageType.ToString();
                                String blob = keyMgr.GetBlobFromTrustedKey(trustedKey);

                                XmlDocument docKeyData = new XmlDocument();

                                // The output is a KeyData root with six children: SrkPub,
                                // ApplicationData with a CLSID attribute, ParentUuid, Uuid,
                                // StorageType and Blob. Restore finds them by name, so their order
                                // is not relied on.
                                XmlNode nodeKeyData = docKeyData.CreateNode(XmlNodeType.Element, "KeyData", "");
                                nodeKeyData = docKeyData.AppendChild(nodeKeyData);

                                XmlElement element = docKeyData.CreateElement("SrkPub");
                                element.InnerText = srkPubB64;
                                nodeKeyData.AppendChild(element);

                                element = docKeyData.CreateElement("ApplicationData");
                                element.SetAttribute("CLSID", clsid);
                                element.InnerText = appDataQW;
                                nodeKeyData.AppendChild(element);

                                element = docKeyData.CreateElement("ParentUuid");
                                element.InnerText = parentUUID;
                                nodeKeyData.AppendChild(element);

                                element = docKeyData.CreateElement("Uuid");
                                element.InnerText = uuidKey;
                                nodeKeyData.AppendChild(element);

                                element = docKeyData.CreateElement("StorageType");
                                element.InnerText = storageType;
                                nodeKeyData.AppendChild(element);

                                element = docKeyData.CreateElement("Blob");
                                element.InnerText = blob;
                                nodeKeyData.AppendChild(element);


                                // No declaration was added, so InnerXml gives just the element
                                // markup, for example <KeyData><SrkPub>...</SrkPub>...</KeyData>.
                                keyData = docKeyData.InnerXml;

                                break;
                            }
                        }

                    }
                }
                catch (System.Exception exp)
                {
                    // This inner catch only logs the message and rethrows; the outer catches
                    // decide the final code.
                    TCGLog.WriteLogEntry(TCGLogLevel.LOG_ERROR, "TcgMigrationProvider2(Backup): Caught exception:" + exp.Message);
                    throw exp;
                }

            }
            catch (COMException comExp)
            {
                // Translates known COM error codes from the key management layer into provider
                // codes. Two codes map to permission denied, two to TM_MIGRATION_ERROR, one to
                // TM_DELEGATION_ERROR, two to TM_FAIL_GET_USER_ACCOUNT_DETAILS and one to invalid
                // password. Any other code passes through if TcgErrorCodes recognises it and
                // otherwise collapses to E_KEY_MIGRATION_FAILED. The original message is kept in
                // every case.
                int hr = E_KEY_MIGRATION_FAILED;

                switch (comExp.ErrorCode)
                {
                    case unchecked((int)0x80040300):
                    case unchecked((int)0x80040700):
                        hr = E_KEY_MGMT_PERMISSION_DENIED;
                        break;
                    case unchecked((int)0x80040301):
                    case unchecked((int)0x8004030A):
                        hr = TM_MIGRATION_ERROR;
                        break;
                    case unchecked((int)0x80040701):
                        hr = TM_DELEGATION_ERROR;
                        break;
                    case unchecked((int)0x80040712):
                    case unchecked((int)0x80040713):
                        hr = TM_FAIL_GET_USER_ACCOUNT_DETAILS;
                        break;
                    case unchecked((int)0x80070056):
                        hr = E_KEY_MGMT_INVALID_PASSWORD;
                        break;
                    default:
                        if (TcgErrorCodes.IsTcgErrorCode(comExp.ErrorCode))
                            hr = comExp.ErrorCode;
                        else hr = E_KEY_MIGRATION_FAILED;
                        break;
                }

                throw new COMException(comExp.Message, hr);
            }
            catch (CryptographicException cryptEx)
            {
                // Cryptographic failures, including the ones rethrown from LoadKey, all become
                // TM_CRYPTO_ERROR.
                throw new COMException(cryptEx.Message, TM_CRYPTO_ERROR);
            }
            catch (System.Exception exp)
            {
                // Any other exception keeps only its message and gets E_KEY_MIGRATION_FAILED.
                throw new System.Runtime.InteropServices.COMException(exp.Message, E_KEY_MIGRATION_FAILED);
            }
        }

        /// <summary>
        /// keyData is expected in the KeyData form that Backup produces.
        /// </summary>
        public void Restore(String keyData)
        {
            TcgAdministration adminInstance = new TcgAdministration();
            // Unlike in Backup, this TPM check sits before the try, so E_TPM_INVALID_STATE reaches
            // the caller without passing through the mapping switch.
            if ((!adminInstance.TpmEnabled) || (!adminInstance.TpmOwned) || (!adminInstance.TpmActivated))
            {
                TCGLog.WriteLogEntry(TCGLogLevel.LOG_ERROR, "TcgMigrationProvider2(Restore): TPM state is invalid.");

                throw new COMException("E_TPM_INVALID_STATE", E_TPM_INVALID_STATE);
            }

            // Every field defaults to an empty string, so a child element missing from keyData
            // leaves its value empty instead of stopping the parse.
            String srkPubB64 = "";
            String appData = "";
            String parentUUID = "";
            String uuidKey = "";
            String storageType = "";
            String blob = "";

            try
            {

                XmlDocument doc = new XmlDocument();
                doc.XmlResolver = null;
                doc.LoadXml(keyData);

                // Children of the document's first node are matched by element name. Unknown
                // children are ignored, and when a name repeats, the last one seen wins.
                XmlNode rootNode = doc.FirstChild;
                if (rootNode.HasChildNodes)
                {
                    for (int i = 0; i < rootNode.ChildNodes.Count; i++)
                    {
                        if (rootNode.ChildNodes[i].Name == "SrkPub")
                        {
                            srkPubB64 = rootNode.ChildNodes[i].InnerText;
                        }
                        else if (rootNode.ChildNodes[i].Name == "ApplicationData")
                        {
                            // ApplicationData is taken as OuterXml, so PutApplicationData stores
                            // the element itself with its CLSID attribute, not just its text.
                            appData = rootNode.ChildNodes[i].OuterXml;
                        }
                        else if (rootNode.ChildNodes[i].Name == "ParentUuid")
                        {
                            parentUUID = rootNode.ChildNodes[i].InnerText;
                        }
                        else if (rootNode.ChildNodes[i].Name == "Uuid")
                        {
                            uuidKey = rootNode.ChildNodes[i].InnerText;
                        }
                        else if (rootNode.ChildNodes[i].Name == "StorageType")
                        {
                            storageType = rootNode.ChildNodes[i].InnerText;
                        }
                        else if (rootNode.ChildNodes[i].Name == "Blob")
                        {
                            blob = rootNode.ChildNodes[i].InnerText;
                        }

                    }
                }




                MigrationManager.ITrustedKeyCollection collection = migrMgr.GetTrustedKeyCollection();

                Byte[] b = new Byte[16];
                b[15] = 1;
                Guid uuidOfSRK = new Guid(b);

                // This is the same SRK lookup as in Backup. The backup is rejected unless its
                // SrkPub string exactly equals the current SRK public key, so data backed up under
                // a different SRK cannot be restored.
                MigrationManager.CTrustedKey srkKey = (MigrationManager.CTrustedKey)collection.Find(uuidOfSRK.ToString());
                String srkPubB64Curr;
                srkPubB64Curr = srkKey.B64ASN1EncodedPublicKey;


                if (srkPubB64 != srkPubB64Curr)
                {
                    String errMsg = "Failed to restore the key: The SRK in the data to be restored does not match the current SRK.";
                    TCGLog.WriteLogEntry(TCGLogLevel.LOG_ERROR, "TcgMigrationProvider2(Restore): Caught exception:" + errMsg);

                    throw new System.Exception(errMsg);
                }
                else
                {
                    MigrationManager.CTrustedKey trustedKeyExisting;

                    // A key already stored under the same UUID is accepted only when its blob is
                    // identical, and then only its application data is rewritten. A different blob
                    // under that UUID is refused.
                    trustedKeyExisting = (MigrationManager.CTrustedKey)collection.Find(uuidKey.ToString());

                    if (trustedKeyExisting != null)
                    {

                        String blobExisting = keyMgr.GetBlobFromTrustedKey(trustedKeyExisting);
                        if (blob == blobExisting)
                        {
                            keyMgr.PutApplicationData(uuidKey, appData);
                        }
                        else
                        {
                            String errMsg = "Failed to restore the key: There exists a key with the same UUID.";
                            TCGLog.WriteLogEntry(TCGLogLevel.LOG_ERROR, "TcgMigrationProvider2(Restore): Caught exception:" + errMsg);

                            throw new System.Exception(errMsg);
                        }
                    }
                    else
                    {
                        // For a new UUID, the application data is stored first, and then the blob
                        // is registered with the given storage type and parent UUID.
                        keyMgr.PutApplicationData(uuidKey, appData);
                        keyMgr.PutBlobToTrustedKey(uuidKey, storageType, blob, parentUUID);
                    }
                }



            }
            catch (COMException comExp)
            {
                // This is the same code mapping as in Backup, applied to COM failures raised while
                // restoring.
                int hr = E_KEY_MIGRATION_FAILED;

                switch (comExp.ErrorCode)
                {
                    case unchecked((int)0x80040300):
                    case unchecked((int)0x80040700):
                        hr = E_KEY_MGMT_PERMISSION_DENIED;
                        break;
                    case unchecked((int)0x80040301):
                    case unchecked((int)0x8004030A):
                        hr = TM_MIGRATION_ERROR;
                        break;
                    case unchecked((int)0x80040701):
                        hr = TM_DELEGATION_ERROR;
                        break;
                    case unchecked((int)0x80040712):
                    case unchecked((int)0x80040713):
                        hr = TM_FAIL_GET_USER_ACCOUNT_DETAILS;
                        break;
                    case unchecked((int)0x80070056):
                        hr = E_KEY_MGMT_INVALID_PASSWORD;
                        break;
                    default:
                        if (TcgErrorCodes.IsTcgErrorCode(comExp.ErrorCode))
                            hr = comExp.ErrorCode;
                        else hr = E_KEY_MIGRATION_FAILED;
                        break;
                }

                throw new COMException(comExp.Message, hr);
            }
            catch (CryptographicException cryptEx)
            {
                // Cryptographic failures during restore become TM_CRYPTO_ERROR.
                throw new COMException(cryptEx.Message, TM_CRYPTO_ERROR);
            }
            catch (System.Exception exp)
            {
                // General failures here are logged with their stack trace before becoming
                // E_KEY_MIGRATION_FAILED. This includes the XML parse errors and the SRK mismatch
                // and duplicate-UUID errors thrown above.
                TCGLog.WriteLogEntry(TCGLogLevel.LOG_ERROR, "TcgMigrationProvider2(Restore): Caught exception:" + exp.StackTrace);

                throw new System.Runtime.InteropServices.COMException(exp.Message, E_KEY_MIGRATION_FAILED);
            }
        }

        #endregion
    }
}
