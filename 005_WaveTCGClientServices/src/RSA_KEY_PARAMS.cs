/*
 * Marshalled images of the CSP's key parameter structures: Sequential layout keeps the declared
 * field order, and each ByValArray is embedded inline at its SizeConst length, so TCG_KEY_PARAMS
 * carries its UUIDs, digests and three nested TCG_AUTH blocks inside the struct itself.
 */
using System;
using System.Runtime.InteropServices;

namespace Wave.TCG.ClientServices
{
	/// <summary>
	/// TCG key parameters of a container's key, exchanged with the CSP through PP_TCG_KEYPARAM.
	/// Field order and array sizes are the CSP's; TcgKeyParameters fills them.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	internal struct RSA_KEY_PARAMS
	{
		public int hKey;
		public int hParentKey;
		public TCG_KEY_PARAMS keyParams;
	}

	[StructLayout(LayoutKind.Sequential)]
	internal struct TCG_KEY_PARAMS
	{
		public int ulVersion;
		/// <summary>
		/// IntPtr is 4 bytes in a 32-bit process and 8 in a 64-bit one, so the offsets of all later
		/// fields depend on bitness.
		/// </summary>
		public IntPtr pszParentKey;
		public int keyUsage;
		/// <summary>
		/// TcgCryptoServiceProvider.Migratory tests bit 0x2 here: keyFlags 0x3 reads as migratable,
		/// 0x1 does not.
		/// </summary>
		public int keyFlags;
		public int encScheme;
		public int sigScheme;
		public int keyLength;
		public int storageType;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = TcgKeyParameters.UUID_SIZE)]
		public byte[] rgbParentKeyUuid;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = TcgKeyParameters.UUID_SIZE)]
		public byte[] rgbKeyUuid;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = TcgKeyParameters.DIGEST_SIZE)]
		public byte[] rgbDigestAtCreation;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = TcgKeyParameters.DIGEST_SIZE)]
		public byte[] rgbDigestAtRelease;
		public TCG_AUTH keyMigrationAuth;
		public TCG_AUTH keyUsageAuth;
		public TCG_AUTH parentKeyUsageAuth;
		public int ulPcrCount;
		public int pPcrSelection;
		public int ulKeyParmsLen;
		public int rgbKeyParms;
	}

	[StructLayout(LayoutKind.Sequential)]
	internal struct TCG_AUTH
	{
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = TcgKeyParameters.DIGEST_SIZE)]
		public byte[] rgbSecret;
		public int secretMode;
		public int ulSecretLength;
	}
}
