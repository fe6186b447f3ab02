using System;
using System.Runtime.InteropServices;
namespace Wave.ESC.PVMgr
{
    /// <summary>
    /// Summary description for IPwdPolicy.
    /// </summary>
    [Guid("F433DD07-0761-434f-B22C-B073E6BED9F1")]
    public interface IPwdPolicy
    {

        /// <summary>
        /// DispIds set the late-bound call numbers that COM clients use; renumbering or reordering
        /// breaks callers already built against them.
        /// </summary>
        [DispId(1)]
        int Test();
        /// <summary>
        /// Checks to see if the Password Vault feature is enabled
        /// </summary>
        /// <returns>
        /// Returns 0 if Password Vault is Enabled 
        /// 1 if not Enabled or -1 on error
        /// </returns>
        [DispId(2)]
        int IsPwdVaultEnabled();

        /// <summary>
        /// Checks to see if Auto Generate Passwords feature is enabled
        /// </summary>
        /// <returns>
        /// Returns 1 if Auto Generate Passwords is Enabled. 
        /// Returns 0 if not Enabled. (OR) -1 on error
        /// </returns>
        [DispId(3)]
        int IsAutoGenPwdsEnabled();

        /// <summary>
        ///  Checks to see if Password Vault Policies is user-writable 
        /// </summary>
        /// <returns>
        /// 1 if Password Vault Policies is not user-writable 
        /// 0 if Password Vault Policies is user-writable
        /// -1 on error  
        /// </returns>
        [DispId(4)]
        int IsPwdVaultWritable();

        /// <summary>
        /// Checks if Auto Generate Password Policies is user-writable 
        /// </summary>
        /// <returns>
        /// Returns 1 if Auto Generate Password Policies is not user-writable 
        /// Returns 0 if Auto Generate Password Policies is user-writable
        /// Returns -1 on error  
        /// </returns>
        [DispId(5)]
        int IsAutoGenPwdsWritable();

        /// <summary>
        /// Retrieves the Timeout for Password Vault 
        /// </summary> 
        /// <remarks>
        /// Timeout value of 0 signifies no Timeout 
        /// Timeout value ranges from 0 and 24 (hours)
        /// </remarks>
        /// <returns>
        /// A value between 0 and 24 representing the Timeout value (in hours) for the Password Vault 
        /// or -1 if an errro occurs 
        /// </returns>
        [DispId(6)]
        int GetTimeout();
        
        /// <summary>
        /// Retrieves the Current Authentication Choice for the Password Vault 
        /// </summary>
        /// <remarks>
        /// The authentication choices and their respective values are as follows:
        /// 0: "" - (empty string)
        /// 1: "Master Windows Password"
        /// 2: "Master Windows Password|Bio Authentication"
        /// 3: "Master Windows Password & Bio Authentication"
        /// 4: "Bio Authentication"
        /// </remarks>
        /// <returns> 
        /// A value between 0 and 4 corresponding to the following authentication choices
        /// 0: "" - (empty string)
        /// 1: "Master Windows Password"
        /// 2: "Master Windows Password|Bio Authentication"
        /// 3: "Master Windows Password & Bio Authentication"
        /// 4: "Bio Authentication" 
        /// or -1 on error 
        /// or -2 if the function could not match the authentication type to any of the recognized 
        /// authentication types 
        /// </returns>
        [DispId(7)]
        int GetAuthType();
        
        /// <summary>
        /// Checks to see if Password Vault authentication is User configurable
        /// </summary>
        /// <returns>
        /// Returns 0 if Password Vault authentication is user writable or on error 
        /// Returns 1 if Password Vault authentication is NOT user writable 
        /// </returns>
        [DispId(8)]
        int IsAuthEnabled();
        
        /// <summary>
        /// Checks to see if Password Vault Timeout is User configurable
        /// </summary>
        /// <remarks>
        /// Returns 0 if Password Vault Timeout is user writable or on error 
        /// Returns 1 if Password Vault Timeout is NOT user writable 
        /// </remarks>
        [DispId(9)]
        int IsTimeoutWritable();
        
        /// <summary>
        /// Sets the timeout value for the Password Vault 
        /// </summary>
        /// <remarks>
        /// Timeout value of 0 signifies no Timeout.
        /// Timeout values range from 0 and 24 (hours). 
        /// </remarks>
        /// <param name="nTime">
        /// Timeout Value to be set. 
        /// </param>
        /// <returns>
        /// Returns 0 if Timeout was successfully set 
        /// Returns 1 if Timeout was NOT successfully set 
        /// </returns>
        [DispId(10)]
        int SetTimeout(int nTime);
        
        /// <summary>
        /// Sets the Authentication Choice for the Password Vault 
        /// </summary>
        /// <remarks>
        /// The authentication choices and their respective values are as follows:
        /// 0: "" - (empty string)
        /// 1: "Master Windows Password"
        /// 2: "Master Windows Password|Bio Authentication"
        /// 3: "Master Windows Password & Bio Authentication"
        /// 4: "Bio Authentication"
        /// </remarks>
        /// <param name="nType">
        /// The value of the authentication type to be set 
        /// </param>
        /// <returns> 
        /// Returns 0 if Authentication Choice was successfully set
        /// Returns 1 if Authentication Choice was NOT successfully set 
        /// </returns>
        [DispId(11)]
        int SetAuthType(int nType);
        
        /// <summary>
        /// Enables the Password Vault 
        /// </summary>
        /// <param name="nEnable">
        /// nEnable=1 enables Password Vault, any other value disables Password Vault
        /// </param>
        /// <returns>
        /// Returns 0 if Password Vault was successfully enabled 
        /// Returns 1 if Password Vault was NOT successfully enabled 
        /// </returns>
        [DispId(12)]
        int EnablePwdVault(int nEnable);
        
        /// <summary>
        /// Enables the Auto Generated Passwords 
        /// </summary>
        /// <param name="nEnable">
        /// nEnable=1 enables Auto Generated Passwords, nEnable=0 disables Auto Generated Passwords
        /// </param>
        /// <returns>
        /// Returns 0 if Auto Generate Passwords was successfully enabled 
        /// Returns 1 if Auto Generate Passwords was NOT successfully enabled 
        /// Returns -1 if an error occurs 
        /// </returns>

        [DispId(13)]
        int EnableAutoGenPwds(int nEnable);
 
    }
}
