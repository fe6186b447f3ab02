using System.Runtime.InteropServices;

namespace Wave.TCG.ClientServices
{
	/// <summary>
	/// interface for requesting a credential from TSS
	/// </summary>
	[Guid("4CDDCB29-B5F7-41C7-84B9-1A2D17676AFE")]
	public interface ITcgCredential
	{
		void Request();
		string CertificationAuthorityUrl { get; set; }
	}
}
