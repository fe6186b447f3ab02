// How the migration stand-ins (MigrationManager, KeyTransferManager) seal keys: a secret is XORed
// with a SHA-256 key stream of a 32-byte XOR key; the XOR key is sealed for an RSA public key with
// OAEP, or, in a key blob, derived from the parent key's private key and the key's UUID. Public
// keys travel as DER RSAPublicKey (B64ASN1EncodedPublicKey) or as a bare modulus (exponent 65537).
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace MigrationManager
{
	internal static class KeyWrap
	{
		internal static byte[] NewXorKey()
		{
			byte[] xorKey = new byte[32];
			using (RandomNumberGenerator random = RandomNumberGenerator.Create())
				random.GetBytes(xorKey);
			return xorKey;
		}

		internal static byte[] Xor(byte[] data, byte[] xorKey)
		{
			byte[] result = new byte[data.Length];
			byte[] block = new byte[xorKey.Length + 4];
			xorKey.CopyTo(block, 0);
			using (SHA256 sha256 = SHA256.Create())
				for (int i = 0; i < data.Length; i += 32)
				{
					BitConverter.GetBytes(i / 32).CopyTo(block, xorKey.Length);
					byte[] stream = sha256.ComputeHash(block);
					for (int j = i; j < data.Length && j < i + 32; j++)
						result[j] = (byte)(data[j] ^ stream[j - i]);
				}
			return result;
		}

		/// <summary>The XOR key of a key blob: only the holder of the parent's private key makes it.</summary>
		internal static byte[] BlobXorKey(RSACryptoServiceProvider parent, string uuid)
		{
			using (SHA256 sha256 = SHA256.Create())
			using (HMACSHA256 hmac = new HMACSHA256(sha256.ComputeHash(Encoding.UTF8.GetBytes(parent.ToXmlString(true)))))
				return hmac.ComputeHash(new Guid(uuid).ToByteArray());
		}

		internal static RSACryptoServiceProvider FromParameters(RSAParameters parameters)
		{
			RSACryptoServiceProvider rsa = new RSACryptoServiceProvider();
			rsa.ImportParameters(parameters);
			return rsa;
		}

		internal static RSACryptoServiceProvider FromModulus(string modulus)
		{
			RSAParameters parameters = new RSAParameters();
			parameters.Modulus = Convert.FromBase64String(modulus);
			parameters.Exponent = new byte[] { 1, 0, 1 };
			return FromParameters(parameters);
		}

		internal static RSACryptoServiceProvider FromDer(string der)
		{
			PublicKey key = new PublicKey(new Oid("1.2.840.113549.1.1.1"), new AsnEncodedData(new byte[] { 5, 0 }), new AsnEncodedData(Convert.FromBase64String(der)));
			return FromParameters(((RSA)key.Key).ExportParameters(false));
		}

		internal static string ToDer(RSA rsa)
		{
			RSAParameters parameters = rsa.ExportParameters(false);
			return Convert.ToBase64String(Der(0x30, Concat(Der(2, Unsigned(parameters.Modulus)), Der(2, Unsigned(parameters.Exponent)))));
		}

		static byte[] Unsigned(byte[] value)
		{
			return value[0] < 0x80 ? value : Concat(new byte[1], value);
		}

		static byte[] Der(byte tag, byte[] content)
		{
			MemoryStream der = new MemoryStream();
			der.WriteByte(tag);
			if (content.Length >= 0x100)
			{
				der.WriteByte(0x82);
				der.WriteByte((byte)(content.Length >> 8));
			}
			else if (content.Length >= 0x80)
				der.WriteByte(0x81);
			der.WriteByte((byte)content.Length);
			der.Write(content, 0, content.Length);
			return der.ToArray();
		}

		static byte[] Concat(byte[] first, byte[] second)
		{
			byte[] result = new byte[first.Length + second.Length];
			first.CopyTo(result, 0);
			second.CopyTo(result, first.Length);
			return result;
		}

		/// <summary>"name=value" lines, as the key store keeps a key, in base 64.</summary>
		internal static string ToLines(Dictionary<string, string> values)
		{
			StringBuilder text = new StringBuilder();
			foreach (KeyValuePair<string, string> pair in values)
				text.Append(pair.Key).Append('=').Append(pair.Value).Append('\n');
			return Convert.ToBase64String(Encoding.UTF8.GetBytes(text.ToString()));
		}

		internal static Dictionary<string, string> FromLines(string lines)
		{
			Dictionary<string, string> values = new Dictionary<string, string>();
			foreach (string line in Encoding.UTF8.GetString(Convert.FromBase64String(lines)).Split('\n'))
				if (line.IndexOf('=') > 0)
					values[line.Substring(0, line.IndexOf('='))] = line.Substring(line.IndexOf('=') + 1);
			return values;
		}
	}
}
