// Stand-in for the TPM's key manager (MigrationManager COM component): application data kept for a
// key UUID (<state file>.keys/appdata/<uuid>), and key blobs, a key's parameters with its private
// key sealed by its parent, read from and put back into the TCG CSP stand-in's key store.
using System;
using System.Collections.Generic;
using System.IO;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using TrustedPlatformManager;

namespace MigrationManager
{
	public class CKeyManagerClass
	{
		static string AppDataFile(string uuid)
		{
			return Path.Combine(TpmState.FileName + ".keys", "appdata", new Guid(uuid).ToString("N"));
		}

		/// <summary>The application data put for the key; a key the CSP made has its container name.</summary>
		public string GetApplicationData(string uuid)
		{
			if (File.Exists(AppDataFile(uuid)))
				return File.ReadAllText(AppDataFile(uuid));
			return "<ApplicationData>" + SecurityElement.Escape(TpmKey.Find(new Guid(uuid)).Container) + "</ApplicationData>";
		}

		public void PutApplicationData(string uuid, string data)
		{
			Directory.CreateDirectory(Path.GetDirectoryName(AppDataFile(uuid)));
			File.WriteAllText(AppDataFile(uuid), data);
		}

		/// <summary>The key's blob: "name=value" lines in base 64 with its parameters, container, key
		/// number and its key pair sealed by its parent.</summary>
		public string GetBlobFromTrustedKey(ITrustedKey trustedKey)
		{
			TpmKey key = ((CTrustedKey)trustedKey).Key;
			Dictionary<string, string> values = new Dictionary<string, string>(key.Values);
			values["container"] = key.Container;
			values["number"] = key.Number.ToString();
			using (RSACryptoServiceProvider parent = Parent(trustedKey.ParentUuid))
			using (RSACryptoServiceProvider rsa = key.Open())
				values["private"] = Convert.ToBase64String(KeyWrap.Xor(Encoding.UTF8.GetBytes(rsa.ToXmlString(true)), KeyWrap.BlobXorKey(parent, trustedKey.UUID)));
			return KeyWrap.ToLines(values);
		}

		/// <summary>Puts a key blob back into the key store, under uuid and the parent that sealed it.</summary>
		public void PutBlobToTrustedKey(string uuid, string storageType, string blob, string parentUuid)
		{
			Dictionary<string, string> values = KeyWrap.FromLines(blob);
			TpmKey key = new TpmKey();
			key.Container = values["container"];
			key.Machine = storageType == STORAGE_TYPE.STORAGE_TYPE_SYSTEM.ToString();
			byte[] secret;
			using (RSACryptoServiceProvider parent = Parent(parentUuid))
				secret = KeyWrap.Xor(Convert.FromBase64String(values["private"]), KeyWrap.BlobXorKey(parent, uuid));
			CManagerClass.Store(key, values, uuid, parentUuid, secret);
		}

		static RSACryptoServiceProvider Parent(string uuid)
		{
			return ((CTrustedKey)new TrustedKeyCollection().Find(uuid)).Open();
		}
	}
}
