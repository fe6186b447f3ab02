namespace Wave.TCG.CSPHelper
{
	/// <summary>
	/// Basic failures.
	/// </summary>
	public enum BASIC_ERROR_CODE
	{
		FAILED = 0x100,
		BAD_PASSWORD
	}

	/// <summary>
	/// Failures of the key containers behind the CSP.
	/// </summary>
	public enum CSP_ERROR_CODE
	{
		_CSP_ERROR_START = 0x200,
		KEY_ALREADY_EXISTS,
		BAD_OWNER_AUTH,
		GCSPK_NOT_LOADED,
		AIK_OPEN_FAILED,
		AIK_INVALID
	}

	/// <summary>
	/// Failures reaching the Privacy CA and of the arguments naming the keys.
	/// </summary>
	public enum CA_SERVER_ERROR_CODE
	{
		BAD_ACA_URL = 0x301,
		GET_CERT_FAIL,
		GET_CA_INFO_FAIL,
		CREATE_AIK_REQUEST_FAIL,
		CREATE_AIK_FINISH_FAIL,
		CA_BAD_ARGUMENTS,
		CA_BAD_KEY_INFO,
		CA_BAD_AIK_INFO,
		NOT_IMPLEMENTED
	}

	/// <summary>
	/// Failures certifying a key and generating its SKAE.
	/// </summary>
	public enum CERTIFY_GENERATE_ERROR_CODE
	{
		BAD_AIKUUID = 0x401,
		BAD_KEYUUID,
		BAD_KEYTYPE,
		BAD_NONCE,
		CA_FAILED_OPERATION,
		GENERATE_SKAE_FAIL
	}
}
