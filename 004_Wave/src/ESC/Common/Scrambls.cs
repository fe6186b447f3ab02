namespace Wave.ESC.Common
{
    using System.Runtime.InteropServices;
    using Microsoft.Win32;

    /// <summary>
    /// Settings of the Scrambls tab, read from the LocalMachine policy key below: the DWORD value
    /// DisableScrambls = 1 hides the tab, and the string value OEMPartnerURL is the partner's address.
    /// </summary>
    [Guid("F9F957B3-FD61-47F8-9FA5-3FE5A30211A7")]
    public class Scrambls : IWaveScrambls
    {
        #region Constants
        private const string SCRAMBLS_REGKEY = @"SOFTWARE\Policies\Fabrikam Labs\Scrambls";
        #endregion Constants

        /// <summary>
        /// Only the DWORD value 1 hides the tab; any other registry type throws to the caller.
        /// </summary>
        public bool HideScramblsTab()
        {
            bool bHide = false;
            RegistryKey regkey = Registry.LocalMachine.OpenSubKey(SCRAMBLS_REGKEY);
            if (regkey != null)
            {
                object objValue = regkey.GetValue("DisableScrambls");
                if (objValue != null)
                {
                    bHide = ((int)objValue == 1 ? true : false);
                }
                regkey.Close();
            }
            return bHide;
        }

        /// <summary>
        /// The partner's address, or an empty string when none is set.
        /// </summary>
        public string OEMPartnerURL()
        {
            string sURL = "";
            RegistryKey regkey = Registry.LocalMachine.OpenSubKey(SCRAMBLS_REGKEY);
            if (regkey != null)
            {
                sURL = (string)regkey.GetValue("OEMPartnerURL", "");
                regkey.Close();
            }
            return sURL;
        }
    }
}
