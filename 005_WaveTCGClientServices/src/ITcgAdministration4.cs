using System.Runtime.InteropServices;

namespace Wave.TCG.ClientServices
{
	/// <summary>
	/// interface for checking and resetting the TPM auth lockout
	/// </summary>
	[Guid("C576715C-DB97-4B0D-BE41-1D535706873E")]
	public interface ITcgAdministration4
	{
		bool IsAuthLockOut();
		void ResetAuthLockOut(string ownerPassword);
		void ResetAuthLockOut();
	}
}
