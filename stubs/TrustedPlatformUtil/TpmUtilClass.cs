// Stand-in for the TPM utility COM component (TrustedPlatformUtil): the auth lockout of the TPM
// stand-in (TpmState, set after repeated wrong owner passwords). Failures throw COMException with
// the E_ codes of PLATFORM_MANAGER_ERRORS.
using System.Runtime.InteropServices;
using TrustedPlatformManager;

namespace TrustedPlatformUtil
{
	public interface ITpmUtil
	{
		void IsAuthLockOut(ref bool locked);
		void ResetAuthLockOut(string ownerPassword);
		void ResetAuthLockOutEx();
	}

	public class TpmUtilClass : ITpmUtil
	{
		public void IsAuthLockOut(ref bool locked)
		{
			TpmState state = TpmState.Load();
			if (!state.Is("enabled"))
				throw new COMException("The TPM is disabled.", (int)PLATFORM_MANAGER_ERRORS.E_TPM_INVALID_STATE);
			locked = state.Is("lockout");
		}

		public void ResetAuthLockOut(string ownerPassword)
		{
			if (string.IsNullOrEmpty(ownerPassword))
				throw new COMException("The owner password is empty.", (int)PLATFORM_MANAGER_ERRORS.E_BAD_PARAMETER);
			TpmState state = TpmState.Load();
			Reset(state, state["ownerauth"] == TpmState.Digest(ownerPassword));
		}

		/// <summary>Resets with the owner password the stack keeps (TakeTpmOwnership()).</summary>
		public void ResetAuthLockOutEx()
		{
			TpmState state = TpmState.Load();
			Reset(state, state.Is("authsaved"));
		}

		static void Reset(TpmState state, bool authorized)
		{
			if (!state.Is("owned") || !state.Is("enabled"))
				throw new COMException("The TPM has no owner or is disabled.", (int)PLATFORM_MANAGER_ERRORS.E_TPM_INVALID_STATE);
			if (!authorized)
				throw new COMException("The owner password is wrong.", (int)PLATFORM_MANAGER_ERRORS.E_AUTH_FAIL);
			state["failures"] = "0";
			state.Set("lockout", false);
			state.Save();
		}
	}
}
