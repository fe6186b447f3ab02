using System;
using System.IO;
using System.Net;
using System.Security.Cryptography.X509Certificates;

namespace Wave.TCG.CSPHelper
{
	/// <summary>
	/// The Privacy CA: where its requests go (URL) and its certificate is fetched (CAPubURL), its
	/// host and certificate. SubmitCertRequest posts an identity request, GetResponse hands back the
	/// CA's answer.
	/// </summary>
	internal class CertAuthorityService
	{
		internal String URL;
		internal String CAPubURL;
		internal String Hostname;
		internal X509Certificate2 Certificate;

		private byte[] m_response;

		/// <summary>
		/// Posts the request to URL as the CA's clients do; 0 when the CA answered it.
		/// </summary>
		internal int SubmitCertRequest(byte[] request)
		{
			m_response = null;
			try
			{
				HttpWebRequest req = (HttpWebRequest)WebRequest.Create(URL);
				req.Method = "POST";
				req.ContentType = "application/ttps-request";
				req.UserAgent = "TCPA-Client";
				req.ContentLength = request.Length;
				req.UseDefaultCredentials = true;

				using (Stream requestStream = req.GetRequestStream())
				{
					requestStream.Write(request, 0, request.Length);
				}
				using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
				using (MemoryStream answer = new MemoryStream())
				{
					resp.GetResponseStream().CopyTo(answer);
					m_response = answer.ToArray();
				}
			}
			catch (WebException)
			{
				return (int)CA_SERVER_ERROR_CODE.CREATE_AIK_REQUEST_FAIL;
			}
			return 0;
		}

		internal void GetResponse(out byte[] response)
		{
			response = m_response;
		}
	}
}
