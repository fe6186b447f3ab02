// Stand-in for the TPM's key and certificate component (CertKeyManager COM component), PKI side:
// finds keys of the key store of the TCG CSP stand-in by UUID, certifies a key with an identity key
// as TPM_CertifyKey does and builds the key's attestation evidence (SKAE) from that certification.
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using CryptoManagerLib;
using TrustedPlatformManager;

namespace CertKeyManager
{
	public interface CPKIServices
	{
		int GetKeyName(string provider, string keyUuid, ref string keyName, ref int keySpec, ref int flags);
	}

	public class CPKIServicesClass : CPKIServices
	{
		const int CRYPT_MACHINE_KEYSET = 0x20;
		const int NTE_BAD_DATA = unchecked((int)0x80090005);
		const int NTE_BAD_KEYSET = unchecked((int)0x80090016);
		// where TPM_CERTIFY_INFO holds the nonce
		const int NonceOffset = 55;

		/// <summary>The container and key number of the key with this UUID in the store flags names
		/// (CRYPT_MACHINE_KEYSET or the user's).</summary>
		public int GetKeyName(string provider, string keyUuid, ref string keyName, ref int keySpec, ref int flags)
		{
			TpmKey key = Find(keyUuid, flags);
			if (key == null)
				return NTE_BAD_KEYSET;
			keyName = key.Container;
			keySpec = key.Number;
			return 0;
		}

		/// <summary>Signs the TPM_CERTIFY_INFO of key keyUuid (in the store flags names) over the
		/// 20-byte challenge with the machine identity key aikUuid. The response is the certify info
		/// followed by the signature; the challenge ID is the certified key's UUID.</summary>
		public int CertifyTPMKey(string aikUuid, string aikPassword, string keyUuid, string keyPassword, int flags, object challenge,
			out object challengeOut, out object challengeId, out object response)
		{
			challengeOut = challengeId = response = null;
			TpmKey aik = Find(aikUuid, CRYPT_MACHINE_KEYSET);
			TpmKey key = Find(keyUuid, flags);
			byte[] nonce = challenge as byte[];
			if (aik == null || key == null)
				return NTE_BAD_KEYSET;
			if (nonce == null || nonce.Length != 20)
				return NTE_BAD_DATA;

			byte[] modulus;
			using (RSACryptoServiceProvider rsa = key.Open())
				modulus = rsa.ExportParameters(false).Modulus;
			// TPM_CERTIFY_INFO: version 1.1, the key's usage and flags as the store keeps them, no
			// auth data usage, TPM_KEY_PARMS (RSA, schemes, TPM_RSA_KEY_PARMS: length, 2 primes,
			// default exponent), the public key's digest, the nonce, no PCR info
			MemoryStream info = new MemoryStream();
			info.Write(new byte[] { 1, 1, 0, 0 }, 0, 4);
			CryptoMgr2Class.Put(info, int.Parse(key.Values["usage"]), 2);
			CryptoMgr2Class.Put(info, int.Parse(key.Values["flags"]), 4);
			info.WriteByte(0);
			CryptoMgr2Class.Put(info, 1, 4);
			CryptoMgr2Class.Put(info, int.Parse(key.Values["enc"]), 2);
			CryptoMgr2Class.Put(info, int.Parse(key.Values["sig"]), 2);
			CryptoMgr2Class.Put(info, 12, 4);
			CryptoMgr2Class.Put(info, int.Parse(key.Values["length"]), 4);
			CryptoMgr2Class.Put(info, 2, 4);
			CryptoMgr2Class.Put(info, 0, 4);
			using (SHA1 sha1 = SHA1.Create())
				info.Write(sha1.ComputeHash(modulus), 0, 20);
			info.Write(nonce, 0, 20);
			info.WriteByte(0);
			CryptoMgr2Class.Put(info, 0, 4);

			byte[] signature;
			using (RSACryptoServiceProvider rsa = aik.Open())
				signature = rsa.SignData(info.ToArray(), "SHA1");
			info.Write(signature, 0, signature.Length);
			challengeOut = nonce;
			challengeId = new Guid(keyUuid).ToByteArray();
			response = info.ToArray();
			return 0;
		}

		/// <summary>The SKAE of a certification CertifyTPMKey answered, when the identity key of
		/// aikCertificate signed it over this challenge, else null: SubjectKeyAttestationEvidence
		/// { TCG spec version 1.2, [0] { { certify info, signature }, { AIK certificate's issuer,
		/// serial } } }.</summary>
		public object GenerateSKAE(string password, object aikCertificate, object response, object challengeId, object challenge)
		{
			X509Certificate2 certificate = new X509Certificate2((byte[])aikCertificate);
			RSACryptoServiceProvider aik = (RSACryptoServiceProvider)certificate.PublicKey.Key;
			byte[] data = (byte[])response, nonce = (byte[])challenge;
			byte[] info = new byte[data.Length - aik.KeySize / 8], signature = new byte[aik.KeySize / 8];
			Array.Copy(data, info, info.Length);
			Array.Copy(data, info.Length, signature, 0, signature.Length);
			if (!aik.VerifyData(info, "SHA1", signature))
				return null;
			for (int i = 0; i < 20; i++)
				if (info[NonceOffset + i] != nonce[i])
					return null;

			byte[] serial = certificate.GetSerialNumber();
			Array.Reverse(serial);
			return Der(0x30,
				Der(0x30, Der(0x02, new byte[] { 1 }), Der(0x02, new byte[] { 2 })),
				Der(0xA0, Der(0x30,
					Der(0x30, Der(0x04, info), Der(0x03, new byte[] { 0 }, signature)),
					Der(0x30, certificate.IssuerName.RawData, Der(0x02, serial)))));
		}

		/// <summary>A key of the store flags names by its UUID text, or null.</summary>
		static TpmKey Find(string uuid, int flags)
		{
			Guid id;
			TpmKey key = Guid.TryParse(uuid, out id) ? TpmKey.Find(id) : null;
			return key != null && key.Machine == ((flags & CRYPT_MACHINE_KEYSET) != 0) ? key : null;
		}

		/// <summary>A DER element: tag, length, then the parts (shorter than 64 KB).</summary>
		static byte[] Der(int tag, params byte[][] parts)
		{
			MemoryStream body = new MemoryStream();
			foreach (byte[] part in parts)
				body.Write(part, 0, part.Length);
			MemoryStream der = new MemoryStream();
			der.WriteByte((byte)tag);
			if (body.Length >= 0x80)
			{
				der.WriteByte(0x82);
				der.WriteByte((byte)(body.Length >> 8));
			}
			der.WriteByte((byte)body.Length);
			body.WriteTo(der);
			return der.ToArray();
		}
	}
}
