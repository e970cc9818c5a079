/*
 * Checks that Base32 encodes with padding and decodes the text back.
 */
using System.Text;
using QUANEVIK.ZALDETOR;
using Xunit;

namespace QUANEVIK.Tests
{
	public class ZaldetorTests
	{
		[Fact]
		public void Base32EncodesWithPaddingAndDecodesBack()
		{
			byte[] b = Encoding.ASCII.GetBytes("foobar");
			// Six bytes are 48 bits, which fill ten characters; six '=' pad them to sixteen.
			Assert.Equal("MZXW6YTBOI======", Base32.Encode(b));
			// Lowercase text must decode to the same bytes.
			Assert.Equal(b, Base32.Decode("mzxw6ytboi======"));
		}
	}
}
