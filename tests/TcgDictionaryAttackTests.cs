/*
 * Switching the dictionary-attack warning off and then on writes warning=0 and then warning=1 into
 * the state file.
 */
using System.IO;
using Wave.TCG.ClientServices;
using Xunit;

namespace Tests
{
	public class TcgDictionaryAttackTests : TpmFile
	{
		[Fact]
		public void SwitchesTheWarning()
		{
			TcgDictionaryAttack attack = new TcgDictionaryAttack();
			attack.DisableWarning();
			Assert.Contains("warning=0", File.ReadAllText(Path));
			attack.EnableWarning();
			Assert.Contains("warning=1", File.ReadAllText(Path));
		}
	}
}
