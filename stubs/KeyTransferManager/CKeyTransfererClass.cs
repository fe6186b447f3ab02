// Stand-in for the key transfer manager component (KeyTransferManager COM component) over a local
// archive file (URI): <KeyArchive> holds the archive's own RSA key pair, whose modulus migration
// tickets name (PUBKEYMODULUS), and the packages migrated to it, each under a package ID. A package
// leaves the archive with its XOR key sealed anew for the importing parent key.
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Xml;
using MigrationManager;

namespace KeyTransferManager
{
	public class CKeyTransfererClass
	{
		const int E_PACKAGE_NOT_FOUND = unchecked((int)0x80040202);

		public string URI { get; set; }

		XmlDocument Load()
		{
			XmlDocument archive = new XmlDocument();
			archive.XmlResolver = null;
			if (File.Exists(URI))
				archive.Load(URI);
			else
				archive.LoadXml("<KeyArchive/>");
			return archive;
		}

		void Save(XmlDocument archive)
		{
			Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(URI.Replace('\\', '/'))));
			archive.Save(URI);
		}

		/// <summary>The archive's key pair, made with the archive when first asked for.</summary>
		RSACryptoServiceProvider Key(XmlDocument archive)
		{
			RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(2048);
			XmlNode key = archive.SelectSingleNode("/KeyArchive/RSAKeyValue");
			if (key != null)
				rsa.FromXmlString(key.OuterXml);
			else
			{
				XmlDocumentFragment fragment = archive.CreateDocumentFragment();
				fragment.InnerXml = rsa.ToXmlString(true);
				archive.DocumentElement.AppendChild(fragment);
				Save(archive);
			}
			return rsa;
		}

		/// <summary>The modulus of the archive's key in base 64.</summary>
		public string PUBKEYMODULUS
		{
			get
			{
				using (RSACryptoServiceProvider rsa = Key(Load()))
					return Convert.ToBase64String(rsa.ExportParameters(false).Modulus);
			}
		}

		/// <summary>Lists at most count packages: &lt;MigrationPackageList&gt; with a &lt;package&gt;
		/// (friendlyName, description, pkgID, parentUUID, keyUUID) each.</summary>
		public void QueryMP(int count, out string list)
		{
			XmlDocument packages = new XmlDocument();
			packages.LoadXml("<MigrationPackageList/>");
			foreach (XmlElement entry in Load().SelectNodes("/KeyArchive/package"))
			{
				if (count-- <= 0)
					break;
				XmlElement package = packages.CreateElement("package");
				Add(package, "friendlyName", entry.SelectSingleNode("MigrationPackage/MigratingKey/FriendlyName").InnerText);
				Add(package, "description", entry.SelectSingleNode("MigrationPackage/MigratingKey/Description").InnerText);
				Add(package, "pkgID", entry.GetAttribute("pkgID"));
				Add(package, "parentUUID", entry.SelectSingleNode("MigrationPackage/MigratingKey/ParentUUID").InnerText);
				Add(package, "keyUUID", entry.SelectSingleNode("MigrationPackage/MigratingKey/UUID").InnerText);
				packages.DocumentElement.AppendChild(package);
			}
			list = packages.OuterXml;
		}

		static void Add(XmlElement parent, string name, string text)
		{
			parent.AppendChild(parent.OwnerDocument.CreateElement(name)).InnerText = text;
		}

		/// <summary>Keeps a package under a new package ID.</summary>
		public void UploadMP(string package)
		{
			XmlDocument archive = Load();
			XmlDocument migrationPackage = new XmlDocument();
			migrationPackage.XmlResolver = null;
			migrationPackage.LoadXml(package);
			XmlElement entry = archive.CreateElement("package");
			entry.SetAttribute("pkgID", Guid.NewGuid().ToString());
			entry.AppendChild(archive.ImportNode(migrationPackage.DocumentElement, true));
			archive.DocumentElement.AppendChild(entry);
			Save(archive);
		}

		/// <summary>Hands back a package with its XOR key sealed for pubKey (DER RSAPublicKey in base 64).</summary>
		public void DowloadMP(string pkgID, string user, string password, string domain, string pubKey, string certificate, out string package)
		{
			XmlDocument archive = Load();
			foreach (XmlElement entry in archive.SelectNodes("/KeyArchive/package"))
				if (entry.GetAttribute("pkgID") == pkgID)
				{
					XmlNode xorKey = entry.SelectSingleNode("MigrationPackage/EncryptedXorKey");
					using (RSACryptoServiceProvider rsa = Key(archive))
					using (RSACryptoServiceProvider parent = KeyWrap.FromDer(pubKey))
						xorKey.InnerText = Convert.ToBase64String(parent.Encrypt(rsa.Decrypt(Convert.FromBase64String(xorKey.InnerText), true), true));
					package = entry.FirstChild.OuterXml;
					return;
				}
			throw new COMException("The archive holds no package " + pkgID + ".", E_PACKAGE_NOT_FOUND);
		}
	}
}
