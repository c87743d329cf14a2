/*
 * PreferencesTests passes PrefsPayload through System.Text.Json and AppPreferences.Shared. They
 * check that set values survive a round trip and that unknown, missing or null values fall back to
 * defaults. HistogramMathTests checks the histogram cell operations. Loudness is averaged as
 * power, 10^((L+0.691)/10), and converted back to LUFS.
 */
using System.Text.Json;
using OfflineAnalyzer.App.Models;
using OfflineAnalyzer.App.Services;

namespace OfflineAnalyzer.Tests;

public class PreferencesTests
{
    private static PrefsPayload Parse(string json) => JsonSerializer.Deserialize<PrefsPayload>(json)!;

    [Fact]
    public void Payload_RoundTripsThroughJson()
    {
        // The shared instance is changed in place, so each test sets every value it later checks.
        var p = AppPreferences.Shared;
        p.EngineConfig.GatingMode = GatingMode.G8;
        p.EngineConfig.LeqMode = LeqMode.M;
        p.EngineConfig.AtscDrawMode = HistoDrawMode.Off;
        p.HistoConfig.TargetLUFS = -23;
        p.HistoConfig.Mode = HistogramMode.PseudoIntegrated;
        p.GeneratedBy = "QC desk";
        var json = JsonSerializer.Serialize(PrefsPayload.From(p));

        // Applying a fresh payload resets to defaults first, so the asserted values must come from
        // the JSON.
        new PrefsPayload().ApplyTo(p);    // back to the defaults
        Assert.Equal(GatingMode.G10, p.EngineConfig.GatingMode);
        Parse(json).ApplyTo(p);

        Assert.Equal((GatingMode.G8, LeqMode.M, HistoDrawMode.Off), (p.EngineConfig.GatingMode, p.EngineConfig.LeqMode, p.EngineConfig.AtscDrawMode));
        Assert.Equal((-23.0, HistogramMode.PseudoIntegrated, "QC desk"), (p.HistoConfig.TargetLUFS, p.HistoConfig.Mode, p.GeneratedBy));
    }

    [Fact]
    public void Payload_FallsBackToDefaults_ForUnknownOrMissingValues()
    {
        // Enum numbers 7 and -1 and the string "bogus" fall back to G10, A and ShortTerm. "off" is
        // read as Off despite its case, while "LINE" ends at Fill. ZoneLU 3 is kept, and the
        // absent TargetLUFS gives -18.
        var payload = Parse("""
            {"engineConfig": {"GatingMode": 7, "LeqMode": -1, "EbuDrawMode": "LINE", "AtscDrawMode": "off"},
             "histoConfig": {"HistoMode": "bogus", "ZoneLU": 3}}
            """);
        var p = AppPreferences.Shared;
        p.EngineConfig.GatingMode = GatingMode.G8;
        p.EngineConfig.LeqMode = LeqMode.C;
        payload.ApplyTo(p);
        Assert.Equal((GatingMode.G10, LeqMode.A), (p.EngineConfig.GatingMode, p.EngineConfig.LeqMode));
        Assert.Equal((HistoDrawMode.Fill, HistoDrawMode.Off), (p.EngineConfig.EbuDrawMode, p.EngineConfig.AtscDrawMode));
        Assert.Equal((HistogramMode.ShortTerm, 3.0, -18.0), (p.HistoConfig.Mode, p.HistoConfig.ZoneLU, p.HistoConfig.TargetLUFS));
        Assert.Equal("Offline Analyzer", p.GeneratedBy);    // absent key: the payload's default
        Assert.True(p.EngineConfig.Ebur128Enabled);

        (p.EngineConfig.GatingMode, p.HistoConfig.ZoneLU) = (GatingMode.G8, 5);
        // A null section resets to its defaults, undoing G8 and ZoneLU 5.
        Parse("""{"engineConfig": null, "histoConfig": null}""").ApplyTo(p);    // null sections: their defaults
        Assert.Equal((GatingMode.G10, 2.0), (p.EngineConfig.GatingMode, p.HistoConfig.ZoneLU));
    }
}

public class HistogramMathTests
{
    /// <summary>
    /// A cell whose minimum, mean and maximum are all v.
    /// </summary>
    private static HistoCell C(double t, double v) => new(t, v, v, v);

    private static double Pow(double lufs) => Math.Pow(10, (lufs + 0.691) / 10);

    private static double PowerMean(params double[] lufs) => -0.691 + 10 * Math.Log10(lufs.Average(Pow));

    [Fact]
    public void PseudoIntegrate_SkipsGatedLead_HoldsThroughGatedCells_RisesFasterThanItFalls()
    {
        // The leading -80 is below the -70 gate, so output starts at t=1. The -90 at t=2 is gated
        // and holds -20. Falling to -30 uses 1-e^(-1/24) ≈ 0.041 of the new power. Rising uses
        // 1-e^(-1/8) ≈ 0.118, so the value climbs about three times faster.
        var outCells = HistogramOps.PseudoIntegrate([C(0, -80), C(1, -20), C(2, -90), C(3, -30)]);
        Assert.Equal([1.0, 2.0, 3.0], outCells.Select(c => c.TStart));
        Assert.Equal(-20, outCells[0].MeanV, 9);
        Assert.Equal(-20, outCells[1].MeanV, 9);      // below the -70 gate: value held
        double fall = 1 - Math.Exp(-1 / 24.0), rise = 1 - Math.Exp(-1 / 8.0);
        Assert.Equal(-0.691 + 10 * Math.Log10(Pow(-20) * (1 - fall) + Pow(-30) * fall), outCells[2].MeanV, 9);
        Assert.Equal(-0.691 + 10 * Math.Log10(Pow(-30) * (1 - rise) + Pow(-20) * rise),
            HistogramOps.PseudoIntegrate([C(0, -30), C(1, -20)])[1].MeanV, 9);
    }

    [Fact]
    public void DownsampleCells_BinsOnAGlobalGridInPowerDomain_SkippingEmptyBins()
    {
        var src = new List<HistoCell> { C(31, -20), C(33, -30), C(36, -25), C(52, -40) };
        // On a 10 s grid from 0, the window 37..59 takes the whole 30 s bin, including cells at 31
        // and 33 before the window start. The empty 40 s bin is left out.
        var bins = HistogramOps.DownsampleCells(src, 37, 59, 10);
        Assert.Equal([30.0, 50.0], bins.Select(b => b.TStart));
        Assert.Equal(PowerMean(-20, -30, -25), bins[0].MeanV, 9);
        Assert.Equal((-30.0, -20.0), (bins[0].MinV, bins[0].MaxV));
        // At the base period the cells are only windowed, a second of margin each side.
        Assert.Equal([33.0, 36.0], HistogramOps.DownsampleCells(src, 34, 35, 1).Select(c => c.TStart));
        Assert.Empty(HistogramOps.DownsampleCells(src, 40, 40, 10));
    }

    [Theory]
    [InlineData(3600, 800, 10)]
    [InlineData(100, 800, 1)]
    [InlineData(1e7, 100, 600)]
    [InlineData(0, 800, 1)]
    public void ChooseBinPeriodSec_PicksTheSmallestCandidateForTwoCellsPerPixel(double window, int px, double period) =>
        Assert.Equal(period, HistogramOps.ChooseBinPeriodSec(window, px));

    [Fact]
    public void ShortTermSmooth_AveragesPowerOverNeighboursWithinASecond()
    {
        var cells = new List<HistoCell> { C(0, -20), C(1, -30), C(2, -20), C(5, -40) };
        // Cell 0 averages with cell 1 but not cell 2, two seconds away. Cell 1 takes all three and
        // their minimum and maximum. The cell at 5 has no neighbour close enough and keeps -40.
        var s = HistogramData.ShortTermSmooth(cells, 3.0);
        Assert.Equal(PowerMean(-20, -30), s[0].MeanV, 9);
        Assert.Equal(PowerMean(-20, -30, -20), s[1].MeanV, 9);
        Assert.Equal((-30.0, -20.0), (s[1].MinV, s[1].MaxV));
        Assert.Equal(-40, s[3].MeanV, 9);              // no neighbour within a second
        var single = new List<HistoCell> { C(0, -20) };
        // A single cell list comes back as the same instance, not a copy.
        Assert.Same(single, HistogramData.ShortTermSmooth(single, 3.0));
    }
}
