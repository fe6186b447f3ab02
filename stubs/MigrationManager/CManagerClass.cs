// Stand-in for the TPM's migration manager (MigrationManager COM component), device side: the
// trusted keys of the TPM stand-in, migration tickets for authorized migration keys, export of a
// migratable key to the package XML that MigrationPackageGenerator.MigrationPackageReader reads,
// and import of a package under a parent key into the TCG CSP stand-in's key store.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml;
using TrustedPlatformManager;

namespace MigrationManager
{
	public enum MIGRATION_KEY_TYPE
	{
		MIGRATION_KEY_TYPE_MODULUS = 1,
		MIGRATION_KEY_TYPE_X509_CERT = 2
	}

	public enum MigrationKeyType
	{
		ktPublicModulus = (int)MIGRATION_KEY_TYPE.MIGRATION_KEY_TYPE_MODULUS,
		ktX509Cert = (int)MIGRATION_KEY_TYPE.MIGRATION_KEY_TYPE_X509_CERT
	}

	public class CManagerClass
	{
		const int E_NO_TICKET = unchecked((int)0x80040301);
		const int E_NOT_MIGRATABLE = unchecked((int)0x8004030A);
		const int E_UUID_REGISTERED = unchecked((int)0x8004030C);
		const int E_KEY_EXISTS = unchecked((int)0x8004030D);

		readonly List<CMigrationTicket> tickets = new List<CMigrationTicket>();
		CMigrationTicket ticket;

		public string OwnerPassword { get; set; }

		public ITrustedKeyCollection GetTrustedKeyCollection()
		{
			return new TrustedKeyCollection();
		}

		public IMigrationTicketCollection GetMigrationTicketCollection()
		{
			return new MigrationTicketCollection(tickets);
		}

		/// <summary>Authorizes a migration key, a modulus or an X.509 certificate in base 64, of the
		/// migration authority at url.</summary>
		public void SetMigrationKeyWithURL(MIGRATION_KEY_TYPE type, string key, string url)
		{
			RSA rsa = type == MIGRATION_KEY_TYPE.MIGRATION_KEY_TYPE_X509_CERT ?
				(RSA)new X509Certificate2(Convert.FromBase64String(key)).PublicKey.Key : KeyWrap.FromModulus(key);
			tickets.Add(new CMigrationTicket(rsa.ExportParameters(false)));
		}

		public void SetMigrationTicket(IMigrationTicket ticket)
		{
			this.ticket = (CMigrationTicket)ticket;
		}

		/// <summary>Exports a migratable key for the migration key of the ticket set; name describes
		/// the package.</summary>
		public CMigrationPackage ExportMigrationPackage2(ITrustedKey key, string name, int flags)
		{
			TpmKey tpmKey = ((CTrustedKey)key).Key;
			if (ticket == null)
				throw new COMException("No migration ticket is set.", E_NO_TICKET);
			if (tpmKey == null || (int.Parse(tpmKey.Values["flags"]) & 2) == 0)
				throw new COMException("The key is not migratable.", E_NOT_MIGRATABLE);
			Dictionary<string, string> attributes = new Dictionary<string, string>(tpmKey.Values);
			attributes["number"] = tpmKey.Number.ToString();
			byte[] xorKey = KeyWrap.NewXorKey();
			StringWriter xml = new StringWriter();
			using (XmlTextWriter writer = new XmlTextWriter(xml))
			using (RSACryptoServiceProvider authority = KeyWrap.FromParameters(ticket.Key))
			using (RSACryptoServiceProvider rsa = tpmKey.Open())
			{
				writer.WriteStartElement("MigrationPackage");
				writer.WriteStartElement("MigratingKey");
				writer.WriteElementString("FriendlyName", tpmKey.Container);
				writer.WriteElementString("Description", name);
				writer.WriteElementString("UUID", key.UUID);
				writer.WriteElementString("ParentUUID", key.ParentUuid);
				writer.WriteElementString("StorageType", tpmKey.Machine ? "System" : "User");
				writer.WriteElementString("KeyAttributes", KeyWrap.ToLines(attributes));
				writer.WriteElementString("ApplicationData", Convert.ToBase64String(Encoding.UTF8.GetBytes(new CKeyManagerClass().GetApplicationData(key.UUID))));
				writer.WriteEndElement();
				writer.WriteElementString("MigrationBlob", Convert.ToBase64String(KeyWrap.Xor(Encoding.UTF8.GetBytes(rsa.ToXmlString(true)), xorKey)));
				writer.WriteElementString("EncryptedXorKey", Convert.ToBase64String(authority.Encrypt(xorKey, true)));
				writer.WriteEndElement();
			}
			CMigrationPackageClass package = new CMigrationPackageClass();
			package.XmlBlob = xml.ToString();
			return package;
		}

		public void ImportMigrationPackage(ITrustedKey parentKey, CMigrationPackage package)
		{
			Import(parentKey, package, package.UUID);
		}

		public void ImportMigrationPackageMakeNewUUID(ITrustedKey parentKey, CMigrationPackage package)
		{
			Import(parentKey, package, Guid.NewGuid().ToString());
		}

		/// <summary>Makes the package's key under the parent key its XOR key is sealed for.</summary>
		static void Import(ITrustedKey parentKey, CMigrationPackage package, string uuid)
		{
			TpmKey key = new TpmKey();
			key.Container = package.FriendlyName;
			key.Machine = package.StorageType == STORAGE_TYPE.STORAGE_TYPE_SYSTEM;
			byte[] secret;
			using (RSACryptoServiceProvider parent = ((CTrustedKey)parentKey).Open())
				secret = KeyWrap.Xor(Convert.FromBase64String(package.Blob), parent.Decrypt(Convert.FromBase64String(package.Random), true));
			Store(key, KeyWrap.FromLines(package.KeyAttributes), uuid, parentKey.UUID, secret);
			if (!string.IsNullOrEmpty(package.ApplicationData))
				new CKeyManagerClass().PutApplicationData(uuid, Encoding.UTF8.GetString(Convert.FromBase64String(package.ApplicationData)));
		}

		/// <summary>Writes a key with these parameters (its key number among them) and its key pair
		/// (secret, the pair's XML) into the key store.</summary>
		internal static void Store(TpmKey key, Dictionary<string, string> values, string uuid, string parentUuid, byte[] secret)
		{
			key.Number = int.Parse(values["number"]);
			foreach (string name in new string[] { "usage", "flags", "enc", "sig", "length" })
				key.Values[name] = values[name];
			key.Values["storage"] = key.Machine ? "2" : "1";
			key.Values["uuid"] = new Guid(uuid).ToString("N");
			key.Values["parent"] = new Guid(parentUuid).ToString("N");
			if (TpmKey.Find(new Guid(uuid)) != null)
				throw new COMException("A key with this UUID is registered.", E_UUID_REGISTERED);
			if (key.Exists)
				throw new COMException("The container holds a key of this number.", E_KEY_EXISTS);
			key.Save();
			using (RSACryptoServiceProvider rsa = key.Open())
			{
				rsa.FromXmlString(Encoding.UTF8.GetString(secret));
				rsa.PersistKeyInCsp = true;
			}
		}
	}
}
