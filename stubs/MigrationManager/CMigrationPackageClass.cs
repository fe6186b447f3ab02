// Stand-in for the migration package of the TPM's migration component (MigrationManager COM
// component): an exported package's XML, or the parts of one to import.
namespace MigrationManager
{
	public interface CMigrationPackage
	{
		string XmlBlob { get; }
		string FriendlyName { get; set; }
		string UUID { get; set; }
		STORAGE_TYPE StorageType { get; set; }
		string KeyAttributes { get; set; }
		string ApplicationData { get; set; }
		string Certificate { get; set; }
		string Blob { get; set; }
		string Random { get; set; }
	}

	public class CMigrationPackageClass : CMigrationPackage
	{
		public string XmlBlob { get; internal set; }
		public string FriendlyName { get; set; }
		public string UUID { get; set; }
		public STORAGE_TYPE StorageType { get; set; }
		/// <summary>The key's parameters, key number included: "name=value" lines in base 64.</summary>
		public string KeyAttributes { get; set; }
		public string ApplicationData { get; set; }
		public string Certificate { get; set; }
		/// <summary>The private key XORed with the XOR key, in base 64.</summary>
		public string Blob { get; set; }
		/// <summary>The XOR key sealed for the parent key, in base 64.</summary>
		public string Random { get; set; }
	}
}
