namespace Wave.TCG.ClientServices
{
	/// <summary>
	/// Encryption scheme of a TCG key, numbered as TcgKeyParameters' KEY_ES_* (TCS spec).
	/// </summary>
	public enum EncryptionScheme
	{
		ES_NONE = TcgKeyParameters.KEY_ES_NONE,
		ES_RSAESPKCSv15 = TcgKeyParameters.KEY_ES_RSA_PKCSV15,
		ES_RSAESOAEP_SHA1_MGF1 = TcgKeyParameters.KEY_ES_RSA_OAEP
	}
}
