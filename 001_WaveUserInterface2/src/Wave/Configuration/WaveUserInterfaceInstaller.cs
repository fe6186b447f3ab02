/*
 * Registers the assembly for COM with its file location recorded when an install commits, and
 * removes that registration on uninstall.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration.Install;

namespace Wave.Configuration
{
    [RunInstaller(true)]
    public class WaveUserInterfaceInstaller : Installer
    {
        public override void Commit(System.Collections.IDictionary stateSaver)
        {
            base.Commit(stateSaver);
            System.Runtime.InteropServices.RegistrationServices rs = new System.Runtime.InteropServices.RegistrationServices();
            // RegisterAssembly returns false when no types were registered, and the install then
            // fails with InstallException.
            if (!rs.RegisterAssembly(this.GetType().Assembly, System.Runtime.InteropServices.AssemblyRegistrationFlags.SetCodeBase))
            {
                throw new InstallException("Failed to Register for COM");
            }
        }
        public override void Uninstall(System.Collections.IDictionary savedState)
        {
            base.Uninstall(savedState);
            // The result of unregistering is not checked, so uninstall goes on either way.
            new System.Runtime.InteropServices.RegistrationServices().UnregisterAssembly(this.GetType().Assembly);
        }
    }
}
