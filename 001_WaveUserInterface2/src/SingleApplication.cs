/*
 * Enforces one running instance per executable file name by using a named mutex. When another
 * instance already holds the mutex, the code walks all top-level windows, then restores and brings
 * to the front the first window whose title exactly matches a given title. Run() also consults an
 * ESC policy and then a user preference before allowing start-up. The static sTitle must be set
 * before EnumWindows is called, because the callback reads it. The native logging calls trace the
 * policy check.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Text;

namespace Wave.UserInterface2
{
	/// <summary>
	/// Summary description for SingleApplication.
	/// </summary>
	public class SingleApplication
	{
		/// <summary>
		/// Callback shape for EnumWindows, where returning false stops the enumeration.
		/// </summary>
		private delegate bool EnumWinCallBack(int hwnd,int lParam);

		[DllImport("user32.dll")]
		private static extern int EnumWindows(EnumWinCallBack callBackFunc,int lParam);

		[DllImport("User32.dll")]
		private static extern void  GetWindowText(int hWnd,StringBuilder str,int nMaxCount);

		[DllImport("user32.dll")]
		private static extern bool SetForegroundWindow(IntPtr hWnd);
        
		[DllImport("user32.dll")]
		private static extern bool ShowWindow(IntPtr hWnd,int nCmdShow);

		private const int SW_RESTORE=9;
		/// <summary>
		/// Kept in a static field so the Mutex object stays reachable after IsAlreadyRunning
		/// returns.
		/// </summary>
		private static Mutex mutex;
		private static string sTitle;
		/// <summary>
		/// Overwritten for each enumerated window, so after enumeration it holds the matched
		/// window, or the last one visited if none matched.
		/// </summary>
		public static IntPtr windowHandle;

		//---------------------------------------------------
		// print entering the function to the log
		//---------------------------------------------------
		[DllImport("Quarodor_ESC_Logging.dll")]
		static public extern void _PrintEnter(char[] function, char[] formatstring);

		//---------------------------------------------------
		// print exiting the function to the log
		//---------------------------------------------------
		[DllImport("Quarodor_ESC_Logging.dll")]
		static public extern void _PrintExit(char[] function, char[] formatstring);

		//---------------------------------------------------
		// print in the middle of the function to the log
		//---------------------------------------------------
		[DllImport("Quarodor_ESC_Logging.dll")]
		static public extern void _Print(char[] function, char[] formatstring);

		//---------------------------------------------------
		// print errors to the log
		//---------------------------------------------------
		[DllImport("Quarodor_ESC_Logging.dll")]
		static public extern void _PrintError(char[] function, int linenumber, char[] formatstring);//This is NOT the same as _Print, adding a parameter for line number.



		public SingleApplication()
		{
		}

		private static bool EnumWindowCallBack(int hwnd,int lParam)
		{
			windowHandle=(IntPtr)hwnd;
			// The title is read into a 256-character buffer, so very long titles come back cut
			// short and cannot equal sTitle.
			StringBuilder sb=new System.Text.StringBuilder(256);
			GetWindowText((int)windowHandle,sb,sb.Capacity);
			string windowTitle=sb.ToString();
			// The comparison is exact and case-sensitive, so a title with an added suffix does not
			// match.
			if  (windowTitle==sTitle) 
			{
				ShowWindow(windowHandle,SW_RESTORE);
				SetForegroundWindow(windowHandle);
				// Returning false after the first match means only that one window is activated.
				return false;
			}
			return true;
		}

		public static bool Run(Form frmMain)
		{
			// The disabled-policy check is not made on this path, and frmMain is never shown when
			// another instance is found.
			if (IsAlreadyRunning())
			{
				sTitle=frmMain.Text ;				
				EnumWindows (new EnumWinCallBack(EnumWindowCallBack),0);
				return false;
			}
			else
			{
				// Blocks in the message loop until the form closes, and only then returns true.
				Application.Run(frmMain);
				return true;
			}
		}

		//---------------------------------------------------------
		// see if our application is already running
		//----------------------------------------------------------
		public static bool Run()
		{
			// Checked before IsAlreadyRunning, so a disabled application returns false without
			// ever creating or claiming the mutex.
			if (IsDisabled())
			{
				return false;
			}
			
			if (IsAlreadyRunning())
			{
				return false;
			}
			// True means the caller may proceed, and this process now holds the mutex.
			return true;
		}

		//---------------------------------------------------------
		// find this application
		//----------------------------------------------------------
		public static void Run(string title)
		{
				// Activates a window by title with no mutex check at all.
				sTitle=title;				
				EnumWindows (new EnumWinCallBack(EnumWindowCallBack),0);
		}

		//---------------------------------------------------------
		// Compare this app to other running applications
		//----------------------------------------------------------
		private static bool IsAlreadyRunning()
		{
			// Only the file name names the mutex, so a path such as C:\a\App.exe yields "App.exe",
			// and a copy elsewhere with the same name counts as the same application.
			string strLoc = Assembly.GetExecutingAssembly().Location;
			FileSystemInfo fileInfo = new FileInfo(strLoc);
			string sExeName = fileInfo.Name;
			mutex = new Mutex(true, sExeName);

			// With a zero timeout this returns at once: true when this thread owns the mutex from
			// creation or can take it now, false when another process holds it.
			if(mutex.WaitOne(0, false))
			{
				return false;
			}
			return true;
		}

		//------------------------------------------------------
		// Determines if the application has been disabled in the ESC policy
		//------------------------------------------------------
		private static bool IsDisabled()
		{
			// Policy scope is checked before preference scope. A "Wizard Off" value of 0 means
			// disabled and any other value means run, while missing entries or any exception lead
			// to false.
			_PrintEnter("IsDisabled".ToCharArray(),"Enter".ToCharArray());
			try
			{
				// First, check policy
				Wave.ESC.Policy.PolicyManager  polmgr = new Wave.ESC.Policy.PolicyManager();
				Wave.ESC.Policy.PolicyCollection polcol;
				Wave.ESC.Policy.Policy pol;
				int nValue;

				if (polmgr != null)
				{
					polcol = polmgr.GetPolicyCollection("EMBASSY Security Setup",Wave.ESC.Policy.PolicyManager.PolicyType.POLICY,Wave.ESC.Policy.PolicyManager.Scope.USER);
					
					if (polcol != null)
					{
						// A null result means the policy level does not set it, so control moves
						// on to the preference check.
						pol = polcol["Wizard Off"];
						if (pol != null)
						{
							_Print("IsDisabled".ToCharArray(),"policy exists".ToCharArray());
							// If this cast or any lookup throws, the empty catch swallows it and
							// the method ends by returning false.
							nValue = (int)pol.Value;

							if (nValue == 0)
							{
								_PrintExit("IsDisabled".ToCharArray(),"policy says disable".ToCharArray());
								return true;
							}
							else
							{
								_PrintExit("IsDisabled".ToCharArray(),"policy says run".ToCharArray());
								return false;
							}
						}
					}

				}

				// Reached whenever the policy collection or its entry is absent.
				_Print("IsDisabled".ToCharArray(),"no policy checkin pref".ToCharArray());

				// Second, check preference
				Wave.ESC.Policy.PolicyManager polmgrpref = new Wave.ESC.Policy.PolicyManager();

				if (polmgrpref != null)
				{
					Wave.ESC.Policy.PolicyCollection polcolpref = polmgrpref.GetPolicyCollection("EMBASSY Security Setup",Wave.ESC.Policy.PolicyManager.PolicyType.PREFERENCE,Wave.ESC.Policy.PolicyManager.Scope.USER);
					if (polcolpref != null)
					{
						Wave.ESC.Policy.Policy polpref;
						polpref = polcolpref["Wizard Off"];
						if (polpref != null)
						{
							_Print("IsDisabled".ToCharArray(),"preference exists".ToCharArray());
							nValue = (int)polpref.Value;

							if (nValue == 0)
							{
								_PrintExit("IsDisabled".ToCharArray(),"preference says disable".ToCharArray());
								return true;
							}
							else
							{
								_PrintExit("IsDisabled".ToCharArray(),"preference says run".ToCharArray());
								return false;
							}
							
						}
						else
						{
							// Returns without the exit log line when the preference collection
							// exists but lacks the entry.
							return false; //there was no policy or preference for the wizard off.
						}
					}
					else
					{
						_Print("IsDisabled".ToCharArray(),"no preference".ToCharArray());
					}
				}
			}
			catch(Exception)
			{
			}
			// Also reached after any exception, so failures default to letting the application
			// run.
			_PrintExit("IsDisabled".ToCharArray(),"let it run".ToCharArray());

			// default to run
			return false;
		}
	}
}
