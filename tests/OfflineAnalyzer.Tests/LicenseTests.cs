/*
 * Drives the shared licence gate: after Initialise, a made-up code is refused, authorisation stays
 * off, and each challenge asked for differs from the last.
 */
using OfflineAnalyzer.App.Services;

namespace OfflineAnalyzer.Tests;

public class LicenseTests
{
    [Fact]
    public async Task Gate_RefusesACode_AndHandsOutFreshChallenges()
    {
        var licence = LicenseService.Shared;
        licence.Initialise();

        Assert.False(licence.IsAuthorized());
        Assert.False(await licence.ActivateAsync("AAAA-BBBB-CCCC-DDDD"));
        Assert.False(licence.IsAuthorized());
        Assert.NotEqual(licence.Challenge(), licence.Challenge());
    }
}
