using System;
using System.Runtime.InteropServices;

namespace Wave.TCG.ClientServices
{
	/// <summary>
	/// interface for TSS details, enabling the TPM and the TPM commands not implemented yet
	/// </summary>
	[Guid("8F66F63D-E9DC-4498-AB5D-CE1EBC827CFB")]
	public interface ITcgAdministration3
	{
		String TssManufacturer { get; }
		String TssVersion { get; }
		String XmlOwnerInfo { get; }
		void EnableTPM(String ownerPassword, Boolean bEnable);
		void ClearOwnership(String ownerPassword);
		void GetCapability(long capibility, long subCapibility, byte[] capValue);
		void SetCapability(long capibility, long subCapibility, byte[] capValue);
		void FullSelfTest(out byte[] rgbTestResult);
		void ResetLockValue(String ownerPassword);
		void CreateEndorsementKey(String ownerPassword, byte[] xData, out byte[] checksum, out TcgCryptoServiceProvider hEKey);
	}
}
