namespace Wave.TCG.ClientServices
{
	/// <summary>
	/// dwFlags of CryptAcquireContext: open (CRYPT_NONE), create (CRYPT_MSI_KEY_CONTAINER, fails
	/// with NTE_EXISTS when the container exists) or delete a container, in the machine store
	/// with CRYPT_MACHINE_KEYSET.
	/// </summary>
	public enum CryptographicContextFlags
	{
		CRYPT_NONE = 0,
		CRYPT_MSI_KEY_CONTAINER = 0x08,
		CRYPT_DELETEKEYSET = 0x10,
		CRYPT_MACHINE_KEYSET = 0x20
	}
}
