// Stand-in for the platform manager's extended interfaces (TrustedPlatformManager COM component):
// the owner switching the TPM stand-in on or off, and whether it runs in FIPS mode ("fips" in
// TpmState). Failures come as COMException with the codes CPlatformManagerExClass uses.
using System.Runtime.InteropServices;

namespace TrustedPlatformManager
{
	public interface IPlatformManagerExEx
	{
		void EnableTPM(string ownerPassword, bool enable);
	}

	public interface IPlatformManagerExEx2
	{
		bool FIPSMode();
	}

	public class CPlatformManagerExExClass : CPlatformManagerExClass, IPlatformManagerExEx, IPlatformManagerExEx2
	{
		/// <summary>Needs the owner password; works on an enabled or a disabled TPM.</summary>
		public void EnableTPM(string ownerPassword, bool enable)
		{
			if (string.IsNullOrEmpty(ownerPassword))
				throw new COMException("The owner password is empty.", (int)PLATFORM_MANAGER_ERRORS.BAD_PARAMETER);
			TpmState state = TpmState.Load();
			int code = !state.Is("owned") ? (int)PLATFORM_MANAGER_ERRORS.STATUS_INVALID : state.Is("lockout") ? TPM_E_DEFEND_LOCK_RUNNING : 0;
			if (code == 0 && !state.Authorize(ownerPassword))
				code = (int)PLATFORM_MANAGER_ERRORS.PRIVILEGED_ACCESS_FAILED;
			if (code != 0)
				throw new COMException(Message(code), code);
			state.Set("enabled", enable);
			state.Save();
		}

		/// <summary>A disabled TPM cannot be asked.</summary>
		public bool FIPSMode()
		{
			TpmState state = TpmState.Load();
			if (!state.Is("enabled"))
				throw new COMException(Message(TPM_E_DISABLED), TPM_E_DISABLED);
			return state.Is("fips");
		}
	}
}
