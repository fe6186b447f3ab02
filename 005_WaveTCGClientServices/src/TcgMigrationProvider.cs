/*
 * Moves TPM keys between machines through a migration authority: either a web service reached over
 * HTTP(S) or a local XML archive file, chosen from the configured path in the constructor and
 * again when MigrationAuthorityUrl is set. Migrate finds the migration ticket whose public key
 * matches the authority's, exports the matching trusted key as a package and uploads it. Import
 * and ImportWithNewGuid list the authority's packages, download the one described by key name plus
 * key number and import it under its parent key. COM and network failures are rethrown as
 * COMExceptions carrying TM_ or TcgErrorCodes values.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Net;
using System.Text;
using System.Xml;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Security.Principal;
using TrustedPlatformUtil;
using System.ComponentModel.Design;
using Wave.TCG.ClientServices.ktm_2;

using TrustedPlatformManager;
using KeyTransferManager;
using MigrationManager;

namespace Wave.TCG.ClientServices
{
    /// <summary>
    /// Fixed COM class identity; with ClassInterfaceType.None, COM clients reach this object only
    /// through ITcgMigrationProvider and not through a generated class interface.
    /// </summary>
    [Guid("1DFF8C3C-A54D-4304-8C4A-C26ED3758B50")]
    [ClassInterface(ClassInterfaceType.None)]
    public class TcgMigrationProvider : ITcgMigrationProvider
    {
        /// <summary>
        /// Public error codes that COM callers receive as the HRESULT of a failed call. They are
        /// negative, so they stay apart from the positive Win32-style values.
        /// </summary>
        public const int TM_ACCESS_DENIED = -10012;
        public const int TM_DELEGATION_ERROR = -10015;
        public const int TM_MIGRATION_ERROR = -10016;
        public const int TM_FAIL_GET_USER_ACCOUNT_DETAILS = -10017;
        public const int TM_FAIL_MIGRATION_PWD = -10018;
        public const int TM_SERVICE_NOT_INITIALIZED = -10021;
        public const int TM_FAIL_REMOVE_KEY = -10022;
        public const int TM_CRYPTO_ERROR = -10024;
        public const int TM_SECURITY_ERROR = -10025;
        public const int TM_CANNOT_OPEN_ARCHIVE_FILE = -10026;
        // error code returns.
        private const int TM_KEY_NOT_MIGRATABLE_ERROR = -10027;
        /// <summary>
        /// Declared as uint because both values exceed int.MaxValue. They are compared after
        /// casting COMException.ErrorCode to uint, which keeps the same bit pattern, so a negative
        /// ErrorCode matches here.
        /// </summary>
        private const uint ERROR_CANCELLED = 0x80040203;
        private const uint ERROR_INVALID_PASSWORD = 0x80040200;


        /// <summary>
        /// Authority location used by every operation. By default it is a fixed XML file under the
        /// local application-data folder; a non-empty configured KtmUrl or the
        /// MigrationAuthorityUrl setter replaces it.
        /// </summary>
        string migrationPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\Contoso Labs\\ContosoKeyArchive.xml";
        /// <summary>
        /// True when migrationPath is a file path and false when it starts with "http". It selects
        /// which branch every Migrate and Import call takes, so it must be updated whenever
        /// migrationPath changes.
        /// </summary>
        bool localArchive = true;
        /// <summary>
        /// Optional expected simple name of the authority's server certificate. When it is null or
        /// empty, the network Migrate path accepts any certificate name.
        /// </summary>
        private string migrationAuthorityCN = null;

        /// <summary>
        /// Single migration manager shared by every call on this instance. It holds the migration
        /// key set through SetMigrationKeyWithURL and the ticket chosen through SetMigrationTicket,
        /// so those two calls must come before export.
        /// </summary>
        protected MigrationManager.CManagerClass migrMgr;
        /// <summary>
        /// Last ticket and package produced by Migrate, kept in fields rather than locals, so each
        /// call overwrites what the previous call left.
        /// </summary>
        MigrationManager.CMigrationTicket migrTicket;
        MigrationManager.CMigrationPackage migrPkg;
        private TcgConfiguration tcgCfg;

        protected TcgEventLog log;

        /// <summary>
        /// Uppercase lookup table for ToHexString, indexed by a nibble value 0..15.
        /// </summary>
        static char[] hexDigits = {
                                    '0', '1', '2', '3', '4', '5', '6', '7',
                                    '8', '9', 'A', 'B', 'C', 'D', 'E', 'F'
                                };

        /// <summary>
        /// Turns each byte into two uppercase hex characters, high nibble first, so the output is
        /// always twice the input length. Example: {0x1F, 0xA0} gives '1','F','A','0', which is
        /// "1FA0". An empty array gives an empty string.
        /// </summary>
        public static string ToHexString(byte[] bytes)
        {
            char[] chars = new char[bytes.Length * 2];
            for (int i = 0; i < bytes.Length; i++)
            {
                int b = bytes[i];
                // b >> 4 keeps the high nibble and b & 0xF the low one. Both are always 0..15
                // because b came from a byte, so the table index cannot go out of range.
                chars[i * 2] = hexDigits[b >> 4];
                chars[i * 2 + 1] = hexDigits[b & 0xF];
            }
            return new string(chars);
        }

        /// <summary>
        /// Fixes the authority and the transport once. A non-empty KtmUrl from the configuration
        /// replaces the default archive path, and the "http" prefix test then decides between the
        /// web service and the local file.
        /// </summary>
        public TcgMigrationProvider()
        {
            log = new TcgEventLog();
            migrMgr = new MigrationManager.CManagerClass();
            tcgCfg = new TcgConfiguration();

            if (tcgCfg.KtmUrl != null && tcgCfg.KtmUrl != String.Empty)
            {
                migrationPath = tcgCfg.KtmUrl;
            }

            if (migrationPath.ToLower().TrimStart().StartsWith("http"))
            {
                //Use Network
                localArchive = false;
            }
            else
            {
                //Use Local File
                localArchive = true;
            }
            // Starts with no certificate name check; a caller must set MigrationAuthorityCN before
            // Migrate for the check to apply.
            migrationAuthorityCN = null;
        }

        /// <summary>
        /// Packs a positive Win32 code into an HRESULT: the low 16 bits are kept, facility 7 goes
        /// into bits 16 and up, and the top bit marks failure. Zero and negative values are
        /// returned unchanged. Example: 5 becomes 0x80070005.
        /// </summary>
        private long GetHResultFromWin32 (long x)
        {
             if (x <= 0)
              return x;
             return x = (x & 0x0000FFFF) | (7 << 16) | 0x80000000;
        }

        /// <summary>
        /// Uploads the loaded key in csp to the authority. Preconditions, checked in order: the key
        /// is loaded, the TPM is enabled, owned and activated, and the migration manager has at
        /// least one trusted key. On the network path the user supplies credentials and the
        /// authority's certificate becomes the migration key. On the local path the archive's
        /// public modulus is used instead. If no ticket or key matches, nothing is uploaded and the
        /// method returns normally.
        /// </summary>
        public void Migrate(TcgCryptoServiceProvider csp)
        {
            try
            {
                if (csp.IsKeyLoaded() == false)
                    throw new COMException("E_KEY_NOT_LOADED", TcgErrorCodes.E_KEY_NOT_LOADED);
                TcgAdministration admin = new TcgAdministration();

                if (admin.TpmEnabled == false ||
                admin.TpmOwned == false ||
                admin.TpmActivated == false)
                {
                    throw new COMException("E_TPM_INVALID_STATE", TcgErrorCodes.E_TPM_INVALID_STATE);
                }

                // Only the count is needed here. The collection is released right away, and later
                // steps fetch a fresh collection after a ticket is chosen.
                MigrationManager.ITrustedKeyCollection keyCol = migrMgr.GetTrustedKeyCollection();

                // A literal code is used rather than a named constant, so it passes through the
                // outer handler's default branch only if TcgErrorCodes.IsTcgErrorCode accepts it.
                if (keyCol.Count == 0)
                    throw new COMException("E_NO_MIGRATABLE_KEYS", -10059);

                if (System.Runtime.InteropServices.Marshal.IsComObject(keyCol))
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(keyCol);

                if (localArchive == false)
                {
                    // The username and domain saved by an earlier successful call prefill the
                    // dialog. Each read is wrapped so a missing or unreadable file just leaves the
                    // field empty.
                    string username = "";
                    string password = "";
                    string domain = "";

                    string appPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                    try
                    {
                        string credpath = appPath + "\\Contoso Labs\\TcgClientServices";
                        // CreateDirectory does nothing when the folder already exists. It makes
                        // sure the later save of the username and domain files has a folder to
                        // write into.
                        System.IO.Directory.CreateDirectory(credpath);
                        credpath += "\\username.txt";
                        if (System.IO.File.Exists(credpath))
                        {
                            using (System.IO.FileStream credentialstream = System.IO.File.OpenRead(credpath))
                            {
                                // Only the first 1024 bytes are read. The whole buffer is decoded,
                                // not just the bytes returned by Read.
                                byte[] temp = new byte[1024];
                                UTF8Encoding decoder = new UTF8Encoding(true);
                                if (credentialstream.Read(temp, 0, temp.Length) > 0)
                                {
                                    username = decoder.GetString(temp);
                                }
                            }
                        }
                    }
                    catch
                    {

                    }

                    try
                    {
                        string credpath = appPath + "\\Contoso Labs\\TcgClientServices";
                        System.IO.Directory.CreateDirectory(credpath);
                        credpath += "\\domain.txt";
                        if (System.IO.File.Exists(credpath))
                        {
                            using (System.IO.FileStream credentialstream = System.IO.File.OpenRead(credpath))
                            {
                                byte[] temp = new byte[1024];
                                UTF8Encoding decoder = new UTF8Encoding(true);
                                if (credentialstream.Read(temp, 0, temp.Length) > 0)
                                {
                                    domain = decoder.GetString(temp);
                                }
                            }
                        }
                    }
                    catch
                    {

                    }

                    // The password is never read from disk and must come from the dialog. Any
                    // result other than OK ends the operation with E_CANCEL before any network
                    // call is made.
                    CredDlg dlg = new CredDlg(username, domain);
                    if (dlg.ShowDialog() == DialogResult.OK)
                    {
                        username = dlg.username;
                        password = dlg.password;
                        domain = dlg.domain;
                    }
                    else
                    {
                        throw new COMException("E_CANCEL", TcgErrorCodes.E_CANCEL);
                    }

                    X509Certificate2 cert = new X509Certificate2();


                    try
                    {
                        // The credentials are sent up front (PreAuthenticate) on every call to the
                        // service at migrationPath.
                        NetworkCredential nc = new NetworkCredential(username, password, domain);
                        ETSKTMService ktmservice = new ETSKTMService();
                        ktmservice.PreAuthenticate = true;
                        ktmservice.Url = migrationPath;
                        ktmservice.Credentials = nc;
                        byte[] rawcert;
                        // The certificate the service returns is used both for the optional name
                        // check and, later, as the migration key whose public key must match a
                        // ticket.
                        rawcert = ktmservice.GetServerCertificate();
                        cert = new X509Certificate2(rawcert);
                        // The check applies only when MigrationAuthorityCN is set. The comparison
                        // ignores case, so "KTM.example" matches "ktm.example", and a mismatch
                        // aborts before anything is queried or uploaded.
                        if (!String.IsNullOrEmpty(migrationAuthorityCN) && String.Compare(cert.GetNameInfo(X509NameType.SimpleName, false), migrationAuthorityCN, true) != 0)
                            throw new COMException("TM_SECURITY_ERROR", TM_SECURITY_ERROR);

                        try
                        {
                            // Saves the username and domain for the next dialog once the server
                            // has answered. The password is not saved. Failures are ignored so
                            // that a write error cannot stop the migration.
                            string credpath = appPath + "\\Contoso Labs\\TcgClientServices\\username.txt";
                            string domainpath = appPath + "\\Contoso Labs\\TcgClientServices\\domain.txt";
                            using (System.IO.FileStream credentialstream = System.IO.File.Create(credpath))
                            {
                                byte[] nametowrite = (new System.Text.UTF8Encoding(true)).GetBytes(username);
                                credentialstream.Write(nametowrite, 0, nametowrite.Length);     // write unencrypted
                            }
                            using (System.IO.FileStream credentialstream = System.IO.File.Create(domainpath))
                            {
                                byte[] domaintowrite = (new System.Text.UTF8Encoding(true)).GetBytes(domain);
                                credentialstream.Write(domaintowrite, 0, domaintowrite.Length);     // write unencrypted
                            }
                        }
                        catch
                        {

                        }

                        MpListItem[] mplist;

                        // Lists up to 100 packages already held by the authority. Any non-zero
                        // status is reported as TM_ACCESS_DENIED.
                        long status = ktmservice.Query(100, out mplist);
                        if (status != 0)
                        {
                            throw new COMException("TM_ACCESS_DENIED", TM_ACCESS_DENIED);
                        }

                        if (mplist != null)
                        {
                            // Packages are identified by key name plus key number. Example: key
                            // "Vault" number 2 gives "Vault2". If that description already exists
                            // at the authority, the upload is refused with E_KEY_EXISTS.
                            string targetKeyDesc = (csp.Name + csp.KeyNumber.ToString());
                            foreach (MpListItem item in mplist)
                            {
                                string description = item.description;
                                if (description == targetKeyDesc)
                                {
                                    throw new COMException("E_KEY_EXISTS", TcgErrorCodes.E_KEY_EXISTS);
                                }
                            }
                        }

                        // Clears the owner password before registering the authority certificate,
                        // in Base64, as the migration key together with its URL. The ticket
                        // collection read next depends on this migration key.
                        migrMgr.OwnerPassword = null;
                        migrMgr.SetMigrationKeyWithURL((MIGRATION_KEY_TYPE)(MigrationKeyType.ktX509Cert), Convert.ToBase64String(cert.GetRawCertData()), migrationPath);
                        IMigrationTicketCollection migrTicketCol = migrMgr.GetMigrationTicketCollection();

                        IMigrationTicketEnum enu = migrTicketCol.Enum();

                        int counter = migrTicketCol.Count;

                        X509Certificate clientPubKey = new X509Certificate(cert);
                        string pubKeyStr = clientPubKey.GetPublicKeyString();

                        // Key length in bytes. Example: a 2048-bit RSA key gives 256, so the loop
                        // below reads 512 hex characters and fills 256 bytes.
                        int keylen = cert.PublicKey.Key.KeySize / 8;

                        // The RSA modulus is written out as hex and then parsed back into bytes so
                        // the result has exactly keylen bytes. Its Base64 form is compared with
                        // each ticket's PublicKey.
                        string data = ToHexString(((System.Security.Cryptography.RSA)cert.PublicKey.Key).ExportParameters(false).Modulus);

                        byte[] pubKeyArray = new byte[keylen];
                        int upperNibble;
                        int lowerNibble;
                        // Each pair of hex characters becomes one byte. Example: "1F" gives 1 * 16
                        // + 15 = 31. A character outside 0-9, A-F and a-f counts as 0. ToHexString
                        // only produces uppercase, so the lowercase branch is not reached for this
                        // input.
                        for (int index = 0; index < (keylen * 2); index += 2)
                        {
                            upperNibble = 0;
                            lowerNibble = 0;
                            if ((data[index] >= '0') && (data[index] <= '9'))
                                upperNibble = data[index] - '0';
                            else if ((data[index] >= 'A') && (data[index] <= 'F'))
                                upperNibble = data[index] - 'A' + 10;
                            else if ((data[index] >= 'a') && (data[index] <= 'f'))
                                upperNibble = data[index] - 'a' + 10;

                            if ((data[index + 1] >= '0') && (data[index + 1] <= '9'))
                                lowerNibble = data[index + 1] - '0';
                            else if ((data[index + 1] >= 'A') && (data[index + 1] <= 'F'))
                                lowerNibble = data[index + 1] - 'A' + 10;
                            else if ((data[index + 1] >= 'a') && (data[index + 1] <= 'f'))
                                lowerNibble = data[index + 1] - 'a' + 10;

                            pubKeyArray[index / 2] = (byte)((upperNibble * 16) + lowerNibble);
                        }

                        string newKeyString = Convert.ToBase64String(pubKeyArray, 0, keylen);

                        // The enumerator is advanced exactly Count times, and the first ticket
                        // whose key matches the certificate's is used. Only one ticket is ever
                        // applied.
                        for (int i = 0; i < counter; i++)
                        {
                            migrTicket = (MigrationManager.CMigrationTicket)enu.Next();
                            string migrPubKeyStr = migrTicket.PublicKey;
                            // Ticket public keys can carry CR and LF line breaks inside the Base64
                            // text. Removing them lets an ordinal Equals with the single-line
                            // newKeyString succeed.
                            migrPubKeyStr = migrPubKeyStr.Replace("\r", "");
                            migrPubKeyStr = migrPubKeyStr.Replace("\n", "");

                            if (migrPubKeyStr.Equals(newKeyString))
                            {
                                // Setting the ticket must come before reading the trusted key
                                // collection and before exporting, because the export is made
                                // under the chosen ticket.
                                migrMgr.SetMigrationTicket(migrTicket);
                                MigrationManager.ITrustedKeyCollection colKey = migrMgr.GetTrustedKeyCollection();
                                ITrustedKeyEnum keyEnum = colKey.Enum();
                                int keyCount = colKey.Count;

                                for (int keyIndex = 0; keyIndex < colKey.Count; keyIndex++)
                                {
                                    MigrationManager.CTrustedKey migrateKey = (MigrationManager.CTrustedKey)keyEnum.Next();
                                    string itemName = migrateKey.ContainerName;

                                    // A key is chosen only if both the container name and the UUID
                                    // match. The UUID is compared as an uppercase string, so the
                                    // manager's UUID text must also be uppercase for a match. Keys
                                    // with the same name but another UUID are skipped.
                                    if (csp.Name == migrateKey.ContainerName)
                                    {
                                        string targetUUID = csp.UUID.ToString().ToUpper();
                                        if (targetUUID != migrateKey.UUID) continue;

                                        migrateKey.MigratePassword = "12345678";

                                        // The package name uses the same name-plus-number form
                                        // that the duplicate check and Import look for, for
                                        // example "Vault2".
                                        string pkgName = migrateKey.ContainerName + csp.KeyNumber.ToString();
                                        migrPkg = migrMgr.ExportMigrationPackage2(migrateKey, pkgName, 0);

                                        // Any upload failure, not only a refusal of the
                                        // credentials, is reported as TM_ACCESS_DENIED.
                                        try
                                        {
                                            ktmservice.Upload(migrPkg.XmlBlob);
                                        }
                                        catch
                                        {
                                            throw new COMException("TM_ACCESS_DENIED", TM_ACCESS_DENIED);
                                        }

                                        // The inner break stops after the first exported key. The
                                        // outer break stops the ticket scan as soon as a matching
                                        // ticket has been handled, even when no key matched under
                                        // it.
                                        break;
                                    }
                                }
                                break;
                            }
                        }
                    }
                    catch (WebException ex)
                    {
                        // A certificate trust failure is reported with code 9 and every other web
                        // failure with its WebExceptionStatus value. The outer handler then remaps
                        // both and keeps them only if IsTcgErrorCode accepts them.
                        if (ex.Status == WebExceptionStatus.TrustFailure)
                        {
                            throw new COMException(ex.Message, 9);
                        }
                        else
                        {
                            throw new COMException("Not SSL certificate error", (int)ex.Status);
                        }
                    }
                    catch (COMException)
                    {
                        throw;
                    }
                    catch
                    {
                        throw new COMException("E_UNSPECIFIED", TcgErrorCodes.E_UNSPECIFIED);
                    }

                }
                else
                {

                    // Local path: the archive file is read and written through the key transfer
                    // component, addressed by URI. No credentials or certificate are involved.
                    KeyTransferManager.CKeyTransfererClass ktmservice = new CKeyTransfererClass();

                    ktmservice.URI = migrationPath;
                    string pkgBlob;
                    // Returns up to 50 packages as a MigrationPackageList XML document. Setting
                    // XmlResolver to null stops the parser from fetching any external resource
                    // named in it.
                    ktmservice.QueryMP(50, out pkgBlob );

                    XmlDocument doc = new XmlDocument();
                    doc.XmlResolver = null;

                    doc.LoadXml(pkgBlob);

                    XmlNodeList nodes = doc.SelectNodes("/MigrationPackageList/package");
                    foreach (XmlNode node in nodes)
                    {

                        XmlNode friendlyName = node.SelectSingleNode("friendlyName");

                        // The duplicate check needs both the friendly name and the
                        // name-plus-number description to match. A package that is missing either
                        // element makes SelectSingleNode return null, and the property access that
                        // follows throws.
                        if (friendlyName.InnerText == csp.Name)
                        {

                            XmlNode description = node.SelectSingleNode("description");

                            if (description.InnerText == (csp.Name + csp.KeyNumber.ToString()))
                            {
                                throw new COMException("E_KEY_EXISTS", TcgErrorCodes.E_KEY_EXISTS);
                            }
                        }
                    }

                    migrMgr.OwnerPassword = null;
                    // Here the migration key is the archive component's public modulus, and
                    // tickets are compared with it directly without removing line breaks, unlike
                    // on the network path.
                    migrMgr.SetMigrationKeyWithURL((MigrationManager.MIGRATION_KEY_TYPE)(MigrationKeyType.ktPublicModulus), ktmservice.PUBKEYMODULUS, migrationPath);
                    IMigrationTicketCollection migrTicketCol = migrMgr.GetMigrationTicketCollection();

                    IMigrationTicketEnum enu = migrTicketCol.Enum();

                    int counter = migrTicketCol.Count;

                    for (int i = 0; i < counter; i++)
                    {
                        migrTicket = (MigrationManager.CMigrationTicket)enu.Next();
                        // Same choice as the network path: the first matching ticket, then the
                        // first key whose container name and UUID match, exported under the
                        // name-plus-number form and stored with UploadMP.
                        if (migrTicket.PublicKey.Equals(ktmservice.PUBKEYMODULUS))
                        {
                            migrMgr.SetMigrationTicket(migrTicket);
                            MigrationManager.ITrustedKeyCollection colKey = migrMgr.GetTrustedKeyCollection();
                            ITrustedKeyEnum keyEnum = colKey.Enum();
                            int keyCount = colKey.Count;

                            for (int keyIndex = 0; keyIndex < colKey.Count; keyIndex++)
                            {
                                MigrationManager.CTrustedKey migrateKey = (MigrationManager.CTrustedKey)keyEnum.Next();
                                string itemName = migrateKey.ContainerName;

                                if (csp.Name == migrateKey.ContainerName)
                                {
                                    string targetUUID = csp.UUID.ToString().ToUpper();
                                    if (targetUUID != migrateKey.UUID) continue;

                                    migrateKey.MigratePassword = "12345678";

                                    string pkgName = migrateKey.ContainerName + csp.KeyNumber.ToString();
                                    migrPkg = migrMgr.ExportMigrationPackage2(migrateKey, pkgName, 0);

                                    ktmservice.UploadMP(migrPkg.XmlBlob);
                                    break;
                                }
                            }
                            break;
                        }
                    }
                }

            }
            catch (COMException e)
            {
                TCGLog.WriteLogEntry(TCGLogLevel.LOG_ERROR, "TcgMigrationProvider(Migrate): Caught exception" + e.Message, 0);
                int errorCode;
                switch (e.ErrorCode)
                {
                    case -2147220968:
                        errorCode = -2147024891;
                        break;

                    case -2147220736:
                    case -2147219712:
                        errorCode = TcgErrorCodes.E_CANCEL;
                        break;

                    case -2147220735:
                    case -2147220726:
                        errorCode = TM_MIGRATION_ERROR;
                        break;

                    case -2147219711:
                        errorCode = TM_DELEGATION_ERROR;
                        break;

                    case -2147219694:
                    case -2147219693:
                        errorCode = TM_FAIL_GET_USER_ACCOUNT_DETAILS;
                        break;

                    case -2147024810:
                        errorCode = TcgErrorCodes.E_AUTH_FAIL;
                        break;

                    default:
                        if (TcgErrorCodes.IsTcgErrorCode(e.ErrorCode))
                        {
                            errorCode = e.ErrorCode;
                        }
                        else
                        {
                            errorCode = TcgErrorCodes.E_UNSPECIFIED;
                        }
                        break;
                }

                throw new COMException(e.Message, errorCode);
            }
            catch (Exception e)
            {
                TCGLog.WriteLogEntry(TCGLogLevel.LOG_ERROR, "TcgMigrationProvider(Migrate): Caught exception" + e.ToString(), 0);
                throw new COMException(e.Message, ExtractErrorCode(e.Message));
            }

        }


        /// <summary>
        /// Finds the last "Code: 0x" in the message and parses the hex digits after it, up to the
        /// first space, CR or LF or the end of the text. Example: "failed. Code: 0x80070005 at
        /// step" gives "80070005", which parses to the negative int -2147024891. Without the marker
        /// the result is E_UNSPECIFIED.
        /// </summary>
        int ExtractErrorCode(string message)
        {
            // search for hresult (if any)
            string sCode = "Code: 0x";

            int found = message.LastIndexOf(sCode);
            if (found == -1) return TcgErrorCodes.E_UNSPECIFIED;

            int pos = found + sCode.Length;
            string code = message.Substring(pos);

            int end = code.IndexOfAny(new char[] { ' ', '\r', '\n' });
            // IndexOfAny already searches for '\n', so when it returns -1 this second search also
            // returns -1, and the parse runs to the end of the string.
            if (end == -1)
            {
                end = code.IndexOf('\n', 0, code.Length);
                if (end == -1) end = code.Length;
            }

            code = code.Substring(0, end);

            // Parsing base 16 into Int32 accepts a full 8-digit value with the top bit set and
            // returns it as a negative number. Non-hex text or an empty substring makes
            // Convert.ToInt32 throw.
            return Convert.ToInt32(code, 16);
        }

        /// <summary>
        /// Loads the key by name and number, requires it to be migratable, and then runs the
        /// csp-based Migrate. COMExceptions from that call are already mapped and pass through here
        /// unchanged.
        /// </summary>
        public void Migrate(string keyName, int keyNumber)
        {
            try
            {
                TcgCryptoServiceProvider csp = new TcgCryptoServiceProvider();

                csp.LoadKey(keyName, keyNumber);

                if (!csp.Migratory)
                {
                    throw new COMException("Key is not Migratable", TM_KEY_NOT_MIGRATABLE_ERROR);
                }
                Migrate(csp);
            }
            catch (System.Security.Cryptography.CryptographicException ex)
            {
                TCGLog.WriteLogEntry(TCGLogLevel.LOG_ERROR, "TcgMigrationProvider(Migrate): CryptographicException: " + ex.ToString(), 0);
                throw new COMException(ex.Message, TM_CRYPTO_ERROR);
            }
            catch (COMException)
            {
                throw;
            }
            catch (Exception e)
            {
                TCGLog.WriteLogEntry(TCGLogLevel.LOG_ERROR, "TcgMigrationProvider(Migrate): Caught unexpected exception: " + e.ToString(), 0);
                throw new COMException(e.Message, ExtractErrorCode(e.Message));
            }
        }

        public void Migrate(System.Guid uuid)
        {
            throw new COMException("E_NOT_IMPLEMENTED", TcgErrorCodes.E_NOT_IMPLEMENTED);
        }

        /// <summary>
        /// Imports every stored package for keyName whose key number is 1 or 2. Over the network it
        /// tries numbers 1 and 2 in turn; locally it scans the archive for matching packages.
        /// Archive-missing and not-found results are thrown after the try block, so
        /// ExtractErrorCode does not rewrite them.
        /// </summary>
        public void Import(string keyName)
        {
            TcgAdministration admin = new TcgAdministration();
            if (admin.TpmEnabled == false || admin.TpmOwned == false || admin.TpmActivated == false)
                throw new COMException("E_TPM_INVALID_STATE", TcgErrorCodes.E_TPM_INVALID_STATE);

            bool noArchiveFile = false;
            bool keyFound = false;
            try
            {
                if (localArchive == false)
                {
                    //Use Network
                    try
                    {
                        // Each number is tried independently. A not-found result for one number is
                        // ignored and the other is still tried, and keyFound becomes true if
                        // either import succeeds.
                        Import(keyName, 1);
                        keyFound = true;
                    }
                    catch (COMException e)
                    {
                        // Any other error stops the attempt. The outer catch(Exception) also
                        // catches COMException, so its code is then replaced by what
                        // ExtractErrorCode finds in the message, and E_UNSPECIFIED when the
                        // message has no code.
                        if (e.ErrorCode != TcgErrorCodes.E_KEY_NOT_FOUND) throw;
                    }

                    try
                    {
                        Import(keyName, 2);
                        keyFound = true;
                    }
                    catch (COMException e)
                    {
                        if (e.ErrorCode != TcgErrorCodes.E_KEY_NOT_FOUND) throw;
                    }
                }
                else
                {
                    //Use Local File
                    KeyTransferManager.CKeyTransfererClass ktmservice = new CKeyTransfererClass();

                    // A missing archive is only flagged at this point. It becomes
                    // TM_CANNOT_OPEN_ARCHIVE_FILE after the try block, so the code is not
                    // rewritten by the handler below.
                    if (System.IO.File.Exists( migrationPath) == false)
                    {
                        noArchiveFile = true;
                    }
                    else
                    {
                        ktmservice.URI = migrationPath;
                        string pkgBlob;
                        ktmservice.QueryMP(50, out pkgBlob );

                        XmlDocument doc = new XmlDocument();
                        doc.XmlResolver = null;

                        doc.LoadXml(pkgBlob);

                        XmlNodeList nodes = doc.SelectNodes("/MigrationPackageList/package");
                        Exception importError = null;
                        foreach (XmlNode node in nodes)
                        {
                            XmlNode friendlyName = node.SelectSingleNode("friendlyName");

                            // keyFound is set once the friendly name matches, even if the
                            // description ends in a number other than 1 or 2 and nothing gets
                            // imported.
                            if (friendlyName.InnerText == keyName)
                            {
                                keyFound = true;

                                XmlNode description = node.SelectSingleNode("description");

                                // Each import call reopens the archive and imports by description.
                                // A failure is remembered rather than thrown, so the remaining
                                // packages are still tried. Only the last failure is rethrown
                                // after the loop.
                                int keyNumber = 1;
                                if (description.InnerText == (keyName + keyNumber.ToString()))
                                {
                                    try
                                    {
                                        Import(keyName, keyNumber);
                                    }
                                    catch (Exception ex)
                                    {
                                        importError = ex;
                                    }
                                }
                                keyNumber = 2;
                                if (description.InnerText == (keyName + keyNumber.ToString()))
                                {
                                    try
                                    {
                                        Import(keyName, keyNumber);
                                    }
                                    catch (Exception ex)
                                    {
                                        importError = ex;
                                    }
                                }
                            }
                        }
                        if (importError != null)
                        {
                            throw importError;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                TCGLog.WriteLogEntry(TCGLogLevel.LOG_ERROR, "TcgMigrationProvider(Import): Caught exception" + e.ToString(), 0);
                throw new COMException(e.Message, ExtractErrorCode(e.Message));
            }
            if (noArchiveFile == true)
            {
                throw new COMException("TM_CANNOT_OPEN_ARCHIVE_FILE", TM_CANNOT_OPEN_ARCHIVE_FILE);
            }
            if (keyFound == false)
            {
                throw new COMException("E_KEY_NOT_FOUND", 
                    TcgErrorCodes.E_KEY_NOT_FOUND);
            }
        }

        /// <summary>
        /// Like Import(string) but uses ImportWithNewGuid, which gives the imported key a new UUID.
        /// Only the local archive is supported. A failure in either per-number call stops the scan
        /// at once, because nothing is collected here.
        /// </summary>
        public void ImportWithNewGuid(string keyName)
        {
            TcgAdministration admin = new TcgAdministration();
            if (admin.TpmEnabled == false || admin.TpmOwned == false || admin.TpmActivated == false)
                throw new COMException("E_TPM_INVALID_STATE", TcgErrorCodes.E_TPM_INVALID_STATE);

            bool noArchiveFile = false;
            bool keyFound = false;
            try
            {
                if (localArchive == false)
                {
                    throw new COMException("E_NOT_IMPLEMENTED", TcgErrorCodes.E_NOT_IMPLEMENTED);
                }
                else
                {
                    //Use Local File
                    KeyTransferManager.CKeyTransfererClass ktmservice = new CKeyTransfererClass();

                    if (System.IO.File.Exists(migrationPath) == false)
                    {
                        noArchiveFile = true;
                    }
                    else
                    {
                        ktmservice.URI =  migrationPath;
                        string pkgBlob;
                        ktmservice.QueryMP(50, out pkgBlob );

                        XmlDocument doc = new XmlDocument();
                        doc.XmlResolver = null;

                        doc.LoadXml(pkgBlob);

                        XmlNodeList nodes = doc.SelectNodes("/MigrationPackageList/package");
                        foreach (XmlNode node in nodes)
                        {
                            XmlNode friendlyName = node.SelectSingleNode("friendlyName");

                            if (friendlyName.InnerText == keyName)
                            {
                                keyFound = true;

                                XmlNode description = node.SelectSingleNode("description");

                                // Appending the char '1' to a string gives the same text as
                                // appending the number 1, for example "Vault1".
                                if (description.InnerText == (keyName + '1'))
                                {
                                    ImportWithNewGuid(keyName, 1);
                                }
                                if (description.InnerText == (keyName + '2'))
                                {
                                    ImportWithNewGuid(keyName, 2);
                                }

                            }
                        }
                    }
                }
            }
            catch (COMException e)
            {
                TCGLog.WriteLogEntry(TCGLogLevel.LOG_ERROR, "TcgMigrationProvider(ImportWithNewGuid): Caught exception" + e.Message, 0);
                throw;
            }
            catch (Exception e)
            {
                TCGLog.WriteLogEntry(TCGLogLevel.LOG_ERROR, "TcgMigrationProvider(ImportWithNewGuid): Caught exception" + e.ToString(), 0);
                throw new COMException(e.Message, ExtractErrorCode(e.Message));
            }
            if (noArchiveFile == true)
            {
                throw new COMException("TM_CANNOT_OPEN_ARCHIVE_FILE", TM_CANNOT_OPEN_ARCHIVE_FILE);
            }
            if (keyFound == false)
            {
                throw new COMException("E_KEY_NOT_FOUND", 
                    TcgErrorCodes.E_KEY_NOT_FOUND);
            }


        }
        /// <summary>
        /// Finds every archive package whose description is keyName plus keyNumber and imports each
        /// one under its parent key with a new UUID. Unlike Import(string, int) the loop does not
        /// break, so duplicate descriptions are all imported. The friendly name is not checked.
        /// </summary>
        public void ImportWithNewGuid(string keyName, int keyNumber)
        {
            TcgAdministration admin = new TcgAdministration();
            if (admin.TpmEnabled == false || admin.TpmOwned == false || admin.TpmActivated == false)
                throw new COMException("E_TPM_INVALID_STATE", TcgErrorCodes.E_TPM_INVALID_STATE);

            bool noArchiveFile = false;
            bool keyFound = false;
            try
            {
                if (localArchive == false)
                {
                    throw new COMException("E_NOT_IMPLEMENTED", TcgErrorCodes.E_NOT_IMPLEMENTED);
                }
                else
                {
                    //Use Local File
                    KeyTransferManager.CKeyTransfererClass ktmservice = new CKeyTransfererClass();

                    if (System.IO.File.Exists(migrationPath) == false)
                    {
                        noArchiveFile = true;
                    }
                    else
                    {
                        ktmservice.URI = migrationPath;
                        string pkgBlob;
                        ktmservice.QueryMP(50, out pkgBlob );

                        XmlDocument doc = new XmlDocument();
                        doc.XmlResolver = null;

                        doc.LoadXml(pkgBlob);

                        XmlNodeList nodes = doc.SelectNodes("/MigrationPackageList/package");
                        foreach (XmlNode node in nodes)
                        {
                            XmlNode description = node.SelectSingleNode("description");
                            if (description.InnerText == (keyName + keyNumber.ToString()))
                            {
                                keyFound = true;
                                // The package names its parent by UUID. The parent must already be
                                // in the manager's trusted key collection, because its public key
                                // is needed to download the package.
                                XmlNode parentUUID = node.SelectSingleNode("parentUUID");
                                MigrationManager.ITrustedKeyCollection keyCol = migrMgr.GetTrustedKeyCollection();
                                MigrationManager.CTrustedKey parentKey = (MigrationManager.CTrustedKey)keyCol.Find(parentUUID.InnerText);
                                XmlNode pkgID = node.SelectSingleNode("pkgID");
                                // The parent's Base64 ASN.1 public key is passed to the download,
                                // which returns the package XML as a string.
                                string pubKey = parentKey.B64ASN1EncodedPublicKey.ToString();

                                string pkgBlob2 = string.Empty;
                                ktmservice.DowloadMP( pkgID.InnerText, null, null, null, pubKey, null, out pkgBlob2);
                                MigrationManager.CMigrationPackageClass migPkg = new MigrationManager.CMigrationPackageClass();

                                System.IO.StringReader pkgReader = new System.IO.StringReader(pkgBlob2);

                                System.Xml.XmlTextReader xmlReader = new System.Xml.XmlTextReader(pkgReader);
                                xmlReader.XmlResolver = null;

                                // The package XML is parsed with external resolution turned off.
                                // After Read, the reader exposes the blob, the encrypted XOR key,
                                // key attributes, application data, certificates and storage type
                                // that are copied into the MigrationManager package.
                                MigrationPackageGenerator.MigrationPackageReader reader = new MigrationPackageGenerator.MigrationPackageReader(xmlReader, false);

                                reader.Read();

                                migPkg.Blob =  reader.MigrationBlobB64;
                                // EncryptedXorKey comes back as raw bytes, while the package field
                                // takes Base64 text.
                                migPkg.Random = Convert.ToBase64String(reader.EncryptedXorKey);

                                migPkg.FriendlyName = reader.MigratingKey.FriendlyName;
                                migPkg.ApplicationData = reader.ApplicationDataB64;
                                migPkg.KeyAttributes = reader.KeyAttributesB64;

                                System.Collections.ArrayList certs = reader.GetCertificates();
                                // Only the first certificate is copied. A failure to convert it is
                                // ignored, and the package is imported without a certificate.
                                if (certs.Count > 0)
                                {
                                    try
                                    {
                                        System.Security.Cryptography.X509Certificates.X509Certificate xcert = certs[0] as System.Security.Cryptography.X509Certificates.X509Certificate;
                                        migPkg.Certificate = Convert.ToBase64String(xcert.GetRawCertData());
                                    }
                                    catch
                                    {
                                    }
                                }
                                migPkg.UUID = reader.MigratingKey.UUID.ToString();

                                // Storage type names are matched exactly and case-sensitively. Any
                                // value other than "System" or "User", including null, becomes
                                // application storage.
                                if (reader.StorageType == "System") migPkg.StorageType = MigrationManager.STORAGE_TYPE.STORAGE_TYPE_SYSTEM;
                                else if (reader.StorageType == "User") migPkg.StorageType = MigrationManager.STORAGE_TYPE.STORAGE_TYPE_USER;
                                else migPkg.StorageType = MigrationManager.STORAGE_TYPE.STORAGE_TYPE_APPLICATION;

                                migrMgr.ImportMigrationPackageMakeNewUUID(parentKey, migPkg);
                            }
                        }
                    }
                }
            }
            catch (COMException e)
            {
                TCGLog.WriteLogEntry(TCGLogLevel.LOG_ERROR, "TcgMigrationProvider(ImportWithNewGuid): Caught exception" + e.Message, 0);
                switch (e.ErrorCode)
                {
                    case -2147220735:
                        throw new COMException(e.Message, TcgErrorCodes.E_UNSPECIFIED);
                    case -2147220725:
                        throw new COMException(e.Message, TM_SERVICE_NOT_INITIALIZED);
                    case -2147220724:
                        throw new COMException(e.Message, TM_FAIL_REMOVE_KEY);
                    case -2147220723:
                        throw new COMException("TcgErrorCodes.E_KEY_EXISTS", TcgErrorCodes.E_KEY_EXISTS);

                    default:
                        // The cast to uint keeps the bit pattern, so a negative ErrorCode can
                        // equal the 0x8004xxxx constants.
                        uint hr = (uint)e.ErrorCode;
                        if (hr == ERROR_INVALID_PASSWORD)
                        {
                            throw new COMException("E_AUTH_FAILURE", TcgErrorCodes.E_AUTH_FAIL);
                        }
                        else if (hr == ERROR_CANCELLED)
                        {
                            throw new COMException("E_CANCEL", TcgErrorCodes.E_CANCEL);
                        }
                        else
                            throw;
                }
            }
            catch (Exception e)
            {
                TCGLog.WriteLogEntry(TCGLogLevel.LOG_ERROR, "TcgMigrationProvider(ImportWithNewGuid): Caught exception" + e.ToString(), 0);
                throw new COMException(e.Message, ExtractErrorCode(e.Message));
            }
            if (noArchiveFile == true)
            {
                throw new COMException("TM_CANNOT_OPEN_ARCHIVE_FILE", TM_CANNOT_OPEN_ARCHIVE_FILE);
            }
            if (keyFound == false)
                throw new COMException("E_KEY_NOT_FOUND", TcgErrorCodes.E_KEY_NOT_FOUND);
        }



        public void Import(System.Guid uuid)
        {
            throw new COMException("E_NOT_IMPLEMENTED", TcgErrorCodes.E_NOT_IMPLEMENTED);
        }
        /// <summary>
        /// Imports the single package described as keyName plus keyNumber. Over the network, the
        /// user authenticates, the matching list entry is downloaded and imported, and the username
        /// and domain are saved. Locally, the archive is scanned the same way. Both paths stop
        /// after the first match. If the import hits the one error code handled below, the existing
        /// key with the package UUID is removed and the import is retried once.
        /// </summary>
        public void Import(string keyName, int keyNumber)
        {
            TcgAdministration admin = new TcgAdministration();
            if (admin.TpmEnabled == false || admin.TpmOwned == false || admin.TpmActivated == false)
                throw new COMException("E_TPM_INVALID_STATE", TcgErrorCodes.E_TPM_INVALID_STATE);

            bool noArchiveFile = false;
            bool keyFound = false;
            try
            {
                if (localArchive == false)
                {
                    //Use Network
                    string username = "";
                    string password = "";
                    string domain = "";

                    string appPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                    try
                    {
                        string credpath = appPath + "\\Contoso Labs\\TcgClientServices";
                        System.IO.Directory.CreateDirectory(credpath);
                        credpath += "\\username.txt";
                        if (System.IO.File.Exists(credpath))
                        {
                            using (System.IO.FileStream credentialstream = System.IO.File.OpenRead(credpath))
                            {
                                byte[] temp = new byte[1024];
                                UTF8Encoding decoder = new UTF8Encoding(true);
                                // As in Migrate, the saved username and domain only prefill the
                                // dialog. The password always comes from the user, and cancelling
                                // returns E_CANCEL.
                                if (credentialstream.Read(temp, 0, temp.Length) > 0)  username = decoder.GetString(temp);
                            }
                        }
                    }
                    catch
                    {
                    }

                    try
                    {
                        string credpath = appPath + "\\Contoso Labs\\TcgClientServices";
                        System.IO.Directory.CreateDirectory(credpath);
                        credpath += "\\domain.txt";
                        if (System.IO.File.Exists(credpath))
                        {
                            using (System.IO.FileStream credentialstream = System.IO.File.OpenRead(credpath))
                            {
                                byte[] temp = new byte[1024];
                                UTF8Encoding decoder = new UTF8Encoding(true);
                                if (credentialstream.Read(temp, 0, temp.Length) > 0) domain = decoder.GetString(temp);
                            }
                        }
                    }
                    catch
                    {
                    }

                    CredDlg dlg = new CredDlg( username, domain);
                    if (dlg.ShowDialog() == DialogResult.OK)
                    {
                        username = dlg.username;
                        password = dlg.password;
                        domain = dlg.domain;
                    }
                    else
                    {
                        throw new COMException("E_CANCEL", TcgErrorCodes.E_CANCEL);
                    }


                    try
                    {

                        NetworkCredential nc = new NetworkCredential(username, password, domain);

                        ETSKTMService ktmservice = new ETSKTMService();
                        ktmservice.PreAuthenticate = true;
                        ktmservice.Url = migrationPath;
                        ktmservice.Credentials = nc;

                        MpListItem[] mplist;

                        // Up to 100 package entries are listed. A non-zero status means the
                        // credentials or the service refused the request.
                        long status = ktmservice.Query(100, out mplist);

                        if (status != 0)
                        {
                            throw new COMException("TM_ACCESS_DENIED", TM_ACCESS_DENIED);
                        }

                        if (mplist != null)
                        {
                            string targetKeyDesc = (keyName + keyNumber.ToString());
                            foreach (MpListItem item in mplist)
                            {
                                try
                                {
                                    string description = item.description;
                                    string keyUUID = item.keyUUID;
                                    string parentUUID = item.parentUUID;
                                    string pkgID = item.pkgID;

                                    if (description == targetKeyDesc)
                                    {
                                        keyFound = true;

                                        MigrationManager.ITrustedKeyCollection keyCol = migrMgr.GetTrustedKeyCollection();

                                        // The parent key is found by the UUID in the list entry.
                                        // Its Base64 public key is decoded to bytes for this
                                        // service, whereas the local path passes the Base64 string
                                        // as is.
                                        MigrationManager.CTrustedKey parentKey = (MigrationManager.CTrustedKey)keyCol.Find(parentUUID);
                                        string pubKey = parentKey.B64ASN1EncodedPublicKey;

                                        string pkgBlob = string.Empty;

                                        ktmservice.Download(pkgID, null, null, null, Convert.FromBase64String(pubKey), null, out pkgBlob);
                                        MigrationManager.CMigrationPackageClass migPkg = new MigrationManager.CMigrationPackageClass();

                                        System.IO.StringReader pkgReader = new System.IO.StringReader(pkgBlob);

                                        System.Xml.XmlTextReader xmlReader = new System.Xml.XmlTextReader(pkgReader);
                                        xmlReader.XmlResolver = null;

                                        MigrationPackageGenerator.MigrationPackageReader reader = new MigrationPackageGenerator.MigrationPackageReader(xmlReader, false);

                                        reader.Read();

                                        migPkg.Blob = reader.MigrationBlobB64;
                                        migPkg.Random = Convert.ToBase64String(reader.EncryptedXorKey);

                                        migPkg.FriendlyName = reader.MigratingKey.FriendlyName;
                                        migPkg.ApplicationData = reader.ApplicationDataB64;
                                        migPkg.KeyAttributes = reader.KeyAttributesB64;

                                        System.Collections.ArrayList certs = reader.GetCertificates();
                                        if (certs.Count > 0)
                                        {
                                            try
                                            {
                                                System.Security.Cryptography.X509Certificates.X509Certificate xcert = certs[0] as System.Security.Cryptography.X509Certificates.X509Certificate;
                                                migPkg.Certificate = Convert.ToBase64String(xcert.GetRawCertData());
                                            }
                                            catch
                                            {
                                            }
                                        }
                                        migPkg.UUID = reader.MigratingKey.UUID.ToString();

                                        if (reader.StorageType == "System")
                                        {
                                            migPkg.StorageType = MigrationManager.STORAGE_TYPE.STORAGE_TYPE_SYSTEM;
                                        }
                                        else if (reader.StorageType == "User")
                                        {
                                            migPkg.StorageType = MigrationManager.STORAGE_TYPE.STORAGE_TYPE_USER;
                                        }
                                        else
                                        {
                                            migPkg.StorageType = MigrationManager.STORAGE_TYPE.STORAGE_TYPE_APPLICATION;
                                        }

                                        // One import error code is treated as recoverable: the key
                                        // already stored under the package UUID is removed, if
                                        // found, and the import is retried once. Two other known
                                        // codes are mapped, and anything else becomes
                                        // E_UNSPECIFIED.
                                        try
                                        {
                                            migrMgr.ImportMigrationPackage(parentKey, migPkg);
                                        }
                                        catch (COMException comex)
                                        {
                                            switch (comex.ErrorCode)
                                            {
                                                case -2147220725:
                                                    throw new COMException("TM_SERVICE_NOT_INITIALIZED", TM_SERVICE_NOT_INITIALIZED);
                                                case -2147220723:
                                                    throw new COMException("E_KEY_EXISTS", TcgErrorCodes.E_KEY_EXISTS);
                                                case -2147220724:
                                                    // Find uses the package UUID taken from the
                                                    // downloaded XML. When no such key exists, nothing
                                                    // is removed and the retry still runs.
                                                    MigrationManager.CTrustedKey keyToRemove = (MigrationManager.CTrustedKey)keyCol.Find(migPkg.UUID);
                                                    if (keyToRemove != null)
                                                    {
                                                        try
                                                        {
                                                            keyCol.Remove(keyToRemove);
                                                        }
                                                        catch
                                                        {
                                                            throw new COMException("TM_FAIL_REMOVE_KEY <" + migPkg.UUID + ">", TM_FAIL_REMOVE_KEY);
                                                        }
                                                    }
                                                    break;
                                                default:
                                                    throw new COMException("E_UNSPECIFIED", TcgErrorCodes.E_UNSPECIFIED);
                                            }
                                            // retry
                                            try
                                            {
                                                migrMgr.ImportMigrationPackage(parentKey, migPkg);
                                            }
                                            catch
                                            {
                                                throw new COMException("IFX/NTRU Clean import fails", TcgErrorCodes.E_UNSPECIFIED);
                                            }
                                        }


                                        // Only the first entry whose description matches is
                                        // imported.
                                        break;
                                    }
                                }
                                catch (COMException)
                                {
                                    throw;
                                }
                                catch
                                {
                                    throw new COMException("E_UNSPECIFIED", TcgErrorCodes.E_UNSPECIFIED);
                                }
                            }
                        }

                        try
                        {
                            // Saving the username and domain happens only after the list and
                            // import steps finish without throwing, so a failed or cancelled
                            // import leaves the previous values in place.
                            string credpath = appPath + "\\Contoso Labs\\TcgClientServices\\username.txt";
                            string domainpath = appPath + "\\Contoso Labs\\TcgClientServices\\domain.txt";
                            using (System.IO.FileStream credentialstream = System.IO.File.Create(credpath))
                            {
                                byte[] nametowrite = (new System.Text.UTF8Encoding(true)).GetBytes(username);
                                credentialstream.Write(nametowrite, 0, nametowrite.Length);     // write un encrypted!
                            }
                            using (System.IO.FileStream credentialstream = System.IO.File.Create(domainpath))
                            {
                                byte[] domaintowrite = (new System.Text.UTF8Encoding(true)).GetBytes(domain);
                                credentialstream.Write(domaintowrite, 0, domaintowrite.Length);     // write un encrypted!
                            }
                        }
                        catch
                        {
                        }
                    }
                    catch
                    {
                        throw;
                    }
                }
                else
                {
                    //Use Local File
                    KeyTransferManager.CKeyTransfererClass ktmservice = new CKeyTransfererClass();

                    if (System.IO.File.Exists(migrationPath) == false)
                    {
                        noArchiveFile = true;
                    }
                    else
                    {
                        ktmservice.URI = migrationPath;
                        string pkgBlob;
                        ktmservice.QueryMP(50, out pkgBlob );

                        XmlDocument doc = new XmlDocument();
                        doc.XmlResolver = null;

                        doc.LoadXml(pkgBlob);

                        XmlNodeList nodes = doc.SelectNodes("/MigrationPackageList/package");
                        foreach (XmlNode node in nodes)
                        {
                            XmlNode description = node.SelectSingleNode("description");
                            if (description.InnerText == (keyName + keyNumber.ToString()))
                            {
                                keyFound = true;
                                XmlNode parentUUID = node.SelectSingleNode("parentUUID");
                                MigrationManager.ITrustedKeyCollection keyCol = migrMgr.GetTrustedKeyCollection();
                                MigrationManager.CTrustedKey parentKey = (MigrationManager.CTrustedKey)keyCol.Find(parentUUID.InnerText);
                                XmlNode pkgID = node.SelectSingleNode("pkgID");
                                string pubKey = parentKey.B64ASN1EncodedPublicKey;

                                string pkgBlob2 = string.Empty;
                                // Download errors are mapped before the package is parsed: a wrong
                                // password becomes E_AUTH_FAIL, a cancel becomes E_CANCEL, and
                                // anything else becomes E_UNSPECIFIED, keeping the component's
                                // message when there is one.
                                try
                                {
                                    ktmservice.DowloadMP(pkgID.InnerText, null, null, null, pubKey, null, out pkgBlob2);
                                }
                                catch (COMException e)
                                {
                                    uint hr = (uint)e.ErrorCode;
                                    string errstring;
                                    int errorcode;
                                    if (hr == ERROR_INVALID_PASSWORD)
                                    {
                                        errstring = "E_AUTH_FAILURE";
                                        errorcode = TcgErrorCodes.E_AUTH_FAIL;

                                    }
                                    else if (hr == ERROR_CANCELLED)
                                    {
                                        errstring = "E_CANCEL";
                                        errorcode = TcgErrorCodes.E_CANCEL;
                                    }
                                    else
                                    {
                                        errorcode = TcgErrorCodes.E_UNSPECIFIED;
                                        if (e.Message != string.Empty)
                                        {
                                            errstring = e.Message;
                                        }
                                        else
                                        {
                                            errstring = "E_UNSPECIFIED";
                                        }
                                    }
                                    throw new COMException(errstring, errorcode);

                                }
                                MigrationManager.CMigrationPackageClass migPkg = new MigrationManager.CMigrationPackageClass();

                                System.IO.StringReader pkgReader = new System.IO.StringReader(pkgBlob2);

                                System.Xml.XmlTextReader xmlReader = new System.Xml.XmlTextReader(pkgReader);
                                xmlReader.XmlResolver = null;

                                MigrationPackageGenerator.MigrationPackageReader reader = new MigrationPackageGenerator.MigrationPackageReader(xmlReader, false);

                                reader.Read();

                                migPkg.Blob = reader.MigrationBlobB64;
                                migPkg.Random = Convert.ToBase64String(reader.EncryptedXorKey);

                                migPkg.FriendlyName = reader.MigratingKey.FriendlyName;
                                migPkg.ApplicationData = reader.ApplicationDataB64;
                                migPkg.KeyAttributes = reader.KeyAttributesB64;

                                System.Collections.ArrayList certs = reader.GetCertificates();
                                if (certs.Count > 0)
                                {
                                    try
                                    {
                                        System.Security.Cryptography.X509Certificates.X509Certificate xcert = certs[0] as System.Security.Cryptography.X509Certificates.X509Certificate;
                                        // This path checks the cast result for null before reading
                                        // the certificate data, so a non-X509Certificate entry is
                                        // skipped.
                                        if (xcert != null)
                                        {
                                            migPkg.Certificate = Convert.ToBase64String(xcert.GetRawCertData());
                                        }
                                    }
                                    catch
                                    {
                                    }
                                }
                                migPkg.UUID = reader.MigratingKey.UUID.ToString();

                                if (reader.StorageType == "System")
                                {
                                    migPkg.StorageType = MigrationManager.STORAGE_TYPE.STORAGE_TYPE_SYSTEM;
                                }
                                else if (reader.StorageType == "User")
                                {
                                    migPkg.StorageType = MigrationManager.STORAGE_TYPE.STORAGE_TYPE_USER;
                                }
                                else
                                {
                                    migPkg.StorageType = MigrationManager.STORAGE_TYPE.STORAGE_TYPE_APPLICATION;
                                }

                                try
                                {
                                    migrMgr.ImportMigrationPackage(parentKey, migPkg);
                                }
                                catch (System.Runtime.InteropServices.COMException comex)
                                {
                                    switch (comex.ErrorCode)
                                    {
                                        case -2147220725:
                                            throw new COMException("TM_SERVICE_NOT_INITIALIZED", TM_SERVICE_NOT_INITIALIZED);
                                        case -2147220723:
                                            throw new COMException("E_KEY_EXISTS", TcgErrorCodes.E_KEY_EXISTS);
                                        case -2147220724:
                                            MigrationManager.CTrustedKey keyToRemove = (MigrationManager.CTrustedKey)keyCol.Find(migPkg.UUID);
                                            if (keyToRemove != null)
                                            {
                                                try
                                                {
                                                    keyCol.Remove(keyToRemove);
                                                }
                                                catch
                                                {
                                                    throw new COMException("TM_FAIL_REMOVE_KEY <" + migPkg.UUID + ">", TM_FAIL_REMOVE_KEY);
                                                }
                                            }
                                            break;
                                        default:
                                            throw new COMException("E_UNSPECIFIED", TcgErrorCodes.E_UNSPECIFIED);
                                    }
                                    // retry
                                    try
                                    {
                                        migrMgr.ImportMigrationPackage(parentKey, migPkg);
                                    }
                                    catch (COMException)
                                    {
                                        throw;
                                    }
                                    catch
                                    {
                                        throw new COMException("IFX/NTRU Clean import fails", TcgErrorCodes.E_UNSPECIFIED);
                                    }
                                }
                                break;

                            }
                        }
                    }
                }
            }
            catch (COMException)
            {
                throw;
            }
            catch (Exception e)
            {
                TCGLog.WriteLogEntry(TCGLogLevel.LOG_ERROR, "TcgMigrationProvider(Import): Caught exception" + e.ToString(), 0);
                throw new COMException(e.Message, ExtractErrorCode(e.Message));
            }

            if (noArchiveFile == true)
            {
                throw new COMException("TM_CANNOT_OPEN_ARCHIVE_FILE", TM_CANNOT_OPEN_ARCHIVE_FILE);
            }
            if (keyFound == false)
            {
                throw new COMException("E_KEY_NOT_FOUND", TcgErrorCodes.E_KEY_NOT_FOUND);
            }
        }



        public void ImportFromXml(string xml)
        {
            throw new COMException("E_NOT_IMPLEMENTED", TcgErrorCodes.E_NOT_IMPLEMENTED);
        }

        /// <summary>
        /// The out parameter is set to null before throwing, as C# requires every out parameter to
        /// be assigned on all paths that return normally.
        /// </summary>
        public void QueryAvailableMigrationPackages(out System.Guid[] UUIDs, int count)
        {
            UUIDs = null;
            throw new COMException("E_NOT_IMPLEMENTED", TcgErrorCodes.E_NOT_IMPLEMENTED);
        }

        public void QueryAvailableMigrationPackages(out string[] keyNames, int count)
        {
            keyNames = null;
            throw new COMException("E_NOT_IMPLEMENTED", TcgErrorCodes.E_NOT_IMPLEMENTED);
        }

        /// <summary>
        /// Reading returns the current path. Writing is allowed only when the "Override
        /// Configuration" policy parses as true; the new value then also resets localArchive.
        /// </summary>
        public string MigrationAuthorityUrl
        {
            get
            {
                return migrationPath;
            }
            set
            {
                // With the policy missing or empty, the setter does nothing: no change and no
                // error. A value that is not a boolean string makes Convert.ToBoolean throw
                // FormatException.
                if (TcgPolicyStore.PolicyTable["Override Configuration"] != null && TcgPolicyStore.PolicyTable["Override Configuration"] != String.Empty)
                {
                    bool OverrideConfiguration = Convert.ToBoolean(TcgPolicyStore.PolicyTable["Override Configuration"]);

                    if (OverrideConfiguration == true)
                    {
                        migrationPath = value;
                        //Network shared key path
                        if (migrationPath.ToLower().Trim().StartsWith("http"))
                        {
                            //Use Network
                            localArchive = false;
                        }
                        else
                        {
                            //Use Local File
                            localArchive = true;
                        }
                    }
                    else
                    {
                        // When the policy is explicitly false, the current Windows user name is
                        // logged before the attempt is rejected with TM_SECURITY_ERROR.
                        System.Security.Principal.WindowsPrincipal user = new System.Security.Principal.WindowsPrincipal(System.Security.Principal.WindowsIdentity.GetCurrent());
                        TCGLog.WriteLogEntry(TCGLogLevel.LOG_ERROR, "User: " + user.Identity.Name + " has attempted to override the Migration Authority URL.", 0);
                        throw new COMException("TM_SECURITY_ERROR", TM_SECURITY_ERROR);
                    }
                }
            }
        }

        public byte[] MigrationAuthorityCertificate
        {
            set
            {
                throw new COMException("E_NOT_IMPLEMENTED", TcgErrorCodes.E_NOT_IMPLEMENTED);
            }
        }
        /// <summary>
        /// Read by the network branch of Migrate. A non-empty value must equal the server
        /// certificate's simple name, compared without regard to case.
        /// </summary>
        public string MigrationAuthorityCN
        {
            get
            {
                return migrationAuthorityCN;
            }
            set
            {
                migrationAuthorityCN = value;
            }
        }
    }

}
