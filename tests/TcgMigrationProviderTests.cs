/*
 * Tests TcgMigrationProvider and TcgMigrationProvider2 moving a migratable machine key out and
 * back in, through either a local archive file or a KeyTransferServer started on a free local
 * port. MigrationFile is the shared fixture. On construction it writes a user configuration whose
 * KTMURL names a temp archive path, and it offers key creation, loading, deletion and cleanup for
 * the inherited container Name. Credential prompts are answered by a WinForms timer that fills the
 * dialog and presses OK or Cancel. Failures are checked as raw COMException codes.
 */
using System;
using System.Collections;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Windows.Forms;
using KeyTransferService;
using Wave.TCG.ClientServices;
using Xunit;

namespace Tests
{
	/// <summary>An owned TPM stand-in with KtmUrl naming an archive file not made yet; a key of the
	/// container Name is machine key 2.</summary>
	public class MigrationFile : TpmKeyFile
	{
		public readonly string Archive = System.IO.Path.GetTempFileName() + ".xml";

		public MigrationFile()
		{
			KtmUrl(Archive);
		}

		public void KtmUrl(string url)
		{
			// Tests that use the service call this again after construction, so the provider is
			// pointed at the service instead of the archive file.
			TcgConfigurationTests.WriteConfig(TcgConfigurationTests.UserDir, "<KTMURL>" + url + "</KTMURL>");
		}

		public Guid NewKey(bool migratable)
		{
			TcgCryptoServiceProvider2 csp = new TcgCryptoServiceProvider2();
			// A signing-usage key in machine storage. Passing false for migratable is how
			// RefusesKeysThatCannotMigrate gets Migrate refused.
			csp.GenerateKey(Name, null, 1024, (int)KeyUsageType.USAGE_KEY_SIGNING, (int)StorageType.STORAGE_MACHINE, migratable, false);
			// This UUID is what the tests compare with LoadedUuid after an import or restore.
			return csp.UUID;
		}

		public Guid LoadedUuid()
		{
			TcgCryptoServiceProvider csp = new TcgCryptoServiceProvider();
			// Loads key number 2 of Name through the first-generation provider, so the UUID
			// reflects the key now stored rather than the one just generated.
			csp.LoadKey(Name, 2);
			return csp.UUID;
		}

		public void DeleteKey()
		{
			// Removes the whole folder holding machine key 2's file, recursively, so a later
			// import or restore starts with no key there.
			Directory.Delete(System.IO.Path.GetDirectoryName(KeyFile("machine", 2)), true);
		}

		public override void Dispose()
		{
			// The archive and the written configuration go first, then the base fixture tears
			// down.
			File.Delete(Archive);
			TcgConfigurationTests.Cleanup();
			base.Dispose();
		}
	}

	public class TcgMigrationProviderTests : MigrationFile
	{
		[Fact]
		public void MigratesToTheArchiveFileAndImports()
		{
			Guid uuid = NewKey(true);
			TcgMigrationProvider provider = new TcgMigrationProvider();
			provider.Migrate(Name, 2);
			// A second Migrate of the same key into the same archive fails with -10052. The same
			// code recurs below for ImportWithNewGuid while the imported key is still present.
			Assert.Equal(-10052, Assert.Throws<COMException>(() => provider.Migrate(Name, 2)).ErrorCode);

			DeleteKey();
			// Import by name alone and import by name with key number both bring back the original
			// UUID; the second one runs over the key the first restored.
			provider.Import(Name);
			Assert.Equal(uuid, LoadedUuid());
			provider.Import(Name, 2);
			Assert.Equal(uuid, LoadedUuid());
			Assert.Equal(-10052, Assert.Throws<COMException>(() => provider.ImportWithNewGuid(Name, 2)).ErrorCode);

			DeleteKey();
			// With the key gone, ImportWithNewGuid succeeds and gives the key a UUID different
			// from the archived one.
			provider.ImportWithNewGuid(Name);
			Assert.NotEqual(uuid, LoadedUuid());
		}

		[Fact]
		public void MigratesToTheKeyTransferServiceAndImports()
		{
			Guid uuid = NewKey(true);
			using (Service())
			{
				// These credentials match those the server was started with in Service.
				using (AnswerCredentials("alice", "secret"))
				{
					new TcgMigrationProvider().Migrate(Name, 2);
					DeleteKey();
					new TcgMigrationProvider().Import(Name, 2);
				}
				Assert.Equal(uuid, LoadedUuid());
				// A wrong password gives -10054 and a cancelled dialog gives -10055, so the two
				// failures are told apart.
				using (AnswerCredentials("alice", "wrong"))
					Assert.Equal(-10054, Assert.Throws<COMException>(() => new TcgMigrationProvider().Migrate(Name, 2)).ErrorCode);
				using (AnswerCredentials(null, null))
					Assert.Equal(-10055, Assert.Throws<COMException>(() => new TcgMigrationProvider().Migrate(Name, 2)).ErrorCode);
			}
		}

		/// <summary>
		/// One server archive per test instance, named by a random GUID in the temp folder; Dispose
		/// deletes it.
		/// </summary>
		readonly string serverArchive = System.IO.Path.Combine(System.IO.Path.GetTempPath(), Guid.NewGuid() + ".ktm");

		/// <summary>Starts the key transfer service stand-in on a free port with serverArchive and
		/// points KtmUrl at it.</summary>
		KeyTransferServer Service()
		{
			int port = TcgGSKSTests.FreePort();
			// Replaces the archive-file URL that the MigrationFile constructor wrote.
			KtmUrl("http://127.0.0.1:" + port + "/ETSKTMService.asmx");
			return new KeyTransferServer(port, serverArchive, "alice", "secret");
		}

		public override void Dispose()
		{
			File.Delete(serverArchive);
			base.Dispose();
		}

		[Fact]
		public void MigratesOnlyToTheNamedAuthority()
		{
			NewKey(true);
			using (Service())
			using (AnswerCredentials("alice", "secret"))
			{
				TcgMigrationProvider provider = new TcgMigrationProvider();
				// A CN that does not match the service makes Migrate throw with the message
				// TM_SECURITY_ERROR. On the same provider, the matching CN then succeeds.
				provider.MigrationAuthorityCN = "Another Service";
				Assert.Equal("TM_SECURITY_ERROR", Assert.Throws<COMException>(() => provider.Migrate(Name, 2)).Message);
				provider.MigrationAuthorityCN = "Key Transfer Service";
				provider.Migrate(Name, 2);
			}
		}

		[Fact]
		public void MigratesToAServiceWithA1024BitKey()
		{
			Guid uuid = NewKey(true);
			// Seeds the server archive with an RSA key pair of size 1024, in XML form with private
			// parts, before the service starts, so migration runs against that existing key.
			File.WriteAllText(serverArchive, "<KeyArchive>" + new RSACryptoServiceProvider(1024).ToXmlString(true) + "</KeyArchive>");
			using (Service())
			using (AnswerCredentials("alice", "secret"))
			{
				new TcgMigrationProvider().Migrate(Name, 2);
				DeleteKey();
				new TcgMigrationProvider().Import(Name, 2);
			}
			Assert.Equal(uuid, LoadedUuid());
		}

		[Fact]
		public void ImportFromTheServiceReportsAKeyThatExists()
		{
			NewKey(true);
			using (Service())
			using (AnswerCredentials("alice", "secret"))
			{
				new TcgMigrationProvider().Migrate(Name, 2);
				DeleteKey();
				// A new key in the same slot means the import finds a key already present,
				// reported as -10052.
				NewKey(true);
				Assert.Equal(-10052, Assert.Throws<COMException>(() => new TcgMigrationProvider().Import(Name, 2)).ErrorCode);
			}
		}

		[Fact]
		public void ImportByNameFromTheServiceReportsAWrongPassword()
		{
			using (Service())
			using (AnswerCredentials("alice", "wrong"))
				Assert.Equal(-10054, Assert.Throws<COMException>(() => new TcgMigrationProvider().Import(Name)).ErrorCode);
		}

		[Fact]
		public void TakesAnHttpsUrlForTheService()
		{
			// Expects the same -10055 that the cancelled prompt gives in
			// MigratesToTheKeyTransferServiceAndImports, so an https URL is handled like the http
			// one up to that point.
			KtmUrl("https://127.0.0.1:" + TcgGSKSTests.FreePort() + "/ETSKTMService.asmx");
			using (AnswerCredentials(null, null))
				Assert.Equal(-10055, Assert.Throws<COMException>(() => new TcgMigrationProvider().Import(Name, 2)).ErrorCode);
		}

		/// <summary>Fills the credentials dialog and presses OK, or Cancel when user is null.</summary>
		static IDisposable AnswerCredentials(string user, string password)
		{
			// A WinForms timer raises Tick only while this thread pumps messages, so the answer
			// relies on the dialog being shown modally on the test thread. Disposing the returned
			// timer stops it.
			Timer timer = new Timer();
			timer.Interval = 100;
			timer.Tick += delegate
			{
				// OpenForms is copied first because pressing a button can close a form and change
				// the collection during enumeration.
				foreach (Form form in new ArrayList(Application.OpenForms))
					if (form is CredDlg && form.Visible)
					{
						form.Controls["username"].Text = user;
						// Null user and password are written too; in that case Cancel is pressed
						// instead of OK.
						form.Controls["password"].Text = password;
						((Button)(user == null ? form.CancelButton : form.AcceptButton)).PerformClick();
					}
			};
			timer.Start();
			return timer;
		}

		[Fact]
		public void RefusesKeysThatCannotMigrate()
		{
			NewKey(false);
			Assert.Equal(-10027, Assert.Throws<COMException>(() => new TcgMigrationProvider().Migrate(Name, 2)).ErrorCode);
		}

		[Theory]
		[InlineData(false, -10026)]
		[InlineData(true, -10050)]
		public void ImportNeedsTheArchiveAndTheKey(bool archive, int code)
		{
			// Without an archive file, every import form fails with -10026. With an empty
			// KeyArchive and no key for Name, every form fails with -10050.
			if (archive)
				File.WriteAllText(Archive, "<KeyArchive/>");
			TcgMigrationProvider provider = new TcgMigrationProvider();
			Assert.Equal(code, Assert.Throws<COMException>(() => provider.Import(Name)).ErrorCode);
			Assert.Equal(code, Assert.Throws<COMException>(() => provider.Import(Name, 2)).ErrorCode);
			Assert.Equal(code, Assert.Throws<COMException>(() => provider.ImportWithNewGuid(Name)).ErrorCode);
			Assert.Equal(code, Assert.Throws<COMException>(() => provider.ImportWithNewGuid(Name, 2)).ErrorCode);
		}

		[Theory]
		[InlineData("migrate")]
		[InlineData("import")]
		[InlineData("import-new-guid")]
		[InlineData("backup")]
		[InlineData("restore")]
		public void RefusesAnInvalidTpmState(string call)
		{
			NewKey(true);
			// The TPM state is rewritten to owned but not activated after the key exists, so each
			// of the five calls must be refused with -10058.
			Write("owned=1 activated=0");
			TcgMigrationProvider2 provider = new TcgMigrationProvider2();
			string keyData;
			// TcgMigrationProvider2 is used because it offers both the migrate and import calls
			// and Backup and Restore.
			Action action = call == "migrate" ? () => provider.Migrate(Name, 2)
				: call == "import" ? () => provider.Import(Name, 2)
				: call == "import-new-guid" ? () => provider.ImportWithNewGuid(Name, 2)
				: call == "backup" ? () => provider.Backup(Name, 2, out keyData)
				: (Action)(() => provider.Restore("<KeyData/>"));
			Assert.Equal(-10058, Assert.Throws<COMException>(action).ErrorCode);
		}

		[Fact]
		public void MigrationAuthorityUrlNeedsTheOverridePolicy()
		{
			string policies = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Example Vendor");
			ITcgMigrationProvider provider = new TcgMigrationProvider();
			// The URL starts as the archive path the fixture configured. Setting it is refused
			// with -10025 until a policy file under CommonApplicationData sets Override
			// Configuration to True.
			Assert.Equal(Archive, provider.MigrationAuthorityUrl);
			Assert.Equal(-10025, Assert.Throws<COMException>(() => provider.MigrationAuthorityUrl = "http://127.0.0.1/ktm").ErrorCode);
			try
			{
				Directory.CreateDirectory(policies);
				File.WriteAllText(System.IO.Path.Combine(policies, "VendorTcgPolicyStore.xml"), "<PolicyStore><Policy><Name>Override Configuration</Name><Setting>True</Setting></Policy></PolicyStore>");
				provider.MigrationAuthorityUrl = "http://127.0.0.1/ktm";
				Assert.Equal("http://127.0.0.1/ktm", provider.MigrationAuthorityUrl);
			}
			finally
			{
				// The policy folder is removed even when an assertion fails, so no other test sees
				// the override.
				Directory.Delete(policies, true);
			}
			// The CN setter needs no policy and reads back as given.
			provider.MigrationAuthorityCN = "CN=ktm";
			Assert.Equal("CN=ktm", provider.MigrationAuthorityCN);
		}

		[Theory]
		[InlineData("E_KEY_EXISTS", -10054)]
		[InlineData("Failed. Code: 0x8004030D (key exists)", unchecked((int)0x8004030D))]
		[InlineData("Code: 0x1F\nmore", 0x1F)]
		[InlineData("Code: 0x2 then Code: 0x80070005", unchecked((int)0x80070005))]
		public void ExtractsTheErrorCodeOfAMessage(string message, int code)
		{
			// ExtractErrorCode is a non-public instance method, so it is reached by reflection.
			MethodInfo extract = typeof(TcgMigrationProvider).GetMethod("ExtractErrorCode", BindingFlags.NonPublic | BindingFlags.Instance);
			// A message without "Code:" maps to -10054. Otherwise the hexadecimal value after the
			// last "Code:" is returned, ending at a space or newline: "Code: 0x2 then Code:
			// 0x80070005" gives 0x80070005.
			Assert.Equal(code, extract.Invoke(new TcgMigrationProvider(), new object[] { message }));
		}
	}
}
