/*
 * Runs the attestation tests against a local Privacy CA server that a class fixture starts on a
 * free loopback port. Each test's constructor points the registry policy at that server, redirects
 * the event log to a temporary folder and opens the machine certificate store once. CreateAIK
 * requests an identity key, whose base64 certificate lands in a field. The SKAE tests certify a
 * second key with that AIK by UUID or by CAPI or CNG container names, and check the codes for bad
 * arguments. Dispose undoes each of these steps.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Win32;
using Wave.TCG.ClientServices;
using Wave.TCG.CSPHelper;
using Xunit;

namespace Tests
{
	/// <summary>The Privacy CA stand-in on a free port of 127.0.0.1 while the class's tests run.</summary>
	public class PrivacyCAFixture : IDisposable
	{
		/// <summary>
		/// Each test class instance reads this to build its policy values.
		/// </summary>
		public readonly string Url;
		readonly PrivacyCA.Server server;

		public PrivacyCAFixture()
		{
			// The port was free a moment ago, and the URL carries the same number the server
			// binds.
			int port = TcgGSKSTests.FreePort();
			Url = "http://127.0.0.1:" + port;
			server = new PrivacyCA.Server(port);
		}

		public void Dispose()
		{
			server.Dispose();
		}
	}

	/// <summary>An owned TPM stand-in, the Privacy CA policy values, the machine's certificate store
	/// (Windows always has it; Mono makes it when first opened for writing) and Mono's event log in a
	/// folder. The test's AIK certificate, the policy values, the CA certificate file the code keeps and
	/// the event log go afterwards.</summary>
	public class TcgGSKSTests : TpmKeyFile, IClassFixture<PrivacyCAFixture>
	{
		const string Policies = @"SOFTWARE\Policies\Wave Systems Corp\Common";
		const string Issuer = "O=TPM stand-in, CN=Privacy CA";
		const string CSP = "Wave TCG Enabled CSP";
		/// <summary>
		/// Twenty bytes valued 1 to 20, whose dash-separated hex form is searched for in the SKAE
		/// output.
		/// </summary>
		static readonly byte[] Nonce = Enumerable.Range(1, 20).Select(i => (byte)i).ToArray();
		readonly string ca;
		/// <summary>
		/// Under the common application data folder; Dispose deletes it only if it did not exist
		/// before the test.
		/// </summary>
		readonly string eras = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Wave Systems Corp");
		readonly bool erasExisted;
		readonly string events = System.IO.Path.Combine(System.IO.Path.GetTempPath(), System.IO.Path.GetRandomFileName());
		/// <summary>
		/// CreateAIK calls fill certificate through their out parameter, and Dispose reads it; the
		/// SKAE calls fill skae.
		/// </summary>
		string certificate, skae;

		public TcgGSKSTests(PrivacyCAFixture fixture)
		{
			ca = fixture.Url;
			erasExisted = Directory.Exists(eras);
			Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + events);
			// Opening for writing makes the store on Mono; closing at once means later calls open
			// a fresh view.
			Store().Close();
			// Every test starts with pcaURL on the fixture's server and no service location.
			Policy(ca, null);
		}

		public override void Dispose()
		{
			// Failed calls leave an empty string, so only a real certificate is removed.
			if (!string.IsNullOrEmpty(certificate))
			{
				X509Store store = Store();
				store.Remove(new X509Certificate2(Convert.FromBase64String(certificate)));
				store.Close();
			}
			Registry.LocalMachine.DeleteSubKeyTree(Policies, false);
			if (!erasExisted && Directory.Exists(eras))
				Directory.Delete(eras, true);
			Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", null);
			if (Directory.Exists(events))
				Directory.Delete(events, true);
			base.Dispose();
		}

		internal static int FreePort()
		{
			// Port 0 makes the system choose an unused port, and the listener stops at once so the
			// caller can bind it.
			TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			int port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			return port;
		}

		/// <summary>The machine's certificate store as it is now (an open store keeps what it read).</summary>
		static X509Store Store()
		{
			X509Store store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
			store.Open(OpenFlags.ReadWrite);
			return store;
		}

		static void Policy(string pcaUrl, string serviceLocation)
		{
			// Deleting the key first means a null argument leaves that value absent, rather than
			// kept from an earlier call.
			Registry.LocalMachine.DeleteSubKeyTree(Policies, false);
			RegistryKey policies = Registry.LocalMachine.CreateSubKey(Policies);
			if (pcaUrl != null)
				policies.SetValue("pcaURL", pcaUrl);
			if (serviceLocation != null)
				policies.SetValue("WvCertServiceLocation", serviceLocation);
			policies.Close();
		}

		static bool Logged(Resources id)
		{
			// Searches every log, not one named log, for an entry from the platform security
			// source whose instance id is the resource id.
			return EventLog.GetEventLogs().SelectMany(log => log.Entries.Cast<EventLogEntry>())
				.Any(entry => entry.Source == "Wave Platform Security" && entry.InstanceId == (long)id);
		}

		X509Certificate2 CreateAIK()
		{
			// Zero means success, and the out certificate is base64 text of the certificate bytes.
			Assert.Equal(0, new TcgGSKS().CreateAIK("owner", Name, "AIK", out certificate));
			return new X509Certificate2(Convert.FromBase64String(certificate));
		}

		string AikUuid()
		{
			// The AIK is the container's key number 2, so its UUID is read by loading that key.
			TcgCryptoServiceProvider aik = new TcgCryptoServiceProvider();
			aik.LoadKey(Name, 2);
			return aik.UUID.ToString();
		}

		[Theory]
		[InlineData(false)]
		[InlineData(true)]
		public void CreatesAnAikCertifiedByThePrivacyCA(bool service)
		{
			// With the service location either unset or on the same server, the call yields a
			// certificate from the fixture's issuer, held once in the machine store, a machine key
			// file 2 and a success event.
			Policy(ca, service ? ca : null);
			Assert.Equal(0, new TcgGSKS().CreateAIKEx("owner", Name, "My AIK", "secret", out certificate));

			X509Certificate2 aik = new X509Certificate2(Convert.FromBase64String(certificate));
			Assert.Equal(Issuer, aik.Issuer);
			Assert.Single(Store().Certificates.Find(X509FindType.FindByThumbprint, aik.Thumbprint, false));
			Assert.True(File.Exists(KeyFile("machine", 2)));
			Assert.True(Logged(Resources.APP_CREATE_AIK_SUCCESS));
		}

		[Theory]
		[InlineData(false, false, false)]
		[InlineData(true, false, true)]
		[InlineData(false, true, true)]
		public void CreateAIKNeedsTheCACertificate(bool pcaUrl, bool deadService, bool accessFailed)
		{
			// no pcaURL (BAD_ACA_URL), a CA that does not answer or a service that does not (GET_CERT_FAIL)
			string dead = "http://127.0.0.1:" + FreePort();
			// The three cases are no URL at all, the CA URL on the dead port, and a live CA with
			// the service on the dead port. All return GET_CA_INFO_FAIL with an empty certificate
			// and no AIK key file.
			Policy(pcaUrl ? dead : deadService ? ca : null, deadService ? dead : null);
			Assert.Equal((int)CA_SERVER_ERROR_CODE.GET_CA_INFO_FAIL, new TcgGSKS().CreateAIK("owner", Name, "", out certificate));
			Assert.Equal("", certificate);
			Assert.Equal(accessFailed, Logged(Resources.APP_FAILED_TO_ACCESS_PCA));
			Assert.True(Logged(Resources.APP_CREATE_AIK_FAILED));
			Assert.False(File.Exists(KeyFile("machine", 2)));
		}

		[Fact]
		public void CreateAIKChecksNameThenOwnerPassword()
		{
			// An empty owner password gives BAD_OWNER_AUTH, and a wrong one fails later, at the
			// AIK request. Once an identity key is in the container, even an empty password gives
			// KEY_ALREADY_EXISTS, so the existing key is checked before the password.
			Assert.Equal((int)CSP_ERROR_CODE.BAD_OWNER_AUTH, new TcgGSKS().CreateAIK("", Name, "", out certificate));
			Assert.Equal((int)CA_SERVER_ERROR_CODE.CREATE_AIK_REQUEST_FAIL, new TcgGSKS().CreateAIK("wrong", Name, "", out certificate));
			new TcgPlatformAttestation().GenerateIdentityKey("owner", null, Name);
			Assert.Equal((int)CSP_ERROR_CODE.KEY_ALREADY_EXISTS, new TcgGSKS().CreateAIK("", Name, "", out certificate));
		}

		[Fact]
		public void DeletesTheAikOfACertificate()
		{
			X509Certificate2 aik = CreateAIK();
			// A serial number that matches no certificate gives AIK_INVALID, while the real serial
			// and issuer delete the AIK.
			Assert.Equal((int)CSP_ERROR_CODE.AIK_INVALID, new TcgGSKS().DeleteAIK("0123", aik.Issuer));
			Assert.Equal(0, new TcgGSKS().DeleteAIK(aik.SerialNumber, aik.Issuer));

			// the container, its key pair and its link to the certificate are gone
			Assert.False(Directory.Exists(System.IO.Path.GetDirectoryName(KeyFile("machine", 2))));
			// Opening the machine key pair with UseExistingKey throws once it has been removed.
			CspParameters pair = new CspParameters(1, null, Name);
			pair.KeyNumber = 2;
			pair.Flags = CspProviderFlags.UseMachineKeyStore | CspProviderFlags.UseExistingKey;
			Assert.Throws<CryptographicException>(() => new RSACryptoServiceProvider(pair));
			// A second delete of the same certificate finds no AIK.
			Assert.Equal((int)CSP_ERROR_CODE.AIK_INVALID, new TcgGSKS().DeleteAIK(aik.SerialNumber, aik.Issuer));
		}

		[Fact]
		public void CertifiesAKeyWithTheAikInEachForm()
		{
			CreateAIK();
			TcgCryptoServiceProvider2 key = new TcgCryptoServiceProvider2();
			// The key to certify is a standard user-store key under a second container name.
			key.GenerateKey(Name + "k", null, 1024, (int)KeyUsageType.USAGE_KEY_STANDARD, (int)StorageType.STORAGE_USER, false, false);
			int user = (int)KEY_STORAGE_TYPE.USER;
			ITcgGSKS gsks = new TcgGSKS();

			// The UUID form takes the AIK and key UUIDs, user storage and the nonce as bytes.
			Assert.Equal(0, gsks.CertifyAndGenerateSKAE(AikUuid(), "", key.UUID.ToString(), "", user, Nonce, out skae));
			// the certification (certify info, then the AIK's signature) holds the caller's nonce
			string byUuid = skae;
			Assert.Contains(BitConverter.ToString(Nonce), BitConverter.ToString(Convert.FromBase64String(skae)));

			// by container names: the same keys, so the same deterministic signature
			Assert.Equal(0, gsks.CertifyAndGenerateSKAECAPI("", Name, "", CSP, "", Name + "k", "", KEY_SPEC.KEYSPEC_KEYEXCHANGE, user, Nonce.Cast<object>().ToArray(), out skae));
			Assert.Equal(byUuid, skae);
			// The CNG form takes the nonce as a byte array and the decrypt key spec, and it gives
			// the same SKAE too.
			Assert.Equal(0, gsks.CertifyAndGenerateSKAECNG("", Name, "", "Wave TCG Enabled KSP", "", Name + "k", "", KEY_SPEC.KEYSPEC_AT_DECRYPT, user, Nonce, out skae));
			Assert.Equal(byUuid, skae);
			// The VSC form returns NOT_IMPLEMENTED and sets the output to empty.
			Assert.Equal((int)CA_SERVER_ERROR_CODE.NOT_IMPLEMENTED, gsks.CertifyAndGenerateSKAEVSC(AikUuid(), Name, "", key.UUID.ToString(), Name + "k", "", 1, Nonce, out skae));
			Assert.Equal("", skae);
		}

		[Fact]
		public void SkaeNeedsTheAikItsCertificateAndTheKey()
		{
			X509Certificate2 aik = CreateAIK();
			int machine = (int)KEY_STORAGE_TYPE.SYSTEM;
			TcgGSKS gsks = new TcgGSKS();
			// A random key UUID finds no key, a random AIK UUID finds no AIK, and the CNG form
			// with a random key UUID fails too, leaving empty output.
			Assert.Equal((int)CERTIFY_GENERATE_ERROR_CODE.CA_FAILED_OPERATION, gsks.CertifyAndGenerateSKAE(AikUuid(), "", Guid.NewGuid().ToString(), "", machine, Nonce, out skae));
			Assert.Equal((int)CA_SERVER_ERROR_CODE.CA_BAD_AIK_INFO, gsks.CertifyAndGenerateSKAE(Guid.NewGuid().ToString(), "", AikUuid(), "", machine, Nonce, out skae));
			Assert.NotEqual(0, gsks.CertifyAndGenerateSKAECNG(AikUuid(), "", "", "", Guid.NewGuid().ToString(), "", "", KEY_SPEC.KEYSPEC_AT_DECRYPT, machine, Nonce, out skae));
			Assert.Equal("", skae);
			// Removing only the AIK's certificate from the machine store makes certification fail
			// with AIK_INVALID, even though the AIK key remains.
			Store().Remove(aik);
			Assert.Equal((int)CSP_ERROR_CODE.AIK_INVALID, gsks.CertifyAndGenerateSKAE(AikUuid(), "", AikUuid(), "", machine, Nonce, out skae));
			Assert.Equal("", skae);
		}

		[Fact]
		public void SkaeFormsCheckTheirArguments()
		{
			ITcgGSKS gsks = new TcgGSKS();
			// One random GUID serves as both AIK and key id, because most codes below come from
			// argument checks rather than from the missing keys.
			string id = Guid.NewGuid().ToString();
			int user = (int)KEY_STORAGE_TYPE.USER, exchange = KEY_SPEC.KEYSPEC_KEYEXCHANGE;
			// The UUID form rejects, in turn, an empty AIK UUID, an empty key UUID, key type 0 and
			// a string nonce.
			Assert.Equal((int)CERTIFY_GENERATE_ERROR_CODE.BAD_AIKUUID, gsks.CertifyAndGenerateSKAE("", "", id, "", user, Nonce, out skae));
			Assert.Equal((int)CERTIFY_GENERATE_ERROR_CODE.BAD_KEYUUID, gsks.CertifyAndGenerateSKAE(id, "", "", "", user, Nonce, out skae));
			Assert.Equal((int)CERTIFY_GENERATE_ERROR_CODE.BAD_KEYTYPE, gsks.CertifyAndGenerateSKAE(id, "", id, "", 0, Nonce, out skae));
			Assert.Equal((int)CERTIFY_GENERATE_ERROR_CODE.BAD_NONCE, gsks.CertifyAndGenerateSKAE(id, "", id, "", user, "nonce", out skae));

			int bad = (int)CA_SERVER_ERROR_CODE.CA_BAD_ARGUMENTS;
			// The CAPI form returns CA_BAD_ARGUMENTS for no AIK UUID or name, for a key with
			// neither UUID nor name, for a key name with the decrypt spec, for storage 0, for a
			// provider other than the CSP constant, and for an int nonce.
			Assert.Equal(bad, gsks.CertifyAndGenerateSKAECAPI("", "", "", CSP, id, "", "", exchange, user, Nonce, out skae));
			Assert.Equal(bad, gsks.CertifyAndGenerateSKAECAPI(id, "", "", CSP, "", "", "", exchange, user, Nonce, out skae));
			Assert.Equal(bad, gsks.CertifyAndGenerateSKAECAPI(id, "", "", CSP, "", Name, "", KEY_SPEC.KEYSPEC_AT_DECRYPT, user, Nonce, out skae));
			Assert.Equal(bad, gsks.CertifyAndGenerateSKAECAPI(id, "", "", CSP, id, "", "", exchange, 0, Nonce, out skae));
			Assert.Equal(bad, gsks.CertifyAndGenerateSKAECAPI(id, "", "", "Microsoft Enhanced Cryptographic Provider v1.0", "", Name, "", exchange, user, Nonce, out skae));
			Assert.Equal(bad, gsks.CertifyAndGenerateSKAECAPI(id, "", "", CSP, id, "", "", exchange, user, 20, out skae));
			// its nonce is a script's array of bytes: a byte[] does not pass
			Assert.Equal((int)BASIC_ERROR_CODE.FAILED, gsks.CertifyAndGenerateSKAECAPI(id, "", "", CSP, id, "", "", exchange, user, Nonce, out skae));

			// The CNG form's cases are no AIK, no key, a key name with the signature spec, storage
			// 3, and the CSP constant as provider with a key name. An int nonce there gives
			// BAD_NONCE instead.
			Assert.Equal(bad, gsks.CertifyAndGenerateSKAECNG("", "", "", "", id, "", "", exchange, user, Nonce, out skae));
			Assert.Equal(bad, gsks.CertifyAndGenerateSKAECNG(id, "", "", "", "", "", "", exchange, user, Nonce, out skae));
			Assert.Equal(bad, gsks.CertifyAndGenerateSKAECNG(id, "", "", "Wave TCG Enabled KSP", "", Name, "", KEY_SPEC.KEYSPEC_SIGNATURE, user, Nonce, out skae));
			Assert.Equal(bad, gsks.CertifyAndGenerateSKAECNG(id, "", "", "Wave TCG Enabled KSP", id, "", "", exchange, 3, Nonce, out skae));
			Assert.Equal(bad, gsks.CertifyAndGenerateSKAECNG(id, "", "", CSP, "", Name, "", exchange, user, Nonce, out skae));
			Assert.Equal((int)CERTIFY_GENERATE_ERROR_CODE.BAD_NONCE, gsks.CertifyAndGenerateSKAECNG(id, "", "", "", id, "", "", exchange, user, 20, out skae));
		}
	}
}
