/*
 * Modal logon form: the constructor pre-fills the user name and domain, the caller shows it, and
 * after OK the three properties return whatever the text boxes then hold.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Wave.TCG.ClientServices
{
	/// <summary>
	/// Asks for the user name, password and domain the key transfer service is reached with. The
	/// user name and domain come pre-filled; the three are read after the dialog ends with OK.
	/// </summary>
	public class CredDlg : Form
	{
		private Label userLabel;
		private Label passwordLabel;
		private Label domainLabel;
		private TextBox userText;
		private TextBox passwordText;
		private TextBox domainText;
		private Button okButton;
		private Button cancelButton;

		public CredDlg(string username, string domain)
		{
			InitializeComponent();
			// The names are read from files of a fixed size, so they may end in NUL characters.
			this.userText.Text = username.TrimEnd('\0');
			// TrimEnd strips only trailing NULs; a null username or domain throws here.
			this.domainText.Text = domain.TrimEnd('\0');
		}

		public string username
		{
			get{return this.userText.Text;}
		}

		public string password
		{
			get{return this.passwordText.Text;}
		}

		public string domain
		{
			get{return this.domainText.Text;}
		}

		/// <summary>
		/// Setting DialogResult on both buttons lets either close the form, and AcceptButton and
		/// CancelButton map Enter and Escape onto them.
		/// </summary>
		private void InitializeComponent()
		{
			this.userLabel = new Label();
			this.passwordLabel = new Label();
			this.domainLabel = new Label();
			this.userText = new TextBox();
			this.passwordText = new TextBox();
			this.domainText = new TextBox();
			this.okButton = new Button();
			this.cancelButton = new Button();
			this.SuspendLayout();

			this.userLabel.Location = new Point(12, 15);
			this.userLabel.Size = new Size(80, 20);
			this.userLabel.Text = "&User name:";
			this.userText.Location = new Point(100, 12);
			this.userText.Name = "username";
			this.userText.Size = new Size(200, 20);

			this.passwordLabel.Location = new Point(12, 45);
			this.passwordLabel.Size = new Size(80, 20);
			this.passwordLabel.Text = "&Password:";
			this.passwordText.Location = new Point(100, 42);
			this.passwordText.Name = "password";
			this.passwordText.PasswordChar = '*';
			this.passwordText.Size = new Size(200, 20);

			this.domainLabel.Location = new Point(12, 75);
			this.domainLabel.Size = new Size(80, 20);
			this.domainLabel.Text = "&Domain:";
			this.domainText.Location = new Point(100, 72);
			this.domainText.Name = "domain";
			this.domainText.Size = new Size(200, 20);

			this.okButton.DialogResult = DialogResult.OK;
			this.okButton.Location = new Point(144, 108);
			this.okButton.Size = new Size(75, 23);
			this.okButton.Text = "OK";
			this.cancelButton.DialogResult = DialogResult.Cancel;
			this.cancelButton.Location = new Point(225, 108);
			this.cancelButton.Size = new Size(75, 23);
			this.cancelButton.Text = "Cancel";

			this.AcceptButton = this.okButton;
			this.CancelButton = this.cancelButton;
			this.ClientSize = new Size(312, 143);
			this.Controls.AddRange(new Control[] {
				this.userLabel, this.userText, this.passwordLabel, this.passwordText,
				this.domainLabel, this.domainText, this.okButton, this.cancelButton});
			this.FormBorderStyle = FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.ShowInTaskbar = false;
			this.StartPosition = FormStartPosition.CenterScreen;
			this.Text = "Key Transfer Service Logon";
			this.ResumeLayout(false);
		}
	}
}
