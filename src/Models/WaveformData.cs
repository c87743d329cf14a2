using OfflineAnalyzer.App.Native;

namespace OfflineAnalyzer.App.Models;

/// <summary>One min/max summary bucket of a waveform.</summary>
public readonly struct WaveformPeak
{
    /// <summary>
    /// Each bucket is the min and max sample over its span. The waveform is drawn as vertical bars
    /// between the two.
    /// </summary>
    public float Min { get; }
    public float Max { get; }
    public WaveformPeak(float min, float max) { Min = min; Max = max; }
}

/// <summary>Time-domain waveform as a list of min/max buckets.</summary>
public sealed class WaveformData
{
    public IReadOnlyList<WaveformPeak> Peaks { get; }
    public bool IsEmpty => Peaks.Count == 0;
    public WaveformData(List<WaveformPeak> peaks) => Peaks = peaks;
}
