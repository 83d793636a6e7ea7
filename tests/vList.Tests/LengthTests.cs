using vListData;
using vListUtils;
using Xunit;

namespace vList.Tests
{
    /// <summary>Lengths as the lists show them and as a person types them in a length cell.</summary>
    public class LengthTests
    {
        [Fact]
        public void ALengthRoundingUpToAFootShowsTheNextFootAndATypedLengthWithAnInchMarkIsRead()
        {
            // 23.9" rounds up to a whole inch, which makes 2', not 1'12.
            Assert.Equal("2'0", convert.DoubleToFeetString(23.9));
            Assert.Equal(Messages.eNumber.eNone, convert.checkString("3'4 1/2\"", out double length));
            Assert.Equal(40.5, length);
            Assert.Equal(Messages.eNumber.eInvalidChars, convert.checkString("3 4 1 2", out _));
        }
    }
}
