namespace OfflineAnalyzer.App.Models;

/// <summary>Pure histogram math.</summary>
public static class HistogramOps
{
    /// <summary>Pseudo-integrated running LUFS over a 1 s cell sequence, one output per cell.
    /// Cells whose result is non-finite or at or below -200 LUFS are not emitted.</summary>
    public static List<HistoCell> PseudoIntegrate(IReadOnlyList<HistoCell> cells, double dt = 1.0)
    {
        var outList = new List<HistoCell>(cells.Count);
        var st = new PseudoIntegratedState();
        foreach (var c in cells)
        {
            // Each cell is fed in order with the same dt, so gaps between cells are not reflected
            // in the decay.
            double v = st.Update(c.MeanV, dt);
            if (!double.IsFinite(v) || v <= -200.0)
                continue; // no ungated value yet
            // the state exposes only the current value, so min and max equal it
            outList.Add(new HistoCell(c.TStart, v, v, v));
        }
        return outList;
    }

    /// <summary>Render-time downsampling of a cell series over [tMin, tMax). binPeriod <= 1.0 s
    /// returns the source cells within the window; otherwise bins in binPeriod s, aligned to a
    /// global grid: mean in the linear power domain, then back via -0.691+10*log10(avg),
    /// min/max across the bin, tStart = grid point, empty grid points skipped.</summary>
    public static List<HistoCell> DownsampleCells(
        IReadOnlyList<HistoCell> src, double tMin, double tMax, double binPeriod)
    {
        if (src.Count == 0 || binPeriod <= 0.0 || tMax <= tMin)
            return new List<HistoCell>();
        // The 1e-9 tolerance treats a computed period of 1.0000000001 as the base period.
        if (binPeriod <= 1.0 + 1e-9)
        {
            // 1 s cells are already the base period — just window them
            var r = new List<HistoCell>();
            foreach (var c in src)
                if (c.TStart >= tMin - 1.0 && c.TStart <= tMax + 1.0)
                    r.Add(c);
            return r;
        }
        // The grid is anchored to multiples of binPeriod rather than to tMin, so bins stay put
        // while panning. For example, tMin 37 with a 10 s period starts the grid at 30.
        double baseGlobal = Math.Floor(tMin / binPeriod) * binPeriod;
        int gridCount = (int)Math.Round(
            (Math.Floor(tMax / binPeriod) * binPeriod - baseGlobal) / binPeriod) + 1;
        if (gridCount <= 0)
            return new List<HistoCell>();
        var outList = new List<HistoCell>(gridCount);
        int srcIdx = 0;
        for (int g = 0; g < gridCount; g++)
        {
            double gridT = baseGlobal + g * binPeriod;
            double gridEnd = gridT + binPeriod;
            // Both src and the grid ascend, so srcIdx only moves forward and the whole pass is
            // linear.
            while (srcIdx < src.Count && src[srcIdx].TStart < gridT)
                srcIdx++;
            double linearSum = 0.0;
            double minV = double.PositiveInfinity, maxV = double.NegativeInfinity;
            int n = 0;
            int k = srcIdx;
            while (k < src.Count && src[k].TStart < gridEnd)
            {
                linearSum += Math.Pow(10.0, (src[k].MeanV + 0.691) / 10.0);
                if (src[k].MinV < minV) minV = src[k].MinV;
                if (src[k].MaxV > maxV) maxV = src[k].MaxV;
                n++;
                k++;
            }
            if (n == 0) continue;
            double meanV = -0.691 + 10.0 * Math.Log10(Math.Max(linearSum / n, 1e-30));
            outList.Add(new HistoCell(gridT, meanV, minV, maxV));
        }
        return outList;
    }

    /// <summary>Chart-only adaptive bin period: the smallest candidate not below
    /// windowSec * 2 / viewportPx, 1 s for empty input, the largest candidate otherwise.</summary>
    public static double ChooseBinPeriodSec(double windowSec, int viewportPx)
    {
        if (windowSec <= 0.0 || viewportPx <= 0)
            return 1.0;
        // Two cells per pixel is the target density. For example, 3600 s over 800 px gives 9, so a
        // 10 s bin is chosen.
        double cellsPerPx = windowSec * 2.0 / viewportPx;
        var candidates = new[] { 1.0, 2.0, 5.0, 10.0, 30.0, 60.0, 120.0, 300.0, 600.0 };
        foreach (var c in candidates)
            if (c >= cellsPerPx) return c;
        return candidates[candidates.Length - 1];
    }
}

/// <summary>Running exponential power average with separate rise and fall time constants.
/// Non-finite cells and cells below the -70 LUFS absolute gate leave the state unchanged and
/// return the last value.</summary>
internal struct PseudoIntegratedState
{
    private double _eAvg;
    private bool _initialized;

    private const double TauUp = 8.0;
    private const double TauDown = 24.0;
    private const double AbsGateLUFS = -70.0;

    public double Update(double shortTermLufs, double dt)
    {
        if (!double.IsFinite(shortTermLufs) || shortTermLufs < AbsGateLUFS)
        {
            // Absolute gate: the cell is excluded from the integration; hold the last value.
            if (!_initialized)
                return double.NegativeInfinity;
            return -0.691 + 10.0 * Math.Log10(Math.Max(_eAvg, 1e-30));
        }

        double lin = Math.Pow(10.0, (shortTermLufs + 0.691) / 10.0);

        if (!_initialized)
        {
            _eAvg = lin;
            _initialized = true;
        }
        else
        {
            // A rise uses the 8 s constant and a fall the 24 s one, so the trace climbs faster
            // than it decays.
            double tau = lin > _eAvg ? TauUp : TauDown;
            // With dt 1 this gives alpha ≈ 0.118 when rising and ≈ 0.041 when falling. The 0.001
            // floor prevents division by zero.
            double alpha = 1.0 - Math.Exp(-dt / Math.Max(tau, 0.001));
            _eAvg += alpha * (lin - _eAvg);
        }

        return -0.691 + 10.0 * Math.Log10(Math.Max(_eAvg, 1e-30));
    }
}
