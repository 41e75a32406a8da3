/*
 * Tests check how the language is detected from the current UI culture and how text lookup falls
 * back.
 */
using System.Globalization;

namespace EllaNix.Tests;

public class StringsTests
{
    /// <summary>
    /// Czech maps to cz rather than cs, a regional culture maps by its language, and the invariant
    /// culture falls back to en.
    /// </summary>
    [Theory]
    [InlineData("cs-CZ", "cz")]
    [InlineData("de-AT", "de")]
    [InlineData("sk-SK", "sk")]
    [InlineData("", "en")]
    public void DetectLanguage_MapsTheSystemLanguage(string culture, string lang)
    {
        // The culture is restored so later tests on the same thread are unaffected.
        var before = CultureInfo.CurrentUICulture;
        try
        {
            CultureInfo.CurrentUICulture = new CultureInfo(culture);
            Assert.Equal(lang, Strings.DetectLanguage());
        }
        finally { CultureInfo.CurrentUICulture = before; }
    }

    [Fact]
    public void Get_FallsBackToEnglishThenTheKey()
    {
        Assert.Equal("Hotovo", Strings.Get("sk", "st_done"));
        // A missing language falls back to English, and a missing key returns the key itself.
        Assert.Equal("Done", Strings.Get("fr", "st_done"));
        Assert.Equal("no_such_key", Strings.Get("de", "no_such_key"));
    }
}
