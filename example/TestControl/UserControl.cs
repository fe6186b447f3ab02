using System.Windows.Forms;

namespace TestControl
{
	/// <summary>The sample plugin's page content, loaded by ControlTabPage from the welcome file.</summary>
	public class UserControl : System.Windows.Forms.UserControl
	{
		public UserControl()
		{
			Label label = new Label();
			label.Text = "Sample plugin control";
			label.AutoSize = true;
			Controls.Add(label);
		}
	}
}
