/*
 * Checks the messages the licence service returns for empty, malformed and badly checksummed keys.
 * It also checks the locale switch, which falls back to English for an unknown language and
 * returns the key itself for an unknown key.
 */
using DCSCockpitLauncher.Services;
using Xunit;

namespace DCSCockpitLauncher.Tests;

public class LicenceAndLocaleTests
{
    [Fact]
    public void MalformedKeysAndWrongChecksumsAreRefused()
    {
        Assert.Equal("Please enter a serial key.", LicenseService.ValidateKey("").Message);

        var malformed = LicenseService.ValidateKey("GONO-12G4-5678-9ABC");
        Assert.False(malformed.IsValid);
        Assert.StartsWith("Invalid key format.", malformed.Message);

        // A lower-case key gets the checksum message rather than the format message, so it passes
        // the format check.
        var wrongChecksum = LicenseService.ValidateKey("gono-1234-5678-0000"); // the checksum is never 0000
        Assert.False(wrongChecksum.IsValid);
        Assert.Equal("Invalid serial key. Please check and try again.", wrongChecksum.Message);
    }

    [Fact]
    public void KnownLanguageEnglishFallbackAndUnknownKey()
    {
        try
        {
            LocaleService.SetLanguage("fr");
            Assert.Equal("Prêt.", LocaleService.Get("Ready"));

            // An unknown language code falls back to "en".
            LocaleService.SetLanguage("xx");
            Assert.Equal("en", LocaleService.GetLanguage());
            Assert.Equal("Ready.", LocaleService.Get("Ready"));
            Assert.Equal("NoSuchKey", LocaleService.Get("NoSuchKey"));
        }
        finally
        {
            // Resetting in finally keeps later tests in English even when an assertion fails.
            LocaleService.SetLanguage("en");
        }
    }
}
