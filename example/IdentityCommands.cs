using System;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Win32;
using Wave.TCG.ClientServices;
using Wave.TCG.CSPHelper;

namespace Example
{
	/// <summary>Commands for 005's identity keys (AIKs), their Privacy CA certificates and SKAEs.</summary>
	static class IdentityCommands
	{
		internal static bool Run(string[] args)
		{
			string skae;
			switch (args[0])
			{
				case "gsks-ca-policy":
					// pcaURL [WvCertServiceLocation]: the policy values as an administrator sets them;
					// without a service location the CA certificate is fetched over HTTP
					RegistryKey policies = Registry.LocalMachine.CreateSubKey("SOFTWARE\\Policies\\Wave Systems Corp\\Common");
					policies.SetValue("pcaURL", args[1]);
					if (args.Length > 2)
						policies.SetValue("WvCertServiceLocation", args[2]);
					else
						policies.DeleteValue("WvCertServiceLocation", false);
					policies.Close();
					Console.WriteLine("pcaURL = " + args[1] + (args.Length > 2 ? ", WvCertServiceLocation = " + args[2] : ""));
					return true;
				case "gsks-create-aik":
					// owner-password name label [aik-password]
					// Windows always has LocalMachine\My; Mono makes it when first opened for writing.
					new X509Store(StoreName.My, StoreLocation.LocalMachine).Open(OpenFlags.ReadWrite);
					string certificate;
					TcgGSKS gsks = new TcgGSKS();
					int code = args.Length > 4 ? gsks.CreateAIKEx(args[1], args[2], args[3], args[4], out certificate)
						: gsks.CreateAIK(args[1], args[2], args[3], out certificate);
					Console.WriteLine("CreateAIK" + (args.Length > 4 ? "Ex" : "") + ": " + Code(code));
					// released when done, as the host releases the COM object
					gsks.Dispose();
					if (certificate.Length > 0)
					{
						X509Certificate2 aikCertificate = new X509Certificate2(Convert.FromBase64String(certificate));
						Console.WriteLine("serial: " + aikCertificate.SerialNumber + ", issuer: " + aikCertificate.Issuer);
						foreach (X509Extension extension in aikCertificate.Extensions)
							Console.WriteLine(extension.Oid.FriendlyName + ": " + extension.Format(false));
						// an empty name is made into aik_<guid>, which the certificate does not tell
						if (args[2].Length > 0)
						{
							TcgCryptoServiceProvider aik = new TcgCryptoServiceProvider();
							aik.LoadKey(args[2], 2);
							Console.WriteLine("AIK UUID: " + aik.UUID);
						}
					}
					return true;
				case "gsks-delete-aik":
					// serial issuer
					Console.WriteLine("DeleteAIK: " + Code(new TcgGSKS().DeleteAIK(args[1], args[2])));
					return true;
				case "gsks-skae":
					// aik-uuid key-uuid user|machine nonce(hex)
					Console.WriteLine("CertifyAndGenerateSKAE: " + Code(new TcgGSKS().CertifyAndGenerateSKAE(args[1], "", args[2], "", Storage(args[3]), Hex(args[4]), out skae)));
					Console.WriteLine("SKAE: " + skae);
					return true;
				case "gsks-skae-capi":
				case "gsks-skae-cng":
					// aik-container provider key-container key-spec user|machine nonce(hex): the keys by
					// container, the CAPI form with the nonce as a script's array of bytes
					ITcgGSKS gsksByName = new TcgGSKS();
					byte[] nonce = Hex(args[6]);
					int result = args[0] == "gsks-skae-capi"
						? gsksByName.CertifyAndGenerateSKAECAPI("", args[1], "", args[2], "", args[3], "", int.Parse(args[4]), Storage(args[5]), Array.ConvertAll(nonce, b => (object)b), out skae)
						: gsksByName.CertifyAndGenerateSKAECNG("", args[1], "", args[2], "", args[3], "", int.Parse(args[4]), Storage(args[5]), nonce, out skae);
					Console.WriteLine((args[0] == "gsks-skae-capi" ? "CertifyAndGenerateSKAECAPI: " : "CertifyAndGenerateSKAECNG: ") + Code(result));
					Console.WriteLine("SKAE: " + skae);
					return true;
				case "gsks-skae-vsc":
					// aik-uuid key-uuid
					Console.WriteLine("CertifyAndGenerateSKAEVSC: " + Code(new TcgGSKS().CertifyAndGenerateSKAEVSC(args[1], "", "", args[2], "", "", KEY_SPEC.KEYSPEC_KEYEXCHANGE, new byte[20], out skae)));
					return true;
			}
			return false;
		}

		static int Storage(string store)
		{
			return (int)(store == "machine" ? KEY_STORAGE_TYPE.SYSTEM : KEY_STORAGE_TYPE.USER);
		}

		internal static byte[] Hex(string text)
		{
			byte[] data = new byte[text.Length / 2];
			for (int i = 0; i < data.Length; i++)
				data[i] = Convert.ToByte(text.Substring(2 * i, 2), 16);
			return data;
		}

		/// <summary>A return code with its name in the error enums.</summary>
		static string Code(int code)
		{
			foreach (Type type in new Type[] { typeof(BASIC_ERROR_CODE), typeof(CSP_ERROR_CODE), typeof(CA_SERVER_ERROR_CODE), typeof(CERTIFY_GENERATE_ERROR_CODE) })
				if (Enum.IsDefined(type, code))
					return code + " " + Enum.GetName(type, code);
			return code.ToString();
		}
	}
}
