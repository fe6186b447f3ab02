// Stand-in for the file-encryption certificate component (EfsCOM): tells whether the current user
// holds a certificate for encrypting files, looked up in the user's own certificate store.
using System.Security.Cryptography.X509Certificates;

namespace EfsCOM
{
	public class EfsCertClass
	{
		/// <summary>Enhanced key usage of a file-encryption certificate.</summary>
		public const string EFS_KEY_USAGE = "1.3.6.1.4.1.311.10.3.4";

		/// <summary>True when the user's personal store holds a certificate with that key usage.</summary>
		public bool Exists()
		{
			X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
			store.Open(OpenFlags.ReadOnly);
			try
			{
				foreach (X509Certificate2 cert in store.Certificates)
					foreach (X509Extension extension in cert.Extensions)
					{
						X509EnhancedKeyUsageExtension usage = extension as X509EnhancedKeyUsageExtension;
						if (usage != null && usage.EnhancedKeyUsages[EFS_KEY_USAGE] != null)
							return true;
					}
				return false;
			}
			finally
			{
				store.Close();
			}
		}
	}
}
