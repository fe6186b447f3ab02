using System;
using System.Runtime.InteropServices;


namespace Wave.TCG.ClientServices
{
	/// <summary>
	/// Managed form of the key parameters the CSP exchanges through PP_TCG_KEYPARAM, plus the key
	/// UUID as a Guid.
	/// </summary>
	internal sealed class TcgKeyParameters
	{
		internal const int UUID_SIZE = 16; // as defined in TpmKeyparms.h

		internal const int DIGEST_SIZE = 20;

		// provider and key parameter ids
		internal const int PP_TCG_KEYPARAM = 257;
		internal const int KP_KEYUUID = 258;

		//internal constants
		//These values are suppposed to be matched with TCS spec and those are values in TCS spec.
		internal const int KEY_ES_NONE=1;
		internal const int	KEY_ES_RSA_PKCSV15 = 2;
		internal const int	KEY_ES_RSA_OAEP = 3;

		internal const int KEY_SS_NONE=1;
		internal const int	KEY_SS_RSA_PKCS1V15_SHA =2;
		internal const int	KEY_SS_RSA_PKCS1V15_DER =3;

		internal const int KEY_STORE_USER=1;
		internal const int KEY_STORE_SYSTEM=2;
		
		//PCP specific structures
		internal RSA_KEY_PARAMS ProvParams;
		internal  Guid uuid;

		
		/// <summary>
		/// The CSP returns the UUID in ABCD byte order. Guid(byte[]) reads its first three fields
		/// little-endian, so bytes 0-3 are reversed and pairs 4-5 and 6-7 are swapped. For example,
		/// 00 11 22 33 becomes 33 22 11 00. The swaps happen in place on rgbKeyUuid, so ProvParams
		/// holds the reordered bytes.
		/// </summary>
		internal TcgKeyParameters(RSA_KEY_PARAMS rkp)
		{
			// convert UUID back
			byte[] temp = new byte[1];
			//Change to _Force ABCD -> abcd	* the byte order of guild should be forced into lo to hi
			//to restore the endian back to ABCD
			temp[0]=rkp.keyParams.rgbKeyUuid[3];
			rkp.keyParams.rgbKeyUuid[3]=rkp.keyParams.rgbKeyUuid[0];
			rkp.keyParams.rgbKeyUuid[0]=temp[0];
			temp[0]=rkp.keyParams.rgbKeyUuid[2];
			rkp.keyParams.rgbKeyUuid[2]=rkp.keyParams.rgbKeyUuid[1];
			rkp.keyParams.rgbKeyUuid[1]=temp[0];
			temp[0]=rkp.keyParams.rgbKeyUuid[4];
			rkp.keyParams.rgbKeyUuid[4]=rkp.keyParams.rgbKeyUuid[5];
			rkp.keyParams.rgbKeyUuid[5]=temp[0];
			temp[0]=rkp.keyParams.rgbKeyUuid[6];
			rkp.keyParams.rgbKeyUuid[6]=rkp.keyParams.rgbKeyUuid[7];
			rkp.keyParams.rgbKeyUuid[7]=temp[0];
			uuid=new Guid(rkp.keyParams.rgbKeyUuid);
			
			ProvParams = rkp;
		}
		
		/// <summary>
		/// Every byte array gets its full fixed size here because the structure is marshalled with
		/// the sizes it expects. A zeroed default leaves those arrays null.
		/// </summary>
		internal TcgKeyParameters() // Empty constructor
		{
			uuid = Guid.Empty;
			ProvParams.hKey= 0;
			ProvParams.hParentKey =0;
			ProvParams.keyParams.ulVersion=0;
			ProvParams.keyParams.pszParentKey = IntPtr.Zero; // pointer to parent key uuid length is SIZE_KEYNAME
			ProvParams.keyParams.keyUsage=0 ; // TCS key usage, always TCS_STORAGE, from TSPint.h
			ProvParams.keyParams.keyFlags = 0; //TCS_KEY_NO_AUTHORIZATION needed for TSS_PS_TYPE_USER, as this means that the application can take over ownnership of the key, by changing the usage flags and such.
			// KEY_ES_NONE and KEY_SS_RSA_PKCS1V15_DER use the TCS numbering given above.
			ProvParams.keyParams.encScheme = KEY_ES_NONE; // PCS_ES_NONE
			ProvParams.keyParams.sigScheme = KEY_SS_RSA_PKCS1V15_DER;
			ProvParams.keyParams.keyLength = 0;
			// KEY_STORE_USER is 1 and KEY_STORE_SYSTEM is 2.
			ProvParams.keyParams.storageType = KEY_STORE_USER; // User store default
			ProvParams.keyParams.rgbParentKeyUuid=new byte[UUID_SIZE];//make the rgbBlob has the proper  size , kind of allocation for RSA_KEY_PARAMS
			ProvParams.keyParams.rgbKeyUuid=new byte[UUID_SIZE];
			// SHA1 digest at creation and at release
			ProvParams.keyParams.rgbDigestAtCreation=new byte[DIGEST_SIZE];
			ProvParams.keyParams.rgbDigestAtRelease=new byte[DIGEST_SIZE];

			ProvParams.keyParams.keyMigrationAuth.rgbSecret=new byte[DIGEST_SIZE];
			ProvParams.keyParams.keyMigrationAuth.secretMode=0;
			ProvParams.keyParams.keyMigrationAuth.ulSecretLength=0;

			ProvParams.keyParams.keyUsageAuth.rgbSecret=new byte[DIGEST_SIZE];
			ProvParams.keyParams.keyUsageAuth.secretMode=0;
			ProvParams.keyParams.keyUsageAuth.ulSecretLength=0;

			ProvParams.keyParams.parentKeyUsageAuth.rgbSecret=new byte[DIGEST_SIZE];
			ProvParams.keyParams.parentKeyUsageAuth.secretMode=0;
			ProvParams.keyParams.parentKeyUsageAuth.ulSecretLength=0;

			ProvParams.keyParams.ulPcrCount=0;
			ProvParams.keyParams.pPcrSelection=0;///number of the PCR
			ProvParams.keyParams.ulKeyParmsLen=0;
			ProvParams.keyParams.rgbKeyParms=0;
		}

		//internal methods
		internal Guid UUID
		{
			get{return uuid;}
		}
	}

}
