/*
 * Checks that license key text survives parsing and formatting, and that the base32 decoder maps
 * its alphabet to 0–31 and rejects anything else.
 */
using Xunit;

namespace ManicTimeServer.Tests.Licensing;

public class LicenseKeyTests
{
    [Theory]
    [InlineData("NONE")]
    [InlineData("Company-ABCD1234")]
    public void ParseReadsWhatFormatKeyWrites(string text)
    {
        var key = LicenseKey.Parse(text);

        Assert.Equal(text, key.FormatKey());
        // A second round trip must give an equal key, not just equal text.
        Assert.Equal(key, LicenseKey.Parse(key.FormatKey()));
    }

    [Fact]
    public void Base32LookupRejectsACharacterOutsideTheAlphabet()
    {
        // Lowercase letters are accepted; a, z, 2 and 7 sit at the alphabet's two ends and give 0,
        // 25, 26 and 31.
        Assert.Equal(new byte[] { 0, 25, 26, 31 }, Base32Lookup.Decode("az27"));

        var exception = Assert.Throws<ArgumentException>(() => Base32Lookup.Decode("AB1"));
        Assert.Contains("1", exception.Message);
    }
}
