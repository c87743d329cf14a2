using OfflineAnalyzer.App.Native;

namespace OfflineAnalyzer.App.Services;

/// <summary>
/// The licence gate over OfflineEngine.dll's license_* entry points. It decides nothing itself:
/// what the native check answers stands.
/// </summary>
public sealed class LicenseService
{
    public static LicenseService Shared { get; } = new();

    private LicenseService() { }

    public void Initialise() => OfflineEngineNative.license_initialise();

    public bool IsAuthorized() => OfflineEngineNative.license_is_authorised() != 0;

    public int DaysRemaining() => OfflineEngineNative.license_get_days_remaining();

    public string Email() => OfflineEngineNative.LicenseEmail();

    public string Challenge() => OfflineEngineNative.LicenseChallenge();

    /// <summary>The native activation runs off the UI thread.</summary>
    public Task<bool> ActivateAsync(string code) =>
        Task.Run(() => OfflineEngineNative.license_activate(code) != 0);
}
