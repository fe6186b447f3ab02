using System;

using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace Wave.TCG.ClientServices
{
	/// <summary>
	/// COM component to request a Trusted Identity Certificate from TSS.
	/// </summary>
	[ClassInterface(ClassInterfaceType.None)]
	[Guid("AA8F22EE-B845-4601-853C-E5263958C1E9")]
	public class TcgIdentityCredential : ITcgCredential
	{
		private TcgConfiguration tcgCfg;
		private string caPath;

		/// <summary>
		/// Creates a new instance <see cref="TcgIdentityCredential"/>.
		/// </summary>
		public TcgIdentityCredential() 
		{
			//Load deployment configuration.
			tcgCfg = new TcgConfiguration();
			// Read once at construction; later changes to the configuration are not seen by this
			// instance.
			caPath = tcgCfg.AcmUrl;
		}

		/// <summary>
		/// Acquire a Trusted Identity Certificate from TSS. Not supported.
		/// </summary>
		public void Request()
		{
			// Always throws, so COM callers receive a failure HRESULT rather than a certificate.
			throw new System.NotImplementedException("TcgIdentityCredential::Request not implemented");
		}

		/// <summary>
		/// Gets the URL of the Certification Authority service. Setting it is not supported.
		/// </summary>
		public string CertificationAuthorityUrl
		{
			get
			{
				return caPath;
			}
			set
			{
				// The URL is read-only for callers; the value only comes from configuration.
				throw new System.NotImplementedException("TcgIdentityCredential::CertificationAuthorityUrl not implemented");
			}
		}
	}
}
