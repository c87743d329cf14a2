using CommunityToolkit.Mvvm.ComponentModel;

namespace OfflineAnalyzer.App.Models;

/// <summary>User-selectable analysis configuration.</summary>
public partial class EngineConfig : ObservableObject
{
    [ObservableProperty] private bool _atscEnabled;
    [ObservableProperty] private bool _ebur128Enabled = true;
    /// <summary>
    /// G10 is the default gating mode for new configs and for Clone targets before they are
    /// assigned.
    /// </summary>
    [ObservableProperty] private GatingMode _gatingMode = GatingMode.G10;
    [ObservableProperty] private bool _truePeakEnabled = true;
    [ObservableProperty] private bool _leqEnabled;
    [ObservableProperty] private LeqMode _leqMode;
    [ObservableProperty] private bool _histogramEnabled;
    /// <summary>Graph row drawing style for the EBU panel.</summary>
    [ObservableProperty] private HistoDrawMode _ebuDrawMode = HistoDrawMode.Fill;
    /// <summary>Graph row drawing style for the ATSC panel.</summary>
    [ObservableProperty] private HistoDrawMode _atscDrawMode = HistoDrawMode.Line;

    /// <summary>
    /// This is computed on demand and raises no change notification of its own when a flag changes.
    /// </summary>
    public bool AnyEnabled => Ebur128Enabled || TruePeakEnabled || AtscEnabled || LeqEnabled || HistogramEnabled;

    /// <summary>A field-by-field copy, so a caller can't mutate the snapshot another job holds.</summary>
    public EngineConfig Clone() => new()
    {
        Ebur128Enabled = Ebur128Enabled, GatingMode = GatingMode, TruePeakEnabled = TruePeakEnabled,
        AtscEnabled = AtscEnabled, LeqEnabled = LeqEnabled, LeqMode = LeqMode,
        HistogramEnabled = HistogramEnabled, EbuDrawMode = EbuDrawMode, AtscDrawMode = AtscDrawMode,
    };
}
