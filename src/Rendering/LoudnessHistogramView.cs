/*
 * Draws a time-scrolling loudness chart as a WPF element. OnRender paints a backdrop and, once
 * Data and Config are both set and the element is large enough, maps loudness to Y over TargetLUFS
 * ± HalfSpanLU and time to X over the data's time range plus padding. The grid, zone band and time
 * axis go down first. Then up to two cell streams, the EBU cells and the anchor cells, are
 * optionally pseudo-integrated, downsampled to a period fitted to the plot width, and painted as
 * clipped lines or filled areas. A replaced Data redraws through AffectsRender, and edits to
 * Config redraw through its PropertyChanged event.
 */
using OfflineAnalyzer.App.Models;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using static OfflineAnalyzer.App.Models.HistogramOps;

namespace OfflineAnalyzer.App.Rendering;

/// <summary>Scrolling EBU R128 / ATSC A/85 loudness histogram.</summary>
public sealed class LoudnessHistogramView : FrameworkElement
{
    /// <summary>
    /// The left margin holds the right-aligned Y labels, which end at px - 10, and the rotated unit
    /// label at x = 27; the bottom margin holds the time labels centred at pb + 11.
    /// </summary>
    private const double LeftMargin = 42;
    private const double BottomMargin = 22;
    private const double TopMargin = 5;
    private const double RightMargin = 6;

    private static readonly Color Backdrop = Color.FromRgb(26, 33, 39);
    private static readonly Color Ebu = Color.FromRgb(69, 135, 237);
    private static readonly Color Atsc = Color.FromRgb(69, 255, 153);
    private static readonly Typeface UiFace = new(new FontFamily("Segoe UI"), FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);

    /// <summary>
    /// AffectsRender redraws only when a different HistogramData is assigned, because mutating the
    /// same instance does not change the property value.
    /// </summary>
    public static readonly DependencyProperty DataProperty =
        DependencyProperty.Register(nameof(Data), typeof(HistogramData), typeof(LoudnessHistogramView),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));
    public static readonly DependencyProperty ConfigProperty =
        DependencyProperty.Register(nameof(Config), typeof(HistogramConfig), typeof(LoudnessHistogramView),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender, OnConfigChanged));

    [AllowNull] public HistogramData Data { get => (HistogramData)GetValue(DataProperty); set => SetValue(DataProperty, value); }
    [AllowNull] public HistogramConfig Config { get => (HistogramConfig)GetValue(ConfigProperty); set => SetValue(ConfigProperty, value); }

    static LoudnessHistogramView() => DefaultStyleKeyProperty.OverrideMetadata(
        typeof(LoudnessHistogramView), new FrameworkPropertyMetadata(typeof(LoudnessHistogramView)));

    private static void OnConfigChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // Config is a mutable POCO assigned by reference; its own changes
        // reach us by subscribing to its INotifyPropertyChanged.
        var v = (LoudnessHistogramView)d;
        // Moving the handler from the old config to the new one stops a replaced config from still
        // triggering redraws of this view.
        if (e.OldValue is INotifyPropertyChanged o) o.PropertyChanged -= v.OnConfigPropertyChanged;
        if (e.NewValue is INotifyPropertyChanged n) n.PropertyChanged += v.OnConfigPropertyChanged;
        v.InvalidateVisual();
    }
    private void OnConfigPropertyChanged(object? sender, PropertyChangedEventArgs e) => InvalidateVisual();

    protected override void OnRender(DrawingContext dc)
    {
        // PixelsPerDip is passed to every FormattedText so glyphs are sized for the monitor's DPI.
        var dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        var size = new Size(ActualWidth, ActualHeight);
        dc.DrawRectangle(new SolidColorBrush(Backdrop), null, new Rect(size));

        var data = Data;
        var cfg = Config;
        // The backdrop is painted before this return, so an unbound or very small element still
        // shows a plain background.
        if (data is null || cfg is null || size.Width <= 80 || size.Height <= 40) return;

        double px = LeftMargin, py = TopMargin;
        double pw = Math.Max(0, size.Width - LeftMargin - RightMargin);
        double ph = Math.Max(0, size.Height - TopMargin - BottomMargin);
        var plot = new Rect(px, py, pw, ph);
        if (pw <= 10 || ph <= 10) return;
        double pb = py + ph;

        double yMin = cfg.TargetLUFS - cfg.HalfSpanLU;
        double yMax = cfg.TargetLUFS + cfg.HalfSpanLU;
        // A zero or negative HalfSpanLU would make the divisor in HY zero or negative, so nothing
        // is drawn.
        if (yMax - yMin < 1e-6) return;
        // HY clamps l into [yMin, yMax] and maps yMax to the top (py) and yMin to the bottom (py +
        // ph). With target -23 and half span 10, -23 lands at py + 10/20·ph, the vertical middle.
        double HY(double l)
        {
            double t = Math.Min(yMax, Math.Max(yMin, l));
            return py + (yMax - t) / (yMax - yMin) * ph;
        }

        // Empty-data placeholder still draws the axis grid below.
        double viewMin;
        double viewMax;
        // The padding is 5 % of the span but never less than 5 s, and viewMin never drops below 0.
        // For example, 0..600 s gives a 30 s margin and a 0..630 view, while 100..120 s gives
        // 95..125.
        if (data.TimeRange is var tr && tr.HasValue)
        {
            double span = tr.Value.tMax - tr.Value.tMin;
            double margin = Math.Max(5, span * 0.05);
            viewMin = Math.Max(0, tr.Value.tMin - margin);
            viewMax = tr.Value.tMax + margin;
        }
        else
        {
            // With no time range, a fixed 0..30 s window keeps the grid and axis drawable.
            viewMin = 0;
            viewMax = 30;
        }
        double windowSec = viewMax - viewMin;
        if (windowSec <= 0) return;
        // HX maps viewMin to px and viewMax to px + pw linearly; times outside the window land
        // outside the plot.
        double HX(double t) => px + (t - viewMin) / windowSec * pw;

        // Order matters, because later drawing covers earlier: the grid, band and axis sit under
        // both streams.
        DrawYGrid(dc, dpi, cfg, px, pw, yMin, yMax, HY);
        DrawZoneBand(dc, cfg, px, pw, py, ph, HY, yMin, yMax);
        DrawXAxis(dc, dpi, px, pw, py, pb, viewMin, viewMax, windowSec, HX);

        // 1 s cells shrink to pure noise at day-scale zoom, so bucket at
        // roughly the bar width instead.
        int pixelWidth = Math.Max(1, (int)pw);
        // The cell period depends on both the visible duration and the plot's pixel width.
        double cellPeriod = ChooseBinPeriodSec(windowSec, pixelWidth);

        bool pseudo = cfg.Mode == HistogramMode.PseudoIntegrated;
        if (cfg.EbuDrawMode != HistoDrawMode.Off && data.EbuCells.Count > 0)
        {
            // Both branches hand DownsampleCells a List<HistoCell>; in pseudo-integrated mode the
            // cells are first run through PseudoIntegrate with a 1.0 argument.
            var src = pseudo ? PseudoIntegrate(data.EbuCells, 1.0) : new List<HistoCell>(data.EbuCells);
            var cells = DownsampleCells(src, viewMin, viewMax, cellPeriod);
            PaintStream(dc, plot, px, py, pw, ph, pb, yMin, yMax, viewMin, windowSec, cells, cellPeriod,
                        cfg.EbuDrawMode, Ebu, 0.30, 1.5, HX, HY);
        }
        if (cfg.AtscDrawMode != HistoDrawMode.Off && data.AnchorCells.Count > 0)
        {
            var src = pseudo ? PseudoIntegrate(data.AnchorCells, 1.0) : new List<HistoCell>(data.AnchorCells);
            var cells = DownsampleCells(src, viewMin, viewMax, cellPeriod);
            // The anchor stream is drawn after the EBU stream, so it sits on top, with a lighter
            // fill (0.22) and a thicker line (2.0).
            PaintStream(dc, plot, px, py, pw, ph, pb, yMin, yMax, viewMin, windowSec, cells, cellPeriod,
                        cfg.AtscDrawMode, Atsc, 0.22, 2.0, HX, HY);
        }

        // The placeholder text is centred in the plot over the already-drawn grid.
        if (data.IsEmpty)
            DrawText(dc, dpi, "No histogram data", 12, White(0.4), new Point(plot.Left + pw / 2, plot.Top + ph / 2), center: true);

        DrawText(dc, dpi, "LUFS", 12, White(0.25), new Point(27, py + ph / 2), center: true, rotate: -90);
    }

    // MARK: - Grid / axes

    private void DrawYGrid(DrawingContext dc, double dpi, HistogramConfig cfg, double px, double pw, double yMin, double yMax, Func<double, double> y)
    {
        var line = new Pen(Brushes.White, 1);

        void HLine(double lufs, double alpha)
        {
            // The 0.01 LU tolerance lets lines that sit exactly on the span edges survive
            // floating-point rounding.
            if (lufs < yMin - 0.01 || lufs > yMax + 0.01) return;
            double yy = y(lufs);
            // Each PushOpacity must be matched by a Pop, or the opacity would leak into later
            // drawing.
            dc.PushOpacity(alpha);
            dc.DrawLine(line, new Point(px, yy), new Point(px + pw, yy));
            dc.Pop();
        }
        void HLabel(double lufs, double alpha)
        {
            // Labels are rounded to whole LU with the invariant culture and right-aligned to end
            // 10 px left of the plot.
            DrawText(dc, dpi, Math.Round(lufs).ToString("0", CultureInfo.InvariantCulture), 10, White(alpha),
                     new Point(px - 10, y(lufs)), center: true, alignRight: true);
        }

        // Faint half-zone lines.
        if (cfg.HalfSpanLU >= 10)
        {
            // Half-zone lines sit halfway to each edge; for example, target -23 with half span 10
            // gives lines at -18 and -28.
            double h = cfg.HalfSpanLU * 0.5;
            HLine(cfg.TargetLUFS + h, 0.07);
            HLine(cfg.TargetLUFS - h, 0.07);
        }
        // Prominent zone lines + tick labels.
        double upper = cfg.TargetLUFS + cfg.HalfSpanLU;
        double lower = cfg.TargetLUFS - cfg.HalfSpanLU;
        // These outer lines fall exactly on yMax and yMin, which are the top and bottom edges of
        // the plot.
        HLine(upper, 0.18); HLabel(upper, 0.55);
        HLine(lower, 0.18); HLabel(lower, 0.55);
        // Target line.
        double ty = y(cfg.TargetLUFS);
        dc.PushOpacity(0.35);
        dc.DrawLine(line, new Point(px, ty), new Point(px + pw, ty));
        dc.Pop();
        DrawText(dc, dpi, Math.Round(cfg.TargetLUFS).ToString("0", CultureInfo.InvariantCulture), 9.5, White(0.6),
                 new Point(px - 10, ty), center: true, alignRight: true);
    }

    private void DrawZoneBand(DrawingContext dc, HistogramConfig cfg, double px, double pw, double py, double ph,
        Func<double, double> y, double yMin, double yMax)
    {
        // The band spans target ± ZoneLU; for example, -23 with ZoneLU 1 covers -22 to -24. yZLo
        // is the upper pixel edge, so the rectangle height yZHi - yZLo is positive when ZoneLU >
        // 0.
        double zone = cfg.ZoneLU;
        double zLo = cfg.TargetLUFS + zone;
        double zHi = cfg.TargetLUFS - zone;
        // The band is skipped only when it lies wholly above or wholly below the view; a partly
        // visible band is drawn with its edges clamped by HY.
        if (zHi > yMax + 0.1 || zLo < yMin - 0.1) return;    // out of view

        double yZLo = y(zLo);
        double yZHi = y(zHi);
        dc.PushOpacity(0.04);
        dc.DrawRectangle(Brushes.White, null, new Rect(px, yZLo, pw, yZHi - yZLo));
        dc.Pop();

        var dash = new Pen(Brushes.White, 1) { DashStyle = new DashStyle(new double[] { 6, 4 }, 0) };
        dc.PushOpacity(0.22);
        foreach (var yy in new[] { yZLo, yZHi })
            dc.DrawLine(dash, new Point(px, yy), new Point(px + pw, yy));
        dc.Pop();
    }

    private void DrawXAxis(DrawingContext dc, double dpi, double px, double pw, double py, double pb,
        double viewMin, double viewMax, double windowSec, Func<double, double> x)
    {
        // Tick interval chosen so there are roughly 6 labels across the
        // plot, picked from a 1 s - 1 h ladder.
        double[] candidates = { 1.0, 2.0, 5.0, 10.0, 30.0, 60.0, 120.0, 300.0, 600.0, 1800.0, 3600.0 };
        // The chosen interval is the smallest candidate of at least windowSec/6. For example, a
        // 630 s window needs 105 s, which picks 120 s; windows over 21600 s keep 3600 s.
        double tickInterval = 3600.0;
        foreach (double s in candidates)
        {
            if (s >= windowSec / 6.0) { tickInterval = s; break; }
        }
        // The first tick is the first multiple of the interval at or after viewMin; the 1e-3 slack
        // in the loop keeps a tick that falls exactly on viewMax.
        double firstTick = Math.Ceiling(viewMin / tickInterval) * tickInterval;
        var line = new Pen(Brushes.White, 1);
        for (double t = firstTick; t <= viewMax + 1e-3; t += tickInterval)
        {
            double xx = x(t);
            // Gridlines are drawn with a 1 px tolerance, while labels get 20 px, so edge labels
            // may extend into the margins.
            if (xx >= px - 1 && xx <= px + pw + 1)
            {
                dc.PushOpacity(0.1);
                dc.DrawLine(line, new Point(xx, py), new Point(xx, pb));
                dc.Pop();
            }

            // The label truncates to whole seconds and uses h:mm:ss from one hour up, otherwise
            // m:ss; for example, 3725 gives 1:02:05 and 125 gives 2:05.
            int total = (int)t;
            int h = total / 3600;
            int m = (total % 3600) / 60;
            int s = total % 60;
            string label = h > 0
                ? string.Format(CultureInfo.InvariantCulture, "{0}:{1:00}:{2:00}", h, m, s)
                : string.Format(CultureInfo.InvariantCulture, "{0}:{1:00}", m, s);
            if (xx >= px - 20 && xx <= px + pw + 20)
                DrawText(dc, dpi, label, 10, White(0.55), new Point(xx, pb + 11), center: true);
        }
    }

    // MARK: - Stream drawing

    private void PaintStream(DrawingContext dc, Rect plot, double px, double py, double pw, double ph, double pb,
        double yMin, double yMax, double viewMin, double windowSec, List<HistoCell> cells, double cellPeriod,
        HistoDrawMode mode, Color colour, double fillAlpha, double lineWidth,
        Func<double, double> x, Func<double, double> y)
    {
        if (mode == HistoDrawMode.Off || cells.Count == 0 || windowSec <= 0) return;

        // Chunk on time GAPS only: the stream can run a hair outside the
        // plot's left edge, and clipping X at px would break the curve there.
        var chunks = new List<List<Point>>();
        var current = new List<Point>();
        var fillChunks = new List<List<Point>>();
        var fillCurrent = new List<Point>();
        double prevT = -1;
        // A gap means cell starts more than 1.5 periods apart, with a 0.5 s floor on the period;
        // at a 1 s period, starts more than 1.5 s apart split the curve. A prevT of -1 keeps the
        // first cell from counting as a gap.
        double gapSec = Math.Max(0.5, cellPeriod) * 1.5;

        foreach (var c in cells)
        {
            // Each cell plots at its time centre, and its Y is clamped into the plot vertically.
            double xx = x(c.TStart + cellPeriod * 0.5);
            double yv = Math.Min(pb, Math.Max(py, y(c.MeanV)));
            bool gap = prevT >= 0 && (c.TStart - prevT) > gapSec;
            if (gap && current.Count > 0) { chunks.Add(current); current = new List<Point>(); }
            current.Add(new Point(xx, yv));

            if (mode == HistoDrawMode.Fill)
            {
                if (gap && fillCurrent.Count > 0) { fillChunks.Add(fillCurrent); fillCurrent = new List<Point>(); }
                // Each fill chunk opens with a floor point at its first X, so the polygon rises
                // from the bottom edge.
                if (fillCurrent.Count == 0) fillCurrent.Add(new Point(xx, pb));   // anchor at floor
                fillCurrent.Add(new Point(xx, yv));
            }
            prevT = c.TStart;
        }
        if (current.Count > 0) chunks.Add(current);
        if (fillCurrent.Count > 0) fillChunks.Add(fillCurrent);

        // Both the fill and the outline are clipped to the plot rectangle, which is popped at the
        // end.
        dc.PushClip(new RectangleGeometry(plot));
        if (mode == HistoDrawMode.Fill)
        {
            var fill = new SolidColorBrush(Color.FromArgb((byte)(fillAlpha * 255), colour.R, colour.G, colour.B));
            foreach (var chunk in fillChunks)
            {
                // A chunk with fewer than 3 points, meaning the floor anchor plus one sample,
                // encloses no area.
                if (chunk.Count < 3) continue;
                var geo = new StreamGeometry();
                using (var ctx = geo.Open())
                {
                    ctx.BeginFigure(chunk[0], isFilled: true, isClosed: true);
                    for (int i = 1; i < chunk.Count; i++) ctx.LineTo(chunk[i], true, true);
                    // These two segments drop to the floor at the last X and run back along the
                    // floor to the first X, closing the area.
                    ctx.LineTo(new Point(chunk[^1].X, pb), true, true);
                    ctx.LineTo(new Point(chunk[0].X, pb), true, true);
                }
                dc.DrawGeometry(fill, null, geo);
            }
        }
        var outline = new StreamGeometry();
        bool drawn = false;
        using (var ctx = outline.Open())
        {
            foreach (var chunk in chunks)
            {
                // A single cell isolated between gaps has no segment, so it draws no outline.
                if (chunk.Count < 2) continue;
                ctx.BeginFigure(chunk[0], isFilled: false, isClosed: false);
                for (int i = 1; i < chunk.Count; i++) ctx.LineTo(chunk[i], isStroked: true, isSmoothJoin: true);
                drawn = true;
            }
        }
        if (drawn)
        {
            var pen = new Pen(new SolidColorBrush(colour), lineWidth)
            {
                StartLineCap = PenLineCap.Round,
                EndLineCap = PenLineCap.Round,
                LineJoin = PenLineJoin.Round
            };
            dc.DrawGeometry(null, pen, outline);
        }
        dc.Pop();
    }

    /// <summary>
    /// The alpha in 0..1 is scaled to a byte, so 1.0 becomes 255 and 0.4 becomes 102.
    /// </summary>
    private static SolidColorBrush White(double a) => new SolidColorBrush(Color.FromArgb((byte)(a * 255), 255, 255, 255));

    private void DrawText(DrawingContext dc, double dpi, string text, double size, Brush brush,
        Point at, bool center = false, bool alignRight = false, double rotate = 0)
    {
        var ft = new FormattedText(text, CultureInfo.InvariantCulture, FlowDirection.LeftToRight, UiFace, size, brush, dpi);
        // alignRight takes precedence over center; the text is always centred vertically on at.Y.
        var p = new Point(
            alignRight ? at.X - ft.Width : center ? at.X - ft.Width / 2 : at.X,
            at.Y - ft.Height / 2);
        if (rotate != 0)
        {
            // Rotated text turns about the anchor and is always centred on it, so alignRight does
            // not apply here.
            dc.PushTransform(new RotateTransform(rotate, at.X, at.Y));
            dc.DrawText(ft, new Point(at.X - ft.Width / 2, at.Y - ft.Height / 2));
            dc.Pop();
        }
        else dc.DrawText(ft, p);
    }
}
