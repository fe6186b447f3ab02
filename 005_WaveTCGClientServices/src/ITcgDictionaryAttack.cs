using System.Runtime.InteropServices;

namespace Wave.TCG.ClientServices
{
	/// <summary>
	/// interface for switching the dictionary attack warning on and off
	/// </summary>
	[Guid("BE64DC42-6FBE-4B9B-BF92-AB89C964A384")]
	public interface ITcgDictionaryAttack
	{
		void EnableWarning();
		void DisableWarning();
	}
}
