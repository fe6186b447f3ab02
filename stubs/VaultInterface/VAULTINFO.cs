// Stand-in for the document vault product's vault record (Wave.VaultInterface): the state, drive
// letter and name of one vault, laid out as the product hands it over in unmanaged memory.
using System.Runtime.InteropServices;

namespace Wave.VaultInterface
{
	[StructLayout(LayoutKind.Sequential)]
	public struct VAULTINFO
	{
		public int nState;
		[MarshalAs(UnmanagedType.BStr)]
		public string bstrDriverLetter;
		[MarshalAs(UnmanagedType.BStr)]
		public string bstrVaultName;
	}
}
