// Stand-in for the migration package reader (MigrationPackageGenerator): reads the package XML that
// the migration manager stand-in writes (MigrationManager.CManagerClass.ExportMigrationPackage2).
using System;
using System.Collections;
using System.Security.Cryptography.X509Certificates;
using System.Xml;

namespace MigrationPackageGenerator
{
	public class MigratingKey
	{
		public string FriendlyName { get; internal set; }
		public Guid UUID { get; internal set; }
	}

	public class MigrationPackageReader
	{
		readonly XmlReader reader;
		XmlElement package;

		/// <summary>A reader of the package XML that reader gives; validate is not used here.</summary>
		public MigrationPackageReader(XmlReader reader, bool validate)
		{
			this.reader = reader;
		}

		public void Read()
		{
			XmlDocument document = new XmlDocument();
			document.XmlResolver = null;
			document.Load(reader);
			package = document.DocumentElement;
			MigratingKey = new MigratingKey();
			MigratingKey.FriendlyName = Text("MigratingKey/FriendlyName");
			MigratingKey.UUID = new Guid(Text("MigratingKey/UUID"));
		}

		string Text(string path)
		{
			return package.SelectSingleNode(path).InnerText;
		}

		public MigratingKey MigratingKey { get; private set; }

		/// <summary>"System" or "User".</summary>
		public string StorageType
		{
			get { return Text("MigratingKey/StorageType"); }
		}

		public string KeyAttributesB64
		{
			get { return Text("MigratingKey/KeyAttributes"); }
		}

		public string ApplicationDataB64
		{
			get { return Text("MigratingKey/ApplicationData"); }
		}

		public string MigrationBlobB64
		{
			get { return Text("MigrationBlob"); }
		}

		public byte[] EncryptedXorKey
		{
			get { return Convert.FromBase64String(Text("EncryptedXorKey")); }
		}

		/// <summary>The certificates of the key (X509Certificate) the package carries.</summary>
		public ArrayList GetCertificates()
		{
			ArrayList certificates = new ArrayList();
			foreach (XmlNode certificate in package.SelectNodes("MigratingKey/Certificate"))
				certificates.Add(new X509Certificate(Convert.FromBase64String(certificate.InnerText)));
			return certificates;
		}
	}
}
