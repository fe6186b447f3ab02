using System;
using System.Runtime.InteropServices;
using Wave.ESC.Policy;

namespace Wave.ESC.PVMgr
{
    /// <summary>
    /// COM-visible policy object; each call builds a fresh vault policy object, so no value is
    /// cached between calls.
    /// </summary>
    [Guid("613D3B99-08C2-4430-864A-2D6B6FD3C1E4")]

    public class Policy  : IPwdPolicy
    {

        #region Constants

        /// <summary>
        /// Number of supported Auth Types 
        /// </summary>
        private const int AUTH_TYPES = 5;

        #endregion

        #region Members

        /// <summary>
        /// Indexed by the auth type number used over COM: the index is the type, the string is what
        /// the vault policy stores.
        /// </summary>
        private string[] AuthTypes;
        private PolicyManager manager;
        #endregion

        #region Methods

        /// <summary>
        /// Constructor for Policy class
        /// </summary>
        public Policy() 
        {
            // Created but not read anywhere in this class; all policy reads and writes go through
            // the vault policy object.
            manager = new PolicyManager();
            // Order matters: GetAuthType returns the matching index and SetAuthType writes
            // AuthTypes[nType], so reordering changes the meaning of every stored and reported
            // type.
            this.AuthTypes = new string[AUTH_TYPES];
            // Type 0 is the empty string, so an unset auth policy reads back as 0 rather than -2.
            this.AuthTypes[0] = "";
            this.AuthTypes[1] = "MWD";
            this.AuthTypes[2] = "MWD | BIO";
            this.AuthTypes[3] = "MWD & BIO";
            this.AuthTypes[4] = "BIO";
        }


        //
        // IPwdPolicy Methods
        // 

        /// <summary>
        /// Tests a COM object exposing the prototype IPwdPolicy
        /// interface, by asserting that it has been successfully
        /// created maintained 
        /// </summary>
        /// <returns>Returns 1 always since its an idempotent call</returns>
        public int Test()
        {
            // Only proves the COM object was created and is callable; it reads no policy.
            return 1;
        }


        /// <summary>
        /// Checks if the Password Vault feature is Enabled
        /// </summary>
        /// <returns>
        /// 1 : if Password Vault is not enabled 
        /// 0 : if Password Vault is enabled 
        /// -1 : if the function throws an exception 
        /// </returns>
        public int IsPwdVaultEnabled()
        {

            try
            {
                // Inverted convention: enabled maps to 0 and disabled to 1, so callers must not
                // treat the result as a boolean.
                Interop.PasswordVaultManager.CVaultPolicyClass vp =
                  new Interop.PasswordVaultManager.CVaultPolicyClass();
                bool enablePolicyValue = vp.enablePolicyValue;
                // Forces a collection so the runtime wrapper for the vault policy object is
                // released promptly instead of waiting for the finalizer.
                GC.Collect();

                if (enablePolicyValue == true)
                    return 0;
                else
                    return 1;
            }
            catch
            {
                // Any failure, including failure to create the vault policy object, is reported as
                // -1.
                return -1;
            }
        }

        /// <summary>
        /// Checks if Auto Generate Password feature is enabled 
        /// </summary>
        /// <returns> 1 always
        /// </returns>
        public int IsAutoGenPwdsEnabled()
        {

            // Fixed value; there is no auto-generate policy behind it.
            return 1;

        }

        /// <summary>
        /// Checks if Password Vault Policies is user-writable 
        /// </summary>
        /// <returns>
        /// Returns 1 if not user-writable, 0 if user-writable and -1 if the function throws an exception 
        /// </returns>
        public int IsPwdVaultWritable()
        {


            try
            {

                // Same inversion as IsPwdVaultEnabled: overridable by the user returns 0, not
                // overridable returns 1.
                Interop.PasswordVaultManager.CVaultPolicyClass vp =
                  new Interop.PasswordVaultManager.CVaultPolicyClass();
                bool writable = vp.IsUserEnablePolicyOverriden();

                if (writable == true)
                    return 0;
                else
                    return 1;
            }
            catch
            {
                return -1;
            }

        }
        /// <summary>
        /// Is Auto Generate Password Policies user-writable ?
        /// </summary>
        /// <returns>1 always</returns>
        public int IsAutoGenPwdsWritable()
        {

            // Fixed value, read as "not user-writable" under this interface's convention.
            return 1;

        }

        /// <summary>
        /// Gets the Timeout for the Password Vault 
        /// </summary>
        /// <remarks>
        /// A Value of 0 signifies No Timeout 
        /// Value between 0 and 24 
        /// </remarks>
        /// <returns>
        /// Returns the Timeout Value if successful 
        /// -1 if function throws an exception 
        /// </returns>
        public int GetTimeout()
        {
            try
            {

                Interop.PasswordVaultManager.CVaultPolicyClass vp =
                   new Interop.PasswordVaultManager.CVaultPolicyClass();
                // Passed through unchanged; the 0 to 24 range is not checked here.
                int timeoutValue = vp.timeoutPolicyValue;
                GC.Collect();

                return timeoutValue;
            }
            catch
            {
                return -1;
            }
        }

        /// <summary>
        /// Gets the Authentication type for the Password Vault 
        /// </summary>
        /// <remarks>
        /// Type 0 corresponds to empty string
        /// Type 1 corresponds to "Master Windows Password"
        /// Type 2 corresponds to "Master Windows Password | Bio Authentication"
        /// Type 3 corresponds to "Master Windows Password & Bio Authentication"
        /// Type 4 corresponds to "Bio Authentication"
        /// (where a '|' signifies a logical OR, and a '&' signifies a logical AND)
        /// </remarks>
        /// <returns>
        /// The Current Authentication value if successful 
        /// -1 if function throws an exception 
        /// -2 if the current Authentication type does not match any of the recognized authentication types
        /// </returns>
        public int GetAuthType()
        {

            try
            {

                Interop.PasswordVaultManager.CVaultPolicyClass vp =
                  new Interop.PasswordVaultManager.CVaultPolicyClass();
                // Matching is exact and case-sensitive, so "MWD|BIO" without spaces does not match
                // type 2 and yields -2.
                string authTypeValue = vp.authPolicyValue;

                // Iterate over the Authentication array to see if the returned
                // value matches any of our recognized authentication types.

                for (int i = 0; i < AUTH_TYPES; i++)
                {
                    if (authTypeValue == this.AuthTypes[i])
                    {
                        GC.Collect();
                        return i;
                    }
                }

            }
            catch
            {
                // Errors give -1, and an unmatched string falls through the loop to -2.
                return -1;
            }

            GC.Collect();
            // We could not match the current policy type with any of the known Authentication
            // Types, hence return -2

            return -2;
        }

        /// <summary>
        /// Checks if Password Vault authentication is User configurable
        /// </summary>
        /// <returns>
        /// Returns 0 if authentication is user-writable or if the check throws an exception, 1 if not user-writable 
        /// </returns>
        public int IsAuthEnabled()
        {
            // Created outside the try, so a failure to create it escapes as an exception instead
            // of returning 0.
            Interop.PasswordVaultManager.CVaultPolicyClass vp =
               new Interop.PasswordVaultManager.CVaultPolicyClass();

            try
            {
                bool isWritable = vp.IsUserAuthPolicyOverriden();
                if (isWritable)
                    return 0;
                else
                    return 1;
            }
            catch
            {
                // On error this returns 0, the same as user-writable, unlike IsPwdVaultWritable
                // which returns -1.
                return 0;
            }
        }

        /// <summary>
        /// Checks if Password Vault timeout is User configurable
        /// </summary>
        /// <returns>
        /// Returns 0 if user-writable or if the check throws an exception, 1 if not user-writable 
        /// </returns>
        public int IsTimeoutWritable()
        {

            // As in IsAuthEnabled, creation failure is not caught here.
            Interop.PasswordVaultManager.CVaultPolicyClass vp =
              new Interop.PasswordVaultManager.CVaultPolicyClass();

            try
            {
                bool isWritable = vp.IsUserTimeoutPolicyOverriden();
                if (isWritable)
                    return 0;
                else
                    return 1;

            }
            catch
            {
                // An error reads as user-writable (0), so callers cannot tell it apart from a real
                // writable result.
                return 0;
            }
        }

        /// <summary>
        /// Configures the Password Vault timeout 
        /// </summary>
        /// <param name="nTime">Timeout Value to be set </param>
        /// <remarks>
        /// Value must be between 0 and 24
        /// Value of 0 signifies no Timeout period specified
        /// </remarks>
        /// <returns>
        /// Returns 0 if successful 
        /// Returns 1 if fails 
        /// </returns>
        public int SetTimeout(int nTime)
        {

            try
            {

                Interop.PasswordVaultManager.CVaultPolicyClass vp =
                  new Interop.PasswordVaultManager.CVaultPolicyClass();
                // Not range checked here; a value outside 0 to 24 goes straight to the policy and
                // only a throw from it gives 1.
                vp.timeoutPolicyValue = nTime;
                GC.Collect();

                return 0;
            }
            catch
            {
                return 1;
            }
        }

        /// <summary>
        /// Configures the Authentication Type for the Password Vault 
        /// </summary>
        /// <remarks>
        /// Type 0 corresponds to empty string
        /// Type 1 corresponds to "Master Windows Password"
        /// Type 2 corresponds to "Master Windows Password | Bio Authentication"
        /// Type 3 corresponds to "Master Windows Password & Bio Authentication"
        /// Type 4 corresponds to "Bio Authentication"
        /// (where a '|' signifies a logical OR, and a '&' signifies a logical AND)
        /// </remarks>
        /// <returns>
        /// Returns 0 if successful 
        /// Returns 1 if any errors 
        /// </returns>
        public int SetAuthType(int nType)
        {
            try
            {
                Interop.PasswordVaultManager.CVaultPolicyClass vp =
                    new Interop.PasswordVaultManager.CVaultPolicyClass();
                // An nType outside 0 to 4 throws IndexOutOfRangeException, which is caught and
                // returned as 1.
                string authType = AuthTypes[nType];
                vp.authPolicyValue = authType;
                GC.Collect();

                return 0;
            }
            catch
            {
                return 1;
            }
        }

        /// <summary>
        /// Configures the Password Vault as enabled or disabled. If enabled, passwords
        /// will be retrieved from and saved to the Password Vault. 
        /// </summary>
        /// <param name="nEnable"> nEnable=1 enables Password Vault, any other value disables Password Vault</param>
        /// <returns>
        /// Returns 0 if successful 
        /// Returns 1 if any error 
        /// </returns>
        public int EnablePwdVault(int nEnable)
        {

            try
            {

                Interop.PasswordVaultManager.CVaultPolicyClass vp =
                 new Interop.PasswordVaultManager.CVaultPolicyClass();
                // Only exactly 1 enables; 0, 2 or a negative value all disable.
                if (nEnable == 1)
                    vp.enablePolicyValue = true;
                else
                    vp.enablePolicyValue = false;

                GC.Collect();

                return 0;

            }
            catch
            {
                return 1;
            }
        }

        /// <summary>
        /// Not Supported for this Version 
        /// </summary>
        public int EnableAutoGenPwds(int nEnable)
        {

            // Reports success but changes nothing.
            return 0;

        }
        #endregion
    }
}
