/*
 * Both credential types read their certification authority URL from the user configuration file,
 * and Request throws NotImplementedException for each; Dispose clears the configuration folders.
 */
using System;
using Wave.TCG.ClientServices;
using Xunit;

namespace Tests
{
	public class TcgCredentialTests : IDisposable
	{
		public void Dispose()
		{
			TcgConfigurationTests.Cleanup();
		}

		[Theory]
		[InlineData(typeof(TcgIdentityCredential))]
		[InlineData(typeof(TcgCertifiedCredential))]
		public void CaUrlComesFromConfiguration(Type type)
		{
			TcgConfigurationTests.WriteConfig(TcgConfigurationTests.UserDir, "<ACMURL>http://127.0.0.1:8080/ca</ACMURL>");
			ITcgCredential credential = (ITcgCredential)Activator.CreateInstance(type);
			Assert.Equal("http://127.0.0.1:8080/ca", credential.CertificationAuthorityUrl);
			Assert.Throws<NotImplementedException>(() => credential.Request());
		}
	}
}
