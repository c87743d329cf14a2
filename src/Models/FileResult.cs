namespace OfflineAnalyzer.App.Models;

using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;

// ── One row in the file list ──────────────────────────────────────────────────

/// <summary>
/// One row in the file list. Inherits <see cref="ObservableObject"/>, so all
/// <c>[ObservableProperty]</c> fields automatically raise
/// <c>INotifyPropertyChanged</c>.
/// </summary>
public partial class FileResult : ObservableObject
{
    public System.Guid Id { get; } = System.Guid.NewGuid();
    public string Path { get; }
    public string DisplayName { get; }

    /// <summary>
    /// A new row starts Waiting, which NeedsProcessing treats as needing work whenever any
    /// measurement is enabled.
    /// </summary>
    [ObservableProperty] private ProcessingState _state = ProcessingState.Waiting;
    [ObservableProperty] private double? _integratedG10;       // LUFS, null = not yet measured
    [ObservableProperty] private double? _integratedG8;
    [ObservableProperty] private double? _integratedUngated;
    [ObservableProperty] private double? _lra;
    [ObservableProperty] private HistogramData? _histogramData;

    [ObservableProperty] private double? _truePeak;
    [ObservableProperty] private double? _diAnchor;
    [ObservableProperty] private double? _diLRA;
    [ObservableProperty] private double? _diPercentage;
    [ObservableProperty] private double? _leqA;
    [ObservableProperty] private double? _leqC;
    [ObservableProperty] private double? _leqM;
    [ObservableProperty] private double? _sampleRate;
    [ObservableProperty] private int? _numChannels;
    [ObservableProperty] private double? _durationSecs;
    [ObservableProperty] private string? _error;
    [ObservableProperty] private double _progress;

    public FileResult(string path, string? displayName = null)
    {
        Path = path;
        DisplayName = displayName ?? System.IO.Path.GetFileName(path);
    }

    /// <summary>Non-null for the parent row of a multi-mono group;
    /// holds the files that belong to the group.</summary>
    public List<MultiMonoFile>? MultiMonoFiles { get; set; }
    /// <summary>
    /// Multi-mono is decided only by MultiMonoFiles being set, so an empty list still marks a group
    /// parent.
    /// </summary>
    public bool IsMultiMono => MultiMonoFiles is not null;

    /// <summary>Reads the integrated LUFS value for <paramref name="mode"/>.</summary>
    public double? Integrated(GatingMode mode) => mode switch
    {
        GatingMode.G10     => IntegratedG10,
        GatingMode.G8      => IntegratedG8,
        GatingMode.Ungated => IntegratedUngated,
        _                  => null,
    };

    /// <summary>
    /// True if EBU R128 / true-peak results or the EBU histogram cells are still missing.
    /// </summary>
    public bool NeedsEBU(EngineConfig config)
    {
        // G10 stands in for the whole EBU group: true-peak alone also requires IntegratedG10,
        // since MergePatch writes both together.
        bool basic = (config.Ebur128Enabled || config.TruePeakEnabled) && IntegratedG10 is null;
        // EBU histogram cells are only needed when EBU itself is enabled; an existing histogram
        // with no EBU cells still counts as missing.
        bool histogram = config.HistogramEnabled && config.Ebur128Enabled &&
                         (HistogramData is null || HistogramData.EbuCells.Count == 0);
        return basic || histogram;
    }

    /// <summary>
    /// ATSC anchor missing or histogram cells missing.
    /// </summary>
    public bool NeedsATSC(EngineConfig config)
    {
        // DiAnchor stands in for the whole ATSC group; DiLRA and DiPercentage are written
        // alongside it in MergePatch.
        bool basic = config.AtscEnabled && DiAnchor is null;
        bool histogram = config.HistogramEnabled && config.AtscEnabled &&
                         (HistogramData is null || HistogramData.AnchorCells.Count == 0);
        return basic || histogram;
    }

    public bool NeedsLeqA() => LeqA is null;
    public bool NeedsLeqC() => LeqC is null;
    public bool NeedsLeqM() => LeqM is null;

    public bool NeedsLeq(EngineConfig config)
    {
        // Only the currently selected weighting is checked, so switching modes can ask for a new
        // value while the others stay stored.
        if (!config.LeqEnabled) return false;
        return config.LeqMode switch
        {
            LeqMode.A => NeedsLeqA(),
            LeqMode.C => NeedsLeqC(),
            LeqMode.M => NeedsLeqM(),
            _ => false,
        };
    }

    public bool NeedsProcessing(EngineConfig config)
    {
        // A row already being processed is never handed out again, which keeps two workers off one
        // file.
        if (State == ProcessingState.Processing) return false;
        // Waiting and Failed rows need a full run regardless of stored values, as long as any
        // measurement is enabled.
        if (State is ProcessingState.Waiting or ProcessingState.Failed)
            return config.AnyEnabled;
        return NeedsEBU(config) || NeedsATSC(config) || NeedsLeq(config);
    }

    /// <summary>
    /// Adopts the measurement results from <paramref name="patch"/> into this
    /// instance. The runEBU/runATSC/runLeq flags indicate which measurement
    /// groups were actually computed, so a parallel worker does not overwrite
    /// another worker's result with nulls.
    /// </summary>
    public void MergePatch(FileResult patch, bool runEBU, bool runATSC,
                           bool runLeq, LeqMode leqMode)
    {
        // Format details are only taken when present, so a worker that did not read them leaves
        // the existing values alone.
        if (patch.SampleRate.HasValue)   SampleRate = patch.SampleRate;
        if (patch.NumChannels.HasValue)  NumChannels = patch.NumChannels;
        if (patch.DurationSecs.HasValue) DurationSecs = patch.DurationSecs;

        if (runEBU)
        {
            // Assigned even when null: a group that ran but gave no value overwrites the previous
            // result.
            IntegratedG10 = patch.IntegratedG10;
            IntegratedG8 = patch.IntegratedG8;
            IntegratedUngated = patch.IntegratedUngated;
            Lra = patch.Lra;
            TruePeak = patch.TruePeak;
        }
        if (runATSC)
        {
            DiAnchor = patch.DiAnchor;
            DiLRA = patch.DiLRA;
            DiPercentage = patch.DiPercentage;
        }
        if (runLeq)
        {
            // Only the weighting that was computed is copied; an unknown mode copies nothing.
            switch (leqMode)
            {
                case LeqMode.A: LeqA = patch.LeqA; break;
                case LeqMode.C: LeqC = patch.LeqC; break;
                case LeqMode.M: LeqM = patch.LeqM; break;
            }
        }
        // A patch without a histogram keeps the existing one, so workers for EBU and ATSC do not
        // wipe each other's cells.
        if (patch.HistogramData is not null) HistogramData = patch.HistogramData;

        // Error and State always come from the patch, so the last merged worker decides the row's
        // final state.
        Error = patch.Error;
        State = patch.State;
        Progress = 0;
    }

    /// <summary>
    /// Resets the row to its initial waiting state without any measurements.
    /// </summary>
    public void ClearMeasurements()
    {
        // SampleRate, NumChannels and DurationSecs are kept; only measurements, error, histogram
        // and progress are cleared.
        State = ProcessingState.Waiting;
        IntegratedG10 = IntegratedG8 = IntegratedUngated = null;
        Lra = TruePeak = null;
        DiAnchor = DiLRA = DiPercentage = null;
        LeqA = LeqC = LeqM = null;
        Error = null;
        HistogramData = null;
        Progress = 0;
    }
}
