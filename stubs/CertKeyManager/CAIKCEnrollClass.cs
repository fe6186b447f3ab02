// Stand-in for the TPM's key and certificate component (CertKeyManager COM component), device side:
// identity keys (AIKs) in the key store of the TCG CSP stand-in, made as CryptoManagerLib makes
// them, their requests to the Privacy CA and their certificates. The stand-in's keys keep no usage
// password.
using System.IO;
using System.Security.Cryptography;
using System.Text;
using CryptoManagerLib;

namespace CertKeyManager
{
	public class CAIKCEnrollClass
	{
		/// <summary>Makes the identity key, key 2 of the new machine container name, and returns
		/// its request for the Privacy CA: the public key's PUBLICKEYBLOB, then the label in UTF-8.</summary>
		public object createAIKRequest(string ownerAuth, string label, string password, string name)
		{
			new CryptoMgr2Class().GenerateKey(ownerAuth, null, name);
			CspParameters csp = new CspParameters(1, null, name);
			csp.KeyNumber = 2;
			csp.Flags = CspProviderFlags.UseMachineKeyStore | CspProviderFlags.UseExistingKey;
			MemoryStream request = new MemoryStream();
			using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(csp))
			{
				byte[] blob = rsa.ExportCspBlob(false);
				request.Write(blob, 0, blob.Length);
			}
			byte[] text = Encoding.UTF8.GetBytes(label);
			request.Write(text, 0, text.Length);
			return request.ToArray();
		}

		/// <summary>The certificate the Privacy CA answered, handed out to the TPM's owner.</summary>
		public object getAIKCertificate(string ownerAuth, object response)
		{
			CryptoMgr2Class.Authorize(ownerAuth);
			return response;
		}
	}
}
