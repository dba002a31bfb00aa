/*
 * Checks TCAData's parsers: only "1" reads as true, AsDec and AsDbl read a point under a comma
 * culture, and AsBin undoes escapes.
 */
using System.Globalization;
using System.Threading;
using com.Evvavio.TCA;
using Xunit;

namespace com.Evvavio.TCA.Tests
{
	public class TCADataTests
	{
		[Fact]
		public void OnlyOneIsTrue()
		{
			Assert.True(TCAData.AsBool("1"));
			Assert.False(TCAData.AsBool("true"));
		}

		[Fact]
		public void NumbersReadWithAPointWhateverTheCulture()
		{
			CultureInfo saved = Thread.CurrentThread.CurrentCulture;
			// de-DE writes decimals with a comma; the finally restores the thread's culture for
			// later tests.
			Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
			try
			{
				Assert.Equal(1.5m, TCAData.AsDec("1.5"));
				Assert.Equal(2.25, TCAData.AsDbl("2.25"));
			}
			finally
			{
				Thread.CurrentThread.CurrentCulture = saved;
			}
		}

		[Fact]
		public void AsBinUndoesTheEscapes()
		{
			Assert.Equal(new byte[] { 65, 0, 0, 0, 66, 1, 0 }, TCAData.AsBin("A\x01\x04" + "B\x01\x01\x01\x02"));
		}
	}
}
