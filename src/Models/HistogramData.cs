using OfflineAnalyzer.App.Native;

namespace OfflineAnalyzer.App.Models;

/// <summary>One 1-second cell of a histogram.</summary>
public readonly struct HistoCell
{
    public double TStart { get; }
    public double MeanV { get; }
    public double MinV { get; }
    public double MaxV { get; }

    public HistoCell(double tStart, double meanV, double minV, double maxV)
    { TStart = tStart; MeanV = meanV; MinV = minV; MaxV = maxV; }
}

/// <summary>Loudness history data for one file: 1 s cells from the EBU engine and from the
/// anchor engine.</summary>
public sealed class HistogramData
{
    private const double AnchorNoSpeechThreshold = -67.0;

    public IReadOnlyList<HistoCell> EbuCells { get; }
    public IReadOnlyList<HistoCell> AnchorCells { get; }
    public bool IsEmpty => EbuCells.Count == 0 && AnchorCells.Count == 0;

    /// <summary>
    /// Null when both lists are empty; otherwise min and max TStart over both engines, with the end
    /// extended one second to cover the last cell.
    /// </summary>
    public (double tMin, double tMax)? TimeRange
    {
        get
        {
            if (IsEmpty) return null;
            var mn = double.MaxValue; var mx = double.MinValue;
            foreach (var c in EbuCells) { mn = Math.Min(mn, c.TStart); mx = Math.Max(mx, c.TStart); }
            foreach (var c in AnchorCells) { mn = Math.Min(mn, c.TStart); mx = Math.Max(mx, c.TStart); }
            return (mn, mx + 1.0); // end of the last 1 s cell
        }
    }

    private HistogramData(List<HistoCell> ebu, List<HistoCell> anchor)
    { EbuCells = ebu; AnchorCells = anchor; }

    /// <summary>Always returns a new instance. If an engine yields no cells, the cells fetched
    /// before are kept.</summary>
    public static HistogramData Build(nint ebuEngine, nint anchorEngine, HistogramData? existing = null)
    {
        // Earlier cells are the fallback, so a refresh where an engine returns nothing does not
        // blank a history already shown.
        var prevEbu = existing?.EbuCells ?? new List<HistoCell>();
        var prevAnchor = existing?.AnchorCells ?? new List<HistoCell>();
        var ebu = ebuEngine != IntPtr.Zero ? BuildEbuCells(ebuEngine) : null;
        var anchor = anchorEngine != IntPtr.Zero ? BuildAnchorCells(anchorEngine) : null;
        var e = ebu is { Count: > 0 } ? ebu : prevEbu;
        var a = anchor is { Count: > 0 } ? anchor : prevAnchor;
        // Copies are made so the new instance never shares a list with the existing one.
        return new HistogramData(new List<HistoCell>(e), new List<HistoCell>(a));
    }

    // EBU: blocks binned to 1 s mean power, dropping the -200 LUFS "no data" floor value.
    // The buffer grows fourfold while the engine fills it completely.
    private static List<HistoCell> BuildEbuCells(nint engine)
    {
        OAEBUBlock[] raw;
        int capacity = 16_384;
        int written;
        while (true)
        {
            raw = new OAEBUBlock[capacity];
            written = OfflineEngineNative.offline_get_ebu_blocks(engine, raw, capacity);
            // A full buffer may mean more blocks are waiting, so capacity grows 16384, 65536,
            // 262144, 1048576 and then stops. Past the cap, a full read is taken as is.
            if (written < capacity || capacity >= 1_000_000) break;
            capacity *= 4;
        }
        if (written <= 0)
            return new List<HistoCell>();

        // The -200 floor is the engine's no-data marker; leaving it in would drag the power mean
        // toward silence.
        var cells = BinInto1s(written,
            i => (raw[i].Timestamp, raw[i].Loudness),
            lufs => lufs > -200.0);
        return ShortTermSmooth(cells, 3.0);
    }

    // ANCHOR: windows placed at index * period, binned to 1 s mean power. Cells at or below
    // the -67 LUFS no-speech floor are dropped.
    private static List<HistoCell> BuildAnchorCells(nint engine)
    {
        OAAnchorWindow[] raw;
        double periodSec;
        int capacity = 16_384;
        int written;
        while (true)
        {
            raw = new OAAnchorWindow[capacity];
            written = OfflineEngineNative.offline_get_anchor_windows(engine, raw, capacity, out periodSec);
            // The anchor cap is higher (up to 5,000,000 requested), so the growth runs to 16384·4⁵
            // = 16,777,216 before stopping.
            if (written < capacity || capacity >= 5_000_000) break;
            capacity *= 4;
        }
        // A non-positive period would collapse every window onto time zero, so the result is
        // treated as empty.
        if (written <= 0 || periodSec <= 0)
            return new List<HistoCell>();

        var cells = BinInto1s(written,
            i => (raw[i].WindowIndex * periodSec, raw[i].Loudness),
            lufs => lufs > AnchorNoSpeechThreshold);
        return ShortTermSmooth(cells, 3.0);
    }

    // Shared binning: group values by floor(t) seconds, mean power plus min/max, output sorted
    // by time.
    private static List<HistoCell> BinInto1s(
        int count, Func<int, (double t, double l)> at, Func<double, bool> filter)
    {
        var bins = new Dictionary<long, (double sumLinear, double min, double max, int n)>();
        for (int i = 0; i < count; i++)
        {
            var (t, l) = at(i);
            if (!double.IsFinite(l) || !filter(l)) continue;
            // Floor keeps negative times in the right bin, e.g. -0.5 goes to key -1 rather than 0.
            long key = (long)Math.Floor(t);
            // Averaging happens in linear power, because averaging dB values would understate loud
            // passages. The ±0.691 offsets cancel on the way back.
            double lin = Math.Pow(10.0, (l + 0.691) / 10.0);
            if (bins.TryGetValue(key, out var b))
                bins[key] = (b.sumLinear + lin, Math.Min(b.min, l), Math.Max(b.max, l), b.n + 1);
            else
                bins[key] = (lin, l, l, 1);
        }
        var keys = new List<long>(bins.Keys);
        keys.Sort();
        var cells = new List<HistoCell>(keys.Count);
        foreach (var k in keys)
        {
            var b = bins[k];
            // The 1e-30 floor keeps Log10 away from zero, which would give negative infinity.
            double mean = -0.691 + 10.0 * Math.Log10(Math.Max(b.sumLinear / b.n, 1e-30));
            cells.Add(new HistoCell(k, mean, b.min, b.max));
        }
        return cells;
    }

    // Symmetric power-mean smoothing over the cells within ±windowSec/3 of each cell; min/max
    // span the same cells.
    internal static List<HistoCell> ShortTermSmooth(List<HistoCell> cells, double windowSec)
    {
        // With zero or one cell there is nothing to smooth, and the same list instance is
        // returned.
        if (cells.Count <= 1) return cells;
        // With windowSec 3 the half-span is 1 s, so each cell averages itself and its immediate
        // neighbours at t-1 and t+1.
        double half = windowSec / 3.0;
        var outList = new List<HistoCell>(cells.Count);
        int start = 0, end = 0;
        double slidingSum = 0.0;
        int slidingCount = 0;
        for (int i = 0; i < cells.Count; i++)
        {
            double t = cells[i].TStart;
            // This relies on the cells being sorted by TStart, as BinInto1s produces them. Both
            // pointers only move forward.
            while (end < cells.Count && cells[end].TStart <= t + half)
            {
                slidingSum += Math.Pow(10.0, (cells[end].MeanV + 0.691) / 10.0);
                slidingCount++;
                end++;
            }
            // The start pointer never passes i, so the current cell always stays in the window and
            // slidingCount stays positive.
            while (start < i && cells[start].TStart < t - half)
            {
                slidingSum -= Math.Pow(10.0, (cells[start].MeanV + 0.691) / 10.0);
                slidingCount--;
                start++;
            }
            double minV = double.PositiveInfinity, maxV = double.NegativeInfinity;
            for (int j = start; j < end; j++)
            {
                if (cells[j].MinV < minV) minV = cells[j].MinV;
                if (cells[j].MaxV > maxV) maxV = cells[j].MaxV;
            }
            double mean = slidingCount > 0
                ? -0.691 + 10.0 * Math.Log10(Math.Max(slidingSum / slidingCount, 1e-30))
                : cells[i].MeanV;
            outList.Add(new HistoCell(cells[i].TStart, mean, minV, maxV));
        }
        return outList;
    }
}
