/*
 * Tests key generation through the second CSP interface on the owned state set up by TpmKeyFile.
 * GenerateKey picks a key number and signature and encryption schemes from the usage, and writes
 * one text file per key under the .keys folder by store, container and number. Bad parameters are
 * rejected before any container folder appears, and a container created by a failed call is
 * removed. Modulus reads a private field to compare the RSA key pairs of two providers.
 */
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Wave.TCG.ClientServices;
using Xunit;

namespace Tests
{
	public class TcgCryptoServiceProvider2Tests : TpmKeyFile
	{
		/// <summary>
		/// GenerateKey takes usage and store as ints, so the store values are cast once here.
		/// </summary>
		const int User = (int)StorageType.STORAGE_USER, Machine = (int)StorageType.STORAGE_MACHINE;

		[Fact]
		public void GeneratesAndLoadsKey()
		{
			byte[] uuid = { 0x00, 0x11, 0x22, 0x33, 0x44, 0x55, 0x66, 0x77, 0x88, 0x99, 0xaa, 0xbb, 0xcc, 0xdd, 0xee, 0xff };
			TcgCryptoServiceProvider2 csp = new TcgCryptoServiceProvider2();
			csp.GenerateKey(Name, uuid, 2048, (int)KeyUsageType.USAGE_KEY_SIGNING, User, true, false);
			// The CSP's bytes are in the UUID's written order; TcgKeyParameters reorders them for Guid.
			Assert.Equal("00112233-4455-6677-8899-aabbccddeeff", csp.UUID.ToString());
			Assert.True(csp.IsKeyLoaded() && csp.Migratory);

			TcgCryptoServiceProvider loaded = new TcgCryptoServiceProvider();
			// A signing key is stored as key number 2, as OpensExistingContainerAndKeepsIt shows
			// by its second file, so it is loaded by that number.
			loaded.LoadKey(Name, 2);
			Assert.Equal(csp.UUID, loaded.UUID);
			Assert.Equal(Name, loaded.Name);
			Assert.True(loaded.Migratory);
		}

		[Theory]
		[InlineData(KeyUsageType.USAGE_KEY_IDENTITY, 2048, 2, "usage=1", "sig=3")]
		[InlineData(KeyUsageType.USAGE_KEY_STANDARD, 1024, 1, "enc=2", "sig=1")]
		[InlineData(KeyUsageType.USAGE_KEY_BIND, 2048, 1, "usage=3", "enc=3")]
		[InlineData(KeyUsageType.USAGE_KEY_LEGACY, 512, 1, "enc=2", "sig=2")]
		public void UsageGivesKeyNumberAndSchemes(KeyUsageType usage, int size, int number, string line, string other)
		{
			// Each usage fixes the key number and lines in its key file. For example, a standard
			// 1024-bit key lands in machine key 1 with enc=2, sig=1 and length=1024.
			TcgCryptoServiceProvider2 csp = new TcgCryptoServiceProvider2();
			csp.GenerateKey(Name, null, size, (int)usage, Machine, false, false);
			Assert.Equal(number, csp.KeyNumber);
			// Key files hold one key=value entry per line, so whole lines are matched.
			string[] lines = File.ReadAllLines(KeyFile("machine", number));
			Assert.Contains(line, lines);
			Assert.Contains(other, lines);
			Assert.Contains("length=" + size, lines);
		}

		[Theory]
		[InlineData(KeyUsageType.USAGE_KEY_STORAGE, 1024, User)]
		[InlineData((KeyUsageType)99, 2048, User)]
		[InlineData(KeyUsageType.USAGE_KEY_SIGNING, 2048, 3)]
		public void RejectsBadParametersBeforeOpeningContainer(KeyUsageType usage, int size, int storage)
		{
			// A storage usage, an unknown usage value and store 3 each give -10051 before any
			// .keys folder is made.
			COMException e = Assert.Throws<COMException>(() => new TcgCryptoServiceProvider2().GenerateKey(Name, null, size, (int)usage, storage, false, false));
			Assert.Equal(-10051, e.ErrorCode);
			Assert.False(Directory.Exists(Path + ".keys"));
		}

		[Fact]
		public void OpensExistingContainerAndKeepsIt()
		{
			TcgCryptoServiceProvider2 csp = new TcgCryptoServiceProvider2();
			csp.GenerateKey(Name, null, 2048, (int)KeyUsageType.USAGE_KEY_STANDARD, User, false, false);
			// The same container takes a second key under the next number.
			csp.GenerateKey(Name, null, 2048, (int)KeyUsageType.USAGE_KEY_SIGNING, User, false, false);

			// On an existing container, a 1000-bit size gives -10051 and a second signing key
			// gives -10052, yet both earlier key files remain.
			COMException e = Assert.Throws<COMException>(() => csp.GenerateKey(Name, null, 1000, (int)KeyUsageType.USAGE_KEY_SIGNING, User, false, false));
			Assert.Equal(-10051, e.ErrorCode);
			Assert.Equal(-10052, Assert.Throws<COMException>(() => csp.GenerateKey(Name, null, 2048, (int)KeyUsageType.USAGE_KEY_SIGNING, User, false, false)).ErrorCode);
			Assert.True(File.Exists(KeyFile("user", 1)) && File.Exists(KeyFile("user", 2)));
		}

		[Fact]
		public void UserKeyAfterAMachineKeyIsMadeInTheUserStore()
		{
			TcgCryptoServiceProvider2 csp = new TcgCryptoServiceProvider2();
			csp.GenerateKey(Name, null, 1024, (int)KeyUsageType.USAGE_KEY_SIGNING, Machine, false, false);
			// A user container made after a machine key is loaded back by name with the same
			// modulus, so its pair is in the store where LoadKey looks.
			csp.GenerateKey(Name + "u", null, 1024, (int)KeyUsageType.USAGE_KEY_SIGNING, User, false, false);
			byte[] made = Modulus(csp);
			TcgCryptoServiceProvider loaded = new TcgCryptoServiceProvider();
			loaded.LoadKey(Name + "u", 2);
			Assert.Equal(made, Modulus(loaded));
		}

		static byte[] Modulus(TcgCryptoServiceProvider csp)
		{
			// rsaCsp is private, so reflection reads it. ExportParameters(false) returns only the
			// public part, whose modulus identifies the pair.
			FieldInfo rsa = typeof(TcgCryptoServiceProvider).GetField("rsaCsp", BindingFlags.NonPublic | BindingFlags.Instance);
			return ((RSACryptoServiceProvider)rsa.GetValue(csp)).ExportParameters(false).Modulus;
		}

		[Theory]
		[InlineData("owned=1", 1000, -10051)]
		[InlineData("owned=0", 2048, -10030)]
		public void DeletesCreatedContainerWhenGenerationFails(string state, int size, int code)
		{
			// Write replaces the owned state from TpmKeyFile, which drops its ownerauth. A
			// 1000-bit size then gives -10051, and an unowned TPM gives -10030; in both cases the
			// machine container made for the call is gone.
			Write(state);
			COMException e = Assert.Throws<COMException>(() => new TcgCryptoServiceProvider2().GenerateKey(Name, null, size, (int)KeyUsageType.USAGE_KEY_SIGNING, Machine, false, false));
			Assert.Equal(code, e.ErrorCode);
			Assert.False(Directory.Exists(Path + ".keys/machine/" + Name));
		}
	}
}
