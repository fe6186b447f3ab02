/*
 * Exposes a COM class that forwards EnableWarning and DisableWarning unchanged to a
 * TrustedPlatformManager dictionary-attack object created once per instance in the constructor.
 */
namespace Wave.TCG.ClientServices
{
    [System.Runtime.InteropServices.GuidAttribute("822A08E5-AB65-4f3a-A488-B1BFFCF6BF76")]
    [System.Runtime.InteropServices.ClassInterface(System.Runtime.InteropServices.ClassInterfaceType.None)]
    public class TcgDictionaryAttack : ITcgDictionaryAttack
    {
		protected TrustedPlatformManager.IDictionaryAttack pda;

		public TcgDictionaryAttack()
		{
			pda = new TrustedPlatformManager.CDictionaryAttackClass();
		}

		public void EnableWarning()
		{
			pda.EnableWarning();
		}

		public void DisableWarning()
		{
			pda.DisableWarning();
		}

	} // End of TcgDictionaryAttack
}
