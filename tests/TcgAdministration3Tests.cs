/*
 * Checks the third administration interface against state files written through the base fixture.
 * It covers reading the TSS vendor and version and switching the enabled flag with the owner
 * password. It also covers the COM error codes EnableTPM raises for an unowned TPM, a wrong or
 * empty password and a lockout.
 */
using System.Runtime.InteropServices;
using Wave.TCG.ClientServices;
using Xunit;

namespace Tests
{
	public class TcgAdministration3Tests : TpmFile
	{
		[Fact]
		public void ReadsTssAndEnablesTpm()
		{
			// The ownerauth entry is the lowercase hex SHA-1 of "owner", so only that password
			// matches.
			Write("tssvendor=ABCD tssversion=1.2.5 owned=1 ownerauth=" + TcgAdministrationTests.Sha1("owner"));
			TcgAdministration3 admin = new TcgAdministration3();
			Assert.Equal("ABCD", admin.TssManufacturer);
			Assert.Equal("1.2.5", admin.TssVersion);
			Assert.Equal("", admin.XmlOwnerInfo);

			admin.EnableTPM("owner", false);
			Assert.False(admin.TpmEnabled);
			admin.EnableTPM("owner", true);
			Assert.True(admin.TpmEnabled);
		}

		[Theory]
		[InlineData("owned=0", "owner", -10058)]
		[InlineData("owned=1", "wrong", -10057)]
		[InlineData("owned=1", "", -10051)]
		[InlineData("owned=1 lockout=1", "owner", -10054)]
		public void EnableTPMMapsErrors(string state, string password, int code)
		{
			Write(state + " ownerauth=" + TcgAdministrationTests.Sha1("owner"));
			Assert.Equal(code, Assert.Throws<COMException>(() => new TcgAdministration3().EnableTPM(password, false)).ErrorCode);
		}
	}
}
