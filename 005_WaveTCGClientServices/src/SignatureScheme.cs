namespace Wave.TCG.ClientServices
{
	/// <summary>
	/// Signature scheme of a TCG key, numbered as TcgKeyParameters' KEY_SS_* (TCS spec).
	/// </summary>
	public enum SignatureScheme
	{
		SS_NONE = TcgKeyParameters.KEY_SS_NONE,
		SS_RSASSAPKCS1v15_SHA1 = TcgKeyParameters.KEY_SS_RSA_PKCS1V15_SHA,
		SS_RSASSAPKCS1v15_DER = TcgKeyParameters.KEY_SS_RSA_PKCS1V15_DER
	}
}
