namespace Wave.TCG.ClientServices
{
	/// <summary>
	/// Usage of a key made by TcgCryptoServiceProvider2.GenerateKey, as the caller passes it.
	/// </summary>
	public enum KeyUsageType
	{
		USAGE_KEY_STANDARD = 0,
		USAGE_KEY_SIGNING,
		USAGE_KEY_STORAGE,
		USAGE_KEY_BIND,
		USAGE_KEY_IDENTITY,
		USAGE_KEY_LEGACY
	}
}
