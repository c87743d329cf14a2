/*
 * Checks model rules: when a row needs analysis, what MergePatch copies per analysis group, how
 * multi-mono names are parsed and labelled, and how values are formatted for display.
 */
using OfflineAnalyzer.App.Models;

namespace OfflineAnalyzer.Tests;

public class ModelRulesTests
{
    /// <summary>
    /// Builds a config with every group off except those named. LeqMode defaults to A.
    /// </summary>
    private static EngineConfig Only(bool ebu = false, bool tp = false, bool atsc = false, bool leq = false,
        bool histo = false, LeqMode mode = LeqMode.A) =>
        new() { Ebur128Enabled = ebu, TruePeakEnabled = tp, AtscEnabled = atsc, LeqEnabled = leq, HistogramEnabled = histo, LeqMode = mode };

    [Fact]
    public void NeedsProcessing_FollowsStateAndWhatIsStillMissing()
    {
        var r = new FileResult("/x.wav");
        Assert.True(r.NeedsProcessing(Only(leq: true)));          // Waiting, something enabled
        Assert.False(r.NeedsProcessing(Only()));                  // nothing enabled
        r.State = ProcessingState.Processing;
        Assert.False(r.NeedsProcessing(Only(ebu: true)));         // never handed out twice
        r.State = ProcessingState.Done;
        // A Done row with none of the EBU results still needs work.
        Assert.True(r.NeedsProcessing(Only(tp: true)));           // true peak needs the EBU group
        r.IntegratedG10 = -23;
        Assert.False(r.NeedsProcessing(Only(ebu: true, tp: true)));
        Assert.True(r.NeedsProcessing(Only(ebu: true, histo: true)));  // EBU cells missing
        Assert.False(r.NeedsProcessing(Only(tp: true, histo: true)));  // histogram without EBU or ATSC
        Assert.True(r.NeedsProcessing(Only(atsc: true)));
        r.DiAnchor = -24;
        Assert.False(r.NeedsProcessing(Only(atsc: true)));
        r.LeqA = 80;
        Assert.False(r.NeedsProcessing(Only(leq: true, mode: LeqMode.A)));
        // Each Leq mode has its own field, so LeqA being present does not satisfy mode C.
        Assert.True(r.NeedsProcessing(Only(leq: true, mode: LeqMode.C)));
        // A Failed row needs processing again even though LeqA is present.
        r.State = ProcessingState.Failed;
        Assert.True(r.NeedsProcessing(Only(leq: true, mode: LeqMode.A)));
    }

    [Fact]
    public void MergePatch_TakesOnlyTheGroupsThatRan_AndAlwaysStateAndError()
    {
        // An empty histogram, used only to check that MergePatch keeps the same instance.
        var histo = HistogramData.Build(IntPtr.Zero, IntPtr.Zero);
        var r = new FileResult("/x.wav")
        {
            IntegratedG10 = -20, DiAnchor = -25, LeqA = 70, LeqC = 71, SampleRate = 44100, HistogramData = histo,
            Progress = 0.5,
        };
        var patch = new FileResult("/x.wav")
        {
            IntegratedG10 = null, Lra = 3, DiAnchor = -30, LeqA = 1, LeqC = 2, NumChannels = 2,
            State = ProcessingState.Failed, Error = "boom",
        };
        // With Leq run in mode C, only LeqC (2) comes from the patch and LeqA stays 70. SampleRate
        // keeps 44100 where the patch has none but takes its 2 channels. State and Error are
        // copied, and Progress returns to 0.
        r.MergePatch(patch, runEBU: true, runATSC: false, runLeq: true, LeqMode.C);
        Assert.Null(r.IntegratedG10);                 // a group that ran overwrites, even with null
        Assert.Equal(3, r.Lra);
        Assert.Equal(-25, r.DiAnchor);                // ATSC did not run
        Assert.Equal((70.0, 2.0), (r.LeqA!.Value, r.LeqC!.Value));
        Assert.Equal((44100.0, 2), (r.SampleRate!.Value, r.NumChannels!.Value));
        Assert.Same(histo, r.HistogramData);
        Assert.Equal((ProcessingState.Failed, "boom", 0.0), (r.State, r.Error, r.Progress));
    }

    [Theory]
    [InlineData("Where_L.WAV", "Where.wav", "L", 0)]
    [InlineData("a.b_Ls.wav", "a.b.wav", "LS", 4)]
    [InlineData("Mix-SUB.aif", "Mix.aif", "SUB", 3)]
    [InlineData("Mix.TFL.wav", "Mix.wav", "TFL", 10)]
    [InlineData("Mix_L_v2.wav", null, null, -1)]
    [InlineData("Mix.wav", null, null, -1)]
    public void MultiMonoDetector_ReadsTheSuffixAfterTheFirstMatchingSeparator(string name, string? key, string? suffix, int index)
    {
        // "a.b_Ls" shows the first separator is skipped when what follows is no channel name:
        // "b_Ls" fails, then "_" gives LS. The suffix comes back upper case and the key's
        // extension lower case. "L_v2" matches nothing, so Detect returns null and BaseName leaves
        // the name as it is.
        var d = MultiMonoDetector.Detect(Path.Combine("/d", name));
        Assert.Equal(key is null ? null : new MultiMonoDetector.Detection(Path.Combine("/d", key), suffix!, index), d);
        Assert.Equal(key is null ? Path.GetFileNameWithoutExtension(name) : Path.GetFileNameWithoutExtension(key),
            MultiMonoDetector.BaseName(Path.GetFileNameWithoutExtension(name)));
    }

    [Theory]
    [InlineData(2, "Stereo")]
    [InlineData(6, "5.1")]
    [InlineData(12, "7.1.4")]
    [InlineData(3, "3 ch")]
    public void MultiMonoDetector_LabelsChannelCounts(int n, string label) =>
        Assert.Equal(label, MultiMonoDetector.FormatLabel(n));

    [Fact]
    public void Format_OneDecimalInvariant_AndADashForSilenceOrNothing()
    {
        // -23.04 rounds to -23.0 and 7.26 to 7.3, both with a point as the decimal mark.
        Assert.Equal("-23.0 LUFS", (-23.04).LufsString());
        Assert.Equal("7.3 LU", 7.26.LuString());
        Assert.Equal("-1.0 dBFS", ((double?)-1.0).DbTpString());
        // A value this low counts as silence and shows as a dash, as do infinity, NaN and null.
        Assert.Equal("—", (-200.0).LufsString());
        Assert.Equal("—", double.NegativeInfinity.DbString());
        Assert.Equal("—", double.NaN.LuString());
        Assert.Equal("—", ((double?)null).LufsString());
    }
}
