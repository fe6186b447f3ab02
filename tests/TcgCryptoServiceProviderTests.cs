/*
 * Defines TpmKeyFile, which extends TpmFile with an owned state whose owner password is "owner"
 * and a unique container name, and uses it to test LoadKey failures. Its Dispose also deletes the
 * RSA provider's machine key pair kept under that name before the base cleanup.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Wave.TCG.ClientServices;
using Xunit;

namespace Tests
{
	/// <summary>An owned TPM stand-in (owner password "owner") and a container name of its own; the
	/// RSA provider's machine key pair of that container is removed on Dispose.</summary>
	public class TpmKeyFile : TpmFile
	{
		/// <summary>
		/// A new GUID per instance keeps the containers of different tests apart.
		/// </summary>
		public readonly string Name = "test-" + Guid.NewGuid();

		public TpmKeyFile()
		{
			Write("owned=1 ownerauth=" + TcgAdministrationTests.Sha1("owner"));
		}

		public string KeyFile(string store, int number)
		{
			return System.IO.Path.Combine(Path + ".keys", store, Name, number.ToString());
		}

		public override void Dispose()
		{
			// Provider type 1 (PROV_RSA_FULL) with key number 2 and UseExistingKey opens the pair
			// only if it exists. Otherwise the constructor throws, and the catch skips the
			// deletion.
			CspParameters machineKey = new CspParameters(1, null, Name);
			machineKey.KeyNumber = 2;
			machineKey.Flags = CspProviderFlags.UseMachineKeyStore | CspProviderFlags.UseExistingKey;
			try
			{
				RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(machineKey);
				// With PersistKeyInCsp false, Clear deletes the key pair from the store instead of
				// only releasing it.
				rsa.PersistKeyInCsp = false;
				rsa.Clear();
			}
			catch (CryptographicException)
			{
			}
			base.Dispose();
		}
	}

	public class TcgCryptoServiceProviderTests : TpmKeyFile
	{
		[Fact]
		public void LoadKeyFailsWithoutContainerOrKey()
		{
			TcgCryptoServiceProvider csp = new TcgCryptoServiceProvider();
			// With no container, LoadKey gives -10050. Once a standard key exists as number 1,
			// asking for number 2 throws CryptographicException and leaves nothing loaded.
			Assert.Equal(-10050, Assert.Throws<COMException>(() => csp.LoadKey(Name, 1)).ErrorCode);

			new TcgCryptoServiceProvider2().GenerateKey(Name, null, 1024, (int)KeyUsageType.USAGE_KEY_STANDARD, (int)StorageType.STORAGE_USER, false, false);
			Assert.Throws<CryptographicException>(() => csp.LoadKey(Name, 2));
			Assert.False(csp.IsKeyLoaded());
		}
	}
}
