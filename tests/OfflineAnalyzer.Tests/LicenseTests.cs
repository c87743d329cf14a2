using OfflineAnalyzer.App.Services;

namespace OfflineAnalyzer.Tests;

public class LicenseTests
{
    [Theory]
    [InlineData("")]
    [InlineData("0000-0000-0000-0000")]
    [InlineData("AAAA-BBBB-CCCC-DDDD")]
    public async Task Gate_RefusesEveryCode_AndHandsOutFreshChallenges(string code)
    {
        var licence = LicenseService.Shared;
        licence.Initialise();

        Assert.False(licence.IsAuthorized());
        Assert.False(await licence.ActivateAsync(code));
        Assert.False(licence.IsAuthorized());
        Assert.NotEqual(licence.Challenge(), licence.Challenge());
    }
}
