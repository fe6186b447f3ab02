using System;
using System.Runtime.InteropServices;

namespace Wave.ESC.PVMgr
{
    /// <summary>
    /// Summary description for IPwdVault.
    /// </summary>
    [Guid("84F0B93F-B5B4-48d6-AC09-960441D2BCC8")]
    public interface IPwdVault
    {
        /// <summary>
        /// Tests a COM object exposing the prototype IPwdVault
        /// interface, by asserting that it has been successfully
        /// created maintained 
        /// </summary>
        /// <returns>Returns 1 always since its an idempotent call</returns>
        [DispId(1)]
        int Test();

        /// <summary>
        /// Checks to see if the Password Vault has been created 
        /// </summary>
        /// <returns>
        /// Returns 1 if the Password Vault has been created 
        /// Returns 0 if the Password Vault has NOT been created 
        /// Returns -1 if an error occurs 
        /// </returns>
        [DispId(2)]
        int WasPasswordVaultCreated();
        
        /// <summary>
        /// Creates the Master Password for the Password Vault 
        /// </summary>
        /// <returns>
        /// Returns 0 if Master Password was created 
        /// Otherwise returns the result of the vault creation 
        /// Returns -1 if an error occurs 
        /// </returns>
        [DispId(3)]
        int CreateMasterPassword();
        
        /// <summary>
        /// Changes the Master Password of the Password Vault 
        /// </summary>
        /// <returns>
        /// Returns 0 on success 
        /// Returns 1 on failure 
        /// Returns -1 if an error occurs 
        /// </returns>
        [DispId(4)]
        int ChangeMasterPassword();
        
        /// <summary>
        /// Clears the Password Vault 
        /// </summary>
        /// <returns>
        /// Returns 0 on success 
        /// Returns 1 on failure 
        /// Returns -1 if an error occurs 
        /// </returns>
        [DispId(5)]
        int ClearVault();

        /// <summary>
        /// Launches the Password Vault as a separate process 
        /// </summary>
        /// <returns>
        /// Returns 0 on successfully launching application 
        /// Returns -1 on errors
        /// </returns>
        [DispId(6)]
        int ManagePasswords();
       
        /// <summary>
        /// Checks to see if the Password Vault Viewer is active/displayed
        /// </summary>
        /// <returns>
        /// Returns 1 if the Password Vault is Viewer Active
        /// Returns 0 if the Password Vault is not Active 
        /// </returns>
        [DispId(7)]
        int IsViewerActive();
    }
}
