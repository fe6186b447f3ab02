/*
 * Manages document vaults through a lazily created VaultControlClass COM object and decides which
 * data-encryption tabs the host UI should hide. DataEncryptionPlugin can create a vault, log on to
 * or open one, list vaults, count them, and archive or restore them. Create and list results come
 * back as JSON arrays of "letter:name" and drive-letter strings. Open, archive and restore all log
 * on through LogonDocMgrVault first. HidePlugin asks WaveApplicationsPlugin for each tab's state,
 * and those checks read the registry, try to create COM objects or look for a file on disk. Apart
 * from the constructor, every public method catches exceptions, traces and logs them, and returns
 * its default value.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using Wave;
using System.Reflection;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Wave.EmbassySecurityCenter;


namespace Wave.ESC.Common
{
    #region DataEncryptionPlugin

    /// <summary>
    /// The fixed Guid gives the class a stable identity when it is exposed through COM.
    /// </summary>
    [
    Guid("D3A42003-F483-425f-A14C-4A4D3B5495DA")
    ]

    public class DataEncryptionPlugin : IDataEncryptionPlugin, IPluginInfo
    {

        #region Member variables
        /// <summary>
        /// Window title that FindWindow uses to locate the ESC UI window, and also the caption of
        /// the message box.
        /// </summary>
        private const string ESC_APP_NAME = "EMBASSY Security Center";

        /// <summary>
        /// Static, so all instances share it; each constructor replaces it. GetDocMgrVaultsList
        /// reads it for its message text.
        /// </summary>
        private static System.Resources.ResourceManager LocRM = null;

        /// <summary>
        /// Backing field for DocMgr. It stays null until a creation attempt succeeds.
        /// </summary>
        private Wave.VaultInterface.VaultControlClass _docMgr;

        /// <summary>
        /// Returns the handle of a top-level window matched by title; OpenDocMgrVault passes null
        /// for the class name.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        static extern IntPtr FindWindow(String lpClassName, String lpWindowName);

        /// <summary>
        /// Win32 SendMessage blocks until the target window has processed the message.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        static extern IntPtr SendMessage(IntPtr hWnd, int Msg, IntPtr wParam, IntPtr lParam);

        #endregion Member variables

        #region Constructor and destructor
        /// <summary>
        /// Constructor. Loads the localized resources.
        /// </summary>
        public
        DataEncryptionPlugin()
            : base()
        {
            // Loads localized strings from the "Resource1" resources embedded in this assembly.
            LocRM = new System.Resources.ResourceManager("Wave.ESC.Common.Resource1", GetType().Assembly);

        }

        /// <summary>
        /// Creates the COM object on first use. If creation throws, the error is logged and null is
        /// returned, and the next access tries again. Callers then fail with a
        /// NullReferenceException inside their own try blocks and return their defaults.
        /// </summary>
        private Wave.VaultInterface.VaultControlClass DocMgr
        {
            get
            {
                try
                {
                    if (_docMgr == null)
                    {
                        _docMgr = new Wave.VaultInterface.VaultControlClass();
                    }
                }
                catch (Exception ex)
                {
                    Trace.WriteLine(ex.Message + ex.StackTrace);
                    Library.WLogger.DSMLogError(ex.Message + ex.StackTrace);
                }
                return _docMgr;
            }
        }
        #endregion Constructor and destructor

        #region Methods
        /// <summary>
        /// Determines if this plugin needs to be hidden.
        /// </summary>
        /// <returns>true if hidden</returns>
        /// <remarks>none</remarks>
        public bool
        HidePlugin()
        {
            // Defaults to false, so the plugin stays visible whenever a check throws.
            bool bHidePlugin = false;

            Trace.WriteLine("DataEncryptionPlugin - HidePlugin() -Enter");
            try
            {
                WaveApplicationsPlugin objESCplugin = new WaveApplicationsPlugin();
                bool bHideScramblsTab = objESCplugin.HideScramblsTab();
                bool bHideDocMgrTab = objESCplugin.HideDocumentManagerTab();
                bool bHideEFSTab = objESCplugin.HideEFSTab();
                // The plugin is hidden only when all three tabs are hidden. For example, Scrambls
                // and EFS hidden with Document Manager shown gives false.
                if (bHideScramblsTab == true)
                {
                    if (bHideEFSTab == true)
                    {
                        if (bHideDocMgrTab == true)
                        {
                            Trace.WriteLine("Hiding DataEncryption plugin since all the tabs are hidden");
                            bHidePlugin = true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex.Message + ex.StackTrace);
                Library.WLogger.DSMLogError(ex.Message + ex.StackTrace);
            }

            Trace.WriteLine("DataEncryptionPlugin - HidePlugin() - Exit returned = " + bHidePlugin.ToString());
            return bHidePlugin;

        }

        /// <summary>
        /// Creates a vault and returns a JSON array of two strings, or null if creation fails or
        /// throws.
        /// </summary>
        public string CreateDocMgrVault()
        {
            bool bRetVal = false;
            string[] oRetVal = null;
            string sRetVal = null;

            try
            {
                string sVaultName = "";
                string sDriveLetter = "";
                int nState = 0;

                bRetVal = DocMgr.CreateVault(out sVaultName, out sDriveLetter, out nState);
                Trace.WriteLine("DocMgr.CreateVault() returned = " + bRetVal.ToString());

                // Parse the actual vault name from the vault path name.
                if (bRetVal == true)
                {
                    Trace.WriteLine("DocMgr.CreateVault sVaultName = " + sVaultName + " sDriveLetter = " + sDriveLetter + " nState = " + nState.ToString());
                    char delimiter = '\\';

                    // Keeps only the text after the last backslash, so "C:\Vaults\Work" becomes
                    // "Work". With no backslash, LastIndexOf gives -1, +1 gives 0, and the whole
                    // name is kept.
                    string sActualVaultName = sVaultName.Substring(sVaultName.LastIndexOf(delimiter) + 1);
                    Trace.WriteLine("strVaultName = " + sActualVaultName);
                    JavaScriptSerializer oSerializer = new JavaScriptSerializer();

                    if (bRetVal == true)
                    {
                        oRetVal = new string[2];
                        // For drive "E" and vault "Work", the array is ["E:Work", "E"].
                        oRetVal[0] = sDriveLetter + ":" + sActualVaultName;
                        oRetVal[1] = sDriveLetter;
                        sRetVal = oSerializer.Serialize(oRetVal);
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex.Message + ex.StackTrace);
                Library.WLogger.DSMLogError(ex.Message + ex.StackTrace);
            }
            return sRetVal;
        }

        /// <summary>
        /// Logs on to the vault and, on success, notifies the window titled "WxUserService" which
        /// drive to show.
        /// </summary>
        public bool OpenDocMgrVault(string sVaultDriveLetter)
        {
            bool bRetVal = false;
            try
            {
                // Strips surrounding double quotes, so "\"E\"" becomes "E". Null or blank input is
                // passed on unchanged.
                if (sVaultDriveLetter != null && sVaultDriveLetter.Trim().Length > 0)
                {
                    sVaultDriveLetter = sVaultDriveLetter.TrimStart('\"');
                    sVaultDriveLetter = sVaultDriveLetter.TrimEnd('\"');
                }

                bRetVal = LogonDocMgrVault(sVaultDriveLetter);

                if (bRetVal == true)
                {
                    IntPtr viewer = FindWindow(null, "WxUserService");
                    IntPtr escUIhWnd = FindWindow(null, ESC_APP_NAME);
                    // Sends the code of the first character, so 'E' becomes 69. An empty string
                    // throws here and is caught, leaving bRetVal true.
                    IntPtr driveLetterCode = new IntPtr(Convert.ToInt32(sVaultDriveLetter[0]));
                    // Sends message number 1045 with the ESC window handle as wParam and the
                    // drive-letter code as lParam.
                    SendMessage(viewer, 1045, escUIhWnd, driveLetterCode);
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex.Message + ex.StackTrace);
                Library.WLogger.DSMLogError(ex.Message + ex.StackTrace);
            }
            Trace.WriteLine("OpenDocMgrVault returned = " + bRetVal.ToString());
            return bRetVal;
        }

        /// <summary>
        /// Returns whether the vault ends up open. If it is already open, LogonVault is skipped.
        /// </summary>
        public bool LogonDocMgrVault(string sVaultDriveLetter)
        {
            bool bRetVal = false;
            try
            {
                if (sVaultDriveLetter != null && sVaultDriveLetter.Trim().Length > 0)
                {
                    sVaultDriveLetter = sVaultDriveLetter.TrimStart('\"');
                    sVaultDriveLetter = sVaultDriveLetter.TrimEnd('\"');
                }

                Trace.WriteLine("Calling IsVaultOpen with DriveLetter = " + sVaultDriveLetter);
                // Null and blank drive letters reach the COM object as they are.
                bRetVal = DocMgr.IsVaultOpen(sVaultDriveLetter);

                if (bRetVal == false)
                {
                    Trace.WriteLine("Calling LogonVault with DriveLetter = " + sVaultDriveLetter);
                    bRetVal = DocMgr.LogonVault(sVaultDriveLetter);
                    Trace.WriteLine("retval=" + bRetVal);

                    // The result comes from re-checking IsVaultOpen, not from LogonVault's return
                    // value, which is only traced.
                    bRetVal = DocMgr.IsVaultOpen(sVaultDriveLetter);
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex.Message + ex.StackTrace);
                Library.WLogger.DSMLogError(ex.Message + ex.StackTrace);
            }
            Trace.WriteLine("LogonDocMgrVault returned = " + bRetVal.ToString());
            return bRetVal;
        }

        /// <summary>
        /// Returns the vaults as a serialized two-column string array of "letter:name" and drive
        /// letter. Returns null when there are no vaults or any step fails.
        /// </summary>
        public string GetDocMgrVaultsList()
        {
            Trace.WriteLine("GetDocMgrVaultsList() - Enter");
            string sRetVal = null;
            string[,] oRetVal = null;
            int nVaults = 0;
            bool bRetVal = false;
            object pVaultList = null;
            try
            {
                bRetVal = DocMgr.GetNumberOfVaults(out nVaults);
                Trace.WriteLine("GetNumberOfVaults bRetval = " + bRetVal.ToString() + " nVaults = " + nVaults.ToString());

                // With zero vaults, or if the count call fails, the method returns null without
                // showing a message.
                if (bRetVal == true && nVaults > 0)
                {
                    bRetVal = DocMgr.ListVaults(out pVaultList);
                    Trace.WriteLine("DocMgr.ListVaults returned  = " + bRetVal.ToString());
                    if (bRetVal == true)
                    {
                        // Rows are sized from the count reported by GetNumberOfVaults, not from
                        // the length of the list.
                        oRetVal = new string[nVaults, 2];

                        // ListVaults yields a long[] of native record addresses. If the object is
                        // not a long[], pArray is null and the next line throws, and the exception
                        // is caught.
                        long[] pArray = pVaultList as long[];
                        Trace.WriteLine("pVaultList objArray length = " + pArray.Length.ToString());
                        for (int j = 0; j < pArray.Length; j++)
                        {
                            IntPtr DataPtr = new IntPtr(pArray[j]);
                            // Record layout: a 32-bit state at offset 0, then BSTR pointers at
                            // IntPtr.Size and 2 * IntPtr.Size. That is offsets 8 and 16 in a
                            // 64-bit process, and 4 and 8 in a 32-bit one.
                            Int32 state = Marshal.ReadInt32(DataPtr);

                            IntPtr DriveLetterPointer = new IntPtr(pArray[j] + System.IntPtr.Size);
                            IntPtr driveLetterBstr = Marshal.ReadIntPtr(DriveLetterPointer);
                            string sDriveLetter = Marshal.PtrToStringBSTR(driveLetterBstr);

                            IntPtr VaultNamePointer = new IntPtr(pArray[j] + 2 * System.IntPtr.Size);
                            IntPtr vaultNameBstr = Marshal.ReadIntPtr(VaultNamePointer);
                            string sVaultName = Marshal.PtrToStringBSTR(vaultNameBstr);

                            // The decoded fields pass through a VAULTINFO and are read back for
                            // the output row.
                            global::Wave.VaultInterface.VAULTINFO vaultInfo = new global::Wave.VaultInterface.VAULTINFO();
                            vaultInfo.nState = state;
                            vaultInfo.bstrDriverLetter = sDriveLetter;
                            vaultInfo.bstrVaultName = sVaultName;

                            string strVaultName = vaultInfo.bstrVaultName;
                            string sDriverLetter = vaultInfo.bstrDriverLetter;

                            Trace.WriteLine("DocMgr.ListVault strVaultName = " + strVaultName + " sDriveLetter = " + sDriverLetter);

                            JavaScriptSerializer oSerializer = new JavaScriptSerializer();
                            if (bRetVal == true)
                            {
                                oRetVal[j, 0] = sDriverLetter + ":" + strVaultName;
                                oRetVal[j, 1] = sDriverLetter;
                                // The whole array is re-serialized after each row, so the string
                                // from the last pass holds every filled row.
                                sRetVal = oSerializer.Serialize(oRetVal);
                            }
                        }
                    }
                    else
                    {
                        // This was needed since when the user deletes all vaults this message will be displayed. This should be shown only when the DocMgr does not return either
                        // array or number of vaults as 0
                        MessageBox.Show(LocRM.GetString("resstrDMNotReady"), ESC_APP_NAME, MessageBoxButtons.OK);
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex.Message + ex.StackTrace);
                Library.WLogger.DSMLogError(ex.Message + ex.StackTrace);
            }

            Trace.WriteLine("GetDocMgrVaultsList() - Exit");
            return sRetVal;
        }

        /// <summary>
        /// Returns false if logon fails, without attempting the archive.
        /// </summary>
        public bool ArchiveDocMgrVault(string sVaultDriveLetter)
        {
            bool bRetVal = false;
            try
            {
                // Ensure that the format of the drive letter is correct; no starting or ending \" delimiters.
                if (sVaultDriveLetter != null && sVaultDriveLetter.Trim().Length > 0)
                {
                    sVaultDriveLetter = sVaultDriveLetter.TrimStart('\"');
                    sVaultDriveLetter = sVaultDriveLetter.TrimEnd('\"');
                }

                Trace.WriteLine("Calling ArchiveDocMgrVault with DriveLetter = " + sVaultDriveLetter);

                // Log onto the vault so that all the changes made by the end user are flushed before archiving.
                bRetVal = LogonDocMgrVault(sVaultDriveLetter);
                // Archive runs only on a vault that LogonDocMgrVault reports as open.
                if (bRetVal == true)
                {
                    bRetVal = DocMgr.Archive(sVaultDriveLetter);
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex.Message + ex.StackTrace);
                Library.WLogger.DSMLogError(ex.Message + ex.StackTrace);
            }
            Trace.WriteLine("ArchiveDocMgrVault returned = " + bRetVal.ToString());
            return bRetVal;
        }

        /// <summary>
        /// Restores a vault, logging on first only when a non-blank drive letter is given.
        /// </summary>
        public bool RestoreDocMgrVault(string sVaultDriveLetter)
        {
            // Starts as true, so a null or blank drive letter skips logon and still calls Restore
            // with that value.
            bool bRetVal = true;
            try
            {
                if (sVaultDriveLetter != null && sVaultDriveLetter.Trim().Length > 0)
                {
                    sVaultDriveLetter = sVaultDriveLetter.TrimStart('\"');
                    sVaultDriveLetter = sVaultDriveLetter.TrimEnd('\"');
                    Trace.WriteLine("Calling OpenDocMgrVault with DriveLetter = " + sVaultDriveLetter);
                    bRetVal = LogonDocMgrVault(sVaultDriveLetter);

                }
                if (bRetVal == true)
                {
                    Trace.WriteLine("Calling RestoreDocMgrVault with DriveLetter = " + sVaultDriveLetter);
                    Trace.WriteLineIf(sVaultDriveLetter == null, "Calling RestoreDocMgrVault with DriveLetter set as NULL");
                    bRetVal = DocMgr.Restore(sVaultDriveLetter);
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex.Message + ex.StackTrace);
                Library.WLogger.DSMLogError(ex.Message + ex.StackTrace);
            }
            Trace.WriteLine("RestoreDocMgrVault returned = " + bRetVal.ToString());
            return bRetVal;
        }

        /// <summary>
        /// Returns the vault count. Failure and exceptions both give 0, which looks the same as
        /// having no vaults.
        /// </summary>
        public int GetNumberOfDocMgrVaults()
        {
            int nRetVal = 0;
            bool bRetVal = false;

            try
            {
                int nVaults = 0;
                bRetVal = DocMgr.GetNumberOfVaults(out nVaults);
                if (bRetVal == true)
                {
                    nRetVal = nVaults;
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex.Message + ex.StackTrace);
                Library.WLogger.DSMLogError(ex.Message + ex.StackTrace);
            }

            Trace.WriteLine("RestoreDocMgrVault returned = " + nRetVal.ToString());
            return nRetVal;
        }

        #endregion Methods
    }

    #endregion DataEncryptionPlugin

    #region WaveApplicationsPlugin
    /// <summary>
    /// Fixed COM identity for this plugin class.
    /// </summary>
    [
    Guid("C2F17892-E25A-40f4-BC8A-D3882BE33321")
    ]

    public class WaveApplicationsPlugin : IWaveApplicationsPlugin
    {
        #region Constants
        /// <summary>
        /// ESC plugin specific LocalMachine Registry key;  
        /// The DisableClientUIForSSM registry value is used to determine if the tabs are to be hidden.
        /// In case there is a problem opening the registry key - logs will be written and the tabs will not be hidden.
        /// </summary>
        private const string ESC_PLUGIN_REGKEY = @"SOFTWARE\Policies\Wave Systems Corp\Installer";
        /// <summary>
        /// Key whose "Install Path" value HideEFSTab uses to find the EFS tool.
        /// </summary>
        private const string WAVE_REGKEY = @"SOFTWARE\Wave Systems Corp.";

        #endregion Constants

        #region Public Methods

        //***********************************************************************
        /// <summary>
        /// Is the plugin supposed to hide the passwords tab?
        /// </summary>
        /// <returns>wether the plugin should hide the passwords tab (true) or not</returns>
        /// <remarks>
        /// Determines if this plugin should hide its tab objects. When the value
        /// is set, the tab objects in the XML element are hidden.
        /// </remarks>
        public bool HidePasswordsTab()
        {
            // Defaults to false, so a missing key or value leaves the tab shown. Only the value
            // exactly 1 hides it, and any other integer shows it.
            bool bHide = false;
            try
            {
                // If HKLM\SOFTWARE\Policies\Wave Systems Corp\Installer\DisableClientUIForSSM = 0, configure tab 
                // If HKLM\SOFTWARE\Policies\Wave Systems Corp\Installer\DisableClientUIForSSM = 1, remove tab

                RegistryKey regkey = Registry.LocalMachine.OpenSubKey(ESC_PLUGIN_REGKEY);
                if (regkey != null)
                {
                    object objValue = regkey.GetValue("DisableClientUIForSSM");
                    if (objValue != null)
                    {
                        // A non-DWORD registry value fails this unboxing cast. The exception is
                        // caught and the result stays false.
                        int nDisableClientUI = (int)objValue;
                        bHide = (nDisableClientUI == 1 ? true : false);
                    }
                    regkey.Close();
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex.Message + ex.StackTrace);
                Library.WLogger.DSMLogError(ex.Message + ex.StackTrace);
            }
            return bHide;
        }

        /// <summary>
        /// Reads the same registry value with the same rule as HidePasswordsTab, so the two tabs
        /// are always hidden or shown together.
        /// </summary>
        public bool HideSettingsTab()
        {
            bool bHide = false;
            try
            {
                // If HKLM\SOFTWARE\Policies\Wave Systems Corp\Installer\DisableClientUIForSSM = 0, configure tab 
                // If HKLM\SOFTWARE\Policies\Wave Systems Corp\Installer\DisableClientUIForSSM = 1, remove tab

                RegistryKey regkey = Registry.LocalMachine.OpenSubKey(ESC_PLUGIN_REGKEY);
                if (regkey != null)
                {
                    object objValue = regkey.GetValue("DisableClientUIForSSM");
                    if (objValue != null)
                    {
                        int nDisableClientUI = (int)objValue;
                        bHide = (nDisableClientUI == 1 ? true : false);
                    }
                    regkey.Close();
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex.Message + ex.StackTrace);
                Library.WLogger.DSMLogError(ex.Message + ex.StackTrace);
            }
            return bHide;

        }

        //***********************************************************************
        /// <summary>
        /// Is the plugin supposed to hide the scrambls tab?
        /// </summary>
        /// <returns>wether the plugin should hide the scrambls tab (true) or not</returns>
        /// <remarks>
        /// Determines if this plugin should hide its tab objects. When the value
        /// is set, the tab objects in the XML element are hidden.
        /// </remarks>
        public bool HideScramblsTab()
        {
            // Delegates to Scrambls. If that throws, the tab stays shown.
            bool bHide = false;
            try
            {
                Scrambls oScrambls = new Scrambls();
                bHide = oScrambls.HideScramblsTab();

            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex.Message + ex.StackTrace);
                Library.WLogger.DSMLogError(ex.Message + ex.StackTrace);
            }
            return bHide;
        }

        public bool HideDocumentManagerTab()
        {
            // Defaults to true: the tab is shown only when the vault COM object can be created,
            // and a failed creation throws and leaves it hidden.
            bool bHide = true;
            try
            {
                Wave.VaultInterface.VaultControlClass oDocMgr = new Wave.VaultInterface.VaultControlClass();
                if (oDocMgr != null)
                {
                    bHide = false;
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex.Message + ex.StackTrace);
                Library.WLogger.DSMLogError(ex.Message + ex.StackTrace);
            }
            Trace.WriteLine("WaveApplicationsPlugin::HideDocumentManagerTab returned = " + bHide.ToString());
            return bHide;
        }

        /// <summary>
        /// Determines if this plugin's tab needs to be hidden based on the
        /// existence of EFS elements on the system
        /// </summary>
        /// <returns>true if the tab should be hidden</returns>
        public bool HideEFSTab()
        {
            // Starts as true, so an exception, a missing registry key or a missing Install Path
            // value leaves the tab shown. Only an Exists() of false or a missing executable hides
            // it.
            bool bExists = true;
            string sWaveEFSPath = @"Security Wizards\bin\Secure EFS.exe";

            try
            {
                EfsCOM.EfsCertClass efsCom = new EfsCOM.EfsCertClass();

                bExists = efsCom.Exists();
                if (bExists == true)
                {
                    RegistryKey rk = Registry.LocalMachine.OpenSubKey(WAVE_REGKEY);
                    if (rk != null)
                    {
                        object value = rk.GetValue("Install Path");

                        if (value != null)
                        {
                            String strSoftwareVolumePath = (String)value;
                            // Joined with no separator added, so the Install Path value must
                            // already end in a backslash for the path to resolve.
                            string strEFSToolFullPath = strSoftwareVolumePath + sWaveEFSPath;
                            bExists = File.Exists(strEFSToolFullPath);
                        }
                        rk.Close();
                    }
                    Trace.WriteLine("HideEFSTab:: DoesEFSExecutableExist returned = " + bExists.ToString());
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex.Message + ex.StackTrace);
                Library.WLogger.DSMLogError(ex.Message + ex.StackTrace);
            }
            Trace.WriteLine("WaveApplicationsPlugin::HideEFSTab returned = " + (!bExists).ToString());
            // The result is inverted: the tab is hidden when the EFS pieces are not found.
            return !bExists;
        }

        #endregion
    }
    #endregion

}
