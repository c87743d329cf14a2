using System.Runtime.CompilerServices;

namespace OfflineAnalyzer.Tests;

internal static class TestSetup
{
    /// <summary>Points the settings folder (ApplicationData) at a temporary one before any test
    /// runs, so no test reads or writes the real user's prefs.json.</summary>
    [ModuleInitializer]
    internal static void IsolateSettingsFolder()
    {
        var dir = Path.Combine(Path.GetTempPath(), "OfflineAnalyzer.Tests-" + Environment.ProcessId);
        Directory.CreateDirectory(dir);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", dir);
    }
}
