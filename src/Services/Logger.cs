namespace OfflineAnalyzer.App.Services;

/// <summary>The diagnostic log: a file beside prefs.json, enabled when that file is there.</summary>
public static class Logger
{
    public static string LogFilePath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "UDPAudioMeter", "OfflineAnalyzer", "log.txt");

    public static bool IsEnabled => File.Exists(LogFilePath);
}
