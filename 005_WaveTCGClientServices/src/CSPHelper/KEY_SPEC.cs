namespace Wave.TCG.CSPHelper
{
	/// <summary>
	/// Key specs: the CAPI key numbers, and the CNG decryption key that stands for the exchange key.
	/// </summary>
	public sealed class KEY_SPEC
	{
		public const int KEYSPEC_KEYEXCHANGE = 1;
		public const int KEYSPEC_SIGNATURE = 2;
		public const int KEYSPEC_AT_DECRYPT = 3;
	}
}
