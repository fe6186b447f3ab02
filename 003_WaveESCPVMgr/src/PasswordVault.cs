using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Wave.ESC.Policy;

namespace Wave.ESC.PVMgr
{
    /// <summary>
    /// COM-visible vault object; every method creates its own vault object, so calls share no
    /// state.
    /// </summary>
    [Guid("CFBDB3D8-AF72-4A1B-AC88-224AF23CD793")]
    public class PasswordVault : IPwdVault
    {
        #region Methods


        /// <summary>
        /// Constructor for Password Vault class 
        /// </summary>
        public PasswordVault() 
        {
        }

        //
        // IPwdVault Methods
        // 

        /// <summary>
        /// Tests a COM object exposing the prototype IPwdVault
        /// interface, by asserting that it has been successfully
        /// created maintained 
        /// </summary>
        /// <returns>Returns 1 always since its an idempotent call</returns>
        public int Test()
        {
            return 1;
        }

        /// <summary>
        /// Checks if the Password Vault was created 
        /// </summary>
        /// <returns>
        /// Returns 1 if the Password Vault was created 
        /// Returns 0 if the Password Vault was NOT created
        /// Returns -1 if the function throws an exception 
        /// </returns>
        public int WasPasswordVaultCreated()
        {
            try
            {
                Interop.PasswordVaultManager.CPasswordVaultClass pv =
                    new Interop.PasswordVaultManager.CPasswordVaultClass();
                // The vault's own result is passed through unchanged; only an exception maps to
                // -1.
                int isCreated = pv.IsVaultPresent();
                GC.Collect();
                return isCreated;
            }
            catch (Exception e)
            {
                // Shows a modal message box from inside a COM call, which blocks the caller until
                // it is dismissed.
                System.Windows.Forms.MessageBox.Show("Exception while checking if Password Vault exists: " + e.Message);

                return -1;
            }

        }

        /// <summary>
        /// Creates the master password 
        /// </summary>
        /// <remarks>
        /// On successful creation the Password Vault is enabled and set to the
        /// Master Windows Password authentication with no timeout, provided its
        /// policies are not user-writable.
        /// </remarks>
        /// <returns>
        /// Returns the result of the vault creation, 0 if the Master Password was successfully created 
        /// -1 if the function throws some exception during creation  
        /// </returns>

        public int CreateMasterPassword()
        {

            try
            {
                Interop.PasswordVaultManager.CPasswordVaultClass pv =
                    new Interop.PasswordVaultManager.CPasswordVaultClass();
                int rc = pv.CreateVault();
                // Defaults are applied only after a successful creation; any other result is
                // returned as is.
                if (rc == 0 )
                {
                    Wave.ESC.PVMgr.Policy sPolicy = new Wave.ESC.PVMgr.Policy();
                    // Short-circuit order matters: the vault is enabled only when its policy is
                    // not user-writable (1), and auth and timeout are set only if enabling
                    // returned 0.
                    if (sPolicy.IsPwdVaultWritable() == 1 && sPolicy.EnablePwdVault(1) == 0)
                    {
                        // Type 1 is "MWD" and timeout 0 means no timeout; their return codes are
                        // ignored, so rc stays 0 even if they fail.
                        sPolicy.SetAuthType(1);
                        sPolicy.SetTimeout(0);
                    }
                }

                GC.Collect();
                    
                return rc;
            }
            catch
            {
                return -1;
            }
        }


        /// <summary>
        /// Changes the Master Password stored in the Password Vault 
        /// </summary>
        /// <returns>
        /// Returns 0 if successful 
        /// Returns 1 if unsuccessful 
        /// Returns -1 if the function throws an exception 
        /// </returns>
        public int ChangeMasterPassword()
        {

            try
            {

                Interop.PasswordVaultManager.CPasswordVaultClass pv =
                    new Interop.PasswordVaultManager.CPasswordVaultClass();
                int rc = pv.ChangeMasterPassword();
                GC.Collect();
                return rc;

            }
            catch
            {
                return -1;
            }

        }

        /// <summary>
        /// Clears the Password Vault of all stored passwords 
        /// </summary>
        /// <returns>
        /// Returns 0 if successful 
        /// Returns 1 if unsuccessful 
        /// Returns -1 if the function throws an exception 
        /// </returns>
        public int ClearVault()
        {

            try
            {

                Interop.PasswordVaultManager.CPasswordVaultClass pv =
                    new Interop.PasswordVaultManager.CPasswordVaultClass();
                // RemoveVault's code is returned unchanged; 0 and 1 as success and failure follow
                // from the interface contract.
                int rc = pv.RemoveVault();
                GC.Collect(); 
                return rc;
            }
            catch (Exception e)
            {
                System.Windows.Forms.MessageBox.Show("Exception while clearing the Password Vault: " + e.Message);

                return -1;
            }
        }

        /// <summary>
        /// Launches the Password Vault window as a separate process 
        /// </summary>
        /// <returns>
        /// Returns -1 if unsuccessful in launching Application
        /// Returns  0 on success
        /// </returns>
        public int ManagePasswords()
        {

            try
            {

                String path = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFiles);
                // Fixed install location under Program Files; if the viewer is elsewhere,
                // Process.Start throws and -1 is returned.
                path += "\\Fabrikam Software\\Password Vault Viewer\\PasswordVaultViewer.exe";
                // Does not wait for the viewer or check that it started; any process start that
                // does not throw counts as success.
                System.Diagnostics.Process.Start(path);

                return 0;
            }
            catch (Exception e)
            {
                System.Windows.Forms.MessageBox.Show("Exception while starting the Password Vault Viewer: " + e.Message);
                return -1;
            }
        }

        /// <summary>
        /// Checks to see if the Password Vault Viewer is active/displayed 
        /// </summary>
        /// <returns>
        /// Returns 1 if the Password Vault Viewer is active 
        /// Returns 0 if the Password Vault Viewer is not acitve 
        /// </returns>
        public int IsViewerActive()
        {

            try
            {
                // Matched by process name only, so any process named PasswordVaultViewer counts,
                // whoever started it.
                Process[] p = Process.GetProcessesByName("PasswordVaultViewer");
                if (p.Length == 0)
                    return 0;
                else
                {
                    
                    return 1;
                }
            }
            catch (Exception e)
            {
                // The message reuses the launch wording, and an error returns 0, the same as "not
                // active".
                System.Windows.Forms.MessageBox.Show("Exception while starting the Password Vault Viewer: " + e.Message);

                return 0;
            }

        }
        #endregion 
    }
}
