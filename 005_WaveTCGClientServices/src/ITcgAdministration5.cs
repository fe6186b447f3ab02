using System.Runtime.InteropServices;

namespace Wave.TCG.ClientServices
{
	/// <summary>
	/// interface for the TPM's FIPS mode
	/// </summary>
	[Guid("552665B8-B209-496C-ABF7-193F91B16035")]
	public interface ITcgAdministration5
	{
		bool FIPSMode { get; }
	}
}
