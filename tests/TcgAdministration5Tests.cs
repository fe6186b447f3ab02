/*
 * FIPSMode reads true from a fips=1 state, but it gives false rather than throwing once the state
 * also has enabled=0.
 */
using Wave.TCG.ClientServices;
using Xunit;

namespace Tests
{
	public class TcgAdministration5Tests : TpmFile
	{
		[Theory]
		[InlineData("fips=1", true)]
		[InlineData("fips=1 enabled=0", false)]
		public void FIPSModeIsFalseWhenTheTpmCannotAnswer(string state, bool fips)
		{
			Write(state);
			Assert.Equal(fips, new TcgAdministration5().FIPSMode);
		}
	}
}
