/*
 * Exercises the user-interface library: plugin metadata, version comparison, a plugin page hosted
 * in a form, message boxes, single-instance start and window activation, and the installer. Other
 * command classes reuse AnswerMessageBoxes to press message-box buttons while a blocking call
 * runs. It polls open forms on a Windows Forms timer, so it fires only while the thread pumps
 * messages. ShowPluginPage and CoveredWindow run message loops whose timers close the forms, so
 * these commands end by themselves.
 */
using System;
using System.Collections;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Wave.Configuration;
using Wave.UserInterface2;
using Wave.UserInterface2.Collections;
using Wave.UserInterface2.Controls;
using Timer = System.Windows.Forms.Timer;

namespace Example
{
	/// <summary>Commands for the jobs of 001_WaveUserInterface2.</summary>
	static class UserInterfaceCommands
	{
		internal static bool Run(string[] args)
		{
			switch (args[0])
			{
				case "plugin":
					// The trailing slash is removed so GetFileName yields the folder name;
					// "plugins/Sample/" gives "Sample", which is the default plugin name.
					string location = Path.GetFullPath(args[1]).TrimEnd('/');
					ShowPlugin(new Plugin(location, args.Length > 2 ? args[2] : Path.GetFileName(location)));
					return true;
				case "version-compare":
					Wave.UserInterface2.Controls.Version v1 = new Wave.UserInterface2.Controls.Version(args[1]);
					Wave.UserInterface2.Controls.Version v2 = new Wave.UserInterface2.Controls.Version(args[2]);
					// Both comparisons are printed; for equal versions both are false.
					Console.WriteLine(args[1] + " > " + args[2] + ": " + (v1 > v2));
					Console.WriteLine(args[1] + " < " + args[2] + ": " + (v1 < v2));
					return true;
				case "plugin-page":
					ShowPluginPage(args[1]);
					return true;
				case "message-box":
					// args[2], when given, names the button to press; otherwise the focused button
					// is pressed.
					using (AnswerMessageBoxes(args.Length > 2 ? args[2] : null))
					{
						Wave.UserInterface2.MessageBox box = new Wave.UserInterface2.MessageBox();
						// "show" calls Show; any other args[1] is passed as the type to
						// ShowWithType, and its returned string is printed.
						if (args[1] == "show")
							box.Show("A message for script callers.", "Example");
						else
							Console.WriteLine("ShowWithType returned \"" + box.ShowWithType("Go on with the example?", "Example", args[1]) + "\"");
					}
					return true;
				case "single-start":
					Console.WriteLine("Run(): " + SingleApplication.Run());
					bool second = false;
					// The second Run() happens on another thread and is joined before printing,
					// showing what a second caller gets while the first holds the instance.
					Thread copy = new Thread(delegate() { second = SingleApplication.Run(); });
					copy.Start();
					copy.Join();
					Console.WriteLine("Run() from a second copy: " + second);
					return true;
				case "single-start-form":
					// On the first tick, a second copy calls Run(form) on its own thread. Join
					// blocks the UI thread until that call returns.
					Console.WriteLine("Run(form) returned " + SingleApplication.Run(CoveredWindow(args[1], delegate
					{
						Thread secondCopy = new Thread(delegate()
						{
							Form form = new Form();
							form.Text = args[1];
							Console.WriteLine("second copy: Run(form) returned " + SingleApplication.Run(form));
						});
						secondCopy.Start();
						secondCopy.Join();
					})));
					return true;
				case "activate":
					// On the first tick, with "Other window" over the form, Run is called with the
					// form's title; the second tick shows which window is active afterwards.
					Application.Run(CoveredWindow(args[1], delegate { SingleApplication.Run(args[1]); }));
					return true;
				case "install-commit":
					WaveUserInterfaceInstaller installer = new WaveUserInterfaceInstaller();
					Hashtable state = new Hashtable();
					// Commit receives the same state table Install filled, as the installer
					// protocol passes saved state between steps.
					installer.Install(state);
					try
					{
						installer.Commit(state);
						Console.WriteLine("Commit registered the assembly for COM");
					}
					catch (NotImplementedException e)
					{
						Console.WriteLine("Commit: RegistrationServices.RegisterAssembly: " + e.Message + " (no COM registration under Mono)");
					}
					return true;
				default:
					return false;
			}
		}

		static void ShowPlugin(Plugin plugin)
		{
			// Each plugin's version is compared against "1.0".
			Console.WriteLine("version > 1.0: " + (plugin.Version > new Wave.UserInterface2.Controls.Version("1.0")));
			Console.WriteLine("order " + plugin.Order + ", identifier " + plugin.Identifier + ", type " + plugin.Type + ", container " + plugin.Container);
			Console.WriteLine("provider " + plugin.Provider + ", replaced by provider " + plugin.ReplacedByProvider);
			Console.WriteLine("title: " + plugin.Title);
			Console.WriteLine("operation: " + plugin.Operation);
			Console.WriteLine("description1: " + plugin.Description1);
			Console.WriteLine("description2: " + plugin.Description2);
			Console.WriteLine("welcome file: " + plugin.WelcomeFile);
			PluginInfo info = new PluginInfo(plugin);
			Console.WriteLine("PluginInfo: id " + info.id + ", order " + info.order + ", title " + info.title + ", provider " + info.provider);
		}

		/// <summary>
		/// Puts the plugin folder where the host keeps plugins (ApplicationData), then shows its
		/// page in a form for two seconds.
		/// </summary>
		static void ShowPluginPage(string folder)
		{
			string name = Path.GetFileName(folder.TrimEnd('/'));
			// The install path is joined with backslashes under ApplicationData.
			string installed = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\Example Vendor\\EMBASSY Security Setup\\plugins\\" + name;
			Directory.CreateDirectory(installed);
			// Copies only the folder's top-level files, overwriting earlier copies.
			foreach (string file in Directory.GetFiles(folder))
				File.Copy(file, installed + "\\" + Path.GetFileName(file), true);

			Plugin plugin = new Plugin(installed, name);
			ControlTabPage page = new ControlTabPage(plugin);
			page.PropertyChanged += delegate(BrowserTabPage p, BrowserTabPage.Property prop, object oldValue)
			{
				Console.WriteLine("PropertyChanged " + prop + " (was " + oldValue + ")");
			};
			BrowserTabPageCollection pages = new BrowserTabPageCollection();
			pages.Add(page);
			// Prints the type of the first control, which is what ControlTabPage loaded for the
			// plugin.
			Console.WriteLine("page \"" + page.Title + "\" hosts " + page.Controls[0].GetType().FullName);
			// Checks lookup by title, IndexOf and the indexer on a collection holding only this
			// page, so the index should print 0.
			Console.WriteLine("found by title: " + (pages[plugin.Title] == page) + ", index " + pages.IndexOf(page) + ", pages[0] is it: " + (pages[0] == page));
			// Selecting the page may raise PropertyChanged, which the handler above prints.
			page.Selected = true;

			Form form = new Form();
			form.Text = plugin.Title;
			form.ClientSize = new System.Drawing.Size(700, 410);
			form.Controls.Add(page);
			Timer timer = new Timer();
			timer.Interval = 2000;
			timer.Tick += delegate { Console.WriteLine("shown in a form; closing"); form.Close(); };
			// The timer starts on Shown, so the two seconds count from when the form is on screen.
			// Closing the form ends Application.Run.
			form.Shown += delegate { timer.Start(); };
			Application.Run(form);
		}

		/// <summary>
		/// A form with the title and another window shown over it; once both are up, activate runs
		/// and the active window is printed before and after, then both close.
		/// </summary>
		static Form CoveredWindow(string title, ThreadStart activate)
		{
			Form form = new Form();
			form.Text = title;
			Form other = new Form();
			other.Text = "Other window";
			Timer timer = new Timer();
			timer.Interval = 500;
			int ticks = 0;
			// The other window is shown after the form, so it covers it before the timer starts.
			form.Shown += delegate { other.Show(); timer.Start(); };
			timer.Tick += delegate
			{
				Console.WriteLine("active window: " + (Form.ActiveForm == null ? "(none)" : Form.ActiveForm.Text));
				// The first tick, at 500 ms, prints the active window and runs activate; the
				// second, at 1000 ms, prints it again, stops the timer and closes both forms.
				if (++ticks == 1)
				{
					activate();
					return;
				}
				timer.Stop();
				other.Close();
				form.Close();
			};
			return form;
		}

		/// <summary>
		/// Answers each message box this thread shows by pressing the named button (the focused
		/// one, as Enter does, when null), printing its text first. Dispose to stop.
		/// </summary>
		internal static Timer AnswerMessageBoxes(string button)
		{
			Timer timer = new Timer();
			timer.Interval = 300;
			timer.Tick += delegate
			{
				// Open forms are copied into an ArrayList first, because pressing a button can
				// close a form and change Application.OpenForms during the loop.
				foreach (Form form in new ArrayList(Application.OpenForms))
				{
					// A form counts as a message box only when its type has a non-public instance
					// field named msgbox_text.
					FieldInfo text = form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
					if (text == null || !form.Visible)
						continue;
					Console.WriteLine("message box \"" + form.Text + "\": " + text.GetValue(form));
					foreach (Control c in form.Controls)
						if (c is Button && (button == null ? c == form.ActiveControl : c.Text == button))
							((Button)c).PerformClick();
				}
			};
			timer.Start();
			// The timer keeps running until disposed, so callers wrap it in using.
			return timer;
		}
	}
}
