/*
 * LastErrorToTcgErrorCode returns true with a COM exception carrying the expected code for each
 * mapped last-error value, and false with no exception for the unmapped one.
 */
using System.Runtime.InteropServices;
using Wave.TCG.ClientServices;
using Xunit;

namespace Tests
{
	public class TcgErrorCodesTests
	{
		[Theory]
		[InlineData(0x80090009, -10051)]
		[InlineData(0x80090016, -10050)]
		[InlineData(0x80090001, -10050)]
		[InlineData(0x8009000F, -10052)]
		[InlineData(0x80090008, 0)]
		public void MapsCspLastErrors(uint lastError, int code)
		{
			COMException e;
			// unchecked reinterprets the uint as a negative int, since these values exceed
			// int.MaxValue.
			Assert.Equal(code != 0, TcgErrorCodes.LastErrorToTcgErrorCode(unchecked((int)lastError), out e));
			Assert.Equal(code, e == null ? 0 : e.ErrorCode);
		}
	}
}
