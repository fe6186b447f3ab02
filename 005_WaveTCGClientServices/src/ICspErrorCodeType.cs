namespace Wave.TCG.ClientServices
{
	/// <summary>
	/// Error codes of the cryptographic service provider, as GetLastError reports them.
	/// </summary>
	public enum ICspErrorCodeType : uint
	{
		NTE_BAD_UID		= 0x80090001,
		NTE_BAD_FLAGS	= 0x80090009,
		NTE_EXISTS		= 0x8009000F,
		NTE_BAD_KEYSET	= 0x80090016
	}
}
