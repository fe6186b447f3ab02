/*
 * COM contract for attestation: GenerateIdentityKey makes an identity key, and Quote2 returns a
 * byte array and hands back tbqData, composite and versionInfo through out parameters.
 */
using System;
using System.Runtime.InteropServices;

namespace Wave.TCG.ClientServices
{
	/// <summary>
	/// interface for generating an identity key and quoting the platform's PCRs with it
	/// </summary>
	[Guid("F09DC831-2979-4E72-9973-76C6C62FFEA5")]
	public interface ITcgPlatformAttestation
	{
		string GenerateIdentityKey(string TPMOwnerPassword);
		string GenerateIdentityKey(string TPMOwnerPassword, byte[] CAPubKeyModulus, string keyName);
		byte[] Quote2(string TPMOwnerPassword, byte[] xData, out byte[] tbqData, out byte[] composite, out byte[] versionInfo);
		byte[] Quote2(string TPMOwnerPassword, string keyName, byte[] xData, out byte[] tbqData, out byte[] composite, out byte[] versionInfo);
		/// <summary>
		/// These key members match TcgCryptoServiceProvider's; there keyNumber 1 is the exchange
		/// key and 2 the signature key.
		/// </summary>
		void LoadKey(string keyName, int keyNumber);
		bool IsKeyLoaded();
		Guid UUID { get; }
		string Name { get; }
		int KeyNumber { get; }
		bool Migratory { get; }
	}
}
