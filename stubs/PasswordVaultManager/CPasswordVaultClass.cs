// Stand-in for the password vault product's COM component (Interop.PasswordVaultManager): a small
// working vault kept in one file under the user's local application data. Codes as PasswordVault.cs
// reads them: IsVaultPresent 1/0, CreateVault 0 on success, ChangeMasterPassword and RemoveVault 0/1.
using System;
using System.IO;

namespace Interop.PasswordVaultManager
{
	public class CPasswordVaultClass
	{
		internal static readonly string VaultFile = Path.Combine(
			Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
			"Fabrikam Software", "Password Vault", "vault.dat");

		public int IsVaultPresent()
		{
			return File.Exists(VaultFile) ? 1 : 0;
		}

		/// <summary>Creates an empty vault; 1 when one is already there.</summary>
		public int CreateVault()
		{
			if (File.Exists(VaultFile))
				return 1;
			Directory.CreateDirectory(Path.GetDirectoryName(VaultFile));
			File.WriteAllText(VaultFile, "created " + DateTime.UtcNow.ToString("o") + Environment.NewLine);
			return 0;
		}

		/// <summary>The product asks for the new master password in its own window; here the change
		/// is recorded in the vault. 1 when there is no vault.</summary>
		public int ChangeMasterPassword()
		{
			if (!File.Exists(VaultFile))
				return 1;
			File.AppendAllText(VaultFile, "master password changed " + DateTime.UtcNow.ToString("o") + Environment.NewLine);
			return 0;
		}

		/// <summary>Removes the vault with all stored passwords; 1 when there is none.</summary>
		public int RemoveVault()
		{
			if (!File.Exists(VaultFile))
				return 1;
			File.Delete(VaultFile);
			return 0;
		}
	}
}
