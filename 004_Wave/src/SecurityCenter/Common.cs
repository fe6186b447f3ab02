/*
 * Provides helpers for the security center. It detects right-to-left cultures from the two-letter
 * language code, checks whether a registry key exists under the local machine hive, and finds a
 * CHM help file by trying four paths in order. GetHelpFile passes the caller's ResourceManager
 * into the shared static field if it is still unset, asks a new instance for the help path, and
 * opens the file through the shell when one is found.
 */
using System;
using System.Resources;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Wave.SecurityCenter
{
	[GuidAttribute("16D7CCAA-8424-4ab3-8AF5-ADBF3953EB6C")]


public class Common:IEmbassySecurityCenterCommon
	{
        /// <summary>
        /// Compared case-sensitively with TwoLetterISOLanguageName by both IsRTLCulture methods.
        /// </summary>
        static string[] RTLCultures = { "ar", "he" };
        /// <summary>
        /// Shared by all instances. Only the first assignment sticks, whether it comes from
        /// GetHelpFile or the lazy creation in GetHelpFileName.
        /// </summary>
        static ResourceManager m_LocRM = null;

     
		public Common()
		{
		}

        public static bool IsRTLCulture(CultureInfo CI)
        {
            bool bRetVal = false;
            for (int I = 0; I < RTLCultures.Length; I++)
            {
                if (CI.TwoLetterISOLanguageName == RTLCultures[I])
                {
                    bRetVal = true;
                    break;
                }
            }
            return bRetVal;
        }

        public static bool IsMSCAPI()
        {
            Microsoft.Win32.RegistryKey rk = Microsoft.Win32.Registry.LocalMachine;
            // Only the key's existence matters; no values are read, and the handle is closed at
            // once.
            Microsoft.Win32.RegistryKey rkCAPI = rk.OpenSubKey("SOFTWARE\\Fabrikam Labs\\Common\\CAPI");
            if (rkCAPI == null)
            {
                return false;
            }
            else
            {
                rkCAPI.Close();
                return true;
            }
        }

		public  bool IsRTLCulture()
		{
			bool bRetVal = false;
            for (int I = 0; I < RTLCultures.Length; I++)
            {
                if (CultureInfo.CurrentCulture.TwoLetterISOLanguageName == RTLCultures[I])
                {
                    bRetVal = true;
                    break;
                }
            }
            return bRetVal;
		}
		public string GetHelpFileName()
		{
			string sHelpPath = "";
			// Most names are cut to two letters, so "ENU" becomes "EN" and gives
			// EmbassySecurityCenter_EN.chm. Names starting with "ch" or "pt" in any case keep all
			// three letters, so "PTB" stays whole.
			string sLang = CultureInfo.CurrentCulture.ThreeLetterWindowsLanguageName;
			string sHelpFileName = "EmbassySecurityCenter";
			string sHelpLang;
			string sExt = ".chm";

            // if the Resource Manager was not initialized from the outside, do it now
            if (m_LocRM == null)
            {
                m_LocRM = new ResourceManager("Wave.SecurityCenter.Resource1",GetType().Assembly);
            }
            if (sLang.StartsWith("ch",true,null) ||
                sLang.StartsWith("pt",true,null))
            {
                sHelpLang = sLang;
            }
            else
                {
				sHelpLang = sLang.Substring(0, 2);
			}

            // The first file that exists wins: the current directory with the language suffix,
            // then the ProgramFiles install folder with it, then both places without it.
            sHelpPath = Environment.CurrentDirectory + "\\" + sHelpFileName + "_" + sHelpLang + sExt;

            // check if help file from current directory exists
            if (!File.Exists(sHelpPath))
            {
                // check if help file from Embassy/ESC directory exists
                sHelpPath = Environment.GetEnvironmentVariable("ProgramFiles") + @"\Fabrikam Labs\Embassy Security Center\"  + sHelpFileName + "_" + sHelpLang + sExt;
                if (!File.Exists(sHelpPath))
                {
                    // check if help file from current dir exists without the language
                    sHelpPath = Environment.CurrentDirectory + "\\" + sHelpFileName + sExt ;
                    if (!File.Exists(sHelpPath))
                    {
                        // check if help file from Embassy/ESC directory without the language
                        sHelpPath = Environment.GetEnvironmentVariable("ProgramFiles") + @"\Fabrikam Labs\Embassy Security Center\" + sHelpFileName + sExt ;
                        if (!File.Exists(sHelpPath))
                        {
                            // An empty string tells the caller that no file was found, and
                            // GetHelpFile tests for it before launching.
                            sHelpPath = "";
                            MessageBox.Show(m_LocRM.GetString("resstrNoHelpFile"), "EMBASSY Security Center");
                        }
                    }
                }
            }

			return sHelpPath;
		}
        public static string GetHelpFile(ResourceManager LocRM)
        {
            if (m_LocRM == null)
            {
                m_LocRM = LocRM;
            }
            Common Com = new Common();
            string sFileName = Com.GetHelpFileName();
            if (sFileName != "")
            {
                // With UseShellExecute the .chm opens in its registered viewer. Disposing the
                // Process only frees this object's handle and does not close the viewer.
                Process P = new Process();
                P.StartInfo.FileName = sFileName;
                P.StartInfo.UseShellExecute = true;
                P.Start();
                P.Dispose();
            }
            return sFileName;
        }
	}
    /// <summary>
    /// Groups constant log message strings; the struct holds no instance data.
    /// </summary>
    public struct LOGMESSAGE
    {
        public const string WAIT_CURSOR_EXCEPTION = "Exception caught while setting Wait Cursor";
        public const string DEFAULT_CURSOR_EXCEPTION = "Exception caught while setting Default Cursor";
        public const string STARTUP_DELETING_PLUGINS = "Deleting leftover plugins on ESC startup";
    }
}
