/*
 * COM contract for identity keys: CreateAIK and CreateAIKEx make an AIK and return its Privacy CA
 * certificate in Base64, DeleteAIK finds it again by that certificate's serial number and issuer,
 * and the CertifyAndGenerateSKAE methods certify another key with an AIK and return the SKAE in
 * Base64. Each reports its result as an int.
 */
using System;
using System.Runtime.InteropServices;

namespace Wave.TCG.ClientServices
{
	/// <summary>
	/// interface for creating and deleting identity keys (AIKs) with their Privacy CA certificates
	/// and for certifying keys with them (SKAE)
	/// </summary>
	[Guid("75942A50-8A59-4B8B-965C-77A82F0D8E83")]
	public interface ITcgGSKS
	{
		int CreateAIK(String TPMOwnerAuth, String AIKName, String AIKLabel, out String AIKCertificateB64);
		int CreateAIKEx(String TPMOwnerAuth, String AIKName, String AIKLabel, String AIKPassword, out String AIKCertificateB64);
		int DeleteAIK(String CertificateSerial, String CertificateIssuer);
		/// <summary>
		/// Nonce is typed object so COM clients can pass it as a VARIANT.
		/// </summary>
		int CertifyAndGenerateSKAE(String AIKUUID, String AIKPassword, String KeyUUID, String KeyPassword, int KeyType, object Nonce, out String SKAEB64);
		int CertifyAndGenerateSKAECAPI(String AIKUUID, String AIKContainerName, String AIKPassword, String ProviderName, String KeyUUID, String KeyContainerName, String KeyPassword, int KeySpec, int KeyType, object Nonce, out String SKAEB64);
		int CertifyAndGenerateSKAECNG(String AIKUUID, String AIKName, String AIKPassword, String ProviderName, String KeyUUID, String KeyName, String KeyPassword, int KeySpec, int KeyType, object Nonce, out String SKAEB64);
		int CertifyAndGenerateSKAEVSC(String AIKUUID, String AIKContainerName, String AIKPassword, String KeyUUID, String KeyName, String KeyPassword, int KeySpec, object Nonce, out String SKAEB64);
	}
}
