using System.Reflection;

namespace OfflineAnalyzer.App.Services;

public static class AppInfo
{
    /// <summary>Version string (e.g. "3.0.0"), read from the assembly's informational version.</summary>
    public static string Version { get; }
        = typeof(AppInfo).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion ?? "1.0";
}
