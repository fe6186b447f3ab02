// Stand-in for the trusted keys of the TPM's migration component (MigrationManager COM component):
// the SRK of an owned TPM stand-in, UUID 00000000-0000-0000-0000-000000000001, whose key pair is
// kept beside the key store (<state file>.keys/srk), and the keys of the TCG CSP stand-in's key
// store (TpmKey). UUIDs are written upper case.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using TrustedPlatformManager;

namespace MigrationManager
{
	public enum STORAGE_TYPE
	{
		STORAGE_TYPE_SYSTEM,
		STORAGE_TYPE_USER,
		STORAGE_TYPE_APPLICATION
	}

	public interface ITrustedKey
	{
		string UUID { get; }
		string ParentUuid { get; }
		string ContainerName { get; }
		STORAGE_TYPE StorageType { get; }
		string B64ASN1EncodedPublicKey { get; }
		string MigratePassword { get; set; }
	}

	public class CTrustedKey : ITrustedKey
	{
		const string SrkUuid = "00000000-0000-0000-0000-000000000001";

		/// <summary>The key in the key store; null for the SRK.</summary>
		internal readonly TpmKey Key;

		internal CTrustedKey(TpmKey key)
		{
			Key = key;
		}

		public string UUID
		{
			get { return Key == null ? SrkUuid : new Guid(Key.Values["uuid"]).ToString().ToUpper(); }
		}

		public string ParentUuid
		{
			get { return Key == null ? "" : new Guid(Key.Values["parent"]).ToString().ToUpper(); }
		}

		public string ContainerName
		{
			get { return Key == null ? "" : Key.Container; }
		}

		public STORAGE_TYPE StorageType
		{
			get { return Key == null || Key.Machine ? STORAGE_TYPE.STORAGE_TYPE_SYSTEM : STORAGE_TYPE.STORAGE_TYPE_USER; }
		}

		/// <summary>The public key as DER RSAPublicKey, in base 64.</summary>
		public string B64ASN1EncodedPublicKey
		{
			get
			{
				using (RSACryptoServiceProvider rsa = Open())
					return KeyWrap.ToDer(rsa);
			}
		}

		public string MigratePassword { get; set; }

		/// <summary>The key pair; the SRK's is made when first used.</summary>
		internal RSACryptoServiceProvider Open()
		{
			if (Key != null)
				return Key.Open();
			string file = Path.Combine(TpmState.FileName + ".keys", "srk");
			RSACryptoServiceProvider srk = new RSACryptoServiceProvider(2048);
			if (File.Exists(file))
				srk.FromXmlString(File.ReadAllText(file));
			else
			{
				Directory.CreateDirectory(Path.GetDirectoryName(file));
				File.WriteAllText(file, srk.ToXmlString(true));
			}
			return srk;
		}
	}

	public interface ITrustedKeyCollection
	{
		int Count { get; }
		ITrustedKeyEnum Enum();
		ITrustedKey Find(string uuid);
		void Remove(ITrustedKey key);
	}

	public interface ITrustedKeyEnum
	{
		object Next();
	}

	/// <summary>The SRK of an owned TPM, then the keys of the key store.</summary>
	internal class TrustedKeyCollection : ITrustedKeyCollection
	{
		readonly List<CTrustedKey> keys = new List<CTrustedKey>();

		internal TrustedKeyCollection()
		{
			if (TpmState.Load().Is("owned"))
				keys.Add(new CTrustedKey(null));
			foreach (TpmKey key in TpmKey.All())
				keys.Add(new CTrustedKey(key));
		}

		public int Count
		{
			get { return keys.Count; }
		}

		public ITrustedKeyEnum Enum()
		{
			return new ItemEnum(keys);
		}

		/// <summary>The key with this UUID, in any case; null when there is none.</summary>
		public ITrustedKey Find(string uuid)
		{
			foreach (CTrustedKey key in keys)
				if (string.Equals(key.UUID, uuid, StringComparison.OrdinalIgnoreCase))
					return key;
			return null;
		}

		public void Remove(ITrustedKey key)
		{
			((CTrustedKey)key).Key.Delete();
			keys.Remove((CTrustedKey)key);
		}
	}

	/// <summary>Hands out a collection's items one by one, then null.</summary>
	internal class ItemEnum : ITrustedKeyEnum, IMigrationTicketEnum
	{
		readonly IEnumerator items;

		internal ItemEnum(IEnumerable items)
		{
			this.items = items.GetEnumerator();
		}

		public object Next()
		{
			return items.MoveNext() ? items.Current : null;
		}
	}
}
