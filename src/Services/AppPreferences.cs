using System;
using System.ComponentModel;
using System.IO;
using System.Text.Json;
using System.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using OfflineAnalyzer.App.Models;

namespace OfflineAnalyzer.App.Services;

/// <summary>
/// Persistent app preferences (analysis toggles + metering options + settings folders) stored as JSON
/// under the user's application data folder. Observable (INPC) — the toolbar menu, drawer
/// and log settings all bind to these flags.
/// </summary>
public sealed partial class AppPreferences : ObservableObject
{
    private static readonly string PrefsDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "UDPAudioMeter", "OfflineAnalyzer");
    private static readonly string PrefsPath = Path.Combine(PrefsDir, "prefs.json");
    private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = true };

    public static AppPreferences Shared { get; } = new();

    [ObservableProperty] private EngineConfig _engineConfig = new();
    [ObservableProperty] private HistogramConfig _histoConfig = new();
    [ObservableProperty] private string _generatedBy = "Offline Analyzer";
    [ObservableProperty] private string _fileAddFolder;   // initial dir for the "add files" dialog
    [ObservableProperty] private string _pdfExportFolder; // initial dir + filename for the PDF save panel

    /// <summary>Guards underlying-file access + payload capture across UI/debounce threads.</summary>
    private readonly object _ioLock = new();

    private readonly Timer _saveTimer;
    private volatile bool _ready;
    private const int DebounceMs = 500;

    private AppPreferences()
    {
        // Created disarmed; MarkDirty arms it, and each later change restarts the 500 ms wait so a
        // burst of edits gives one write.
        _saveTimer = new Timer(_ => Save(), null, Timeout.Infinite, Timeout.Infinite);
        EngineConfig.PropertyChanged += OnConfigChanged;
        HistoConfig.PropertyChanged += OnConfigChanged;
        // Load runs while _ready is still false, so applying stored values never schedules a save.
        Load();                                              // stored values first, defaults if absent
    }

    private void OnConfigChanged(object? sender, PropertyChangedEventArgs e) => MarkDirty();

    partial void OnGeneratedByChanged(string value) => MarkDirty();

    public void MarkDirty()
    {
        // Before EnableAutosave the change is ignored, so loading stored values doesn't trigger a
        // write.
        if (_ready) _saveTimer.Change(DebounceMs, Timeout.Infinite); // 500 ms debounce, write off main thread
    }

    /// <summary>Called once the stored prefs have been applied, so loading existing config isn't treated as a change.</summary>
    public void EnableAutosave() => _ready = true;

    /// <summary>A successful Add-files browse updates the remembered folder immediately.</summary>
    public void SetFileAddFolder(string path) { FileAddFolder = path; _saveTimer.Change(Timeout.Infinite, Timeout.Infinite); Save(); }

    /// <summary>A successful PDF export updates the remembered folder immediately.</summary>
    public void SetPdfExportFolder(string path) { PdfExportFolder = path; _saveTimer.Change(Timeout.Infinite, Timeout.Infinite); Save(); }

    /// <summary>Atomic write: serialize, write temp + rename under a lock.</summary>
    public void Save()
    {
        try
        {
            lock (_ioLock)
            {
                Directory.CreateDirectory(PrefsDir);
                string json = JsonSerializer.Serialize(PrefsPayload.From(this), JsonOpts);
                // Writing to a temporary file and moving it over the target means a crash
                // mid-write leaves the old file intact.
                string tmp = PrefsPath + ".tmp";
                File.WriteAllText(tmp, json);
                File.Move(tmp, PrefsPath, overwrite: true);
            }
        }
        catch (Exception) { }
    }

    /// <summary>App-exit logic: cancel the pending debounced save and write synchronously once.</summary>
    public void Flush()
    {
        try { _saveTimer.Change(Timeout.Infinite, Timeout.Infinite); } catch { }
        // Nothing is written if autosave was never enabled, so a session that never finished
        // loading can't overwrite the stored file.
        if (_ready) Save();
    }

    private void Load()
    {
        try
        {
            // A missing or unreadable file, or one holding JSON null, leaves the defaults in
            // place.
            if (!File.Exists(PrefsPath)) return;
            var payload = JsonSerializer.Deserialize<PrefsPayload>(File.ReadAllText(PrefsPath), JsonOpts);
            if (payload is null) return;
            payload.ApplyTo(this);
        }
        catch (Exception) { }
    }
}
