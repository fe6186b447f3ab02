using System.Runtime.InteropServices;

namespace Wave.TCG.ClientServices
{
	/// <summary>
	/// interface for TPM ownership without password parameters
	/// </summary>
	[Guid("245B9B63-A4B3-4EF0-B189-206F8ECC8C5F")]
	public interface ITcgAdministration2
	{
		void TakeOwnership();
		void ChangeOwnership();
	}
}
