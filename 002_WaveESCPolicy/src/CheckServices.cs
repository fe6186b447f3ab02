/*
 * Answers two yes-or-no questions for COM callers through ICheckServices: whether the current
 * thread runs as a member of the built-in Administrators role, and whether a machine-wide registry
 * policy value still allows local TPM management. Neither method lets an exception out. Any error
 * gives false for the admin check and true for the TPM check.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using System.Security.Principal;

namespace Wave.ESC.Policy
{
    [Guid("874793d6-30d8-478f-bf2d-9a12fbac2c73")]
    public class CheckServices : ICheckServices
    {
        private const string TPM_MGMT_POLICY_REG_KEY = (@"SOFTWARE\Policies\" + @"\Wave Systems Corp\" + @"\Common");
        private const string TPM_MGMT_POLICY_REG_VALUE_NAME = ("Disable local TPM management");
        public CheckServices()
        {
        }


        public bool IsLocalAdmin()
        {
            bool retVal = false;
            try
            {
                AppDomain currentDomain = System.Threading.Thread.GetDomain();

                // This only needs to be set once per domain.
                currentDomain.SetPrincipalPolicy(PrincipalPolicy.WindowsPrincipal);

                // If the thread's principal was already something other than a WindowsPrincipal,
                // this cast throws and the catch answers false.
                WindowsPrincipal principal = (WindowsPrincipal)System.Threading.Thread.CurrentPrincipal;
                retVal = principal.IsInRole(WindowsBuiltInRole.Administrator);
            }
            catch
            {
                retVal = false;
            }
            return retVal;
        }

        public bool IsTPMLocallyManaged()
        {
            bool retVal = true;

            int manageTPM = 0;
            RegistryKey lmKey = Registry.LocalMachine;
            try
            {
                RegistryKey subKey = lmKey.OpenSubKey(TPM_MGMT_POLICY_REG_KEY);
                if (subKey != null)
                {
                    // A missing value reads as 0. Only 1 turns local management off; 0, 2 or any
                    // other number leaves it on, and a non-DWORD value fails the cast and also
                    // answers true.
                    manageTPM = (int)subKey.GetValue(TPM_MGMT_POLICY_REG_VALUE_NAME, /* default val*/0);
                    retVal = (manageTPM == 1 ? false : true);
                    subKey.Close();
                }
            }
            catch (Exception e)
            {
                retVal = true;
            }
            return retVal;
        }
    }

    [Guid("73734dcd-ac31-4e4e-9d3c-5ee107373f90")]
    public interface ICheckServices
    {
        [DispId(1)]
        bool IsLocalAdmin();

        [DispId(2)]
        bool IsTPMLocallyManaged();
    }
}
