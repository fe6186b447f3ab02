/*
 * Covers owner-authorization lockout. Wrong passwords given to ChangeOwnership set the lockout
 * that IsAuthLockOut reports, and ResetAuthLockOut clears it, either with the owner password or
 * with no argument. The theory seeds a locked-out state and checks the COM code each failure
 * raises.
 */
using System.Runtime.InteropServices;
using Wave.TCG.ClientServices;
using Xunit;

namespace Tests
{
	public class TcgAdministration4Tests : TpmFile
	{
		[Fact]
		public void WrongOwnerPasswordsLockOutUntilReset()
		{
			new TcgAdministration().TakeOwnership("owner");
			TcgAdministration4 admin4 = new TcgAdministration4();
			Assert.False(admin4.IsAuthLockOut());
			// Three failed attempts reach lockout in this state.
			for (int i = 0; i < 3; i++)
				Assert.Throws<COMException>(() => new TcgAdministration().ChangeOwnership("guess", "new"));
			Assert.True(admin4.IsAuthLockOut());

			admin4.ResetAuthLockOut("owner");
			Assert.False(admin4.IsAuthLockOut());
		}

		[Theory]
		[InlineData("owned=1", "wrong", -10057)]
		[InlineData("owned=0", "owner", -10058)]
		[InlineData("owned=1", "", -10051)]
		[InlineData("owned=1 authsaved=0", null, -10057)]
		[InlineData("owned=1 authsaved=1 enabled=0", null, -10058)]
		public void ResetAuthLockOutMapsErrors(string state, string password, int code)
		{
			Write(state + " lockout=1 ownerauth=" + TcgAdministrationTests.Sha1("owner"));
			TcgAdministration4 admin4 = new TcgAdministration4();
			// A null password selects the parameterless overload, whose outcome depends on the
			// authsaved and enabled entries in the state.
			COMException e = password == null
				? Assert.Throws<COMException>(() => admin4.ResetAuthLockOut())
				: Assert.Throws<COMException>(() => admin4.ResetAuthLockOut(password));
			Assert.Equal(code, e.ErrorCode);
		}

		[Fact]
		public void IsAuthLockOutMapsInvalidState()
		{
			Write("enabled=0");
			Assert.Equal(-10058, Assert.Throws<COMException>(() => new TcgAdministration4().IsAuthLockOut()).ErrorCode);
		}
	}
}
