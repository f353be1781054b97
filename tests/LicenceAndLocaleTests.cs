using DCSCockpitLauncher.Services;
using Xunit;

namespace DCSCockpitLauncher.Tests;

public class LicenceAndLocaleTests
{
    [Theory]
    [InlineData("")]
    [InlineData("GONO-1234")]
    [InlineData("TEST-1234-5678-9ABC")]
    [InlineData("GONO-12G4-5678-9ABC")]
    public void MalformedKeysAreRefused(string key)
    {
        var result = LicenseService.ValidateKey(key);
        Assert.False(result.IsValid);
        Assert.DoesNotContain("check and try again", result.Message);
    }

    [Theory]
    [InlineData("GONO-1234-5678-0000")]   // the checksum is never 0000
    [InlineData("beta-abcd-ef01-0000")]
    public void WrongChecksumsAreRefused(string key)
    {
        var result = LicenseService.ValidateKey(key);
        Assert.False(result.IsValid);
        Assert.Equal("Invalid serial key. Please check and try again.", result.Message);
    }

    [Fact]
    public void KnownLanguageEnglishFallbackAndUnknownKey()
    {
        try
        {
            LocaleService.SetLanguage("fr");
            Assert.Equal("Prêt.", LocaleService.Get("Ready"));

            LocaleService.SetLanguage("xx");
            Assert.Equal("en", LocaleService.GetLanguage());
            Assert.Equal("Ready.", LocaleService.Get("Ready"));
            Assert.Equal("NoSuchKey", LocaleService.Get("NoSuchKey"));
        }
        finally
        {
            LocaleService.SetLanguage("en");
        }
    }
}
