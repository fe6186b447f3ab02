/*
 * Tests the plugin descriptor reader, version comparison, plugin tab pages, typed message boxes,
 * the single-instance runner and the installer. The fixture writes a descriptor with English and
 * German locale blocks to a random temp folder and runs from the test binaries' directory. Dispose
 * restores the UI culture and deletes that folder, the roaming plugin folder and two HKCU keys the
 * runner tests write. FirstCopy keeps one background thread for the whole run, so a first program
 * copy started there keeps holding the mutex while the test thread acts as a second copy. Dialogs
 * are answered by WinForms timers that click buttons.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Wave.Configuration;
using Wave.UserInterface2;
using Wave.UserInterface2.Collections;
using Wave.UserInterface2.Controls;
using Xunit;
using Timer = System.Windows.Forms.Timer;

namespace Tests
{
	/// <summary>001_WaveUserInterface2.</summary>
	public class UserInterfaceTests : IDisposable
	{
		const string Xml = "<plugin xmlns='http://www.vendor.example/2004/schemas/esc'><version>1.2</version><order>4</order>"
			+ "<identifier>id4</identifier><type>setup</type><provider>P</provider><replaced-by-provider>Q</replaced-by-provider>"
			+ "<container>Microsoft Windows Forms Control</container>"
			+ "<locale code='en'><welcome-file>TestControl.dll</welcome-file><title>Title</title><operation>Op</operation>"
			+ "<description1>D1</description1><description2>D2</description2></locale>"
			+ "<locale code='de'><welcome-file>TestControl.dll</welcome-file><title>Titel</title><operation>Vorgang</operation>"
			+ "<description1>B1</description1><description2>B2</description2></locale></plugin>";
		static readonly string Plugins = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "/Example Vendor";
		readonly string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
		/// <summary>
		/// The UI culture at construction, put back in Dispose because several tests switch it.
		/// </summary>
		readonly CultureInfo culture = Thread.CurrentThread.CurrentUICulture;

		public UserInterfaceTests()
		{
			// The schema is found from the binaries' directory; Plugin_WithoutSchemaThrows moves
			// to the temp folder to lose it.
			Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;
			Directory.CreateDirectory(folder);
			File.WriteAllText(Path.Combine(folder, "plugin.xml"), Xml);
		}

		public void Dispose()
		{
			Thread.CurrentThread.CurrentUICulture = culture;
			Directory.Delete(folder, true);
			if (Directory.Exists(Plugins))
				Directory.Delete(Plugins, true);
			foreach (string key in new[] { @"SOFTWARE\Policies\Wave Systems Corp", @"SOFTWARE\Wave Systems Corp." })
				Registry.CurrentUser.DeleteSubKeyTree(key, false);
		}

		[Theory]
		[InlineData("de-DE", "Titel", "Vorgang", "B2")]
		[InlineData("fr-FR", "Title", "Op", "D2")]
		public void Plugin_ReadsDescriptorInTheUserLanguageElseEnglish(string language, string title, string operation, string description2)
		{
			// A German culture picks the de block. French has no block, so it falls back to en.
			Thread.CurrentThread.CurrentUICulture = new CultureInfo(language);
			Plugin plugin = new Plugin(folder, "p4");
			PluginInfo info = new PluginInfo(plugin);

			// 1.2 is greater than 1.1.9 because parts compare as numbers and 2 > 1 at the second
			// part.
			Assert.True(plugin.Version > new Wave.UserInterface2.Controls.Version("1.1.9"));
			Assert.Equal(new object[] { 4, "id4", "setup", "P", "Q", Plugin.ContainerType.MICROSOFT_DOTNET_CONTROL },
				new object[] { plugin.Order, plugin.Identifier, plugin.Type, plugin.Provider, plugin.ReplacedByProvider, plugin.Container });
			Assert.Equal(new[] { title, operation, description2 }, new[] { plugin.Title, plugin.Operation, plugin.Description2 });
			// WelcomeFile resolves under the roaming plugin folder for the id passed to Plugin
			// (p4), not under the descriptor's folder.
			Assert.Equal(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\Example Vendor\EMBASSY Security Setup\plugins\p4\TestControl.dll", plugin.WelcomeFile);
			Assert.Equal(new object[] { "id4", title, 4, "Q" }, new object[] { info.id, info.title, info.order, info.replaced_by_provider });
		}

		[Fact]
		public void Plugin_WithoutSchemaThrows()
		{
			Environment.CurrentDirectory = folder;
			Exception e = Assert.Throws<Exception>(() => new Plugin(folder, "p4"));
			Assert.Equal("SecuritySetupPlugin Schema Not Found!", e.Message);
		}

		[Fact]
		public void Plugin_InvalidDescriptorIsRefusedWithTheSchemasMessage()
		{
			// Dropping the required order element fails validation, and the message passed through
			// names order.
			File.WriteAllText(Path.Combine(folder, "plugin.xml"), Xml.Replace("<order>4</order>", ""));
			Exception e = Assert.Throws<Exception>(() => new Plugin(folder, "p4"));
			Assert.Contains("order", e.Message);
		}

		[Theory]
		[InlineData("1.2", "1.1.9", true, false)]
		[InlineData("1.0", "1", false, false)]
		[InlineData("1.0.1", "1", true, false)]
		[InlineData("2", "10.1", false, true)]
		public void Version_ComparesPartByPartWithMissingPartsAsZero(string a, string b, bool greater, bool less)
		{
			// Missing parts count as zero, so 1.0 equals 1 and 1.0.1 beats 1 at the third part. 2
			// is less than 10.1 because 2 < 10 as numbers, not as text.
			Wave.UserInterface2.Controls.Version v1 = new Wave.UserInterface2.Controls.Version(a), v2 = new Wave.UserInterface2.Controls.Version(b);
			Assert.Equal(new[] { greater, less }, new[] { v1 > v2, v1 < v2 });
		}

		[Fact]
		public void ControlTabPage_HostsThePluginControlAndPagesAreFoundByTitle()
		{
			// ControlTabPage loads the control from the installed path that WelcomeFile points at,
			// so TestControl.dll is copied there.
			string installed = Plugins + "/EMBASSY Security Setup/plugins/p4";
			Directory.CreateDirectory(installed);
			File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TestControl.dll"), installed + "/TestControl.dll");
			Thread.CurrentThread.CurrentUICulture = new CultureInfo("en-US");
			ControlTabPage page = new ControlTabPage(new Plugin(folder, "p4"));
			ArrayList changes = new ArrayList();
			page.PropertyChanged += (p, prop, old) => changes.Add(prop + ":" + old);
			BrowserTabPageCollection pages = new BrowserTabPageCollection();
			pages.Add(page);

			Assert.Equal("TestControl.UserControl", page.Controls[0].GetType().FullName);
			// Setting Title to the value it already has raises nothing; renaming raises one event
			// with old value Title, and the Url change reports its initial welcomepage.
			page.Title = "Title";
			page.Title = "Renamed";
			page.Url = "next";
			Assert.Equal(new[] { "Title:Title", "Url:welcomepage" }, changes.ToArray());
			// Lookup by title follows the rename: the new title finds the page and the old one
			// gives null.
			Assert.Same(page, pages["Renamed"]);
			Assert.Null(pages["Title"]);
			Assert.Same(page, pages[pages.IndexOf(page)]);
		}

		[Theory]
		[InlineData("warning_yesno", "Yes", "Yes")]
		[InlineData("WARNING_OKCANCEL", "Cancel", "Cancel")]
		[InlineData("info", "OK", "")]
		public void MessageBox_ShowWithTypeAnswersTheButtonPressed(string type, string button, string expected)
		{
			// Type names match without regard to case, and the pressed button's text comes back,
			// except for the info type, whose OK gives an empty string.
			using (MessageBoxes.Answer(button))
				Assert.Equal(expected, new Wave.UserInterface2.MessageBox().ShowWithType("Go on?", "Test", type));
		}

		[Theory]
		[InlineData(null, null, false)]
		[InlineData(null, 0, true)]
		[InlineData(1, 0, false)]
		[InlineData(0, 1, true)]
		public void Run_IsRefusedWhenWizardOffPolicyElsePreferenceIsZero(int? policy, int? preference, bool disabled)
		{
			// A policy value, when present, decides alone: 0 refuses and 1 allows even with
			// preference 0. Without a policy value, preference 0 refuses, and with neither set Run
			// goes ahead.
			SetWizardOff(@"SOFTWARE\Policies\Wave Systems Corp\EMBASSY Security Setup", policy);
			SetWizardOff(@"SOFTWARE\Wave Systems Corp.\EMBASSY Security Setup", preference);
			// Run executes on the FirstCopy thread, so once allowed that thread keeps the mutex
			// and the test thread's own Run is refused as a second copy.
			Assert.Equal(!disabled, FirstCopy.Do(() => SingleApplication.Run()));
			if (!disabled)
				Assert.False(SingleApplication.Run());
		}

		static void SetWizardOff(string key, int? value)
		{
			// A null value writes nothing, so the key stays absent.
			if (value != null)
				using (RegistryKey k = Registry.CurrentUser.CreateSubKey(key))
					k.SetValue("Wizard Off", value.Value);
		}

		[Theory]
		[InlineData(false)]
		[InlineData(true)]
		public void Run_RaisesTheRunningCopysWindow(bool byTitle)
		{
			Form form = null;
			ManualResetEvent shown = new ManualResetEvent(false);
			// Started without waiting, because Run(form) blocks on the first-copy thread while the
			// form is open; the returned delegate yields its result later.
			Func<bool> ran = FirstCopy.Start(() =>
			{
				form = new Form();
				form.Text = "Single " + byTitle;
				Form cover = new Form();
				cover.Text = "Cover";
				// A second form is shown over the first, so bringing the running copy's window
				// forward can be seen through Form.ActiveForm.
				form.Shown += (s, e) => { cover.Show(); shown.Set(); };
				form.FormClosed += (s, e) => cover.Close();
				return SingleApplication.Run(form);
			});
			Assert.True(shown.WaitOne(20000));

			try
			{
				// Either a second Run with the title, or one with a same-titled form, must
				// activate the first copy's form. The form overload also returns false as a second
				// copy.
				if (byTitle)
					SingleApplication.Run(form.Text);
				else
					Assert.False(SingleApplication.Run(new Form { Text = form.Text }));
				// Polls up to 50 times at 100 ms, about 5 seconds, for the activation to arrive.
				for (int i = 0; i < 50 && Form.ActiveForm != form; i++)
					Thread.Sleep(100);
				Assert.Same(form, Form.ActiveForm);
			}
			finally
			{
				// The form belongs to the first-copy thread, so it is closed through Invoke.
				// Closing ends Run(form), whose true result ran() then returns.
				form.Invoke((MethodInvoker)form.Close);
			}
			Assert.True(ran());
		}

		[Fact]
		public void Installer_CommitRegistersTheAssemblyForCom()
		{
			WaveUserInterfaceInstaller installer = new WaveUserInterfaceInstaller();
			Hashtable state = new Hashtable();
			// Commit receives the same state table that Install was given.
			installer.Install(state);
			// Mono has no COM registration: reaching RegisterAssembly is what can be seen here.
			Exception e = Assert.Throws<NotImplementedException>(() => installer.Commit(state));
			Assert.Contains("RegisterAssembly", e.StackTrace);
		}
	}

	/// <summary>
	/// The running first copy of a program: one thread for the whole test run, so it keeps
	/// SingleApplication's mutex once it took it; work runs there one item after another.
	/// </summary>
	static class FirstCopy
	{
		/// <summary>
		/// Work for the single consumer thread; items run strictly in the order they were added.
		/// </summary>
		static readonly BlockingCollection<Action> work = new BlockingCollection<Action>();

		static FirstCopy()
		{
			// A background thread, so its endless wait on the queue does not keep the test process
			// alive.
			Thread thread = new Thread(() => { foreach (Action action in work.GetConsumingEnumerable()) action(); });
			thread.IsBackground = true;
			thread.Start();
		}

		internal static Func<T> Start<T>(Func<T> func)
		{
			T result = default(T);
			Exception error = null;
			ManualResetEvent done = new ManualResetEvent(false);
			// An exception is stored and rethrown by the returned delegate on the caller's thread.
			// done is set in finally, so a failing func still releases the waiter.
			work.Add(() => { try { result = func(); } catch (Exception e) { error = e; } finally { done.Set(); } });
			return () =>
			{
				done.WaitOne();
				if (error != null)
					throw error;
				return result;
			};
		}

		internal static T Do<T>(Func<T> func)
		{
			// Waits for the queued item, so Do returns only after func ran on the first-copy
			// thread.
			return Start(func)();
		}
	}

	/// <summary>Presses the named button of each message box this thread shows; dispose to stop.</summary>
	static class MessageBoxes
	{
		internal static IDisposable Answer(string button)
		{
			Timer timer = new Timer();
			timer.Interval = 100;
			timer.Tick += delegate
			{
				// OpenForms is copied since a click can close the box. On each tick, every
				// matching button on every open form is clicked.
				foreach (Form form in new ArrayList(Application.OpenForms))
					foreach (Control c in form.Controls)
						if (c is Button && c.Text == button)
							((Button)c).PerformClick();
			};
			timer.Start();
			return timer;
		}
	}
}
