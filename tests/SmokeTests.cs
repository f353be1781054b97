using DCSCockpitLauncher.Services;
using Xunit;
public class SmokeTests
{
    [Fact] public void Locale() => Assert.Equal("Go/No-Go", LocaleService.Get("AppTitle"));
}
