using System;
using System.Windows.Forms ;
using System.Drawing ;
using System.Reflection ;

namespace Wave.UserInterface2.Controls
{
	/// <summary>
	/// Tab page that hosts a control loaded from a plugin assembly.
	/// </summary>
	public class ControlTabPage : BrowserTabPage
	{
		private Assembly assembly ;
		public ControlTabPage(Plugin plugin)
		{
			Icon = plugin.BigIcon ;
			Location = new Point(94,2);
			Selected = false;
			Size = new System.Drawing.Size(600, 400);
			// Initialize TabPage
			Title = plugin.Title;
			// Create GUI

			string assembly_path =  plugin.WelcomeFile  ; 
			// The welcome-file path of the current locale is loaded as an assembly, so for a
			// control plugin that entry must name a DLL, and it must be an absolute path for
			// LoadFile.
			assembly = Assembly.LoadFile( assembly_path ) ;
			Type controlType = assembly.GetType("TestControl.UserControl") ;
			// The type must have a public parameterless constructor; a missing type makes controlType null
			// and throws here.
			Control c = controlType.GetConstructor(Type.EmptyTypes).Invoke(Type.EmptyTypes) as Control ;
			this.Controls.Add(c);
			
		}
		~ControlTabPage()
		{
		}
	}
}
