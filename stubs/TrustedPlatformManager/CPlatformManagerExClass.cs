// Stand-in for the TPM's platform manager (the TrustedPlatformManager COM component of the TPM
// software stack): status and ownership of the TPM stand-in whose state TpmState keeps. Failures
// come as a COM server gives them: COMException with a PLATFORM_MANAGER_ERRORS code, or the TPM's
// own code where the chip refuses; the password-less forms return the code instead.
using System.Runtime.InteropServices;

namespace TrustedPlatformManager
{
	/// <summary>Codes of the platform manager (first set) and of the TPM utility (E_ set).</summary>
	public enum PLATFORM_MANAGER_ERRORS
	{
		BAD_PARAMETER				= unchecked((int)0x80040201),
		PRIVILEGED_ACCESS_FAILED	= unchecked((int)0x80040202),
		STATUS_INVALID				= unchecked((int)0x80040203),
		USER_CANCELLED				= unchecked((int)0x80040204),
		TPM_IS_NOT_DEACTIVATED		= unchecked((int)0x80040205),
		E_BAD_PARAMETER				= unchecked((int)0x80040211),
		E_AUTH_FAIL					= unchecked((int)0x80040212),
		E_TPM_INVALID_STATE			= unchecked((int)0x80040213),
		E_CANCEL					= unchecked((int)0x80040214)
	}

	public interface IPlatformManagerEx
	{
		string TpmVersion { get; }
		string TpmVendor { get; }
		string TssVersion { get; }
		string TssVendor { get; }
		bool Enabled { get; }
		bool Owned { get; }
		bool Activated { get; }
		void TakeTpmOwnershipEx(string ownerPassword);
		void ChangeTpmOwnershipEx(string oldPassword, string newPassword);
		int TakeTpmOwnership();
		int ChangeTpmOwnership();
	}

	public class CPlatformManagerExClass : IPlatformManagerEx
	{
		/// <summary>The TPM's own answers (TPM 1.2 codes as HRESULTs).</summary>
		internal const int TPM_E_DISABLED = unchecked((int)0x80280007);
		internal const int TPM_E_DEFEND_LOCK_RUNNING = unchecked((int)0x80280803);

		public string TpmVersion { get { return TpmState.Load()["version"]; } }
		public string TpmVendor { get { return TpmState.Load()["vendor"]; } }
		public string TssVersion { get { return TpmState.Load()["tssversion"]; } }
		public string TssVendor { get { return TpmState.Load()["tssvendor"]; } }
		public bool Enabled { get { return TpmState.Load().Is("enabled"); } }
		public bool Owned { get { return TpmState.Load().Is("owned"); } }
		public bool Activated { get { return TpmState.Load().Is("activated"); } }

		public void TakeTpmOwnershipEx(string ownerPassword)
		{
			if (string.IsNullOrEmpty(ownerPassword))
				throw new COMException("The owner password is empty.", (int)PLATFORM_MANAGER_ERRORS.BAD_PARAMETER);
			TpmState state = TpmState.Load();
			int code = CheckTake(state);
			if (code != 0)
				throw new COMException(Message(code), code);
			state.SetOwner(ownerPassword);
		}

		public void ChangeTpmOwnershipEx(string oldPassword, string newPassword)
		{
			if (string.IsNullOrEmpty(newPassword))
				throw new COMException("The new owner password is empty.", (int)PLATFORM_MANAGER_ERRORS.BAD_PARAMETER);
			TpmState state = TpmState.Load();
			int code = CheckOwner(state);
			if (code == 0 && !state.Authorize(oldPassword))
				code = (int)PLATFORM_MANAGER_ERRORS.PRIVILEGED_ACCESS_FAILED;
			if (code != 0)
				throw new COMException(Message(code), code);
			state.SetOwner(newPassword);
		}

		/// <summary>Takes ownership with an owner password the stack picks and keeps.</summary>
		public int TakeTpmOwnership()
		{
			TpmState state = TpmState.Load();
			int code = CheckTake(state);
			if (code == 0)
				state.SetOwner(null);
			return code;
		}

		/// <summary>Changes the owner password the stack keeps; refused when it keeps none.</summary>
		public int ChangeTpmOwnership()
		{
			TpmState state = TpmState.Load();
			int code = CheckOwner(state);
			if (code == 0 && !state.Is("authsaved"))
				code = (int)PLATFORM_MANAGER_ERRORS.PRIVILEGED_ACCESS_FAILED;
			if (code == 0)
				state.SetOwner(null);
			return code;
		}

		static int CheckTake(TpmState state)
		{
			if (state.Is("owned"))
				return (int)PLATFORM_MANAGER_ERRORS.STATUS_INVALID;
			return state.Is("enabled") ? 0 : TPM_E_DISABLED;
		}

		/// <summary>Owner commands need an owned, enabled TPM that is not locked out.</summary>
		internal static int CheckOwner(TpmState state)
		{
			if (!state.Is("owned"))
				return (int)PLATFORM_MANAGER_ERRORS.STATUS_INVALID;
			if (!state.Is("enabled"))
				return TPM_E_DISABLED;
			return state.Is("lockout") ? TPM_E_DEFEND_LOCK_RUNNING : 0;
		}

		internal static string Message(int code)
		{
			switch (code)
			{
				case (int)PLATFORM_MANAGER_ERRORS.STATUS_INVALID: return "The TPM is not in a state that allows this.";
				case (int)PLATFORM_MANAGER_ERRORS.PRIVILEGED_ACCESS_FAILED: return "The owner password is wrong.";
				case TPM_E_DISABLED: return "The TPM is disabled.";
				default: return "The TPM is locked out after wrong owner passwords.";
			}
		}
	}
}
