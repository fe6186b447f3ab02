using System;
using System.ComponentModel;
using System.Reflection;
using System.Collections;

using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

using Microsoft.Win32;

using System.Configuration.Install;
using System.Diagnostics;

namespace Wave.TCG.ClientServices
{
	/// <summary>
	/// Current version of TCG Administration API
	/// </summary>
	[ClassInterface(ClassInterfaceType.None)]
	[Guid("1B6E1405-5D6B-409f-96A6-EFADA11F1C8D")]
	public class TcgAdministration5 : TcgAdministration3, ITcgAdministration5
	{
		/// <summary>
		/// Indicate whether the TPM has been set to use FIPS mode or not
		/// </summary>
		public bool FIPSMode 
		{
			get 
			{
				bool bFIPSMode = false;

				try
				{
					// The cast throws InvalidCastException, not COMException, if pmanagerEx does
					// not expose this interface, so that failure is not caught here.
					TrustedPlatformManager.IPlatformManagerExEx2 pmanagerEx2 = (TrustedPlatformManager.IPlatformManagerExEx2) pmanagerEx;
					bFIPSMode = pmanagerEx2.FIPSMode();
				}
				catch (COMException ex)
				{
					// A chip that cannot answer is reported as not in FIPS mode rather than
					// failing the caller.
					TCGLog.WriteLogEntry(TCGLogLevel.LOG_INFO, "TcgAdministration5.FIPSMode() - Failed to determine FIPS mode assume it is False", ex.ErrorCode);
				}

				return bFIPSMode;
			}
		}
	}

	/// <summary>
	/// Installer class for <see cref="TcgClientServices"/> component.
	/// Register and Unregister the component for COM and Event Logging.
	/// </summary>
	[RunInstaller(true)]
	public class TcgClientServicesInstaller : System.Configuration.Install.Installer
	{
		/// <summary>
		/// Called from Install Utility (InstallUtil.exe) to Install.
		/// Old registrations of the COM component are removed during install.
		/// </summary>
		/// <param name="stateSaver">IDictionary containing state of the installation, saved after the installation completes.</param>
		public override void Install(IDictionary stateSaver)
		{
			//Call base installer to actually install
			base.Install(stateSaver);

			//Remove old versions of the TcgClientServices COM component from registry.
			try
			{
				// Runs after base.Install, so a failure here never undoes the install; any
				// exception is swallowed by the empty catch below.
				RegistryKey classes = Registry.ClassesRoot;
				if (classes == null) 
				{
					return;
				}

				// Opened writable because matching CLSID subkeys are deleted from it.
				RegistryKey clsidRoot = classes.OpenSubKey("CLSID", true);
				if (clsidRoot == null) 
				{
					return;
				}

				string[] clsidIds = clsidRoot.GetSubKeyNames();

				//Iterate through all GUIDs looking for any that may have been registered to TcgClientServices in the past.
				foreach (string clsidSubKey in clsidIds)
				{
					// Each key name is a CLSID GUID, so a key's own name rarely matches the prefix
					// test; the CodeBase search of its subtree is what usually finds a match.
					RegistryKey clsidKey = clsidRoot.OpenSubKey(clsidSubKey);

					if (clsidKey != null)
					{
						//We are looking for a subkey that references the TcgClientServices or that contains Wave.TCG.ClientService.
						if (clsidKey.Name.StartsWith("Wave.TCG.ClientService") || ContainsWaveTcgClientServicesClass(clsidKey))
						{
							// The key is closed before its tree is deleted and closed again
							// afterwards; a second Close on a RegistryKey does nothing.
							clsidKey.Close();
							clsidRoot.DeleteSubKeyTree(clsidSubKey);
					
						}

						clsidKey.Close();
					}
				}

				clsidRoot.Close();
			}
			catch (Exception)
			{}
		}

		/// <summary>
		/// Check if given registry key contains a reference to Wave.TCG.ClientServices.dll class.
		/// This is not direct reference to the TcgClientServices class, and will find included references to old versions.
		/// </summary>
		/// <param name="key"><c>RegistryKey</c>, whose tree to search.</param>
		/// <returns><c>True</c>, if the key contains a reference to Wave.TCG.ClientServices.dll class.</returns>
		private static bool ContainsWaveTcgClientServicesClass(RegistryKey key)
		{
			//Check if given key has the CodeBase value that refers to Wave.TCG.ClientServices.dll
			string codebase = key.GetValue("CodeBase") as string;
			// Matches on the file name ending only, so registrations of this assembly from any
			// folder or older build are removed.
			if (codebase != null && codebase.EndsWith("Wave.TCG.ClientServices.dll"))
				return true;
			else if (key.SubKeyCount > 0) //If referenced registry key does not contain the right codebase value, recursively check sub-keys
			{
				// Depth-first search that stops at the first subkey whose tree holds a matching
				// CodeBase; each opened subkey is closed before returning.
				bool containsWaveTcgClientServicesClass = false;
				foreach (string subKey in key.GetSubKeyNames())
				{
					RegistryKey subRegKey = key.OpenSubKey(subKey);
					if (subRegKey != null)
					{
						containsWaveTcgClientServicesClass = ContainsWaveTcgClientServicesClass(subRegKey);

						subRegKey.Close();

						if (containsWaveTcgClientServicesClass)
							return true;
					}
				}
				// Reached only when no subkey matched, so this is always false.
				return containsWaveTcgClientServicesClass;
			}
			else 
				return false;
		}

		public override void Commit(IDictionary stateSaver)
		{
			// Call the default commit installation routine.
			base.Commit(stateSaver);

			//Register for COM.
			RegistrationServices regSrv = new RegistrationServices();
			// SetCodeBase writes the assembly path into the registry, which is the CodeBase value
			// the stale-entry search in Install looks for.
			if (!regSrv.RegisterAssembly(this.GetType().Assembly, AssemblyRegistrationFlags.SetCodeBase))
			{
				throw new InstallException("Failed to Register for COM");
			}

			//Initialize the Event Source
			try
			{
				// Throws if the source already exists or the caller lacks rights; either case is
				// ignored so a reinstall still completes.
				EventLog.CreateEventSource("Wave TCG Client Services", null); 
			}
			catch { }
		}

		public override void Uninstall(System.Collections.IDictionary savedState)
		{
			base.Uninstall(savedState);

			//Remove the Event Source
			try
			{
				// Failure is ignored so uninstall completes even when the source was never
				// created.
				EventLog.DeleteEventSource("Wave TCG Client Services");
			}
			catch{}
		}

	}
}
