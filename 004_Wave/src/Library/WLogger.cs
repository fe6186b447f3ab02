using System;
using System.IO;

namespace Wave.Library
{
    /// <summary>
    /// Error log of the data encryption plugins: each message is appended, with the time it was
    /// logged, to DSMLog.txt in the user's local application data folder.
    /// </summary>
    public class WLogger
    {
        private static readonly string LOG_FILE = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Fabrikam Labs", "DSMLog.txt");

        public static void DSMLogError(string sMessage)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(LOG_FILE));
                File.AppendAllText(LOG_FILE, DateTime.Now.ToString("s") + " ERROR " + sMessage + Environment.NewLine);
            }
            catch (Exception)
            {
                // A log that cannot be written must not change the result of the call that logs.
            }
        }
    }
}
