using System;
using System.Runtime.InteropServices;

namespace Wave.TCG.ClientServices
{
	/// <summary>
	/// interface for TPM administration: TPM status, ownership and archive
	/// </summary>
	[Guid("BEF3DFF2-E0EB-4E77-8E36-7D27885D4920")]
	public interface ITcgAdministration
	{
		bool TpmActivated { get; }
		bool TpmEnabled { get; }
		bool TpmOwned { get; }
		string TpmManufacturer { get; }
		string TpmVersion { get; }
		void TakeOwnership(String ownerpasswd);
		void ChangeOwnership(String old_pwd, String new_pwd);
		byte[] BackupTpm();
		bool RestoreTpm(byte[] archive);
	}
}
