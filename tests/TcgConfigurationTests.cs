/*
 * Tests where configuration values come from. A user-level XML file overrides a machine-wide one,
 * which overrides built-in defaults, and KtmUrl falls back to a key-archive path. WriteConfig and
 * Cleanup are shared with the credential tests. Dispose removes both folders, so each following
 * test starts from the defaults.
 */
using System;
using System.IO;
using Wave.TCG.ClientServices;
using Xunit;

namespace Tests
{
	public class TcgConfigurationTests : IDisposable
	{
		internal static readonly string UserDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Northwind Labs");
		static readonly string SystemDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Northwind Labs");
		/// <summary>
		/// Joined with backslashes rather than Path.Combine, so the expected string has backslashes
		/// on every platform.
		/// </summary>
		static readonly string Archive = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\Northwind Labs\\WaveKeyArchive.xml";

		internal static void WriteConfig(string dir, string elements)
		{
			Directory.CreateDirectory(dir);
			// Each call replaces the whole file, so elements from an earlier write to the same
			// folder are lost.
			File.WriteAllText(Path.Combine(dir, "WaveTcgConfiguration.xml"), "<Configuration>" + elements + "</Configuration>");
		}

		public void Dispose()
		{
			Cleanup();
		}

		internal static void Cleanup()
		{
			foreach (string dir in new[] { UserDir, SystemDir })
				if (Directory.Exists(dir))
					Directory.Delete(dir, true);
		}

		[Fact]
		public void UserFileOverSystemFileOverDefault()
		{
			Assert.Equal("http://acm.example", new TcgConfiguration().AcmUrl);
			Assert.Equal(Archive, new TcgConfiguration().KtmUrl);

			WriteConfig(SystemDir, "<ACMURL>http://system</ACMURL><KTMURL>http://ktm</KTMURL><ClientCertificateHash>ab</ClientCertificateHash>");
			TcgConfiguration config = new TcgConfiguration();
			Assert.Equal("http://system", config.AcmUrl);
			Assert.Equal("http://ktm", config.KtmUrl);
			Assert.Equal("ab", config.KtmClientCertificateHash);

			// The user file holds only ACMURL, and AcmUrl reads it over the system file's value.
			WriteConfig(UserDir, "<ACMURL>http://user</ACMURL>");
			Assert.Equal("http://user", new TcgConfiguration().AcmUrl);
		}

		[Theory]
		[InlineData("<ACMURL>x</ACMURL>")]
		[InlineData("<KTMURL></KTMURL>")]
		public void KtmUrlFallsBackToTheArchiveFile(string elements)
		{
			// A missing KTMURL element and an empty one both give the archive path.
			WriteConfig(UserDir, elements);
			Assert.Equal(Archive, new TcgConfiguration().KtmUrl);
		}

		[Fact]
		public void AdministratorWritesThroughToTheFile()
		{
			WriteConfig(UserDir, "<ACMURL>a</ACMURL><KTMURL>k</KTMURL>");
			// A new instance sees the value set on another instance, so the setter writes through
			// to the file rather than only to the object.
			new TcgConfiguration().KtmUrl = "http://127.0.0.1:8080/ktm";
			Assert.Equal("http://127.0.0.1:8080/ktm", new TcgConfiguration().KtmUrl);
		}
	}
}
