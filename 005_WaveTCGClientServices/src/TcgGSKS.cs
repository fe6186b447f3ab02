/*
 * Creates TPM attestation identity keys (AIKs), deletes them, and certifies other TPM keys with an
 * AIK to produce base64 SKAE data; every public call returns an int code where 0 means success.
 * AIK creation first finds the privacy CA from a registry URL and fetches its certificate, either
 * over HTTP or through the cert web service. It then builds an enrollment request with a COM
 * enrollment object, submits it, turns the CA response into a certificate and adds that to the
 * LocalMachine "My" store. The SKAE entry points check their arguments and resolve key IDs from
 * container names through GetKeyID. They then call CertifyAndGenerate, which finds the AIK's
 * container and matching certificate and asks a COM PKI service to certify the key and build the
 * SKAE. The constructor reads the web-service URL and the CA-certificate folder once into fields,
 * and Dispose releases the enrollment object left by the last AIK creation.
 */
using System;
using System.Text;
using System.Net;
using System.IO;
using System.Windows.Forms;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using System.DirectoryServices;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Configuration.Install;
using System.Web.Services;
using Microsoft.Win32;
using CertKeyManager;
using Wave.TCG.CSPHelper;
using Wave.TCG.ClientServices;


namespace Wave.TCG.ClientServices
{
    /// <summary>
    /// Fixes the class's COM identity; COM clients bound to this Guid stop finding the class if it
    /// is changed.
    /// </summary>
    [System.Runtime.InteropServices.Guid("131C44F8-86A7-4072-9BD3-B0F0A6B2C917")]
    public sealed class TcgGSKS : ITcgGSKS, IDisposable
    {
        /// <summary>
        /// Event source name passed to each EventLog.WriteEntry call in this class, for both AIK
        /// success and failure entries and for CA access failures.
        /// </summary>
        private const string WavePlatformSource = "Wave Platform Security";

        /// <summary>
        /// Registry value under the policies key that holds the base URL of the cert web service;
        /// the constructor appends "/WvCertReq.asmx" to it.
        /// </summary>
        private const string REGISTRY_CERT_SERVICE_VALUE = "WvCertServiceLocation";
        /// <summary>
        /// Relative path under HKEY_LOCAL_MACHINE, read both by the constructor and by GetPCAInfo
        /// on every AIK creation.
        /// </summary>
        private const string REGISTRY_POLICIES_LOC = @"SOFTWARE\Policies\Wave Systems Corp\Common\";
        /// <summary>
        /// Registry value holding the privacy CA base URL; GetPCAInfo appends CA_URL_EXT and
        /// CA_URL_PUBCERT_EXT to it and takes the host name from its third '/'-separated part.
        /// </summary>
        private const string REGISTRY_PCA_URL = "pcaURL";
        /// <summary>
        /// File name, directly under m_WSKSCertStoreLocation, into which StoreCACert writes the CA
        /// certificate.
        /// </summary>
        private const string PCA_CERT_FILE = "EPCA.dat";
        /// <summary>
        /// Starts and ends with a backslash, so it can be appended straight to the
        /// CommonApplicationData folder and PCA_CERT_FILE can be appended straight after it.
        /// </summary>
        private const string WSKS_PCA_CERT_PATH = @"\Wave Systems Corp\ERAS\";

        /// <summary>
        /// Suffix for the URL from which the CA's public certificate is requested.
        /// </summary>
        private const string CA_URL_PUBCERT_EXT = "/Request/CACert.asp";
        /// <summary>
        /// Suffix for the URL that GetPCAInfo stores as CA.URL, the address the AIK request goes
        /// to.
        /// </summary>
        private const string CA_URL_EXT = "/Request/IdCertServer.asp";
        /// <summary>
        /// Provider that holds AIK containers: _CreateAIKEx probes it, DeleteAIK deletes from it,
        /// and CertifyAndGenerate looks AIKs up in it.
        /// </summary>
        private const string WAVE_CSP_NAME = "Wave TCG Enabled CSP";
        private const string WAVE_STRONG_CSP_NAME = "Wave TCG-Enabled Strong Authentication CSP";
        /// <summary>
        /// When GetKeyID is given this provider it opens it with PROV_RSA_SCHANNEL instead of
        /// PROV_RSA_FULL.
        /// </summary>
        private const string WAVE_SSL_CSP_NAME = "Wave TCG Enabled SChannel CSP";

        /// <summary>
        /// The two KSP names are accepted only by CertifyAndGenerateSKAECNG, which maps each one to
        /// its CSP counterpart before reading the key ID through CAPI.
        /// </summary>
        private const string WAVE_KSP_NAME = "Wave TCG Enabled KSP";
        private const string WAVE_STRONG_KSP_NAME = "Wave TCG-Enabled Strong Authentication KSP";	

        /// <summary>
        /// CertifyAndGenerate treats a certificate as an AIK candidate only when the formatted
        /// subject alternative name text contains this string.
        /// </summary>
        private const string AIK_LABEL_OID = "2.23.133.2.15";
        private const string SUBJECT_ALT_NAME_OID = "2.5.29.17";

        /// <summary>
        /// CryptAcquireContext flag that selects the machine key set; CRYPT_KEY_USER (0) selects
        /// the current user's key set.
        /// </summary>
        private const int CRYPT_KEY_MACHINE = 0x00000020;
        private const int CRYPT_KEY_USER = 0x00000000;
        /// <summary>
        /// Encoding flags; only X509_ASN_ENCODING is passed to CryptDecodeObject in this class.
        /// </summary>
        private const uint X509_ASN_ENCODING = 0x00000001;
        private const uint PKCS_7_ASN_ENCODING = 0x00010000;
        /// <summary>
        /// Structure type passed to CryptDecodeObject so that a certificate's public key is decoded
        /// into a CAPI public-key blob.
        /// </summary>
        private const uint RSA_CSP_PUBLICKEYBLOB = 19;
        private const uint ENCODING_TYPE = (X509_ASN_ENCODING | PKCS_7_ASN_ENCODING);

        private const int PROV_RSA_FULL = 1;
        private const int PROV_RSA_SCHANNEL = 12;
        /// <summary>
        /// Combined with CRYPT_KEY_MACHINE in DeleteAIK so that CryptAcquireContext removes the
        /// machine container instead of opening it.
        /// </summary>
        private const int CRYPT_DELETEKEYSET = 0x00000010;
        /// <summary>
        /// Capacity of the StringBuilder, and the initial buffer length in bytes, used when
        /// DeleteAIK reads the container name.
        /// </summary>
        private const int MAX_CONTAINER_NAME_LEN = 256;
        /// <summary>
        /// Flag passed to CryptFindCertificateKeyProvInfo in _CreateAIKEx when linking the new AIK
        /// certificate to its private key.
        /// </summary>
        private const uint CRYPT_FIND_MACHINE_KEYSET_FLAG = 0x00000002;
        /// <summary>
        /// Key parameter that GetKeyID reads to get the bytes it turns into a key UUID string.
        /// </summary>
        private const uint KP_KEY_ID = 0x00000102;

        /// <summary>
        /// Stays null when the policies key exists but has no service value, and is empty when the
        /// key is missing; it is read only when m_WvServiceExists is true.
        /// </summary>
        private String m_WvCertWebService_URL;
        /// <summary>
        /// CA-certificate folder computed once in the constructor; it always ends in a backslash.
        /// </summary>
        private String m_WSKSCertStoreLocation;

        /// <summary>
        /// Each _CreateAIKEx call assigns a new enrollment object here, and Dispose releases
        /// whichever one is held at that time.
        /// </summary>
        private CertKeyManager.CAIKCEnrollClass m_aikEnrollObj = null;

        /// <summary>
        /// True only when the registry named a cert web service; GetPCAInfo then fetches the CA
        /// certificate through that service instead of by a direct HTTP POST.
        /// </summary>
        private Boolean m_WvServiceExists = false;

        /// <summary>
        /// Makes Dispose run its release step at most once per instance.
        /// </summary>
        private Boolean m_disposed = false;

        /// <summary>
        /// Reads registry and folder settings only here, so registry changes made after
        /// construction are not seen by this instance's GetPCAInfo service choice.
        /// </summary>
        public TcgGSKS()
        {
            RegistryKey HKLM = Registry.LocalMachine;

            // OpenSubKey returns null when the key does not exist, which leads to the empty-URL
            // branch.
            RegistryKey policiesKey = HKLM.OpenSubKey(REGISTRY_POLICIES_LOC);
            if (policiesKey != null)
            {               
                // get the URL for the WvCertService
                m_WvCertWebService_URL = (String)policiesKey.GetValue(REGISTRY_CERT_SERVICE_VALUE);
                // A missing value leaves the URL null and selects the direct HTTP path in
                // GetPCAInfo.
                if (m_WvCertWebService_URL == null)
                {
                    m_WvServiceExists = false;
                }
                else
                {
                    // For example, a stored base "B" becomes "B/WvCertReq.asmx", so the registry
                    // value must not end with a slash or the URL gets a double slash.
                    m_WvCertWebService_URL += "/WvCertReq.asmx";
                    m_WvServiceExists = true;
                }
                policiesKey.Close();
            }
            else
            {
                m_WvCertWebService_URL = "";
                m_WvServiceExists = false;
            }
            // Closes the HKEY_LOCAL_MACHINE root handle after the subkey has been read and closed.
            HKLM.Close();

            // Gives, for example, "<CommonApplicationData>\Wave Systems Corp\ERAS\", to which
            // StoreCACert appends PCA_CERT_FILE.
            m_WSKSCertStoreLocation =
                  System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData)
                + WSKS_PCA_CERT_PATH;
        }  

        /// <summary>
        /// Steps run in a fixed order: fill in defaults, probe for an existing container, check the
        /// owner auth, fetch the CA details and certificate, save the CA certificate, build and
        /// submit the request, turn the response into a certificate and add it to the store. Any
        /// uncaught exception becomes CREATE_AIK_REQUEST_FAIL, and 0 is returned only after the
        /// store accepts the certificate.
        /// </summary>
        int _CreateAIKEx(String TPMOwnerAuth,
                           String AIKName,
                           String AIKLabel,
                           String AIKPassword,
                           out String AIKCertificateB64)
        {
            // Set before anything can fail, so every non-zero return leaves the output as an empty
            // string.
            AIKCertificateB64 = "";
            byte[] requestBytes = null;
            byte[] rawCertBytes = null;
            byte[] certBytes = null;

            try
            {
                TCGLog.WriteLogEntry(TCGLogLevel.LOG_TRACE, "TcgGSKS._CreateAIKEx - Enter");

                // A null label throws here; the general catch below turns that into
                // CREATE_AIK_REQUEST_FAIL.
                if (AIKLabel.Length == 0)
                {
                    AIKLabel = "GSKS Identity Key";
                }

                // An empty name becomes "aik_" followed by a new 36-character Guid string, so
                // repeated calls with no name do not collide.
                if (AIKName.Length == 0)
                {
                    Guid guid = Guid.NewGuid();
                    AIKName = "aik_" + guid.ToString();
                }

                IntPtr hProv = IntPtr.Zero;
                int dwFlag = CRYPT_KEY_MACHINE;

                // Opening an existing container succeeds only if it already exists, so success
                // means the name is taken; this check runs before the owner-auth check, so a
                // duplicate is reported even when the owner auth is empty.
                Boolean succeeded = crypt32API.CryptAcquireContext(out hProv, AIKName, WAVE_CSP_NAME, PROV_RSA_FULL, dwFlag);
                if (succeeded == true)
                {
                    TCGLog.WriteLogEntry(TCGLogLevel.LOG_TRACE, "TcgGSKS._CreateAIKEx - Key specified already exists!");
                    // The handle was needed only for the existence probe and is released before
                    // returning.
                    crypt32API.CryptReleaseContext(hProv, 0);
                    return (int)CSP_ERROR_CODE.KEY_ALREADY_EXISTS;
                }

                if (TPMOwnerAuth.Length == 0)
                {
                    TCGLog.WriteLogEntry(TCGLogLevel.LOG_TRACE, "TcgGSKS._CreateAIKEx - OwnerAuth is required!");
                    return (int)CSP_ERROR_CODE.BAD_OWNER_AUTH;
                }

                CertAuthorityService CAInfo = new CertAuthorityService();
                // GetPCAInfo fills URL, CAPubURL, Hostname and Certificate on CAInfo; any non-zero
                // result becomes GET_CA_INFO_FAIL.
                if (0 != GetPCAInfo(CAInfo))
                {
                    TCGLog.WriteLogEntry(TCGLogLevel.LOG_TRACE, "TcgGSKS._CreateAIKEx - Can't get the Privacy CA info");
                    return (int)CA_SERVER_ERROR_CODE.GET_CA_INFO_FAIL;
                }
                // Writes the CA certificate to the data folder; its Boolean result is not read, so
                // enrollment goes on whether or not the write succeeded.
                StoreCACert( CAInfo.Certificate );

                m_aikEnrollObj = new CAIKCEnrollClass();

                TCGLog.WriteLogEntry(TCGLogLevel.LOG_TRACE, "TcgGSKS._CreateAIKEx - Now create AIK Request");
                // The enrollment object builds the request from the owner auth, label, password
                // and container name; an empty result is treated as failure.
                requestBytes = (byte[])m_aikEnrollObj.createAIKRequest(TPMOwnerAuth, AIKLabel, AIKPassword, AIKName);
                if (requestBytes.Length == 0)
                {
                    TCGLog.WriteLogEntry(TCGLogLevel.LOG_TRACE, "TcgGSKS._CreateAIKEx - Failed to create AIK request");
                    return (int)CA_SERVER_ERROR_CODE.CREATE_AIK_REQUEST_FAIL;
                }

                // A submit failure returns the same code as a request-building failure; only the
                // trace log entry carries retVal to tell the two apart.
                int retVal = CAInfo.SubmitCertRequest(requestBytes);
                if (retVal != 0)
                {
                    TCGLog.WriteLogEntry(TCGLogLevel.LOG_TRACE, "TcgGSKS._CreateAIKEx - Failed to Submit AIK Cert Request", retVal);
                    return (int)CA_SERVER_ERROR_CODE.CREATE_AIK_REQUEST_FAIL;
                }

                // The CA's raw reply is handed unchanged to the enrollment object in the next
                // step.
                CAInfo.GetResponse( out rawCertBytes );

                // The owner auth is needed again here, together with the CA reply, to obtain the
                // AIK certificate bytes.
                certBytes = (byte[])m_aikEnrollObj.getAIKCertificate(TPMOwnerAuth, rawCertBytes);

                // Bytes that do not parse as a certificate throw here, which the general catch
                // reports as CREATE_AIK_REQUEST_FAIL.
                X509Certificate2 cert = new X509Certificate2(certBytes);

                TCGLog.WriteLogEntry(TCGLogLevel.LOG_TRACE, "TcgGSKS._CreateAIKEx - Got AIKCert Serial: " + cert.SerialNumber);

                IntPtr ppvData = IntPtr.Zero;
                IntPtr pCert = IntPtr.Zero;
                pCert = cert.Handle;

                // A failure to link the certificate to its private key is only logged; the
                // certificate is still added to the store and 0 can still be returned.
                succeeded = crypt32API.CryptFindCertificateKeyProvInfo(pCert, CRYPT_FIND_MACHINE_KEYSET_FLAG, ppvData);
                if (!succeeded)
                {
                    String lastError = crypt32API.GetWin32ErrorCode(Marshal.GetLastWin32Error());
                    TCGLog.WriteLogEntry(TCGLogLevel.LOG_ERROR, "TcgGSKS::_CreateAIKEx - Failed to associate AIK cert with private key" + lastError);
                }
                else
                {
                    TCGLog.WriteLogEntry(TCGLogLevel.LOG_TRACE, "TcgGSKS::_CreateAIKEx - Found the private key to certificate");
                }

                Stream rawcertStream = null;
                // A debug copy is written only while logging is enabled, to a relative path, so it
                // lands in the process's current working directory.
                if( TCGLog.IsLogEnabled() )
                {
                    TCGLog.WriteLogEntry(TCGLogLevel.LOG_TRACE, "TcgGSKS._CreateAIKEx - Save the cert to a file...");
                    rawcertStream = new FileStream("GSKSAIKCert.cer", FileMode.OpenOrCreate);
                    rawcertStream.Write(certBytes, 0, certBytes.Length);
                    rawcertStream.Close();
                }

                TCGLog.WriteLogEntry(TCGLogLevel.LOG_TRACE, "TcgGSKS._CreateAIKEx - Add cert to LocalMachine 'My' store");

                // OpenExistingOnly makes Open throw if the store is missing; that exception
                // reaches the outer catch rather than the inner one.
                X509Store store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
                store.Open(OpenFlags.ReadWrite | OpenFlags.OpenExistingOnly);
                // Only a CryptographicException from Add maps to CREATE_AIK_FINISH_FAIL; any other
                // exception falls through to the outer handlers.
                try
                {
                    store.Add(cert);
                }
                catch(CryptographicException ce)
                {
                    TCGLog.WriteLogEntry(TCGLogLevel.LOG_ERROR, "TcgGSKS::_CreateAIKEx -> Unable to add cert to store: " + ce.Message);
                    return (int)CA_SERVER_ERROR_CODE.CREATE_AIK_FINISH_FAIL;
                }
     
                // The output is filled only once the certificate is in the store, so callers see
                // either a stored certificate or an empty string.
                AIKCertificateB64 = Convert.ToBase64String(certBytes);
                TCGLog.WriteLogEntry(TCGLogLevel.LOG_TRACE, "TcgGSKS::_CreateAIKEx - Exit");
            }
            catch (COMException ce)
            {
                TCGLog.WriteLogEntry(TCGLogLevel.LOG_ERROR, "TcgGSKS::_CreateAIKEx Caught COM Exception: " + ce.Message, ce.ErrorCode);
               return (int)CA_SERVER_ERROR_CODE.CREATE_AIK_REQUEST_FAIL;
            }
            catch (Exception e)
            {
                TCGLog.WriteLogEntry(TCGLogLevel.LOG_ERROR, "TcgGSKS::_CreateAIKEx Caught Unknown Exception: " + e.Message);
               return (int)CA_SERVER_ERROR_CODE.CREATE_AIK_REQUEST_FAIL;
            }
            return 0;
        }

        /// <summary>
        /// Same as CreateAIKEx with an empty AIK password, so it also writes the event log entries.
        /// </summary>
        public int CreateAIK(String TPMOwnerAuth,
                           String AIKName,
                           String AIKLabel,
                           out String AIKCertificateB64)
        {
            return CreateAIKEx(TPMOwnerAuth, AIKName, AIKLabel, "", out AIKCertificateB64);
        }

        /// <summary>
        /// Wraps _CreateAIKEx and records the result in the event log. The label written is the
        /// caller's value, not the default chosen inside _CreateAIKEx, so an empty label is logged
        /// as ''.
        /// </summary>
        public int CreateAIKEx(String TPMOwnerAuth,
                           String AIKName,
                           String AIKLabel,
                           String AIKPassword,
                           out String AIKCertificateB64)
        {
            int retVal = _CreateAIKEx(TPMOwnerAuth, AIKName, AIKLabel, AIKPassword, out AIKCertificateB64);
            if (retVal == 0)
            {
                EventLog.WriteEntry(ClientServices.TcgGSKS.WavePlatformSource,
                     "Successfully created AIK: '" + AIKLabel + "'",
                     EventLogEntryType.Information, (int)ClientServices.Resources.APP_CREATE_AIK_SUCCESS);
            }
            else
            {
                EventLog.WriteEntry(ClientServices.TcgGSKS.WavePlatformSource,
                     "Creation of AIK: '" + AIKLabel + "' failed",
                     EventLogEntryType.Warning, (int)ClientServices.Resources.APP_CREATE_AIK_FAILED);
            }

            return retVal;
        }

        /// <summary>
        /// Finds the certificate in LocalMachine "My" by exact serial and issuer, asks CAPI for its
        /// private key provider, reads the container name from it, and then deletes that container
        /// from the WAVE_CSP_NAME machine key set. The certificate itself is left in the store.
        /// </summary>
        public int DeleteAIK(String CertificateSerial, String CertificateIssuer)
        {
            X509Certificate2 RetrievedCertificate = null;

            // Find in "My"
            X509Store objStore = new X509Store(StoreName.My, StoreLocation.LocalMachine);
            // No ReadWrite flag is given, so the store is only read; this method removes no
            // certificate from it.
            objStore.Open(OpenFlags.OpenExistingOnly);
            X509Certificate2Collection collection = objStore.Certificates;
            if (collection.Count == 0)
                return (int)CSP_ERROR_CODE.AIK_INVALID;
            foreach (X509Certificate2 item in collection)
            {
                // Both comparisons are exact and case-sensitive, so the serial must match
                // SerialNumber's upper-case hex text and the issuer must match the full
                // distinguished-name string.
                if (item.SerialNumber == CertificateSerial && item.Issuer == CertificateIssuer)
                {
                    RetrievedCertificate = item;
                    break;
                }
            }

            if (RetrievedCertificate == null)
                return (int)CSP_ERROR_CODE.AIK_INVALID;

            IntPtr pCertContext = IntPtr.Zero;
            IntPtr hProvHandle = IntPtr.Zero;
            uint dwKeySpec = 0;
            bool bCallerFree = false;
            uint nParam = 0;
            // Parameter id passed to CryptGetProvParam below to read the container name into
            // keyName.
            uint PP_NAME = 6;

            // Get Handle of the Certificate
            //---------------------------------------
            pCertContext = RetrievedCertificate.Handle;


            // Gets a provider handle for the certificate's private key; bCallerFree reports
            // whether this code must release that handle.
            if ( ! crypt32API.CryptAcquireCertificatePrivateKey(pCertContext,
                                                         nParam,
                                                         IntPtr.Zero,
                                                         ref hProvHandle,
                                                         ref dwKeySpec,
                                                         ref bCallerFree))
            {
                String lastError = crypt32API.GetWin32ErrorCode(Marshal.GetLastWin32Error());
                TCGLog.WriteLogEntry(TCGLogLevel.LOG_ERROR, "TcgGSKS::DeleteAIK - " + lastError);

                return (int)CSP_ERROR_CODE.AIK_INVALID;
            }

            // Get KEY container name from provider handle
            //----------------------------------------------
            uint cbData = MAX_CONTAINER_NAME_LEN;
            StringBuilder keyName = new StringBuilder(MAX_CONTAINER_NAME_LEN);

            // A failure is only logged, and deletion is still attempted with whatever keyName
            // holds.
            if (!crypt32API.CryptGetProvParam(hProvHandle, PP_NAME, keyName, ref cbData, 0))
            {
                String lastError = crypt32API.GetWin32ErrorCode(Marshal.GetLastWin32Error());
                TCGLog.WriteLogEntry(TCGLogLevel.LOG_ERROR, "TcgGSKS::DeleteAIK - " + lastError);                                              
            }

            // release the context if needed
            if (bCallerFree)
            {
                // Released only when CAPI says the caller owns the handle; releasing one it does
                // not own would be wrong.
                crypt32API.CryptReleaseContext(hProvHandle, 0);
            }

            //----------------------- Real Delete ------------------------
            IntPtr AIKHandle = IntPtr.Zero;

            // With CRYPT_DELETEKEYSET the call deletes the named machine container and returns no
            // usable handle, so AIKHandle is not released afterwards.
            if (!crypt32API.CryptAcquireContext(out AIKHandle,
                                   keyName.ToString(),
                                   WAVE_CSP_NAME,
                                   PROV_RSA_FULL,
                                   CRYPT_DELETEKEYSET | CRYPT_KEY_MACHINE))
            {
                String lastError = crypt32API.GetWin32ErrorCode(Marshal.GetLastWin32Error());
                TCGLog.WriteLogEntry(TCGLogLevel.LOG_ERROR, "TcgGSKS::DeleteAIK - " + lastError);
                return (int)BASIC_ERROR_CODE.FAILED;
            }

            return 0;
        }

        public int CertifyAndGenerateSKAE(
                            String AIKUUID,
                            String AIKPassword,
                            String KeyUUID,
                            String KeyPassword,
                            int KeyType,
                            object Nonce,
                            out String SKAEB64)
        {
            // Cleared first so that every early return leaves an empty string.
            SKAEB64 = "";

            // This variant takes only UUIDs; container names are not looked up here, unlike the
            // CAPI and CNG variants.
            if (AIKUUID.Length == 0)
            {
                return (int)CERTIFY_GENERATE_ERROR_CODE.BAD_AIKUUID;
            }

            if (KeyUUID.Length == 0)
            {
                return (int)CERTIFY_GENERATE_ERROR_CODE.BAD_KEYUUID;
            }

            // Any int other than the SYSTEM or USER values is rejected before being converted to
            // KEY_STORAGE_TYPE.
            if (KeyType != (int)KEY_STORAGE_TYPE.SYSTEM
                && KeyType != (int)KEY_STORAGE_TYPE.USER)
            {
                return (int)CERTIFY_GENERATE_ERROR_CODE.BAD_KEYTYPE;
            }

            KEY_STORAGE_TYPE storageType;
            if (KeyType == (int)KEY_STORAGE_TYPE.SYSTEM)
            {
                storageType = KEY_STORAGE_TYPE.SYSTEM;
            }
            else
            {
                storageType = KEY_STORAGE_TYPE.USER;
            }

            byte[] Nonce_Array;
            // Only a byte[] is taken; any other nonce, null included, is BAD_NONCE.
            if (Nonce is byte[])
            {
                Nonce_Array = (byte[])Nonce;
            }
            else
            {
                return ((int)CERTIFY_GENERATE_ERROR_CODE.BAD_NONCE);
            }

            // CertifyAndGenerate takes KeyPassword before KeyUUID, which is why the order here
            // differs from this method's own parameter list.
            int retVal = CertifyAndGenerate(AIKUUID, AIKPassword, KeyPassword, KeyUUID, storageType, Nonce_Array, out SKAEB64);

            TCGLog.WriteLogEntry(TCGLogLevel.LOG_INFO, "TcgGSKS.CertifyAndGenerateSKAE - completed", retVal);
            return retVal;

        }

        /// ---------------------------------------------------------------
        /// <summary>
        /// Same as the CertifyAndGenerateSKAE method but works with the CAPI CSP
        /// </summary>
        public int CertifyAndGenerateSKAECAPI(
                            String AIKUUID,
                            String AIKContainerName,
                            String AIKPassword,
                            String ProviderName,
                            String KeyUUID,
                            String KeyContainerName,
                            String KeyPassword,
                            int KeySpec,
                            int KeyType,
                            object Nonce,
                            out String SKAEB64)
        {
            // For the AIK and for the key, either a UUID or a container name is enough; a UUID
            // that is given wins and its container name is then ignored.
            SKAEB64 = "";

            TCGLog.WriteLogEntry(TCGLogLevel.LOG_TRACE, "TcgGSKS.CertifyAndGenerateSKAECAPI -> Enter");

            if (AIKUUID.Length == 0 && AIKContainerName.Length == 0)
            {
                TCGLog.WriteLogEntry(TCGLogLevel.LOG_ERROR, "TcgGSKS.CertifyAndGenerateSKAECAPI -> No AIKKey info provided");
                return (int)CA_SERVER_ERROR_CODE.CA_BAD_ARGUMENTS;
            }

            if (KeyUUID.Length == 0 && KeyContainerName.Length == 0)
            {
                TCGLog.WriteLogEntry(TCGLogLevel.LOG_ERROR, "TcgGSKS.CertifyAndGenerateSKAECAPI -> No Key info provided");
                return (int)CA_SERVER_ERROR_CODE.CA_BAD_ARGUMENTS;
            }

            // KeySpec matters only when the key UUID has to be read from a container, so it is
            // checked only in that case.
            if (KeyUUID.Length == 0)
            {
                if ( KeySpec != KEY_SPEC.KEYSPEC_KEYEXCHANGE
                    && KeySpec != KEY_SPEC.KEYSPEC_SIGNATURE )
                {
                    TCGLog.WriteLogEntry(TCGLogLevel.LOG_ERROR, "TcgGSKS.CertifyAndGenerateSKAECAPI -> Invalid Key spec provided");
                    return (int)CA_SERVER_ERROR_CODE.CA_BAD_ARGUMENTS;
                }
            }

            if (KeyType != (int)KEY_STORAGE_TYPE.SYSTEM
                && KeyType != (int)KEY_STORAGE_TYPE.USER )
            {
                TCGLog.WriteLogEntry(TCGLogLevel.LOG_ERROR, "TcgGSKS.CertifyAndGenerateSKAECAPI -> Invalid key type provided");
                return (int)CA_SERVER_ERROR_CODE.CA_BAD_ARGUMENTS;
            }

            KEY_STORAGE_TYPE storageType;
            CspProviderFlags storageFlags;
            // The flags chosen here are used only for the container lookup; storageType goes on to
            // CertifyAndGenerate.
            if (KeyType == (int)KEY_STORAGE_TYPE.SYSTEM)
            {
                storageType = KEY_STORAGE_TYPE.SYSTEM;
                storageFlags = CspProviderFlags.UseMachineKeyStore;
            }
            else
            {
                storageType = KEY_STORAGE_TYPE.USER;
                storageFlags = CspProviderFlags.NoFlags;
            }

            //---------- get the aik keyID if not provided -------------------
            if (AIKUUID.Length == 0)
            {
                // The AIK is always looked up as a signature key in the machine store of
                // WAVE_CSP_NAME. The result is not checked, so on failure AIKUUID stays empty and
                // GetKeyName later rejects it, which CertifyAndGenerate reports as
                // CA_BAD_AIK_INFO.
                GetKeyID(AIKContainerName,
                          WAVE_CSP_NAME,
                          KEY_SPEC.KEYSPEC_SIGNATURE,
                          CspProviderFlags.UseMachineKeyStore,
                          out AIKUUID);
            }

            //-------- to get the key ID, we need to know the provider --------
            int hr;
            if (KeyUUID.Length == 0)
            {
                // String.Compare is case-sensitive, so only the three CSP names written exactly as
                // in the constants are accepted.
                if ( String.Compare( ProviderName, WAVE_CSP_NAME ) != 0
                    && String.Compare( ProviderName, WAVE_STRONG_CSP_NAME ) != 0
                    && String.Compare( ProviderName, WAVE_SSL_CSP_NAME) != 0 )
                {
                    TCGLog.WriteLogEntry(TCGLogLevel.LOG_ERROR, "TcgGSKS.CertifyAndGenerateSKAECAPI -> Invalid provider name");
                    return (int)CA_SERVER_ERROR_CODE.CA_BAD_ARGUMENTS;
                }

                // Unlike the AIK lookup, a failure here stops the call with FAILED.
                hr = GetKeyID(KeyContainerName,
                              ProviderName,
                              KeySpec,
                              storageFlags,
                              out KeyUUID);
                if (hr != 0)
                {
                    TCGLog.WriteLogEntry(TCGLogLevel.LOG_ERROR, "TcgGSKS.CertifyAndGenerateSKAECAPI -> failed to get the KeyUUID");
                    return (int)BASIC_ERROR_CODE.FAILED;
                }
            }

            TCGLog.WriteLogEntry(TCGLogLevel.LOG_TRACE, "TcgGSKS.CertifyAndGenerateSKAECAPI -> Convert variant to byte[]");

            byte[] Nonce_Array;
            // A null Nonce throws from GetType, which is outside the try. Only an object[] passes
            // the cast below; a byte[] is an array but not an object[], so it throws and returns
            // FAILED.
            if (Nonce.GetType().IsArray)
            {
                try
                {
                    object[] nonceItems = (object[])Nonce;

                    // The result has one byte per element, so an empty array produces an empty
                    // nonce, which CertifyAndGenerate then replaces with random bytes.
                    Nonce_Array = new byte[nonceItems.GetLength(0)];
                    int ctr = 0;
                    foreach(object objItem in nonceItems)
                    {
                        // Unboxing needs each element to be a boxed byte exactly; a boxed int such
                        // as 5 throws InvalidCastException and the call returns FAILED.
                        Nonce_Array[ctr] = (byte)objItem;
                        ctr++;
                    }
                }
                catch (Exception e)
                {
                    TCGLog.WriteLogEntry(TCGLogLevel.LOG_TRACE, "TcgGSKS.CertifyAndGenerateSKAECAPI -> Exception: " + e.Message);
                	return (int)BASIC_ERROR_CODE.FAILED;
                }
 
            }
            else
            {
                return ((int)CA_SERVER_ERROR_CODE.CA_BAD_ARGUMENTS);
            }

            TCGLog.WriteLogEntry(TCGLogLevel.LOG_TRACE, "TcgGSKS.CertifyAndGenerateSKAECAPI -> Calling GenerateAndCertify()");

            int retVal = 0;
            // Unlike CertifyAndGenerateSKAE, this variant turns any exception from
            // CertifyAndGenerate into FAILED instead of letting it reach the caller.
            try
            {
                retVal = CertifyAndGenerate(
                       AIKUUID,
                       AIKPassword,
                       KeyPassword,
                       KeyUUID,
                       storageType,
                       Nonce_Array,
                       out SKAEB64);
            }
            catch(Exception e)
            {
                TCGLog.WriteLogEntry(TCGLogLevel.LOG_ERROR, "TcgGSKS.CertifyAndGenerateSKAECAPI -> Exception caught calling TcgGSKS.CertifyAndGenerate " + e.Message);                
                retVal = (int)BASIC_ERROR_CODE.FAILED;
            }
            return retVal;
        }

        /// -----------------------------------------------------------------------
        public int CertifyAndGenerateSKAECNG(
                            String AIKUUID,
                            String AIKName,
                            String AIKPassword,
                            String ProviderName,
                            String KeyUUID,
                            String KeyName,
                            String KeyPassword,
                            int KeySpec,
                            int KeyType,
                            object Nonce,
                            out String SKAEB64)
        {
            // Cleared first so that every early return leaves an empty string.
            SKAEB64 = "";

            if (AIKUUID.Length == 0 && AIKName.Length == 0)
            {
                return (int)CA_SERVER_ERROR_CODE.CA_BAD_ARGUMENTS;
            }

            // Without a key UUID, a provider name or a key name is enough to pass this check; the
            // provider mapping below still rejects a missing or unknown provider.
            if (KeyUUID.Length == 0 && (ProviderName.Length == 0 && KeyName.Length == 0))
            {
                return (int)CA_SERVER_ERROR_CODE.CA_BAD_ARGUMENTS;
            }

            if (KeyUUID.Length == 0)
            {
                // Only AT_DECRYPT or KEYEXCHANGE pass, so a signature key spec is rejected here
                // although the CAPI variant accepts it.
                if ( KeySpec != KEY_SPEC.KEYSPEC_AT_DECRYPT
                    && KeySpec != KEY_SPEC.KEYSPEC_KEYEXCHANGE )
                {
                    return (int)CA_SERVER_ERROR_CODE.CA_BAD_ARGUMENTS;
                }
            }

            if (KeyType != (int)KEY_STORAGE_TYPE.SYSTEM
                && KeyType != (int)KEY_STORAGE_TYPE.USER )
            {
                return (int)CA_SERVER_ERROR_CODE.CA_BAD_ARGUMENTS;

            }


            KEY_STORAGE_TYPE storageType;
            CspProviderFlags storageFlags;
            if (KeyType == (int)KEY_STORAGE_TYPE.SYSTEM)
            {
                storageType = KEY_STORAGE_TYPE.SYSTEM;
                storageFlags = CspProviderFlags.UseMachineKeyStore;
            }
            else
            {
                storageType = KEY_STORAGE_TYPE.USER;
                storageFlags = CspProviderFlags.NoFlags;
            }

            //---------- get the aik keyID if not provided -------------------
            if (AIKUUID.Length == 0)
            {
                // Same AIK lookup as the CAPI variant, and its result is likewise not checked.
                GetKeyID(AIKName,
                          WAVE_CSP_NAME,
                          KEY_SPEC.KEYSPEC_SIGNATURE,
                          CspProviderFlags.UseMachineKeyStore,
                          out AIKUUID);
            }

            //-------- to get the CAPI key ID, we need to know the provider -----
            if (KeyUUID.Length == 0)
            {
                String provider = "";
                // The two KSP names map to their CSP counterparts; any other provider name leaves
                // provider empty and is rejected just below.
                if ( String.Compare( ProviderName, WAVE_KSP_NAME ) == 0 )
                {
                    provider = WAVE_CSP_NAME;
                }
                if ( String.Compare( ProviderName, WAVE_STRONG_KSP_NAME ) == 0 )
                {
                    provider = WAVE_STRONG_CSP_NAME;
                }
                if ( provider.Length == 0 )
                {
                    return (int)CA_SERVER_ERROR_CODE.CA_BAD_ARGUMENTS;
                }

                // The result is not checked; if the lookup fails, KeyUUID stays empty and goes on
                // into CertifyAndGenerate.
                GetKeyID(KeyName,
                              provider,
                              KeySpec,
                              storageFlags,
                              out KeyUUID);
            }

            byte[] Nonce_Array;
            // This variant takes the nonce only as a byte[], unlike the CAPI variant, which
            // requires an object[] of boxed bytes.
            if (Nonce is byte[])
            {
                Nonce_Array = (byte[])Nonce;
            }
            else
            {
                return ((int)CERTIFY_GENERATE_ERROR_CODE.BAD_NONCE);
            }

            // There is no try here, so exceptions from CertifyAndGenerate reach the caller.
            return CertifyAndGenerate(
                   AIKUUID,
                   AIKPassword,
                   KeyPassword,
                   KeyUUID,
                   storageType,
                   Nonce_Array,
                   out SKAEB64);
        }

        public int CertifyAndGenerateSKAEVSC(
                            String AIKUUID,
                            String AIKContainerName,
                            String AIKPassword,
                            String KeyUUID,
                            String KeyName,
                            String KeyPassword,
                            int KeySpec,
                            object Nonce,
                            out String SKAEB64)
        {
            // Always returns NOT_IMPLEMENTED with an empty output and ignores every argument.
            SKAEB64 = "";
            return ((int)CA_SERVER_ERROR_CODE.NOT_IMPLEMENTED);
        }

        public void Dispose()
        {
            // Releases the enrollment COM object once; SuppressFinalize stops the GC from also
            // running a finalizer for this instance.
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Reads the CA base URL from the policies key, derives the request URL, the
        /// public-certificate URL and the host name, and then fetches the CA certificate directly
        /// or through the web service. It returns 0 only when CA.Certificate has been set.
        /// </summary>
        private int GetPCAInfo(CertAuthorityService CA)
        {
            RegistryKey HKLM = Registry.LocalMachine;
            RegistryKey policiesKey = HKLM.OpenSubKey(REGISTRY_POLICIES_LOC);
            // A missing policies key means there is no CA to use, so BAD_ACA_URL is returned.
            if (policiesKey == null)
                return (int)CA_SERVER_ERROR_CODE.BAD_ACA_URL;

            try
            {
                // A missing value gives null, and concatenation still yields just the suffix, but
                // the Split below then throws and the catch returns BAD_ACA_URL.
                String urlString = (String)policiesKey.GetValue(REGISTRY_PCA_URL);
                CA.URL = urlString + CA_URL_EXT;
                CA.CAPubURL = urlString + CA_URL_PUBCERT_EXT;
                string[] tempUrlArray = urlString.Split(new char[] { '/' });
                CA.Hostname = tempUrlArray[2];

                // Both keys are closed on the success path and again in the catch, since there is
                // no finally block.
                policiesKey.Close();
                HKLM.Close();
            }
            catch (Exception)
            {
                policiesKey.Close();
                HKLM.Close();
                return (int)CA_SERVER_ERROR_CODE.BAD_ACA_URL;
            }
            
            // get the cert.  Without the cert web service, request it
            // directly from the CA using .NET methods.
            if (!m_WvServiceExists)
            {
                BinaryReader tmpBin = null;
                try
                {
                    ASCIIEncoding encoding = new ASCIIEncoding();

                    // The body is always the ASCII text "Request Cert", and ContentLength below
                    // must equal its byte count.
                    byte[] postData = encoding.GetBytes("Request Cert");

                    HttpWebRequest req = (HttpWebRequest)WebRequest.Create(CA.CAPubURL);
                    req.Method = "POST";
                    req.ContentType = "application/ttps-request";
                    req.UserAgent = "TCPA-Client";
                    req.ContentLength = postData.Length;

                    // Sends the process's Windows credentials if the CA server asks for
                    // authentication.
                    req.UseDefaultCredentials = true;

                    Stream newStream = req.GetRequestStream();
                    newStream.Write(postData, 0, postData.Length);
                    newStream.Close();

                    HttpWebResponse resp =(HttpWebResponse)req.GetResponse();

                    tmpBin = new BinaryReader(resp.GetResponseStream());                    
                    // ReadBytes uses the response's ContentLength; if the server sends none, it is
                    // -1, ReadBytes throws, and the method returns GET_CERT_FAIL.
                    byte[] data = tmpBin.ReadBytes((int)resp.ContentLength);
                    tmpBin.Close();

                    CA.Certificate = new X509Certificate2(data);
                }
                catch (Exception e)
                {
                    if (tmpBin != null)
                        tmpBin.Close();
                    // Failure is recorded in both the event log and the trace log before
                    // GET_CERT_FAIL is returned.
                    EventLog.WriteEntry(ClientServices.TcgGSKS.WavePlatformSource,
                        "AIK creation failure, unable to access Attestation CA: " + CA.CAPubURL,
                        EventLogEntryType.Information, (int)ClientServices.Resources.APP_FAILED_TO_ACCESS_PCA);

                    TCGLog.WriteLogEntry(TCGLogLevel.LOG_ERROR, "TCGGSKS.GetCAInfo - request ACA public cert failed: '" + e.Message + "'" );
                    return (int)CA_SERVER_ERROR_CODE.GET_CERT_FAIL;
                }
            }
            else
            {
                try
                {
                   // On this path the web service fetches the CA certificate from CAPubURL, and
                   // only the certificate bytes come back here.
                   WvCertService.WvCertReqService certService = new WvCertService.WvCertReqService();
                   certService.Url = m_WvCertWebService_URL;

                   byte[] cert;
                   int retCode = certService.RequestACACertificate(CA.CAPubURL, out cert);
                   // A non-zero service code is reported as GET_CERT_FAIL, the same code as a
                   // transport exception.
                   if (retCode != 0)
                   {
                       TCGLog.WriteLogEntry(TCGLogLevel.LOG_ERROR, "TCGGSKS.GetCAInfo - request ACA public cert failed", retCode);
                        EventLog.WriteEntry(ClientServices.TcgGSKS.WavePlatformSource,
                            "AIK creation failure, unable to access Attestation CA: " + CA.CAPubURL,
                            EventLogEntryType.Information, (int)ClientServices.Resources.APP_FAILED_TO_ACCESS_PCA);
                        return (int)CA_SERVER_ERROR_CODE.GET_CERT_FAIL;
                   }

                   CA.Certificate = new X509Certificate2(cert);
                }
                catch (Exception e)
                {
                    TCGLog.WriteLogEntry(TCGLogLevel.LOG_ERROR, "TCGGSKS.GetCAInfo - request ACA public cert failed: '" + e.Message + "'" );
                    EventLog.WriteEntry(ClientServices.TcgGSKS.WavePlatformSource,
                        "AIK creation failure, unable to access Attestation CA: " + CA.CAPubURL,
                        EventLogEntryType.Information, (int)ClientServices.Resources.APP_FAILED_TO_ACCESS_PCA);
                    return (int)CA_SERVER_ERROR_CODE.GET_CERT_FAIL;
                }
            }

            return 0;
        }
        
        /// <summary>
        /// Writes the CA certificate as DER bytes to m_WSKSCertStoreLocation + PCA_CERT_FILE,
        /// creating the folder first if needed. It returns false on any exception and true
        /// otherwise.
        /// </summary>
        private Boolean StoreCACert(X509Certificate2 x509)
        {
            String encoded_cert_Path = m_WSKSCertStoreLocation + PCA_CERT_FILE;

            try
            {
                if( ! Directory.Exists(m_WSKSCertStoreLocation) )
                {
                    Directory.CreateDirectory( m_WSKSCertStoreLocation );
                }

                // Export with X509ContentType.Cert gives the DER-encoded certificate without any
                // private key.
                byte[] certBlob = x509.Export(X509ContentType.Cert);
                Stream stream = new FileStream(encoded_cert_Path, FileMode.OpenOrCreate);
                stream.Write(certBlob, 0, certBlob.Length);
                stream.Close();

                TCGLog.WriteLogEntry(TCGLogLevel.LOG_INFO, "TCGGSKS.StoreCACert: Stored Cert for PCA");
            }
            catch (Exception e )
            {
                TCGLog.WriteLogEntry(TCGLogLevel.LOG_ERROR, "TCGGSKS.StoreCACert: Error storing CA Certificate - " + e.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// True only when both arrays are non-null, the same length and equal byte for byte; two
        /// null arrays compare as false.
        /// </summary>
        private static Boolean CompareByteArray(byte[] source, byte[] target)
        {
            if (source == null 
                || target == null
                || source.LongLength != target.LongLength)
            {
                return false;
            }

            for (long i = 0; i < source.LongLength; i++)
            {
                if (source[i] != target[i])
                {
                    return false;
                }
            }

            return (true);
        }

        /// <summary>
        /// Turns the nonce into 20 bytes, finds the AIK container through GetKeyName and exports
        /// its public key. It then scans LocalMachine "My" for a currently valid certificate whose
        /// subject alternative name contains AIK_LABEL_OID and whose key matches. Finally it asks
        /// the COM PKI service to certify the target key with that AIK and to build the SKAE,
        /// returning it as base64.
        /// </summary>
        private int CertifyAndGenerate(
                            String AIKUUID,
                            String AIKPassword,
                            String KeyPassword,
                            String KeyUUID,
                            KEY_STORAGE_TYPE storage,
                            byte[] Nonce,
                            out String SKAEB64)
        {
            TCGLog.WriteLogEntry(TCGLogLevel.LOG_TRACE, "TcgGSKS.CertifyAndGenerate - Enter");
            SKAEB64 = "";

            byte[] Nonce_array = new byte[20];
            // Any nonce whose length is not 20 is replaced by fresh random bytes, so a 16-byte
            // caller nonce is silently swapped for 20 random bytes; a nonce of exactly 20 bytes is
            // copied as is.
            if (Nonce.Length != 20)
            {
                using (RNGCryptoServiceProvider rand = new RNGCryptoServiceProvider())
                {
                    rand.GetBytes(Nonce_array);
                }
            }
            else
            {
                for (int iLoop = 0; iLoop < 20; iLoop++)
                {
                    Nonce_array[iLoop] = Nonce[iLoop];
                }
            }

            TCGLog.WriteLogEntry(TCGLogLevel.LOG_TRACE, "TcgGSKS.CertifyAndGenerate - Find the AIK: " + AIKUUID);

            CspParameters cspParams = new CspParameters();
            String keyName = "";
            Int32 keyNumber = 0;
            // The helper returns both the AIK's container name and its key number, and both are
            // needed to open the key through CspParameters.
            int retVal = GetKeyName(AIKUUID,
                                    WAVE_CSP_NAME,
                                    CspProviderFlags.UseMachineKeyStore,
                                    out keyNumber,
                                    out keyName);

            // Any GetKeyName failure, including an empty AIKUUID, is reported as CA_BAD_AIK_INFO.
            if (retVal != 0)
            {
                TCGLog.WriteLogEntry(TCGLogLevel.LOG_TRACE, "TcgGSKS.CertifyAndGenerate - Failed getting the AIKKeyName", retVal);
                return (int)CA_SERVER_ERROR_CODE.CA_BAD_AIK_INFO;
            }

            cspParams.KeyContainerName = keyName;
            cspParams.ProviderName = WAVE_CSP_NAME;
            cspParams.ProviderType = PROV_RSA_FULL;
            cspParams.KeyNumber = keyNumber;
            // UseExistingKey makes the provider constructor fail instead of silently creating a
            // new container under this name.
            cspParams.Flags = CspProviderFlags.UseMachineKeyStore | CspProviderFlags.UseExistingKey;
            byte[] aikPubKey=null;

            RSACryptoServiceProvider tcgcsp;
            try
            {
                // A CryptographicException is only logged, leaving aikPubKey null;
                // CompareByteArray then never matches, and the method ends with AIK_INVALID.
                tcgcsp = new RSACryptoServiceProvider(cspParams);
                // Passing false exports only the public part, to be compared with each
                // certificate's decoded public key.
                aikPubKey = tcgcsp.ExportCspBlob(false); // export public key
                tcgcsp.Clear();
            }
            catch (CryptographicException e)
            {
                TCGLog.WriteLogEntry(TCGLogLevel.LOG_ERROR, "TcgGSKS.CertifyAndGenerate - Failed to find the AIKKey: " + e.Message);
            }

            X509Certificate2 cert = null;
            X509Store store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
            store.Open(OpenFlags.OpenExistingOnly);

            X509Certificate2Collection collection = store.Certificates;

            if (collection.Count == 0)
            {
                return (int)CSP_ERROR_CODE.AIK_INVALID;
            }

            foreach (X509Certificate2 item in collection)
            {
                // A certificate counts as valid when NotBefore <= now < NotAfter, using local time
                // on both sides.
                if (item.NotAfter.CompareTo(System.DateTime.Now) > 0 && item.NotBefore.CompareTo(System.DateTime.Now) <= 0)
                {
                    X509ExtensionEnumerator enumerator = item.Extensions.GetEnumerator();
                    while (enumerator.MoveNext())
                    {
                        X509Extension extension = (X509Extension)enumerator.Current;
                        if (extension.Oid.Value == SUBJECT_ALT_NAME_OID)
                        {
                            // Format(false) gives the extension as one line of text, and the OID
                            // is found by a plain substring test.
                            String altValue = extension.Format(false);
                            if ( altValue.Contains(AIK_LABEL_OID) )
                            {
                                byte[] pubKeyBlob = item.GetPublicKey();
                                byte[] cspPublicKeyBlob = null;
                                UInt32 pcbDecoded = 0;
                                // The first call passes a null buffer to learn the decoded size in
                                // pcbDecoded; the second call fills a buffer of that size.
                                if( crypt32API.CryptDecodeObject(X509_ASN_ENCODING, RSA_CSP_PUBLICKEYBLOB, pubKeyBlob, (uint)pubKeyBlob.Length, 0, null, ref pcbDecoded) )
                                {
                                    cspPublicKeyBlob = new byte[pcbDecoded];
                                    crypt32API.CryptDecodeObject(X509_ASN_ENCODING, RSA_CSP_PUBLICKEYBLOB, pubKeyBlob, (uint)pubKeyBlob.Length, 0, cspPublicKeyBlob, ref pcbDecoded);
                                }
                                else
                                {
                                    TCGLog.WriteLogEntry(TCGLogLevel.LOG_WARN, "Couldn't decode publickeyblob from certificate publickey");
                                }

                                if( cspPublicKeyBlob != null )
                                {
                                    // Byte 5 of the decoded blob is overwritten with a fixed value
                                    // before the byte-for-byte comparison, so whatever the decoded
                                    // blob held at that position does not affect the match.
                                    cspPublicKeyBlob[5] = 0x24;
                                    if (CompareByteArray(aikPubKey, cspPublicKeyBlob) == true)
                                    {
                                        cert = item;
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }

                // The inner break leaves only the extension loop, so this check stops the
                // certificate loop once a match has been found.
                if (cert != null)
                {
                    break;
                }

            }

            // An empty store, no valid labelled certificate, or no key match all end with
            // AIK_INVALID.
            if (cert == null)
            {
                return ((int)CSP_ERROR_CODE.AIK_INVALID);
            }

            //------------ at this point, cert should be AIK --------

            byte[] CertificateBlob = cert.Export(X509ContentType.Cert);

            int dwFlag = 0;
            // The storage type chooses whether CertifyTPMKey looks for the key in the machine or
            // the user key set.
            if (storage == KEY_STORAGE_TYPE.SYSTEM)
            {
                dwFlag = CRYPT_KEY_MACHINE;
            }
            else
            {
                dwFlag = CRYPT_KEY_USER;
            }

            TCGLog.WriteLogEntry(TCGLogLevel.LOG_TRACE, "TCGGSKS.CertifyAndGenerate - Certify " + KeyUUID + " with " + AIKUUID);
            CPKIServicesClass CPkiSvc = new CPKIServicesClass();
            object returnData;
            object o_challenge_out;
            object o_challengeID_out;
            try
            {

                // The 20-byte nonce is the challenge input; the challenge, challenge ID and
                // response returned here are exactly what GenerateSKAE needs next.
                retVal = CPkiSvc.CertifyTPMKey(
                        AIKUUID,
                        AIKPassword,
                        KeyUUID,
                        KeyPassword,
                        dwFlag,   
                        Nonce_array,   // generateChallenge_in
                        out o_challenge_out,
                        out o_challengeID_out,
                        out returnData);

                if (retVal != 0)
                {
                    TCGLog.WriteLogEntry(TCGLogLevel.LOG_ERROR, "TCGGSKS.CertifyAndGenerate - Failed to Certify the key " + KeyUUID + " by " + AIKUUID, retVal);
                    return (int)CERTIFY_GENERATE_ERROR_CODE.CA_FAILED_OPERATION;
                }
            }
            catch (COMException e)
            {
                // This HRESULT is treated as the user cancelling the password prompt, as the log
                // line says, and is reported as BAD_PASSWORD; any other COM error becomes
                // CA_FAILED_OPERATION.
                if ((uint)e.ErrorCode == 0x800704C7)
                {
                    TCGLog.WriteLogEntry(TCGLogLevel.LOG_ERROR, "TCGGSKS.CertifyAndGenerate - Failed to Certify the key - User cancelled the Password prompt");
                    return (int)BASIC_ERROR_CODE.BAD_PASSWORD;
                }
                TCGLog.WriteLogEntry(TCGLogLevel.LOG_ERROR, "TCGGSKS.CertifyAndGenerate - Failed to Certify the key: " + e.Message, e.ErrorCode);
                return (int)CERTIFY_GENERATE_ERROR_CODE.CA_FAILED_OPERATION;
            }

            TCGLog.WriteLogEntry(TCGLogLevel.LOG_TRACE, "TCGGSKS.CertifyAndGenerate - Certified key successfully");
            try
            {
                // The AIK certificate is passed as exported DER bytes together with the outputs of
                // CertifyTPMKey, in the order the service expects.
                object SKAEInfoObject = CPkiSvc.GenerateSKAE(
                                                    "bogus",               // pwd  we don't need this because we have the aik cert
                                                    CertificateBlob,   // aikcert
                                                    returnData,                //response
                                                    o_challengeID_out,         //challengeID
                                                    o_challenge_out);          //challenge  
                // A null result is a failure even though no exception was thrown.
                if (SKAEInfoObject == null)
                {
                    TCGLog.WriteLogEntry(TCGLogLevel.LOG_ERROR, "TCGGSKS.CertifyAndGenerate - Failed to create SKAE data for key");
                    return (int)CERTIFY_GENERATE_ERROR_CODE.GENERATE_SKAE_FAIL;
                }

                // A result that is not a byte[] throws on this cast and is reported through the
                // general catch as GENERATE_SKAE_FAIL.
                byte[] SKAEInfo = (byte[])SKAEInfoObject;
                SKAEB64 = Convert.ToBase64String(SKAEInfo);

                TCGLog.WriteLogEntry(TCGLogLevel.LOG_INFO, "TCGGSKS.CertifyAndGenerate -  Generated SKAE extension info");
            }
            catch (COMException e)
            {
                TCGLog.WriteLogEntry(TCGLogLevel.LOG_ERROR, "TCGGSKS.CertifyAndGenerate - Failed to Generate the SKAE: " + e.Message, e.ErrorCode);
                return (int)CERTIFY_GENERATE_ERROR_CODE.GENERATE_SKAE_FAIL;
            }
            catch (Exception e)
            {
                TCGLog.WriteLogEntry(TCGLogLevel.LOG_ERROR, "TCGGSKS.CertifyAndGenerate - Failed to Generate the SKAE: " + e.Message);
                return (int)CERTIFY_GENERATE_ERROR_CODE.GENERATE_SKAE_FAIL;
            }
            // Reached only when GenerateSKAE gave the SKAE, so SKAEB64 holds it.
            return (0);
        }

        /// <summary>
        /// The disposing flag is not read. The COM object is released only when it really is a COM
        /// object, and m_disposed is set even if the release throws a COMException.
        /// </summary>
        void Dispose(bool disposing)
        {
            if (!m_disposed)
            {
                if (m_aikEnrollObj != null)
                {
                    try
                    {
                        if (Marshal.IsComObject(m_aikEnrollObj))
                            Marshal.ReleaseComObject(m_aikEnrollObj);
                    }
                    catch(COMException e)
                    {
                        TCGLog.WriteLogEntry(TCGLogLevel.LOG_ERROR, "TcgGSKS.Dispose -> failed to release AIKEnroll COM object", e.ErrorCode);
                    }
                }

                m_disposed = true;
            }
        }

        /// <summary>
        /// Opens the container in the given provider, takes its exchange or signature key, reads
        /// the KP_KEY_ID bytes and formats them as an upper-case Guid string. Every return after a
        /// successful open first releases the handles it obtained.
        /// </summary>
        int GetKeyID(string KeyContainerName,
                           string Provider,
                           int KeySpec,
                           CspProviderFlags KeyType,
                           out string KeyUUID)
        {
            KeyUUID = "";

            IntPtr hProvIdentity = IntPtr.Zero;
            string lastError = null;
            int dwFlags = 0;
            int type = PROV_RSA_FULL;

            // Only the exact UseMachineKeyStore flag selects the machine key set; any other value,
            // combined flags included, opens the user key set.
            if (KeyType == CspProviderFlags.UseMachineKeyStore)
            {
                dwFlags = CRYPT_KEY_MACHINE;
            }

            // The SChannel CSP is opened with its own provider type; every other provider uses
            // PROV_RSA_FULL.
            if (String.Compare(Provider, WAVE_SSL_CSP_NAME) == 0)
            {
                type = PROV_RSA_SCHANNEL;
            }

            bool succeeded = crypt32API.CryptAcquireContext(out hProvIdentity,
                                             KeyContainerName,
                                             Provider,
                                             type,
                                             dwFlags);

            if (!succeeded)
            {
                lastError = crypt32API.GetWin32ErrorCode(Marshal.GetLastWin32Error());
                TCGLog.WriteLogEntry(TCGLogLevel.LOG_ERROR, "TcgGSKS::GetKeyID - CryptAcquireContext failed to find: " + Provider + "/" + KeyContainerName + " " + lastError);
                // Nothing has been acquired yet, so nothing needs releasing before this return.
                return (int)CSP_ERROR_CODE.GCSPK_NOT_LOADED; // invalid key container
            }
            // Get a handle to the identity keyset
            //-------------------------------------
            int dwKeySpec;
            // AT_DECRYPT and KEYEXCHANGE both map to the exchange key; every other value,
            // including invalid ones, selects the signature key.
            if (KeySpec == KEY_SPEC.KEYSPEC_AT_DECRYPT
                || KeySpec == KEY_SPEC.KEYSPEC_KEYEXCHANGE)
            {
                dwKeySpec = KEY_SPEC.KEYSPEC_KEYEXCHANGE;
            }
            else
            {
                dwKeySpec = KEY_SPEC.KEYSPEC_SIGNATURE;
            }
            IntPtr hKey = IntPtr.Zero;
            succeeded = crypt32API.CryptGetUserKey(hProvIdentity, dwKeySpec, ref hKey);

            if (!succeeded)
            {
                lastError = crypt32API.GetWin32ErrorCode(Marshal.GetLastWin32Error());
                TCGLog.WriteLogEntry(TCGLogLevel.LOG_ERROR, "TcgGSKS::GetKeyID - CryptGetUserKey failed for: " 
                                                        + Provider + "/" + KeyContainerName 
                                                        + " type: " + dwKeySpec.ToString()
                                                        + " err: '" + lastError + "'");
                crypt32API.CryptReleaseContext(hProvIdentity, 0);
                return (int)CSP_ERROR_CODE.AIK_OPEN_FAILED;
            }

            // Get the size of the required key data
            //---------------------------------------
            UInt32 blobLen = 0;

            // A null buffer makes this first call report only the needed length in blobLen.
            succeeded = crypt32API.CryptGetKeyParam(hKey,
                                    KP_KEY_ID,
                                    null,
                                    ref blobLen,
                                    0);

            if (!succeeded)
            {
                lastError = crypt32API.GetWin32ErrorCode(Marshal.GetLastWin32Error());
                TCGLog.WriteLogEntry(TCGLogLevel.LOG_ERROR, "TcgGSKS::GetKeyID - CryptGetKeyParam failed" + lastError);
                crypt32API.CryptDestroyKey(hKey);
                crypt32API.CryptReleaseContext(hProvIdentity, 0);
                return (int)CSP_ERROR_CODE._CSP_ERROR_START;
            }

            // Create a buffer to hold the key data
            //-------------------------------------
            byte[] KeyDataBuffer = new byte[blobLen];

            // Get the key data
            //------------------
            succeeded = crypt32API.CryptGetKeyParam(hKey,
                                    KP_KEY_ID,
                                    KeyDataBuffer,
                                    ref blobLen,
                                    0);

            // The second call fills the buffer sized by the first; on failure both the key and the
            // context are released before returning.
            if (!succeeded)
            {
                lastError = crypt32API.GetWin32ErrorCode(Marshal.GetLastWin32Error());
                TCGLog.WriteLogEntry(TCGLogLevel.LOG_ERROR, "TcgGSKS::GetKeyID - CryptGetKeyParam failed" + lastError);
                crypt32API.CryptDestroyKey(hKey);
                crypt32API.CryptReleaseContext(hProvIdentity, 0);
                return (int)CSP_ERROR_CODE._CSP_ERROR_START;
            }

            //
            // Multi-byte values in CAPI are in little-endian order, need to swap
            // bytes when converting to Guid
            //
            byte SwapBuffer = KeyDataBuffer[0];
            // Reverses bytes 0 to 3 and swaps 4 with 5 and 6 with 7, because new Guid(byte[])
            // reads those fields little-endian. For example, ID bytes 00 11 22 33 44 55 66 77 88
            // 99 AA BB CC DD EE FF become "00112233-4455-6677-8899-AABBCCDDEEFF".
            KeyDataBuffer[0] = KeyDataBuffer[3];
            KeyDataBuffer[3] = SwapBuffer;

            SwapBuffer = KeyDataBuffer[1];
            KeyDataBuffer[1] = KeyDataBuffer[2];
            KeyDataBuffer[2] = SwapBuffer;

            SwapBuffer = KeyDataBuffer[4];
            KeyDataBuffer[4] = KeyDataBuffer[5];
            KeyDataBuffer[5] = SwapBuffer;

            SwapBuffer = KeyDataBuffer[6];
            KeyDataBuffer[6] = KeyDataBuffer[7];
            KeyDataBuffer[7] = SwapBuffer;

            // new Guid(byte[]) needs exactly 16 bytes; a key ID of any other length throws here,
            // outside any try.
            Guid GuidKey = new Guid(KeyDataBuffer);

            KeyUUID = GuidKey.ToString();
            // Upper-cased so the UUID text has the same form whichever caller gets it.
            KeyUUID = KeyUUID.ToUpper();

            // cleanup
            succeeded = crypt32API.CryptDestroyKey(hKey);
            // Cleanup failures are only logged; the UUID has already been produced and 0 is still
            // returned.
            if (!succeeded)
            {
                lastError = crypt32API.GetWin32ErrorCode(Marshal.GetLastWin32Error());
                TCGLog.WriteLogEntry(TCGLogLevel.LOG_ERROR, "TcgGSKS::GetKeyID - CryptDestroy failed" + lastError);
            }
            succeeded = crypt32API.CryptReleaseContext(hProvIdentity, 0);
            if (!succeeded)
            {
                lastError = crypt32API.GetWin32ErrorCode(Marshal.GetLastWin32Error());
                TCGLog.WriteLogEntry(TCGLogLevel.LOG_ERROR, "TcgGSKS::GetKeyID - CryptReleaseContext failed" + lastError);
            }
            return 0;
        }

        /// <summary>
        /// Checks that the provider is one of the two supported CSP names and that the UUID is not
        /// empty, then asks the COM PKI helper for the container name and key spec. The outputs are
        /// changed only when the helper succeeds.
        /// </summary>
        int GetKeyName(string KeyUUID,
                     string Provider,
                     CspProviderFlags KeyType,
                     out int KeySpec,
                     out string KeyName)
        {
            TCGLog.WriteLogEntry(TCGLogLevel.LOG_TRACE, "TcgGSKS.GetKeyName -> Enter");
            // Defaults that callers receive on every failure path: an exchange key spec and an
            // empty name.
            KeySpec = KEY_SPEC.KEYSPEC_KEYEXCHANGE;
            KeyName = "";

            // Uses ordinal equality, so only these two names written exactly as in the constants
            // pass; the SChannel CSP is not accepted.
            if ( Provider != WAVE_CSP_NAME
                && Provider != WAVE_STRONG_CSP_NAME)
            {
                TCGLog.WriteLogEntry(TCGLogLevel.LOG_ERROR, "TcgGSKS.GetKeyName -> No valid provider name passed");
                return (int)CA_SERVER_ERROR_CODE.CA_BAD_KEY_INFO;

            }

            if (KeyUUID.Length == 0)
            {
                TCGLog.WriteLogEntry(TCGLogLevel.LOG_ERROR, "TcgGSKS.GetKeyName -> No UUID provided");
                return (int)CA_SERVER_ERROR_CODE.CA_BAD_KEY_INFO;
            }

            // CAPI doesn't seem to know anything about the PP_CONTAINER property
            // So what the Key Name is will go unknown unless we enumerate
            // Easier for us to have the helper CSP give us the info.

            int dwKeyFlags = 0;
            // The machine flag is set only for the exact UseMachineKeyStore value, as in GetKeyID.
            if (KeyType == CspProviderFlags.UseMachineKeyStore)
            {
                dwKeyFlags = CRYPT_KEY_MACHINE;
            }

            string KeyName_tmp = "";
            int KeySpec_tmp = 0;
            int retVal = 0;

            CPKIServices CPkiSvc = new CPKIServicesClass();
            // The container name comes back in KeyName_tmp. dwKeyFlags is passed by ref but is not
            // read afterwards.
            retVal = CPkiSvc.GetKeyName( 
                        Provider,
                        KeyUUID,
                        ref KeyName_tmp,
                        ref KeySpec_tmp,
                        ref dwKeyFlags);
            // A non-zero helper code is passed straight back, and KeyName and KeySpec keep their
            // defaults.
            if (retVal != 0)
            {
                TCGLog.WriteLogEntry(TCGLogLevel.LOG_ERROR, "TcgGSKS.GetKeyName -> Failed", retVal);
            }
            else
            {
                TCGLog.WriteLogEntry(TCGLogLevel.LOG_TRACE, "TcgGSKS.GetKeyName -> Found KeyName: " + KeyName_tmp + " for keyID: " + KeyUUID , retVal);
                KeyName = KeyName_tmp;
                KeySpec = KeySpec_tmp;
            }
            TCGLog.WriteLogEntry(TCGLogLevel.LOG_TRACE, "TcgGSKS.GetKeyName -> Exit");
            return (retVal);
        }

    }
}
