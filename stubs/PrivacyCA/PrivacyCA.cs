// Stand-in for the Privacy CA (attestation CA) of the TPM's identity keys and for the certificate
// request web service in front of it, listening on 127.0.0.1 only. Paths, after any prefix:
//   /Request/CACert.asp        answers the CA certificate
//   /Request/IdCertServer.asp  answers the certificate it issues for the identity key of the request
//                              (CertKeyManager's: the key's PUBLICKEYBLOB, then its label in UTF-8)
//   /WvCertReq.asmx            SOAP operation RequestACACertificate(ACAName): fetches the CA
//                              certificate from the URL ACAName, as a client does
// The CA's key and certificate are made when it starts and last while it runs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

namespace PrivacyCA
{
	public class Server : IDisposable
	{
		const string ServiceNamespace = "http://WvCertReq.galnotix.com/xmlwebservices/";
		const string TpmIdLabel = "2.23.133.2.15";
		static readonly X509Name Name = new X509Name("CN=Privacy CA,O=TPM stand-in");

		readonly HttpListener listener = new HttpListener();
		readonly SecureRandom random = new SecureRandom();
		readonly AsymmetricCipherKeyPair key;
		readonly byte[] certificate;

		/// <summary>Usage: PrivacyCA.exe port</summary>
		static void Main(string[] args)
		{
			using (new Server(int.Parse(args[0])))
			{
				Console.WriteLine("Privacy CA on http://127.0.0.1:" + args[0] + " (Ctrl+C stops it)");
				Thread.Sleep(Timeout.Infinite);
			}
		}

		public Server(int port)
		{
			RsaKeyPairGenerator generator = new RsaKeyPairGenerator();
			generator.Init(new KeyGenerationParameters(random, 2048));
			key = generator.GenerateKeyPair();
			X509V3CertificateGenerator ca = Generator(Name, key.Public);
			ca.AddExtension(X509Extensions.BasicConstraints, true, new BasicConstraints(true));
			certificate = ca.Generate(new Asn1SignatureFactory("SHA256WITHRSA", key.Private)).GetEncoded();

			listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
			listener.Start();
			listener.BeginGetContext(Serve, null);
		}

		public void Dispose()
		{
			listener.Close();
		}

		void Serve(IAsyncResult result)
		{
			HttpListenerContext context;
			try
			{
				context = listener.EndGetContext(result);
			}
			catch (ObjectDisposedException)
			{
				return;
			}
			listener.BeginGetContext(Serve, null);

			MemoryStream request = new MemoryStream();
			context.Request.InputStream.CopyTo(request);
			string path = context.Request.Url.AbsolutePath;
			byte[] answer = new byte[0];
			try
			{
				if (path.EndsWith("/Request/CACert.asp"))
					answer = certificate;
				else if (path.EndsWith("/Request/IdCertServer.asp"))
					answer = Issue(request.ToArray());
				else if (path.EndsWith("/WvCertReq.asmx"))
				{
					request.Position = 0;
					answer = RequestACACertificate(request);
					context.Response.ContentType = "text/xml; charset=utf-8";
				}
				else
					context.Response.StatusCode = 404;
			}
			catch (Exception e)
			{
				context.Response.StatusCode = 500;
				answer = Encoding.UTF8.GetBytes(e.Message);
			}
			context.Response.ContentLength64 = answer.Length;
			context.Response.OutputStream.Write(answer, 0, answer.Length);
			context.Response.Close();
		}

		/// <summary>An identity certificate: no subject, the key's label in the subject alternative name.</summary>
		byte[] Issue(byte[] request)
		{
			int bits = BitConverter.ToInt32(request, 12);
			byte[] modulus = new byte[bits / 8];
			Array.Copy(request, 20, modulus, 0, modulus.Length);
			Array.Reverse(modulus);
			RsaKeyParameters identityKey = new RsaKeyParameters(false, new BigInteger(1, modulus), BigInteger.ValueOf(BitConverter.ToInt32(request, 16)));
			string label = Encoding.UTF8.GetString(request, 20 + modulus.Length, request.Length - 20 - modulus.Length);

			// directoryName { tpmIdLabel = label }, as TCG's credential profile has it. Mono formats
			// only the RFC822 and DNS names of this extension, so a DNS name repeats the OID.
			X509V3CertificateGenerator generator = Generator(new X509Name(new List<DerObjectIdentifier>(), new List<string>()), identityKey);
			generator.AddExtension(X509Extensions.SubjectAlternativeName, true, new GeneralNames(new GeneralName[] {
				new GeneralName(new X509Name(new List<DerObjectIdentifier> { new DerObjectIdentifier(TpmIdLabel) }, new List<string> { label })),
				new GeneralName(GeneralName.DnsName, TpmIdLabel) }));
			return generator.Generate(new Asn1SignatureFactory("SHA256WITHRSA", key.Private)).GetEncoded();
		}

		X509V3CertificateGenerator Generator(X509Name subject, AsymmetricKeyParameter subjectKey)
		{
			X509V3CertificateGenerator generator = new X509V3CertificateGenerator();
			generator.SetSerialNumber(new BigInteger(64, random).Add(BigInteger.One));
			generator.SetIssuerDN(Name);
			generator.SetSubjectDN(subject);
			generator.SetNotBefore(DateTime.UtcNow.AddDays(-1));
			generator.SetNotAfter(DateTime.UtcNow.AddYears(1));
			generator.SetPublicKey(subjectKey);
			return generator;
		}

		/// <summary>The web service operation: fetches the CA certificate and answers it with code 0,
		/// or code 1 without it.</summary>
		static byte[] RequestACACertificate(Stream request)
		{
			XmlDocument soap = new XmlDocument();
			soap.Load(request);
			string url = soap.GetElementsByTagName("ACAName", ServiceNamespace)[0].InnerText;
			string result = "1</RequestACACertificateResult>";
			try
			{
				using (WebClient client = new WebClient())
				{
					client.Headers[HttpRequestHeader.ContentType] = "application/ttps-request";
					byte[] caCertificate = client.UploadData(url, Encoding.ASCII.GetBytes("Request Cert"));
					result = "0</RequestACACertificateResult><ACACertificate>" + Convert.ToBase64String(caCertificate) + "</ACACertificate>";
				}
			}
			catch (WebException)
			{
			}
			return Encoding.UTF8.GetBytes("<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body>"
				+ "<RequestACACertificateResponse xmlns=\"" + ServiceNamespace + "\"><RequestACACertificateResult>" + result
				+ "</RequestACACertificateResponse></soap:Body></soap:Envelope>");
		}
	}
}
