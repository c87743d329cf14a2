/*
 * Ties the file queue held by FileProcessor to the shared preferences and to the window's
 * commands. Processor and engine-config change events re-query command availability and raise
 * change notices for the derived properties, while collection changes and selection updates
 * recompute which center panel shows. The full selection lives in a private list fed by
 * SetSelection, and removal or measurement clearing of it is skipped while processing runs.
 * Analyze hands the current engine config to the processor, and PDF export and TSV copy read only
 * finished rows.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using OfflineAnalyzer.App.Models;
using OfflineAnalyzer.App.Services;
using OfflineAnalyzer.App.Views;

namespace OfflineAnalyzer.App.ViewModels;

/// <summary>Center-panel mode: single-file summary / multi-file table / empty-state drop zone.</summary>
public enum CenterMode { Summary, Table, Empty }

public partial class MainViewModel : ObservableObject
{
    public FileProcessor Processor { get; } = new();
    /// <summary>
    /// The process-wide instance, so EngineConfig and HistoConfig below are the same objects
    /// AppPreferences autosaves.
    /// </summary>
    public AppPreferences Prefs { get; } = AppPreferences.Shared;

    public ObservableCollection<FileResult> Results => Processor.Results;
    public EngineConfig EngineConfig => Prefs.EngineConfig;
    public HistogramConfig HistoConfig => Prefs.HistoConfig;
    public string Version { get; } = AppInfo.Version;

    [ObservableProperty] private FileResult? _selectedResult;
    [ObservableProperty] private CenterMode _centerMode = CenterMode.Empty;

    /// <summary>
    /// Holds the whole selection; SelectedResult mirrors it only when exactly one row is selected.
    /// </summary>
    private List<FileResult> _selection = new();

    public MainViewModel()
    {
        Processor.PropertyChanged += (_, e) =>
        {
            // QueueEta depends on Progress and QueueStartedAt, and Analyze and Export availability
            // on IsProcessing, so only these three names trigger updates.
            if (e.PropertyName is nameof(FileProcessor.IsProcessing) or nameof(FileProcessor.Progress) or nameof(FileProcessor.QueueStartedAt))
            {
                AnalyzeCommand.NotifyCanExecuteChanged();
                ExportPdfCommand.NotifyCanExecuteChanged();
                OnPropertyChanged(nameof(QueueEta));
                OnPropertyChanged(nameof(HasInFlight));
            }
        };
        // Adding or removing rows can move the center between Empty and Table and change whether
        // any row needs processing, so both are recomputed on every collection change.
        Processor.Results.CollectionChanged += (_, _) => { RecomputeCenter(); AnalyzeCommand.NotifyCanExecuteChanged(); };
        // Toggling an analysis changes both the hint and whether any row needs processing under
        // the new config.
        Prefs.EngineConfig.PropertyChanged += (_, _) =>
        {
            OnPropertyChanged(nameof(NeedHistoStreamHint));
            AnalyzeCommand.NotifyCanExecuteChanged();
        };
    }

    partial void OnSelectedResultChanged(FileResult? value)
    {
        AnalyzeCommand.NotifyCanExecuteChanged();
        ExportPdfCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// True only when histogram analysis is on while Ebur128Enabled and AtscEnabled are both off.
    /// </summary>
    public bool NeedHistoStreamHint =>
        Prefs.EngineConfig.HistogramEnabled && !Prefs.EngineConfig.Ebur128Enabled && !Prefs.EngineConfig.AtscEnabled;

    /// <summary>Called (on the UI thread) by the file list on selection change.</summary>
    public void SetSelection(IReadOnlyList<FileResult> sel)
    {
        _selection = sel.ToList();
        // With two or more rows selected this is null, which also disables PDF export through
        // CanExportPdf.
        SelectedResult = _selection.Count == 1 ? _selection[0] : null;
        RecomputeCenter();
    }

    /// <summary>
    /// A single selection wins: one selected row gives Summary; none or several selected with rows
    /// present give Table; no rows at all gives Empty.
    /// </summary>
    private void RecomputeCenter()
        => CenterMode = _selection.Count == 1 ? CenterMode.Summary : (Results.Count > 0 ? CenterMode.Table : CenterMode.Empty);

    /// <summary>
    /// Needs an idle processor, at least one enabled analysis, and at least one row that still
    /// needs processing under the current config.
    /// </summary>
    public bool CanAnalyzeNow()
        => !Processor.IsProcessing && Prefs.EngineConfig.AnyEnabled && Results.Any(r => r.NeedsProcessing(Prefs.EngineConfig));

    /// <summary>True while the processor is running — drives the toolbar Analyze↔Stop swap.</summary>
    public bool HasInFlight => Processor.IsProcessing;
    /// <summary>Number of rows that finished.</summary>
    public int DoneCount => Results.Count(r => r.State == ProcessingState.Done);

    /// <summary>Rough remaining-time estimate from the queue start.</summary>
    public string QueueEta
    {
        get
        {
            var started = Processor.QueueStartedAt;
            double p = Processor.Progress;
            // No estimate (empty string) without a recorded queue start, below 2% progress, or
            // from 99.9% on.
            if (started is null || p <= 0.02 || p >= 0.999) return "";
            // Linear extrapolation: elapsed divided by progress is the projected total, times the
            // unfinished share. Example: 30 s elapsed at p = 0.25 gives 120 s total and 90 s
            // remaining.
            double remaining = (DateTime.UtcNow - started.Value).TotalSeconds / p * (1 - p);
            if (remaining < 5) return "< 5 s";
            // Continuing the example, 90 s shows as "1m 30s"; 42.6 s would round to "43 s".
            return remaining < 60 ? $"{(int)Math.Round(remaining)} s" : $"{(int)(remaining / 60)}m {(int)remaining % 60}s";
        }
    }

    [RelayCommand]
    private void AddFiles()
    {
        var dlg = new OpenFileDialog
        {
            Title = "Select Audio Files",
            Multiselect = true,
            CheckFileExists = true,
            Filter = "Audio files|*.wav;*.aif;*.aiff;*.aifc;*.caf;*.mp3;*.m4a;*.aac;*.flac;*.ogg;*.opus;*.w64;*.bwf;*.rf64|" +
                     "All files|*.*",
        };
        string last = Prefs.FileAddFolder;
        // A missing or deleted folder leaves the dialog's default starting directory.
        if (!string.IsNullOrEmpty(last) && Directory.Exists(last)) dlg.InitialDirectory = last;
        if (dlg.ShowDialog() == true && dlg.FileNames.Length > 0)
        {
            // The folder of the first chosen file is saved at once, bypassing the autosave
            // debounce.
            Prefs.SetFileAddFolder(Path.GetDirectoryName(dlg.FileNames[0]) ?? "");
            Processor.AddFiles(dlg.FileNames);
            RecomputeCenter();
        }
    }

    /// <summary>Called by the window's global drop handling.</summary>
    public void AddDroppedPaths(IEnumerable<string> paths)
    {
        Processor.AddFiles(paths);
        RecomputeCenter();
    }

    [RelayCommand]
    private void RemoveSelected()
    {
        // Resetting the selection afterward drops references to the removed rows and returns the
        // center to Table or Empty.
        if (Processor.IsProcessing) return;
        Processor.RemoveResults(_selection.Select(r => r.Id));
        SetSelection(Array.Empty<FileResult>());
    }

    /// <summary>Clear-measurements trash on the detail card — selection rows only.</summary>
    [RelayCommand]
    private void ClearSelectionMeasurements()
    {
        if (Processor.IsProcessing) return;
        foreach (var r in _selection) r.ClearMeasurements();
        // Both commands re-query their conditions because the cleared rows may change what they
        // allow.
        AnalyzeCommand.NotifyCanExecuteChanged();
        ExportPdfCommand.NotifyCanExecuteChanged();
    }

    [RelayCommand] private void ClearAll()
    {
        Processor.ClearAll();
        // Clearing everything also empties the selection so the center falls back to Empty.
        SetSelection(Array.Empty<FileResult>());
    }

    [RelayCommand] private void ResetAll()
    {
        // Unlike ClearAll, the selection is left as it is here.
        Processor.ClearResults();
        AnalyzeCommand.NotifyCanExecuteChanged();
        ExportPdfCommand.NotifyCanExecuteChanged();
    }

    [RelayCommand(CanExecute = nameof(CanAnalyzeNow))]
    private void Analyze() => Processor.ProcessAll(Prefs.EngineConfig);

    [RelayCommand] private void Stop() => Processor.StopAnalysis();

    [RelayCommand(CanExecute = nameof(CanExportPdf))]
    private void ExportPdf()
    {
        var r = SelectedResult;
        if (r is null) return;
        // The selected result's waveforms come from the shared store and go into the PDF alongside
        // both configs.
        var waveforms = WaveformStore.Shared.WaveformsFor(r);
        PdfExport.Export(r, Prefs.EngineConfig, Prefs.HistoConfig, waveforms);
    }
    private bool CanExportPdf() => SelectedResult?.State == ProcessingState.Done;

    [RelayCommand] private void ShowAbout() => new AboutWindow().ShowDialog();

    /// <summary>Copy-TSV menu — finished rows only.</summary>
    [RelayCommand]
    private void CopyTsv()
    {
        string[] header = { "File", "Duration", "I G10", "I G8", "I Ungated", "LRA", "True Peak",
                            "Dial Int.", "Dial LRA", "Dial %", "Leq(A)", "Leq(C)", "Leq(M)" };
        var lines = new List<string> { string.Join("\t", header) };
        // The header line is always written, so with no finished rows only the header is copied.
        foreach (var r in Results.Where(r => r.State == ProcessingState.Done))
        {
            // Invariant culture keeps a decimal point in every locale; a missing value prints as
            // an em dash.
            string dur = r.DurationSecs is double d ? d.ToString("F1", CultureInfo.InvariantCulture) + " s" : "—";
            string[] cols =
            {
                r.DisplayName, dur,
                Format.LufsString(r.IntegratedG10), Format.LufsString(r.IntegratedG8), Format.LufsString(r.IntegratedUngated),
                Format.LuString(r.Lra), Format.DbTpString(r.TruePeak),
                Format.LufsString(r.DiAnchor), Format.LuString(r.DiLRA),
                r.DiPercentage is double p ? p.ToString("F1", CultureInfo.InvariantCulture) : "—",
                Format.DbTpString(r.LeqA), Format.DbTpString(r.LeqC), Format.DbString(r.LeqM),
            };
            lines.Add(string.Join("\t", cols));
        }
        // Rows are joined with "\n", and a clipboard failure is swallowed with nothing copied.
        try { Clipboard.SetText(string.Join("\n", lines)); } catch { }
    }
}
