using System;
using System.Runtime.InteropServices;

namespace Wave.TCG.ClientServices
{
	/// <summary>
	/// interface for backing up a key to a KeyData record and restoring it
	/// </summary>
	[Guid("C4E2B7A9-58D1-4F06-A3B8-9F1E6D20C5A4")]
	public interface ITcgMigrationProvider2
	{
		void Backup(String keyName, int keyNumber, out String keyData);
		void Restore(String keyData);
	}
}
