namespace Wave.TCG.ClientServices
{
	/// <summary>
	/// Key store of a TCG key, as TcgKeyParameters' KEY_STORE_*.
	/// </summary>
	public enum StorageType
	{
		STORAGE_USER = TcgKeyParameters.KEY_STORE_USER,
		STORAGE_MACHINE = TcgKeyParameters.KEY_STORE_SYSTEM
	}
}
