// Stand-in for the document vault product's control (Wave.VaultInterface): a small working vault
// store. Each vault is a folder under the user's local application data with a drive letter of its
// own; the product counts as installed while the HKLM key INSTALLED_KEY exists, and without it the
// constructor throws, as creating the product's control does when the product is missing.
using System;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace Wave.VaultInterface
{
	public class VaultControlClass
	{
		/// <summary>HKLM key whose presence marks the product installed.</summary>
		public const string INSTALLED_KEY = @"SOFTWARE\Fabrikam Software\Document Vault";

		/// <summary>HKCU key with one subkey per vault, named by its drive letter: "Path" (string) and
		/// "Open" (DWORD, 1 once the user has logged on to the vault).</summary>
		public const string VAULTS_KEY = @"SOFTWARE\Fabrikam Software\Document Vault\Vaults";

		/// <summary>Folder holding the vaults; the archives are kept in its "Archive" subfolder.</summary>
		public static readonly string VaultFolder = Path.Combine(
			Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
			"Fabrikam Software", "Document Vault");

		private IntPtr[] listed = new IntPtr[0];

		public VaultControlClass()
		{
			using (RegistryKey key = Registry.LocalMachine.OpenSubKey(INSTALLED_KEY))
				if (key == null)
					throw new COMException("Class not registered", unchecked((int)0x80040154));
		}

		/// <summary>Creates a vault, not yet logged on, on the first free drive letter from E; its name
		/// is its full path, written with backslashes as the product writes paths.</summary>
		public bool CreateVault(out string name, out string drive, out int state)
		{
			name = drive = null;
			state = 0;
			string[] drives = Drives();
			for (char letter = 'E'; letter <= 'Z'; letter++)
			{
				if (Array.IndexOf(drives, letter.ToString()) >= 0)
					continue;
				int n = 1;
				while (Directory.Exists(Path.Combine(VaultFolder, "Vault" + n)))
					n++;
				string path = Path.Combine(VaultFolder, "Vault" + n);
				Directory.CreateDirectory(path);
				using (RegistryKey vault = Registry.CurrentUser.CreateSubKey(VAULTS_KEY + "\\" + letter))
				{
					vault.SetValue("Path", path);
					vault.SetValue("Open", 0);
				}
				name = path.Replace(Path.DirectorySeparatorChar, '\\');
				drive = letter.ToString();
				return true;
			}
			return false;
		}

		public bool IsVaultOpen(string drive)
		{
			using (RegistryKey vault = OpenVault(drive, false))
				return vault != null && (int)vault.GetValue("Open", 0) == 1;
		}

		/// <summary>The product asks for the user's vault credentials here; the stand-in logs on.</summary>
		public bool LogonVault(string drive)
		{
			using (RegistryKey vault = OpenVault(drive, true))
			{
				if (vault == null)
					return false;
				vault.SetValue("Open", 1);
				return true;
			}
		}

		public bool GetNumberOfVaults(out int count)
		{
			count = Drives().Length;
			return true;
		}

		/// <summary>Gives a long[] of the addresses of one VAULTINFO record per vault, in drive letter
		/// order; the records stay valid until the next call.</summary>
		public bool ListVaults(out object list)
		{
			foreach (IntPtr record in listed)
			{
				Marshal.DestroyStructure(record, typeof(VAULTINFO));
				Marshal.FreeHGlobal(record);
			}
			string[] drives = Drives();
			listed = new IntPtr[drives.Length];
			long[] addresses = new long[drives.Length];
			for (int i = 0; i < drives.Length; i++)
			{
				VAULTINFO info = new VAULTINFO();
				info.nState = IsVaultOpen(drives[i]) ? 1 : 0;
				info.bstrDriverLetter = drives[i];
				info.bstrVaultName = Path.GetFileName(VaultPath(drives[i]));
				listed[i] = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(VAULTINFO)));
				Marshal.StructureToPtr(info, listed[i], false);
				addresses[i] = listed[i].ToInt64();
			}
			list = addresses;
			return true;
		}

		/// <summary>Copies the vault's files to its archive, replacing an earlier archive.</summary>
		public bool Archive(string drive)
		{
			string path = VaultPath(drive);
			if (path == null)
				return false;
			Copy(path, ArchivePath(path));
			return true;
		}

		/// <summary>Brings the vault back to its archived files; with no drive letter, every vault
		/// that has an archive. False when nothing was restored.</summary>
		public bool Restore(string drive)
		{
			bool restored = false;
			foreach (string letter in string.IsNullOrEmpty(drive) ? Drives() : new string[] { drive })
			{
				string path = VaultPath(letter);
				if (path != null && Directory.Exists(ArchivePath(path)))
				{
					Copy(ArchivePath(path), path);
					restored = true;
				}
			}
			return restored;
		}

		/// <summary>The drive letters of the vaults, upper case (the registry gives key names in lower
		/// case), sorted.</summary>
		private static string[] Drives()
		{
			using (RegistryKey vaults = Registry.CurrentUser.OpenSubKey(VAULTS_KEY))
			{
				string[] drives = vaults == null ? new string[0] : vaults.GetSubKeyNames();
				for (int i = 0; i < drives.Length; i++)
					drives[i] = drives[i].ToUpperInvariant();
				Array.Sort(drives);
				return drives;
			}
		}

		private static RegistryKey OpenVault(string drive, bool writable)
		{
			if (string.IsNullOrEmpty(drive))
				return null;
			return Registry.CurrentUser.OpenSubKey(VAULTS_KEY + "\\" + drive, writable);
		}

		private static string VaultPath(string drive)
		{
			using (RegistryKey vault = OpenVault(drive, false))
				return vault == null ? null : (string)vault.GetValue("Path");
		}

		private static string ArchivePath(string path)
		{
			return Path.Combine(VaultFolder, "Archive", Path.GetFileName(path));
		}

		private static void Copy(string from, string to)
		{
			if (Directory.Exists(to))
				Directory.Delete(to, true);
			Directory.CreateDirectory(to);
			foreach (string dir in Directory.GetDirectories(from, "*", SearchOption.AllDirectories))
				Directory.CreateDirectory(to + dir.Substring(from.Length));
			foreach (string file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
				File.Copy(file, to + file.Substring(from.Length));
		}
	}
}
