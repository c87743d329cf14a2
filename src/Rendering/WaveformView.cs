using System.Windows;
using System.Windows.Media;
using OfflineAnalyzer.App.Models;

namespace OfflineAnalyzer.App.Rendering;

/// <summary>Lightweight peak-envelope waveform renderer. The expensive DSP already happened
/// off-thread; this only paints the dense per-block peaks, which is fast enough to redraw on
/// resize/selection churn without re-decoding.</summary>
public sealed class WaveformView : FrameworkElement
{
    // Static, frozen brushes shared across every instance — allocating two SolidColorBrushes
    // per render was per-frame GC pressure during panning at large viewport sizes.
    private static readonly Brush BarBrush = Frozen(Color.FromArgb(0xBF, 0x45, 0x87, 0xED));
    private static readonly Brush CenterLine = Frozen(Color.FromArgb(0x33, 0x45, 0x87, 0xED));

    public static readonly DependencyProperty DataProperty = DependencyProperty.Register(
        nameof(Data), typeof(WaveformData), typeof(WaveformView),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    public WaveformData? Data
    {
        get => (WaveformData?)GetValue(DataProperty);
        set => SetValue(DataProperty, value);
    }

    static WaveformView()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(WaveformView), new FrameworkPropertyMetadata(typeof(WaveformView)));
    }

    protected override void OnRender(DrawingContext dc)
    {
        var d = Data;
        // An empty peak list or a zero-sized layout draws nothing, not even the centre line.
        if (d == null || d.Peaks.Count == 0) return;

        double w = ActualWidth, h = ActualHeight;
        if (w <= 0 || h <= 0) return;
        double mid = h / 2.0;
        int n = d.Peaks.Count;
        // Each peak gets an equal slice of the width; with 800 px and 1600 peaks a slice is 0.5
        // px, so the bar width is clamped to 1 px below and neighbouring bars overlap.
        double step = w / n;

        // Every bar goes into one geometry and is drawn with a single DrawGeometry call rather
        // than one draw call per bar.
        var geo = new GeometryGroup();
        for (int i = 0; i < n; i++)
        {
            WaveformPeak p = d.Peaks[i];
            double x = i * step;
            // Peaks are taken as -1..1 and mapped so +1 lands at y=0 and -1 at y=h; with h=200 a
            // peak of 0.5 gives y=50.
            double yMax = mid - p.Max * mid;
            double yMin = mid - p.Min * mid;
            double top = Math.Min(yMax, yMin);
            // Silent blocks with Max equal to Min still draw a 0.5 px sliver, so the trace never
            // has gaps.
            double barH = Math.Max(0.5, Math.Abs(yMin - yMax));
            geo.Children.Add(new RectangleGeometry(new Rect(x, top, Math.Max(1.0, step), barH)));
        }
        dc.DrawGeometry(BarBrush, null, geo);
        dc.DrawLine(new Pen(CenterLine, 0.5), new Point(0, mid), new Point(w, mid));
    }

    /// <summary>Freeze the brush so WPF can cache it as an immutable snapshot (no per-frame
    /// allocation, no accidental animations during panning).</summary>
    private static SolidColorBrush Frozen(Color c) { var b = new SolidColorBrush(c); b.Freeze(); return b; }
}
