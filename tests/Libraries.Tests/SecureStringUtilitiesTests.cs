/*
 * Checks the SecureString helpers' equality test and conversion both ways, including their null
 * handling.
 */
using RalleNix.Utils;
using Xunit;

namespace Libraries.Tests
{
    public class SecureStringUtilitiesTests
    {
        [Theory]
        [InlineData("pa55word", "pa55word", true)]
        [InlineData("pa55word", "pa55wor", false)]
        public void ComparesSecureStrings(string a, string b, bool equal)
        {
            Assert.Equal(equal, a.ConvertToSecureString().IsEqualTo(b.ConvertToSecureString()));
        }

        [Fact]
        public void ConvertsBothWays()
        {
            Assert.Equal("pa55word", SecureStringUtilities.UnsecureString(SecureStringUtilities.SecureString("pa55word")));
            // A null text gives a null SecureString. Unsecuring null gives "" by default, or null
            // when the extra flag is true.
            Assert.Null(SecureStringUtilities.SecureString(null));
            Assert.Equal("", SecureStringUtilities.UnsecureString(null));
            Assert.Null(SecureStringUtilities.UnsecureString(null, true));
        }
    }
}
