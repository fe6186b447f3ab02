using System;
using System.Runtime.InteropServices;

namespace Wave.TCG.ClientServices
{
	/// <summary>
	/// interface for the TCG Client configuration
	/// </summary>
	[Guid("A13D8A4F-B593-4154-967C-C09826FA5C2B")]
	public interface ITcgConfiguration
	{
		String KtmUrl { get; set; }
		String AcmUrl { get; set; }
		String KtmClientCertificateHash { get; set; }
	}
}
