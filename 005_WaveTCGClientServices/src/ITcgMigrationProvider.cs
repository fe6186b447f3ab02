/*
 * COM contract for the migration authority: Migrate and Import each name a key by a loaded
 * TcgCryptoServiceProvider, by a container with key number, or by a UUID, and the
 * MigrationAuthority properties configure the authority.
 */
using System;
using System.Runtime.InteropServices;

namespace Wave.TCG.ClientServices
{
	/// <summary>
	/// interface for key migration to and import from the migration authority (key archive)
	/// </summary>
	[Guid("6A1D6C0E-3F7B-4C52-9E0A-2D85B41C7F93")]
	public interface ITcgMigrationProvider
	{
		void Migrate(TcgCryptoServiceProvider csp);
		void Migrate(string keyName, int keyNumber);
		void Migrate(Guid uuid);
		void Import(string keyName);
		void Import(string keyName, int keyNumber);
		void Import(Guid uuid);
		void ImportWithNewGuid(string keyName);
		void ImportWithNewGuid(string keyName, int keyNumber);
		void ImportFromXml(string xml);
		void QueryAvailableMigrationPackages(out Guid[] UUIDs, int count);
		void QueryAvailableMigrationPackages(out string[] keyNames, int count);
		string MigrationAuthorityUrl { get; set; }
		/// <summary>
		/// Write-only: the certificate can be set but not read back.
		/// </summary>
		byte[] MigrationAuthorityCertificate { set; }
		string MigrationAuthorityCN { get; set; }
	}
}
