using BelsaVia.Network;
using configNameSpace;
using Xunit;

namespace BelsaVia.Tests
{
    public class UtilityTests
    {
        [Theory]
        [InlineData(0, "zero")]
        [InlineData(21, "twenty-one")]
        [InlineData(105, "one hundred and five")]
        [InlineData(2345, "two thousand three hundred and forty-five")]
        [InlineData(-7, "minus seven")]
        public void Numbers_are_written_in_words(int number, string words)
        {
            Assert.Equal(words, Str.NumberToWords(number));
        }

        [Fact]
        public void First_char_to_upper_refuses_empty_input()
        {
            Assert.Equal("Abc", Str.FirstCharToUpper("abc"));
            Assert.Throws<ArgumentException>(() => Str.FirstCharToUpper(""));
            Assert.Throws<ArgumentNullException>(() => Str.FirstCharToUpper(null));
        }

        [Fact]
        public void Fixed_width_fields_are_cut_or_padded()
        {
            Assert.Equal("abc", StringFormatUtils.Pad("abcdef", 3));
            Assert.Equal("ab  ", StringFormatUtils.Pad("ab", 4));
            Assert.Equal("  ", StringFormatUtils.Pad(null, 2));
            Assert.Equal("00012", StringFormatUtils.NumericPadLeft("A1-2", 5));
            Assert.Equal("1234", StringFormatUtils.NumericPadLeft("123456", 4));
            Assert.Equal("000", StringFormatUtils.NumericPadLeft("abc", 3));
            Assert.Equal("000", StringFormatUtils.NumericPadLeft(" ", 3));
        }

        [Fact]
        public void Machine_names_are_encrypted_reversibly()
        {
            string secret = "V22010".enCrypt();

            Assert.NotEqual("V22010", secret);
            Assert.Equal(secret, "V22010".enCrypt());
            Assert.Equal("V22010", secret.Decrypt());
        }

        [Fact]
        public void Unsupported_revit_years_fall_back_to_2020()
        {
            configCommon.revitYear = "2024";
            Assert.Equal(2024, configCommon.revitYearVal);

            configCommon.revitYear = "2019";
            Assert.Equal("2020", configCommon.revitYear);
            configCommon.revitYear = null;
            Assert.Equal("2020", configCommon.revitYear);
        }
    }
}
