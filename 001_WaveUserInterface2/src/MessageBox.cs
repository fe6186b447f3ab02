/*
 * Shows Windows Forms message boxes with no owner window, either plain or with an icon and buttons
 * picked by a type word, and returns the pressed button's name for the two question kinds.
 */
using System;

namespace Wave.UserInterface2
{
    public class MessageBox
    {
#region C'tor
        public MessageBox()
        {
        }
#endregion
#region Methods
        public void Show(string message, string caption)
        {
            System.Windows.Forms.MessageBox.Show(null,message,caption);
        }
        public string ShowWithType(string message, string caption, string type)
        {
            // Stays empty for error, warning and info, and for an unknown type word, which shows
            // no box at all.
            string resp = "";
            // Type words match ignoring case, so "Error" and "ERROR" both pick the error box.
            if (String.Compare(type, "error", true) == 0)
            {
                System.Windows.Forms.MessageBox.Show(null, message, caption, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Hand);
            }
            else if (String.Compare(type, "warning", true) == 0)
            {
                System.Windows.Forms.MessageBox.Show(null, message, caption, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Exclamation);
            }
            else if (String.Compare(type, "info", true) == 0)
            {
                System.Windows.Forms.MessageBox.Show(null, message, caption, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Asterisk);
            }
            else if (String.Compare(type, "warning_yesno", true) == 0)
            {
                // Button2 makes No the default, so pressing Enter answers No, and resp becomes the
                // enum name such as "Yes" or "No".
                System.Windows.Forms.DialogResult result = System.Windows.Forms.MessageBox.Show(null, message, caption, System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Exclamation, System.Windows.Forms.MessageBoxDefaultButton.Button2);
                resp = result.ToString();
            }
            else if (String.Compare(type, "warning_okcancel", true) == 0)
            {
                // Here Cancel is the default button, and the reply string is "OK" or "Cancel".
                System.Windows.Forms.DialogResult result = System.Windows.Forms.MessageBox.Show(null, message, caption, System.Windows.Forms.MessageBoxButtons.OKCancel, System.Windows.Forms.MessageBoxIcon.Exclamation, System.Windows.Forms.MessageBoxDefaultButton.Button2);
                resp = result.ToString();
            }
            return resp;
        }
#endregion
    }
}
