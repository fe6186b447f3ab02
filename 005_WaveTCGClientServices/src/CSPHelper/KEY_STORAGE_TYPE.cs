namespace Wave.TCG.CSPHelper
{
	/// <summary>
	/// Key store of the key to certify, numbered as the TCG key parameters' storage types.
	/// </summary>
	public enum KEY_STORAGE_TYPE
	{
		SYSTEM = 2,
		USER = 1
	}
}
