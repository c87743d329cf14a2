using CommunityToolkit.Mvvm.ComponentModel;

namespace OfflineAnalyzer.App.Models;

/// <summary>View → Histograms options.</summary>
public partial class HistogramConfig : ObservableObject
{
    /// <summary>
    /// Target and zone are both in loudness units, so the zone band spans target ± ZoneLU, e.g. -18
    /// ± 2 gives -20 to -16.
    /// </summary>
    [ObservableProperty] private double _targetLUFS = -18;   // centre band target (horizontal line)
    [ObservableProperty] private double _halfSpanLU = 20;    // Y axis half-span (±N LU)
    [ObservableProperty] private double _zoneLU = 2;         // ± distance from target line
    [ObservableProperty] private HistoDrawMode _ebuDrawMode = HistoDrawMode.Fill;
    [ObservableProperty] private HistoDrawMode _atscDrawMode = HistoDrawMode.Line;
    [ObservableProperty] private HistogramMode _mode;
}
