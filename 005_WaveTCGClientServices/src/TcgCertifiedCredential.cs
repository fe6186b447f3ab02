using System;

using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace Wave.TCG.ClientServices
{
	/// <summary>
	/// COM component to request a Trusted Certified Certificate from TSS.
	/// </summary>
	[ClassInterface(ClassInterfaceType.None)]
	[Guid("8C15D220-1008-4469-A3D0-09D9841F714A")]
	public class TcgCertifiedCredential : ITcgCredential
	{
		private TcgConfiguration tcgCfg;
		private string caPath;

		/// <summary>
		/// Creates a new instance <see cref="TcgCertifiedCredential"/>.
		/// </summary>
		public TcgCertifiedCredential() 
		{
			//Load deployment configuration.
			tcgCfg = new TcgConfiguration();
			// Read once at construction; later changes to the configuration are not seen by this
			// instance.
			caPath = tcgCfg.AcmUrl;
		}

		/// <summary>
		/// Acquire a Trusted Certified Certificate from TSS. Not supported.
		/// </summary>
		public void Request()
		{
			// Always throws, so COM callers receive a failure HRESULT rather than a certificate.
			throw new System.NotImplementedException("TcgCertifiedCredential::Request not implemented");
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
				throw new System.NotImplementedException("TcgCertifiedCredential::CertificationAuthorityUrl not implemented");
			}
		}
	}
}
