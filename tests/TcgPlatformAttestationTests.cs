/*
 * Tests TcgPlatformAttestation creating an identity key in the inherited container Name and
 * quoting with it. Each quote is verified with the platform RSA provider against the signed bytes
 * the quote returns in tbqData. The error tests first generate an identity-usage key in the same
 * container and slot and write a TPM state with an owner-password hash. They then expect raw
 * COMException codes from GenerateIdentityKey or Quote2.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Wave.TCG.ClientServices;
using Xunit;

namespace Tests
{
	public class TcgPlatformAttestationTests : TpmKeyFile
	{
		byte[] tbqData, composite, versionInfo;

		[Fact]
		public void GeneratesIdentityKeyAndQuotes()
		{
			TcgPlatformAttestation attestation = new TcgPlatformAttestation();
			Assert.Equal(Name, attestation.GenerateIdentityKey("owner", null, Name));
			Assert.True(attestation.IsKeyLoaded());
			Assert.False(attestation.Migratory);

			// The nonce holds the bytes 1 to 20, so its position inside tbqData can be recognised.
			byte[] nonce = Enumerable.Range(1, 20).Select(i => (byte)i).ToArray();
			byte[] quote = attestation.Quote2("owner", nonce, out tbqData, out composite, out versionInfo);
			// TPM_QUOTE_INFO2 holds the nonce after its tag and "QUT2"; the identity key signed it.
			Assert.Equal(nonce, tbqData.Skip(6).Take(20));
			// Opens the identity key through CryptoAPI: provider type 1, container Name, key
			// number 2, the machine store, and an existing key only. It must be 2048 bits and must
			// verify the quote as a SHA-1 signature over tbqData.
			CspParameters identityKey = new CspParameters(1, null, Name);
			identityKey.KeyNumber = 2;
			identityKey.Flags = CspProviderFlags.UseMachineKeyStore | CspProviderFlags.UseExistingKey;
			RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(identityKey);
			Assert.Equal(2048, rsa.KeySize);
			Assert.True(rsa.VerifyData(tbqData, "SHA1", quote));

			// The overload taking a container name works on a fresh instance with no key loaded,
			// and the same key verifies its quote.
			quote = new TcgPlatformAttestation().Quote2("owner", Name, nonce, out tbqData, out composite, out versionInfo);
			Assert.True(rsa.VerifyData(tbqData, "SHA1", quote));
		}

		[Fact]
		public void Quote2ChecksNonceKeyAndName()
		{
			TcgPlatformAttestation attestation = new TcgPlatformAttestation();
			// A 19-byte nonce gives -10051, a 20-byte nonce with no key loaded gives -10053, and
			// an empty container name gives -10051.
			Assert.Equal(-10051, Assert.Throws<COMException>(() => attestation.Quote2("owner", new byte[19], out tbqData, out composite, out versionInfo)).ErrorCode);
			Assert.Equal(-10053, Assert.Throws<COMException>(() => attestation.Quote2("owner", new byte[20], out tbqData, out composite, out versionInfo)).ErrorCode);
			Assert.Equal(-10051, Assert.Throws<COMException>(() => attestation.Quote2("owner", "", new byte[20], out tbqData, out composite, out versionInfo)).ErrorCode);
		}

		[Theory]
		[InlineData(false, "", "wrong", 20, -10032)]
		[InlineData(false, "", "owner", 21, -10051)]
		[InlineData(false, " owned=0", "owner", 20, -10058)]
		[InlineData(true, "", "wrong", 20, -10032)]
		[InlineData(true, "", "owner", 20, unchecked((int)0x8009000F))]
		public void MapsCryptoManagerErrors(bool identity, string state, string password, int nonce, int code)
		{
			// A key of the identity key's container and number; none of these calls signs with it.
			new TcgCryptoServiceProvider2().GenerateKey(Name, null, 512, (int)KeyUsageType.USAGE_KEY_IDENTITY, (int)StorageType.STORAGE_MACHINE, false, false);
			TcgPlatformAttestation attestation = new TcgPlatformAttestation();
			attestation.LoadKey(Name, 2);
			// The stored owner hash is SHA-1 of "owner", so "wrong" gives -10032. The " owned=0"
			// row appends owned=0 after owned=1 and expects -10058.
			Write("owned=1 ownerauth=" + TcgAdministrationTests.Sha1("owner") + state);
			COMException e = identity
				? Assert.Throws<COMException>(() => attestation.GenerateIdentityKey(password, null, Name))
				: Assert.Throws<COMException>(() => attestation.Quote2(password, new byte[nonce], out tbqData, out composite, out versionInfo));
			Assert.Equal(code, e.ErrorCode);
		}
	}
}
