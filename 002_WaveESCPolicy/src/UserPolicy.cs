/*
 * Exposes logon and secure-login settings to COM callers through IUserPolicy, built on
 * PolicyManager's machine-wide policy and preference values for one application key. The
 * constructor reads the LogonPolicy string, from the policy collection if it can and from the
 * preference collection otherwise. It parses that string into bit masks of required and optional
 * credentials, which the getters return. setCreds and setRequiredCreds compose such a string from
 * masks and write it back to the preference, while the secure-login methods read policy before
 * preference and write only the preference. EnsureProperCAD saves and then overwrites the Winlogon
 * DisableCAD value, and RestoreCAD only has a value to put back after EnsureProperCAD has cached
 * one.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using System.Windows.Forms;
using PBMCredentialManager;


namespace Wave.ESC.Policy
{
    [Guid("13C88262-BDB7-4c6f-A5BF-25F3930EA9F4")]
    public class UserPolicy : IUserPolicy
    {

        /// <summary>
        /// Winlogon key whose DisableCAD value EnsureProperCAD overwrites and RestoreCAD puts back.
        /// </summary>
        private const string sDisableCADPath = @"SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion\\WinLogon";
        /// <summary>
        /// Key under which the earlier DisableCAD value is cached between those two calls.
        /// </summary>
        private const string sCADCache = @"SOFTWARE\\Wave Systems Corp.";
        /// <summary>
        /// Application name passed to PolicyManager for every collection and value read or written
        /// here.
        /// </summary>
        private const string sAM = "Authentication Manager";
        /// <summary>
        /// Name of the DWORD value that the secure-login methods read and write.
        /// </summary>
        private const string sSecureLoginName = "Enable Wave Secure Login";
        /// <summary>
        /// Set only in the constructor, and null when the machine policy key could not be read;
        /// isSecureLoginSet and isSecureLoginModifiable treat a non-null collection as meaning a
        /// policy key exists.
        /// </summary>
        private PolicyCollection machinePolicies;
        /// <summary>
        /// Filled only when the constructor falls back to preferences, or later by setCreds,
        /// isSecureLoginSet or SetSecureLogin. isSecureLoginSet replaces it with a fresh read each
        /// time it consults preferences.
        /// </summary>
        private PolicyCollection machinePreferences;
        /// <summary>
        /// Native logging entry points; every call here passes a label and a message converted with
        /// ToCharArray.
        /// </summary>
        [DllImport("Quarodor_ESC_Logging.dll")]
        public static extern void _PrintError(char[] function, int linenumber, char[] formatstring);
        [DllImport("Quarodor_ESC_Logging.dll")]
        public static extern void _PrintEnter(char[] function, char[] formatstring);
        [DllImport("Quarodor_ESC_Logging.dll")]
        public static extern void _PrintExit(char[] function, char[] formatstring);
        [DllImport("Quarodor_ESC_Logging.dll")]
        public static extern void _Print(char[] function, char[] formatstring);
        /// <summary>
        /// Stays 1 when a LogonPolicy string yields at least one required credential. The
        /// constructor sets it to 0 otherwise, and setCreds sets it back to 1 after a successful
        /// write.
        /// </summary>
        private int m_LogonEnabled = 1;
        private int m_requiredCreds;

        private int m_optionalCreds;
        /// <summary>
        /// Returned by isLogonModifiable. It is 0 when logon settings came from policy or from a
        /// read-only preference, and 1 when they came from a writable preference or no LogonPolicy
        /// preference exists. It stays 0 if reading failed outright.
        /// </summary>
        private int m_Modifiable;

        internal const int BT_ALL_FINGERS = 0;
        internal const int BT_LEFT_THUMB = 1;
        internal const int BT_LEFT_INDEX = 2;
        internal const int BT_LEFT_MIDDLE = 3;
        internal const int BT_LEFT_RING = 4;
        internal const int BT_LEFT_PINKIE = 5;
        internal const int BT_RIGHT_THUMB = 6;
        internal const int BT_RIGHT_INDEX = 7;
        internal const int BT_RIGHT_MIDDLE = 8;
        internal const int BT_RIGHT_RING = 9;
        internal const int BT_RIGHT_PINKIE = 10;

        /// <summary>
        /// Bit flags combined into the required and optional masks; for example, CRED_PASSWORD |
        /// CRED_FINGERPRINT is 9. They are instance fields rather than constants, so they cannot
        /// serve as case labels, and setRequiredCreds switches on the literal sums.
        /// </summary>
        public int CRED_PASSWORD = (1 << 0);
        public int CRED_SMARTCARD = (1 << 1);
        public int CRED_TPM_PKI = (1 << 2);
        public int CRED_FINGERPRINT = (1 << 3);

        public UserPolicy()
        {
            try
            {
                PolicyManager PM = new PolicyManager();
                try
                {
                    _Print("reading machine policies".ToCharArray(), "start".ToCharArray());

                    machinePolicies = PM.GetPolicyCollection(sAM, Wave.ESC.Policy.PolicyManager.PolicyType.POLICY, Wave.ESC.Policy.PolicyManager.Scope.MACHINE);
                    // A missing policy collection or entry, or a non-string value, throws into the
                    // catch below, which tries the preference collection instead.
                    Policy p = machinePolicies["LogonPolicy"];
                    String strVal = (String)p.Value;
                    // Matching is case-sensitive. Each of PWD, PKI and BIO is required when it
                    // starts the string. Found later, it is optional if the string holds a "|"
                    // anywhere and required otherwise. So "PWD & PKI" gives required 5, and "PKI &
                    // BIO | PWD" gives required 4 with optional 9, because the single "|" also
                    // makes BIO optional.
                    m_requiredCreds = 0;
                    m_optionalCreds = 0;

                    // PWD is read as PKI and BIO are below, so "PKI | PWD" makes it optional.
                    if (strVal.IndexOf("PWD") == 0)
                        m_requiredCreds |= CRED_PASSWORD;
                    else if (strVal.IndexOf("PWD") > 0)
                    {
                        if (strVal.IndexOf("|") >= 0)
                            m_optionalCreds |= CRED_PASSWORD;
                        else
                            m_requiredCreds |= CRED_PASSWORD;
                    }

                    if (strVal.IndexOf("PKI") == 0)
                        m_requiredCreds |= CRED_TPM_PKI;
                    else if (strVal.IndexOf("PKI") > 0)
                    {
                        if (strVal.IndexOf("|") >= 0)
                            m_optionalCreds |= CRED_TPM_PKI;
                        else
                            m_requiredCreds |= CRED_TPM_PKI;

                    }

                    if (strVal.IndexOf("BIO") == 0)
                        m_requiredCreds |= CRED_FINGERPRINT;
                    else if (strVal.IndexOf("BIO") > 0)
                    {
                        if (strVal.IndexOf("|") >= 0)
                            m_optionalCreds |= CRED_FINGERPRINT;
                        else
                            m_requiredCreds |= CRED_FINGERPRINT;
                    }


                    // Values set by machine policy are reported as not modifiable.
                    m_Modifiable = 0;
                    _Print("reading machine policies".ToCharArray(), "end".ToCharArray());

                }
                catch
                {
                    try
                    {

                        _Print("reading machine preference".ToCharArray(), "start".ToCharArray());
                        // Reached on any failure in the policy path, including one from the
                        // logging call there. The masks are parsed again from the preference with
                        // the same rules.
                        machinePreferences = PM.GetPolicyCollection(sAM, Wave.ESC.Policy.PolicyManager.PolicyType.PREFERENCE, Wave.ESC.Policy.PolicyManager.Scope.MACHINE);

                        Policy p = null;
                        if (machinePreferences != null)
                            p = machinePreferences["LogonPolicy"];
                        if (p != null)
                        {
                            String strVal = (String)p.Value;
                            m_requiredCreds = 0;
                            m_optionalCreds = 0;

                            if (strVal.IndexOf("PWD") == 0)
                                m_requiredCreds |= CRED_PASSWORD;
                            else if (strVal.IndexOf("PWD") > 0)
                            {
                                if (strVal.IndexOf("|") >= 0)
                                    m_optionalCreds |= CRED_PASSWORD;
                                else
                                    m_requiredCreds |= CRED_PASSWORD;
                            }

                            if (strVal.IndexOf("PKI") == 0)
                                m_requiredCreds |= CRED_TPM_PKI;
                            else if (strVal.IndexOf("PKI") > 0)
                            {
                                if (strVal.IndexOf("|") >= 0)
                                    m_optionalCreds |= CRED_TPM_PKI;
                                else
                                    m_requiredCreds |= CRED_TPM_PKI;

                            }

                            if (strVal.IndexOf("BIO") == 0)
                                m_requiredCreds |= CRED_FINGERPRINT;
                            else if (strVal.IndexOf("BIO") > 0)
                            {
                                if (strVal.IndexOf("|") >= 0)
                                    m_optionalCreds |= CRED_FINGERPRINT;
                                else
                                    m_requiredCreds |= CRED_FINGERPRINT;
                            }

                            // Writability of the preference key, as opened by GetPolicyCollection,
                            // decides whether callers may change the logon setting.
                            if (p.IsModifiable)
                                m_Modifiable = 1;
                            else
                                m_Modifiable = 0;

                            _Print("modifiable ".ToCharArray(), m_Modifiable.ToString().ToCharArray());
                            _Print("reading machine preferences".ToCharArray(), "end".ToCharArray());
                        }
                        else
                        {
                            // With no LogonPolicy preference either, logon is reported disabled
                            // with password as the only requirement, and the value may be set.
                            m_requiredCreds = this.CRED_PASSWORD;
                            m_Modifiable = 1;
                            m_LogonEnabled = 0;
                        }
                    }
                    catch
                    {
                        // Leaves the masks as they were when the exception hit; the check below
                        // still supplies a password requirement if none was set.
                        _Print("reading policies exception".ToCharArray(), "x".ToCharArray());
                    }
                }
            }
            catch
            {
            }

            // Any outcome without a required credential, such as an empty or unrecognized string
            // or a failed read, ends as logon disabled with password required.
            if (m_requiredCreds == 0)
            {
                m_LogonEnabled = 0;
                m_requiredCreds = CRED_PASSWORD;
            }
        }

        public int IsLogonEnabled()
        {
            return m_LogonEnabled;
        }

        /// <summary>
        /// A mask of CRED_* flags, which is never 0 right after construction because the
        /// constructor falls back to CRED_PASSWORD.
        /// </summary>
        public int getRequiredCreds()
        {
            return m_requiredCreds;

        }

        /// <summary>
        /// The optional mask as parsed or as last stored by setCreds; 0 when no optional credential
        /// applies.
        /// </summary>
        public int getOptionalCreds()
        {
            return m_optionalCreds;
        }

        public int setLogonEnabled(int enabled)
        {
            return -1;
        }

        /// <summary>
        /// Maps a credential mask to a LogonPolicy string as setCreds composes it, 0 to an empty
        /// string; masks not listed, or a preference that cannot be modified, are refused with -1
        /// and nothing is written.
        /// </summary>
        public int setRequiredCreds(int creds)
        {

            int retval = 0;
            try
            {
                String logonPolicy = "";
                // machinePreferences is null when the constructor took its values from policy and
                // nothing has loaded preferences since. The indexer then throws and the method
                // returns -1, as it also does when LogonPolicy is missing.
                Policy p = this.machinePreferences["LogonPolicy"];
                bool modifiable = p.IsModifiable;
                if (!modifiable)
                    return -1;

                // Cases are sums of CRED_* flags. For example, 5 (password and TPM key) becomes
                // "PWD & PKI", 6 (smart card and TPM key) becomes "PKI", and 14 becomes "PKI &
                // BIO".
                switch (creds)
                {
                    case (1):
                        logonPolicy = "PWD";
                        break;
                    case (3):
                    case (5):
                    case (7):
                        logonPolicy = "PWD & PKI";
                        break;
                    case (2):
                        logonPolicy = "PKI";
                        break;
                    case (4):
                    case (6):
                        logonPolicy = "PKI";
                        break;
                    case (8):
                        logonPolicy = "BIO";
                        break;
                    case (10):
                    case (12):
                    case (14):
                        logonPolicy = "PKI & BIO";
                        break;
                    case (9):
                        logonPolicy = "PWD & BIO";
                        break;
                    case (0):
                        break;
                    default:
                        return -1;
                }

                p.Value = logonPolicy;
                // Stores the mask as passed, so 6 stays 6 even though the "PKI" just written
                // parses back as 4 at the next construction.
                m_requiredCreds = creds;
            }
            catch
            {
                return -1;
            }
            return retval;
        }

        public int setOptionalCreds(int creds)
        {
            int retval = 0;
            return retval;
        }

        public int areOptionalCredsModifiable()
        {
            bool modifiable;
            try
            {
                // Gives 1 only when the LogonPolicy preference is loaded and its key was opened
                // writable. If preferences are not loaded or the entry is missing, this line
                // throws and the result is 0.
                Policy p = machinePreferences["LogonPolicy"];
                modifiable = p.IsModifiable;

            }
            catch
            {
                return 0;
            }

            if (modifiable)
                return 1;
            else
                return 0;
        }

        public int isPWDVaultInitialized()
        {
            return -1;
        }

        public int PWDVaultInitialize()
        {
            return -1;
        }

        public int PWDVaultReinitialize()
        {
            return -1;

        }

        /// <summary>
        /// Composes a LogonPolicy string from the masks and writes it to the machine preference,
        /// creating the value if needed. At most two tokens are kept: the first join, either "
        /// &amp; " between required flags or " | " before an optional one, sets done and stops any
        /// further tokens. A read-only preference, a failed creation or a failed write returns with
        /// the masks and m_LogonEnabled unchanged.
        /// </summary>
        public void setCreds(int required, int optional)
        {

            try
            {
                String logonPolicy = String.Empty;
                Policy p = null;
                if (machinePreferences != null)
                    p = machinePreferences["LogonPolicy"];
                if (p == null)
                {
                    PolicyManager pm = new PolicyManager();
                    // The new value starts as "PWD" and is overwritten below once the string is
                    // built.
                    p = pm.CreateNewPolicy(sAM, "LogonPolicy", "PWD", Wave.ESC.Policy.PolicyManager.Scope.MACHINE, Wave.ESC.Policy.PolicyManager.TypeCode.STRING, Wave.ESC.Policy.PolicyManager.PolicyType.PREFERENCE);
                    if (p != null)
                    {
                        if (machinePreferences != null)
                            machinePreferences.Add(p);
                        else
                            machinePreferences = pm.GetPolicyCollection(sAM, Wave.ESC.Policy.PolicyManager.PolicyType.PREFERENCE, Wave.ESC.Policy.PolicyManager.Scope.MACHINE);
                    }
                }
                // A null p, from a failed creation, throws here and the catch returns.
                bool modifiable = p.IsModifiable;
                if (!modifiable)
                    return;

                bool done = false;
                if ((required & CRED_PASSWORD) != 0)
                    logonPolicy += "PWD";
                if ((required & CRED_SMARTCARD) != 0)
                {
                    if (!logonPolicy.Equals(String.Empty))
                    {
                        logonPolicy += " & PKI";
                        done = true;
                    }
                    else
                        logonPolicy += "PKI";
                }
                // A smart card flag has already produced "PKI", so a TPM flag with it keeps the
                // same text instead of adding a second PKI: required 6 gives "PKI". With "PWD"
                // first, required 5 gives "PWD & PKI" and ends composition.
                if (!done && (required & CRED_TPM_PKI) != 0)
                {
                    if (!logonPolicy.Equals(String.Empty))
                    {
                        if (logonPolicy.Equals("PKI"))
                        {
                            logonPolicy = String.Empty;
                            logonPolicy += "PKI";
                        }
                        else
                        {
                            logonPolicy += " & PKI";
                            done = true;
                        }
                    }
                    else
                        logonPolicy += "PKI";
                }
                // Reached only when no join has happened yet: required 13 stops at "PWD & PKI",
                // and the fingerprint flag is dropped.
                if (!done && (required & CRED_FINGERPRINT) != 0)
                {
                    if (!logonPolicy.Equals(String.Empty))
                    {
                        logonPolicy += " & BIO";
                        done = true;
                    }
                    else
                        logonPolicy += "BIO";
                }
                // Optional flags join with " | ", but an optional flag equal to the current text
                // is absorbed: required 1 with optional 1 stays "PWD" and still sets done.
                if (!done && (optional & CRED_PASSWORD) != 0)
                {

                    if (!logonPolicy.Equals(String.Empty))
                    {
                        if (!logonPolicy.Equals("PWD"))
                            logonPolicy += " | PWD";
                        done = true;
                    }
                    else
                        logonPolicy += "PWD";

                }
                if (!done && (optional & CRED_SMARTCARD) != 0)
                {
                    if (!logonPolicy.Equals(String.Empty))
                    {
                        if (!logonPolicy.Equals("PKI"))
                            logonPolicy += " | PKI";
                        done = true;
                    }
                    else
                        logonPolicy += "PKI";

                }
                // Required 1 with optional 4 gives "PWD | PKI", which the constructor parses back
                // as required 1 and optional 4.
                if (!done && (optional & CRED_TPM_PKI) != 0)
                {
                    if (!logonPolicy.Equals(String.Empty))
                    {
                        if (!logonPolicy.Equals("PKI"))
                            logonPolicy += " | PKI";
                        done = true;
                    }
                    else
                        logonPolicy += "PKI";
                }
                // With no required flags, the first optional flag becomes the leading token:
                // optional 9 gives "PWD | BIO", which parses back with PWD required.
                if (!done && (optional & CRED_FINGERPRINT) != 0)
                {
                    if (!logonPolicy.Equals(String.Empty))
                    {
                        if (!logonPolicy.Equals("BIO"))
                            logonPolicy += " | BIO";
                    }
                    else
                        logonPolicy += "BIO";
                }
                // Both masks empty give an empty string, which is written like any other.
                p.Value = logonPolicy;
                // The setter does not throw; a failed write leaves Value null, and all state stays
                // as it was.
                if (p.Value == null)
                    return;
                m_requiredCreds = required;
                m_optionalCreds = optional;
            }
            catch
            {
                return;
            }
            // Only reached after a successful write, so logon counts as enabled even when both
            // masks were 0.
            m_LogonEnabled = 1;

        }

        public void InitializeUser(bool reinitialize)
        {
            return;
        }

        public bool IsInitializeUserCompelte()
        {
            return false;
        }

        public int getPWDVaultInitializeReturn()
        {
            return -1;
        }

        public int isUserKeyValid()
        {
            return -1;
        }

        /// <summary>
        /// Returns the 0 or 1 set by the constructor; setCreds does not change it.
        /// </summary>
        public int isLogonModifiable()
        {
            return m_Modifiable;
        }


        /// <summary>
        /// When GetSSOPolicy on CAutoLogonPolicyClass reports success and enabled, saves the
        /// current Winlogon DisableCAD value to the cache key and then sets it to 1. The save comes
        /// first so that RestoreCAD can put back the earlier value. A second call without
        /// RestoreCAD in between caches 1 over it, so an original 0 is lost.
        /// </summary>
        public void EnsureProperCAD()
        {
            bool enabled = false;
            bool locked = false;
            bool retVal = false;
            _PrintEnter("EnsureProperCAD".ToCharArray(), "x".ToCharArray());
            PBMCredentialManager.CAutoLogonPolicyClass autologonPolicy = new PBMCredentialManager.CAutoLogonPolicyClass();
            try
            {
                retVal = autologonPolicy.GetSSOPolicy(ref enabled, ref locked);
            }
            catch
            {
                _PrintError("EnsureProperCAD".ToCharArray(), 0, "Exception".ToCharArray());
                return;
            }
            // Both the call's result and the enabled flag must be true; otherwise the registry is
            // left alone.
            if (enabled == true && retVal != false)
            {
                _Print("EnsureProperCAD".ToCharArray(), "Found enabled in policy".ToCharArray());
                RegistryKey subKey = null;
                try
                {

                    RegistryKey lmKey = Registry.LocalMachine;

                    subKey = lmKey.OpenSubKey(sDisableCADPath, true);
                    if (subKey != null)
                    {
                        _Print("EnsureProperCAD".ToCharArray(), "Found disabled in registry".ToCharArray());
                        // A missing DisableCAD value makes the cast throw, and the catch logs it.
                        int tempVal = (int)subKey.GetValue("DisableCAD");


                        // Opened after the Winlogon value was read. Without the cache key, the
                        // value is still set to 1, but nothing is saved for RestoreCAD.
                        RegistryKey cacheKey = lmKey.OpenSubKey(sCADCache, true);
                        if (cacheKey != null)
                        {
                            _Print("EnsureProperCAD".ToCharArray(), "about to cache disableCAD".ToCharArray());
                            cacheKey.SetValue("DisableCAD", tempVal);
                            cacheKey.Close();
                        }
                        _Print("EnsureProperCAD".ToCharArray(), "about to change disableCAD".ToCharArray());
                        // Written as an int, so DisableCAD is stored as a DWORD.
                        subKey.SetValue("DisableCAD", 1);


                    }
                    subKey.Close();
                }
                catch
                {
                    if (subKey != null)
                        subKey.Close();
                    _PrintError("EnsureProperCAD".ToCharArray(), 0, "Exception".ToCharArray());
                }
            }
            else
                _Print("EnsureProperCAD".ToCharArray(), "did not find enabled in policy".ToCharArray());
            _PrintExit("EnsureProperCAD".ToCharArray(), "x".ToCharArray());

        }

        /// <summary>
        /// Copies the cached DisableCAD back to Winlogon; a missing or non-DWORD cached value
        /// throws and is only logged.
        /// </summary>
        public void RestoreCAD()
        {
            _PrintEnter("RestoreCAD".ToCharArray(), "x".ToCharArray());
            RegistryKey subKey = null;
            try
            {
                RegistryKey lmKey = Registry.LocalMachine;
                subKey = lmKey.OpenSubKey(sCADCache, false);
                if (subKey != null)
                {

                    // The cached copy is left in place after restoring, so RestoreCAD can run
                    // again and write the same value.
                    int tempVal = (int)subKey.GetValue("DisableCAD");

                    // Without a writable Winlogon key, nothing is written and no error is logged.
                    RegistryKey winkey = lmKey.OpenSubKey(sDisableCADPath, true);
                    if (winkey != null)
                    {
                        _Print("RestoreCAD".ToCharArray(), "restoring CAD".ToCharArray());
                        winkey.SetValue("DisableCAD", tempVal);
                        winkey.Close();
                    }
                    subKey.Close();
                }
            }
            catch
            {
                if (subKey != null)
                    subKey.Close();
                _PrintError("RestoreCAD".ToCharArray(), 0, "Exception".ToCharArray());
            }
            _PrintExit("RestoreCAD".ToCharArray(), "x".ToCharArray());
        }

        /// <summary>
        /// Returns the secure-login value from machine policy if present, otherwise from machine
        /// preference, otherwise 0. Policy wins even when it holds 0, since any readable int ends
        /// the search.
        /// </summary>
        public int isSecureLoginSet()
        {
            _PrintEnter("IsSecureLoginSet".ToCharArray(), "x".ToCharArray());
            int retval = 0;
            bool checkPreferences = true;

            if (machinePolicies != null)
            {
                //read SecureLoginPolicy from MachinePolicies
                try
                {
                    _Print("Reading policy".ToCharArray(), sSecureLoginName.ToCharArray());
                    Policy p = machinePolicies[sSecureLoginName];
                    // A missing entry, a null p, or a non-int value all throw here and send the
                    // search on to preferences.
                    retval = (int)p.Value;
                    _Print("Policy exists".ToCharArray(), retval.ToString().ToCharArray());
                    checkPreferences = false;
                }
                catch (Exception e)
                {
                    _Print("Exception: policy does not exist - need to check preference".ToCharArray(), sSecureLoginName.ToCharArray());
                    // need to check preference
                }
            }
            else
                _Print("MachinePolicies do not exist, so check preferences".ToCharArray(), sSecureLoginName.ToCharArray());

            if (checkPreferences)
            {
                //read SecureLoginPolicy from MachinePreferences
                bool preferencesRead = false;
                try
                {
                    Wave.ESC.Policy.PolicyManager pm = new PolicyManager();
                    // Replaces the shared field with a fresh read, so later methods see the
                    // current preference values, or null if the read failed.
                    machinePreferences = pm.GetPolicyCollection(sAM, PolicyManager.PolicyType.PREFERENCE, PolicyManager.Scope.MACHINE);
                    // GetPolicyCollection returns null instead of throwing, so this flag is set
                    // even on failure. The indexer below then throws on null and the result is 0.
                    preferencesRead = true;
                }
                catch (Exception e)
                {
                    _Print("Exception: preferences do not exist - show disabled".ToCharArray(), sAM.ToCharArray());
                    retval = 0;
                }
                if (preferencesRead)
                {
                    try
                    {
                        Policy p = machinePreferences[sSecureLoginName];
                        retval = (int)p.Value;
                        _Print("Preference exists".ToCharArray(), retval.ToString().ToCharArray());
                    }
                    catch (Exception e)
                    {
                        _Print("Exception: preference does not exist - show disabled".ToCharArray(), sSecureLoginName.ToCharArray());
                        retval = 0;
                    }
                }
            }

            _PrintExit("IsSecureLoginSet".ToCharArray(), "x".ToCharArray());
            return retval;
        }

        /// <summary>
        /// Returns 1 unless machine policy holds an int for secure login; a policy collection
        /// without that entry, or with a non-int value, still allows changes.
        /// </summary>
        public int isSecureLoginModifiable()
        {
            _PrintEnter("IsSecureLoginModifiable".ToCharArray(), "x".ToCharArray());
            int ret;
            if (machinePolicies == null)
            {
                _Print("IsSecureLoginModifiable: machinePolicies do not exist, so allow modify".ToCharArray(), sAM.ToCharArray());
                ret = 1;
            }
            else
            {
                try
                {
                    _Print("Reading policy".ToCharArray(), sSecureLoginName.ToCharArray());
                    Policy p = machinePolicies[sSecureLoginName];
                    int value = (int)p.Value;
                    _Print("Policy exists, so do not allow modify".ToCharArray(), sSecureLoginName.ToCharArray());
                    ret = 0;
                }
                catch (Exception e)
                {
                    _Print("Exception: policy does not exist so allow modify".ToCharArray(), sSecureLoginName.ToCharArray());
                    ret = 1;
                }
            }
            _PrintExit("IsSecureLoginModifiable".ToCharArray(), "x".ToCharArray());
            return ret;
        }

        /// <summary>
        /// Writes nSet to the secure-login machine preference and returns 0, or 1 on failure.
        /// Values above 1 are refused; values of 1 or below, including negatives, are written as
        /// given.
        /// </summary>
        public int SetSecureLogin(int nSet)
        {
            _PrintEnter("SetSecureLogin".ToCharArray(), nSet.ToString().ToCharArray());
            int ret = 0;

            if (nSet > 1)
            {
                _Print("Illegal value".ToCharArray(), nSet.ToString().ToCharArray());
                _PrintExit("SetSecureLogin".ToCharArray(), "ExitError".ToCharArray());
                return 1;
            }

            try
            {
                if (machinePreferences == null)
                {
                    _Print("need to get preferences".ToCharArray(), "x".ToCharArray());
                    // need to get the preferences
                    Wave.ESC.Policy.PolicyManager pm = new PolicyManager();
                    machinePreferences = pm.GetPolicyCollection(sAM, PolicyManager.PolicyType.PREFERENCE, PolicyManager.Scope.MACHINE);
                    // A null collection or a missing entry throws to the outer catch, which
                    // creates the value instead.
                    Policy p = machinePreferences[sSecureLoginName];
                    // An int assignment goes to the registry as a DWORD, the form that
                    // isSecureLoginSet casts back to int.
                    p.Value = nSet;
                    machinePreferences[sSecureLoginName].Value = nSet;
                    ret = 0;
                }
                else
                {
                    _Print("Do not need to get preferences".ToCharArray(), "x".ToCharArray());
                    //just create the policy
                    try
                    {
                        // The already loaded collection keeps its old cached value.
                        // isSecureLoginSet rereads preferences before using them, so it sees the
                        // new one.
                        Wave.ESC.Policy.PolicyManager pm = new PolicyManager();
                        // CreateNewPolicy overwrites any existing value, so this also serves as
                        // the update path; it returns null when it fails.
                        if (pm.CreateNewPolicy(sAM, sSecureLoginName, nSet, PolicyManager.Scope.MACHINE, PolicyManager.TypeCode.INTEGER, PolicyManager.PolicyType.PREFERENCE) == null)
                            throw new Exception();
                        _Print("Policy created".ToCharArray(), "x".ToCharArray());
                    }
                    catch (Exception e)
                    {
                        _Print("Exception creating preference".ToCharArray(), "x".ToCharArray());
                        ret = 1;
                    }
                }
            }
            catch (Exception e)
            {
                _Print("Exception: preference(s) does(do) not exist - create it.".ToCharArray(), "x".ToCharArray());
                // preference does not exist, create it
                try
                {
                    Wave.ESC.Policy.PolicyManager pm = new PolicyManager();
                    // Creates or overwrites the value; any exception here, including the one
                    // thrown on a null return, makes the result 1.
                    if (pm.CreateNewPolicy(sAM, sSecureLoginName, nSet, PolicyManager.Scope.MACHINE, PolicyManager.TypeCode.INTEGER, PolicyManager.PolicyType.PREFERENCE) == null)
                        throw new Exception();
                    ret = 0;
                }
                catch (Exception ex)
                {
                    _Print("Exception creating preference".ToCharArray(), "x".ToCharArray());
                    ret = 1;
                }

            }
            _PrintExit("SetSecureLogin".ToCharArray(), "Leaving".ToCharArray());
            return ret;
        }
    }


    /// <summary>
    /// COM contract for UserPolicy. Each DispId is the dispatch number that a late-bound caller
    /// uses, so changing one changes which method such a call reaches.
    /// </summary>
    [Guid("80E58917-E18F-47b5-9D1E-134CDD2F14A3")]
    public interface IUserPolicy
    {
        [DispId(1)]
        int IsLogonEnabled();


        [DispId(2)]
        int getRequiredCreds();

        [DispId(3)]
        int getOptionalCreds();

        [DispId(4)]
        int setLogonEnabled(int enabled);

        [DispId(5)]
        int setRequiredCreds(int creds);

        [DispId(6)]
        int setOptionalCreds(int creds);

        [DispId(7)]
        int areOptionalCredsModifiable();

        [DispId(8)]
        int isPWDVaultInitialized();

        [DispId(9)]
        int PWDVaultInitialize();

        [DispId(10)]
        int PWDVaultReinitialize();

        [DispId(11)]
        void setCreds(int required, int optional);

        [DispId(12)]
        void InitializeUser(bool reinitialize);

        [DispId(13)]
        bool IsInitializeUserCompelte();

        [DispId(14)]
        int getPWDVaultInitializeReturn();

        [DispId(15)]
        int isUserKeyValid();

        [DispId(16)]
        int isLogonModifiable();

        [DispId(17)]
        void EnsureProperCAD();

        [DispId(18)]
        void RestoreCAD();


        [DispId(19)]
        int isSecureLoginSet();

        [DispId(20)]
        int isSecureLoginModifiable();

        [DispId(21)]
        int SetSecureLogin(int nSet);
    }
}
