// Stand-in for the key transfer service, the server behind the ETSKTMService SOAP proxy: SOAP over
// HTTP on 127.0.0.1 only, each call with the user name and password it was started with (Basic
// authentication; a domain before the user name is not checked). The packages are kept in an
// archive file (KeyTransferManager.CKeyTransfererClass); GetServerCertificate answers with a
// certificate for the archive's key. Runs until it is stopped:
// mono KeyTransferService.exe port archive-file user password
using System;
using System.Net;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Xml;
using KeyTransferManager;
using X509CertificateBuilder = Mono.Security.X509.X509CertificateBuilder;

namespace KeyTransferService
{
	public class KeyTransferServer : IDisposable
	{
		const string Soap = "http://schemas.xmlsoap.org/soap/envelope/";
		const string Namespace = "http://tempuri.org/";

		readonly HttpListener listener = new HttpListener();
		readonly CKeyTransfererClass archive = new CKeyTransfererClass();
		readonly string user;
		readonly string password;

		public KeyTransferServer(int port, string archiveFile, string user, string password)
		{
			archive.URI = archiveFile;
			this.user = user;
			this.password = password;
			listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
			listener.AuthenticationSchemes = AuthenticationSchemes.Basic;
			listener.Start();
			Thread thread = new Thread(Serve);
			thread.IsBackground = true;
			thread.Start();
		}

		static void Main(string[] args)
		{
			new KeyTransferServer(int.Parse(args[0]), args[1], args[2], args[3]);
			Console.WriteLine("key transfer service: http://127.0.0.1:" + args[0] + "/, archive " + args[1]);
			Thread.Sleep(Timeout.Infinite);
		}

		public void Dispose()
		{
			listener.Close();
		}

		void Serve()
		{
			while (true)
			{
				HttpListenerContext context;
				try
				{
					context = listener.GetContext();
				}
				catch (Exception)
				{
					return;
				}
				Answer(context);
			}
		}

		void Answer(HttpListenerContext context)
		{
			HttpListenerBasicIdentity identity = context.User == null ? null : context.User.Identity as HttpListenerBasicIdentity;
			if (identity == null || identity.Name.Substring(identity.Name.LastIndexOf('\\') + 1) != user || identity.Password != password)
			{
				context.Response.StatusCode = 401;
				context.Response.AddHeader("WWW-Authenticate", "Basic realm=\"key transfer service\"");
				context.Response.Close();
				return;
			}
			string answer;
			try
			{
				XmlDocument request = new XmlDocument();
				request.XmlResolver = null;
				request.Load(context.Request.InputStream);
				XmlElement call = (XmlElement)request.DocumentElement["Body", Soap].SelectSingleNode("*");
				answer = "<" + call.LocalName + "Response xmlns=\"" + Namespace + "\">" + Call(call) + "</" + call.LocalName + "Response>";
			}
			catch (Exception e)
			{
				context.Response.StatusCode = 500;
				answer = "<soap:Fault><faultcode>soap:Server</faultcode>" + Element("faultstring", e.Message) + "</soap:Fault>";
			}
			byte[] body = Encoding.UTF8.GetBytes("<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"" + Soap + "\"><soap:Body>" + answer + "</soap:Body></soap:Envelope>");
			context.Response.ContentType = "text/xml; charset=utf-8";
			context.Response.OutputStream.Write(body, 0, body.Length);
			context.Response.Close();
		}

		string Call(XmlElement call)
		{
			switch (call.LocalName)
			{
				case "GetServerCertificate":
					return Element("GetServerCertificateResult", Convert.ToBase64String(Certificate()));
				case "Query":
					string list;
					archive.QueryMP(int.Parse(call["count"].InnerText), out list);
					XmlDocument packages = new XmlDocument();
					packages.LoadXml(list);
					StringBuilder items = new StringBuilder();
					foreach (XmlElement package in packages.DocumentElement.ChildNodes)
					{
						items.Append("<MpListItem>");
						foreach (string field in new string[] { "description", "keyUUID", "parentUUID", "pkgID" })
							items.Append(Element(field, package[field].InnerText));
						items.Append("</MpListItem>");
					}
					return Element("QueryResult", "0") + "<mplist>" + items + "</mplist>";
				case "Upload":
					archive.UploadMP(call["mp"].InnerText);
					return "";
				case "Download":
					string mp;
					archive.DowloadMP(call["pkgID"].InnerText, null, null, null, call["pubKey"].InnerText, null, out mp);
					return Element("mp", mp);
			}
			throw new ArgumentException("The service has no operation " + call.LocalName + ".");
		}

		static string Element(string name, string text)
		{
			return "<" + name + ">" + SecurityElement.Escape(text) + "</" + name + ">";
		}

		/// <summary>A certificate for the archive's key, issued by a key of the service's own.</summary>
		byte[] Certificate()
		{
			RSAParameters key = new RSAParameters();
			key.Modulus = Convert.FromBase64String(archive.PUBKEYMODULUS);
			key.Exponent = new byte[] { 1, 0, 1 };
			RSACryptoServiceProvider subjectKey = new RSACryptoServiceProvider();
			subjectKey.ImportParameters(key);
			X509CertificateBuilder builder = new X509CertificateBuilder(3);
			builder.SerialNumber = Guid.NewGuid().ToByteArray();
			builder.IssuerName = "CN=Key Transfer Service CA";
			builder.SubjectName = "CN=Key Transfer Service";
			builder.NotBefore = DateTime.UtcNow.AddDays(-1);
			builder.NotAfter = DateTime.UtcNow.AddYears(1);
			builder.SubjectPublicKey = subjectKey;
			return builder.Sign(new RSACryptoServiceProvider(1024));
		}
	}
}
