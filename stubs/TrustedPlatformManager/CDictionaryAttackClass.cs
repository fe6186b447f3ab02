// Stand-in for the platform manager's dictionary attack component: switches the warning the TPM
// stack gives on a dictionary attack, kept as "warning" in the TPM stand-in's state.
namespace TrustedPlatformManager
{
	public interface IDictionaryAttack
	{
		void EnableWarning();
		void DisableWarning();
	}

	public class CDictionaryAttackClass : IDictionaryAttack
	{
		public void EnableWarning()
		{
			SetWarning(true);
		}

		public void DisableWarning()
		{
			SetWarning(false);
		}

		static void SetWarning(bool on)
		{
			TpmState state = TpmState.Load();
			state.Set("warning", on);
			state.Save();
		}
	}
}
