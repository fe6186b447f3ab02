/*
 * Holds TpmFile, which gives every test a fresh temporary state file named in TPM_STATE_FILE, and
 * the base administration tests. Tests write space-separated key=value entries through Write,
 * drive ownership through the first and second administration interfaces, and check the COM code
 * and message of each failure. Sha1 produces the ownerauth value that the other test files seed.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using Wave.TCG.ClientServices;
using Xunit;

namespace Tests
{
	/// <summary>Points the TPM stand-in (managed, tcg15 and the CSP) at a new state file, removed
	/// with its key store on Dispose.</summary>
	public class TpmFile : IDisposable
	{
		/// <summary>
		/// GetTempFileName creates the file empty, so a test that never calls Write runs against an
		/// empty state.
		/// </summary>
		public readonly string Path = System.IO.Path.GetTempFileName();

		public TpmFile()
		{
			Environment.SetEnvironmentVariable("TPM_STATE_FILE", Path);
		}

		public void Write(string state)
		{
			// Spaces become newlines, so "owned=1 lockout=1" turns into two lines; as a result, a
			// value can't contain a space.
			File.WriteAllText(Path, state.Replace(' ', '\n'));
		}

		public virtual void Dispose()
		{
			File.Delete(Path);
			// Key containers live in a sibling folder named after the state file plus .keys, and
			// it goes together with the file.
			if (Directory.Exists(Path + ".keys"))
				Directory.Delete(Path + ".keys", true);
			// The variable is process-wide, so it is cleared here rather than left pointing at a
			// deleted file.
			Environment.SetEnvironmentVariable("TPM_STATE_FILE", null);
		}
	}

	public class TcgAdministrationTests : TpmFile
	{
		[Fact]
		public void TakesAndChangesOwnership()
		{
			Write("vendor=ABCD version=1.2.3");
			TcgAdministration admin = new TcgAdministration();
			Assert.Equal("ABCD", admin.TpmManufacturer);
			Assert.Equal("1.2.3", admin.TpmVersion);
			Assert.True(admin.TpmEnabled && admin.TpmActivated);
			Assert.False(admin.TpmOwned);

			admin.TakeOwnership("owner");
			Assert.True(admin.TpmOwned);
			admin.ChangeOwnership("owner", "new owner");
			admin.ChangeOwnership("new owner", "owner");
			Assert.Equal(-10056, Assert.Throws<COMException>(() => admin.BackupTpm()).ErrorCode);
		}

		[Theory]
		[InlineData("owned=1", "secret", -10058, "E_TPM_INVALID_STATE")]
		[InlineData("enabled=0", "secret", -10054, "The TPM is disabled.")]
		[InlineData("", "", -10051, "E_BAD_PARAMETER")]
		public void TakeOwnershipMapsErrors(string state, string password, int code, string message)
		{
			// Each case pairs a code with its message: -10058 with E_TPM_INVALID_STATE when the
			// TPM is already owned, -10054 with "The TPM is disabled." for enabled=0, and -10051
			// with E_BAD_PARAMETER for an empty password.
			Write(state);
			COMException e = Assert.Throws<COMException>(() => new TcgAdministration().TakeOwnership(password));
			Assert.Equal(code, e.ErrorCode);
			Assert.Equal(message, e.Message);
		}

		[Theory]
		[InlineData("owned=0", "owner", -10058)]
		[InlineData("owned=1", "wrong", -10057)]
		[InlineData("owned=1 lockout=1", "owner", -10054)]
		public void ChangeOwnershipMapsErrors(string state, string password, int code)
		{
			// Seeding the SHA-1 of "owner" makes "owner" the accepted current password, so "wrong"
			// fails the check and the lockout case fails even with the right one.
			Write(state + " ownerauth=" + Sha1("owner"));
			COMException e = Assert.Throws<COMException>(() => new TcgAdministration().ChangeOwnership(password, "new"));
			Assert.Equal(code, e.ErrorCode);
		}

		[Fact]
		public void TakesAndChangesOwnershipWithoutPassword()
		{
			TcgAdministration2 admin = new TcgAdministration2();
			admin.TakeOwnership();
			Assert.True(admin.TpmOwned);
			admin.ChangeOwnership();

			// A second TakeOwnership on the TPM, which is now owned, fails with the same
			// invalid-state code and message as an owned state file does.
			COMException e = Assert.Throws<COMException>(() => admin.TakeOwnership());
			Assert.Equal("E_TPM_INVALID_STATE", e.Message);
			Assert.Equal(-10058, e.ErrorCode);
		}

		[Theory]
		[InlineData("owned=0", -10058)]
		[InlineData("owned=1 authsaved=0", -10057)]
		public void ChangeOwnershipWithoutPasswordKeepsCodes(string state, int code)
		{
			Write(state);
			Assert.Equal(code, Assert.Throws<COMException>(() => new TcgAdministration2().ChangeOwnership()).ErrorCode);
		}

		/// <summary>
		/// Hashes the UTF-8 bytes and prints them as lowercase hex without dashes, the form in
		/// which a state file's ownerauth entry is matched.
		/// </summary>
		internal static string Sha1(string password)
		{
			using (var sha1 = System.Security.Cryptography.SHA1.Create())
				return BitConverter.ToString(sha1.ComputeHash(System.Text.Encoding.UTF8.GetBytes(password))).Replace("-", "").ToLowerInvariant();
		}
	}
}
