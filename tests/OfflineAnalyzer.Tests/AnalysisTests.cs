/*
 * Runs real decoding and native analysis on WAV files generated at test time and checks the
 * measured values against known signals. AnalysisSignals writes each named signal once per test
 * class into a fresh temp folder and deletes the folder when the class ends. Analyze installs
 * PumpedContext, adds the files and starts processing, then runs every posted callback on the test
 * thread until IsProcessing turns false. Afterwards it restores the previous context.
 */
using OfflineAnalyzer.App.Models;
using OfflineAnalyzer.App.Native;
using OfflineAnalyzer.App.Services;

namespace OfflineAnalyzer.Tests;

/// <summary>The test signals, written once for the class into its own temp folder.</summary>
public sealed class AnalysisSignals : IDisposable
{
    /// <summary>
    /// Every generated signal uses this rate, and the tests' expected frame counts and cell times
    /// rely on it.
    /// </summary>
    public const int Rate = 48000;
    /// <summary>
    /// A GUID in the folder name keeps this class's files apart from those of any other run.
    /// </summary>
    public string Dir { get; } = Directory.CreateDirectory(
        Path.Combine(Path.GetTempPath(), "OfflineAnalyzer.Analysis-" + Guid.NewGuid().ToString("N"))).FullName;
    /// <summary>
    /// Maps a signal name to its written path. The name alone is the key, so a second Get with the
    /// same name reuses the first file whatever its generator.
    /// </summary>
    private readonly Dictionary<string, string> _made = [];

    /// <summary>
    /// Converts dBFS to a linear amplitude, 10^(dB/20). For example, -23 dBFS gives about 0.0708.
    /// </summary>
    public static float[] Sine(double freq, double dbfs, double seconds) =>
        WavWriter.Sine(Rate, freq, Math.Pow(10, dbfs / 20), seconds);

    /// <summary>
    /// Joins the parts in order, so lengths add: 10 s + 60 s + 10 s gives an 80 s signal.
    /// </summary>
    public static float[] Concat(params float[][] parts) => parts.SelectMany(p => p).ToArray();

    /// <summary>The file of that name, written the first time it is asked for.</summary>
    public string Get(string name, Func<float[][]> channels)
    {
        // The lock makes the look-up and the write one step, so two callers asking for the same
        // name cannot both write the file.
        lock (_made)
        {
            if (!_made.TryGetValue(name, out var path))
                _made[name] = path = WavWriter.Write(Path.Combine(Dir, name), Rate, channels());
            return path;
        }
    }

    public void Dispose() => Directory.Delete(Dir, recursive: true);
}

/// <summary>Runs the analysis through FileProcessor as MainViewModel drives it: AddFiles, then
/// ProcessAll, with the posted merges run on the test's own thread as on the UI thread.</summary>
public class AnalysisTests(AnalysisSignals signals) : IClassFixture<AnalysisSignals>
{
    /// <summary>
    /// A synchronization context whose Post only queues work. Nothing runs until PumpUntil takes it
    /// off the queue.
    /// </summary>
    private sealed class PumpedContext : SynchronizationContext
    {
        private readonly System.Collections.Concurrent.BlockingCollection<(SendOrPostCallback, object?)> _queue = [];
        public override void Post(SendOrPostCallback d, object? state) => _queue.Add((d, state));

        public void PumpUntil(Func<bool> done)
        {
            // A two-minute limit turns a hung analysis into a TimeoutException instead of a stuck
            // test run.
            var deadline = DateTime.UtcNow.AddMinutes(2);
            while (!done())
            {
                if (DateTime.UtcNow > deadline) throw new TimeoutException("analysis did not finish");
                // The 50 ms wait lets done() be rechecked even when nothing is posted. Callbacks
                // run on the pumping thread in posting order.
                if (_queue.TryTake(out var item, 50)) item.Item1(item.Item2);
            }
        }
    }

    private static FileProcessor Analyze(EngineConfig config, string[] paths, Action<FileProcessor>? afterStart = null)
    {
        var previous = SynchronizationContext.Current;
        var context = new PumpedContext();
        // Installed before the processor is built and started, so whatever it posts lands in this
        // queue rather than elsewhere.
        SynchronizationContext.SetSynchronizationContext(context);
        try
        {
            var processor = new FileProcessor();
            processor.AddFiles(paths);
            processor.ProcessAll(config);
            // Runs after processing starts but before any posted work is pumped. The stop test
            // uses this gap.
            afterStart?.Invoke(processor);
            context.PumpUntil(() => !processor.IsProcessing);
            return processor;
        }
        finally { SynchronizationContext.SetSynchronizationContext(previous); }
    }

    /// <summary>
    /// Single throws unless exactly one row has that path. A multi-mono group is found under its
    /// first member's path.
    /// </summary>
    private static FileResult Row(FileProcessor p, string path) => p.Results.Single(r => r.Path == path);

    private static EngineConfig Ebu(bool histogram = false) =>
        new() { Ebur128Enabled = true, TruePeakEnabled = true, HistogramEnabled = histogram };

    /// <summary>
    /// Both channels carry the same 1 kHz sine at -23 dBFS for 20 s.
    /// </summary>
    private string SineFile => signals.Get("sine.wav", () =>
    {
        var s = AnalysisSignals.Sine(1000, -23, 20);
        return [s, s];
    });

    private string DialogueFile => signals.Get("dialogue.wav", () =>
    {
        // The fixed seed makes the noise the same on every run. Both calls to Half share one
        // generator, so the two channels get different noise.
        var rnd = new Random(4);
        float[] Half() => AnalysisSignals.Concat(AnalysisSignals.Sine(1000, -23, 10),
            Enumerable.Range(0, AnalysisSignals.Rate * 10).Select(_ => (float)(rnd.NextDouble() * 0.4 - 0.2)).ToArray());
        return [Half(), Half()];
    });

    [Fact]
    public void SineAtMinus23_MeasuresLoudnessTruePeakFormatAndHistogram()
    {
        var row = Row(Analyze(Ebu(histogram: true), [SineFile]), SineFile);

        Assert.Equal(ProcessingState.Done, row.State);
        Assert.Equal(48000, row.SampleRate);
        Assert.Equal(2, row.NumChannels);
        // 960000 frames at 48000 Hz is exactly 20 s.
        Assert.Equal(20.0, row.DurationSecs!.Value, 3);
        Assert.InRange(row.IntegratedG10!.Value, -23.1, -22.9);
        // A steady tone loses nothing to gating, so the G8, G10 and ungated results agree.
        Assert.Equal(row.IntegratedG10.Value, row.IntegratedG8!.Value, 0.1);
        Assert.Equal(row.IntegratedG10.Value, row.IntegratedUngated!.Value, 0.1);
        Assert.InRange(row.Lra!.Value, 0, 1);
        Assert.InRange(row.TruePeak!.Value, -23.2, -22.8);
        // One EBU cell a second, each at the sine's loudness.
        var cells = row.HistogramData!.EbuCells;
        Assert.Equal(Enumerable.Range(0, 20).Select(t => (double)t), cells.Select(c => c.TStart));
        Assert.All(cells, c => Assert.InRange(c.MeanV, -23.2, -22.8));
    }

    [Fact]
    public void ReferenceSignals_GateRangeAndTruePeak()
    {
        // EBU Tech 3341's gating shape, Tech 3342 case 1, and a sine at fs/4 whose samples all
        // fall at 45° off its peaks (-9 dBFS) while the waveform reaches -6 dBFS.
        var gating = signals.Get("gating.wav", () =>
        {
            // The -36 parts lie 13 LU under -23, below the -10 LU relative gate, so G10 keeps only
            // the middle. The ungated mean is about 0.75 + 0.25·0.05 ≈ 0.76 of the -23 power,
            // roughly -24.2, more than 0.5 below.
            var s = AnalysisSignals.Concat(AnalysisSignals.Sine(1000, -36, 10), AnalysisSignals.Sine(1000, -23, 60),
                AnalysisSignals.Sine(1000, -36, 10));
            return [s, s];
        });
        var range = signals.Get("range.wav", () =>
        {
            // Two equal halves 10 LU apart give a loudness range of about 10 LU.
            var s = AnalysisSignals.Concat(AnalysisSignals.Sine(1000, -20, 20), AnalysisSignals.Sine(1000, -30, 20));
            return [s, s];
        });
        var peak = signals.Get("peak.wav", () =>
        {
            // This sine is at 12 kHz with amplitude 0.5 (-6 dBFS) and phase π/4. Every sample
            // lands at ±0.5·sin 45° ≈ 0.354, which is -9 dBFS.
            var s = WavWriter.Sine(AnalysisSignals.Rate, AnalysisSignals.Rate / 4.0, 0.5, 5, Math.PI / 4);
            Assert.True(s.Max(Math.Abs) < Math.Pow(10, -9 / 20.0) + 1e-4);
            return [s, s];
        });

        var p = Analyze(Ebu(), [gating, range, peak]);

        Assert.All(p.Results, r => Assert.Equal(ProcessingState.Done, r.State));
        var g = Row(p, gating);
        Assert.InRange(g.IntegratedG10!.Value, -23.1, -22.9);
        Assert.True(g.IntegratedUngated < g.IntegratedG10 - 0.5);
        Assert.InRange(Row(p, range).Lra!.Value, 9, 11);
        Assert.InRange(Row(p, peak).TruePeak!.Value, -6.3, -5.7);
    }

    [Theory]
    [InlineData(LeqMode.A, 100, -19.1)]
    [InlineData(LeqMode.C, 100, -0.3)]
    [InlineData(LeqMode.M, 6300, 12.2)]
    public void Leq_WeightingAgainstOneKilohertz(LeqMode mode, double freq, double expectedDb)
    {
        // Keyed by frequency, so the 1 kHz reference file is shared by every case of the theory.
        string Mono(double f) => signals.Get($"leq{f}.wav", () => [AnalysisSignals.Sine(f, -20, 2)]);
        string reference = Mono(1000), probe = Mono(freq);

        var p = Analyze(new EngineConfig { Ebur128Enabled = false, TruePeakEnabled = false, LeqEnabled = true, LeqMode = mode },
            [reference, probe]);

        // Any mode other than A or C reads LeqM.
        double? Leq(FileResult r) => mode switch { LeqMode.A => r.LeqA, LeqMode.C => r.LeqC, _ => r.LeqM };
        // The weighting is measured as probe minus reference, within 0.5 dB.
        Assert.Equal(expectedDb, Leq(Row(p, probe))!.Value - Leq(Row(p, reference))!.Value, 0.5);
    }

    [Fact]
    public void Leq_SegmentsSumToOneEngineOverTheWholeFile()
    {
        var row = Row(Analyze(new EngineConfig { Ebur128Enabled = false, TruePeakEnabled = false, LeqEnabled = true, LeqMode = LeqMode.C },
            [DialogueFile]), DialogueFile);

        // One engine fed the whole decoded file; the C mode's fixed offset is 0 dB.
        var engine = OfflineEngineNative.CreateEngineOrThrow();
        try
        {
            using var dec = new AudioDecoder(DialogueFile);
            OfflineEngineNative.offline_prepare(engine, dec.SampleRate, dec.Channels, 0, 0, 0, 1, (int)LeqMode.C);
            var buf = new float[4096 * dec.Channels];
            // Reads 4096-frame blocks until Read returns 0 and feeds each block's n frames to the
            // engine.
            for (int n; (n = dec.Read(buf, 4096)) > 0;)
                OfflineEngineNative.offline_process(engine, buf, dec.Channels, n);
            // Within 0.01 dB, the per-file LeqC must match one engine that saw every frame.
            Assert.Equal(OfflineEngineNative.offline_get_leq_raw_dbfs(engine), row.LeqC!.Value, 0.01);
        }
        finally { OfflineEngineNative.offline_destroy(engine); }
    }

    [Fact]
    public void Dialogue_SineHalfIsDialogueNoiseHalfIsNot()
    {
        var row = Row(Analyze(new EngineConfig { Ebur128Enabled = false, TruePeakEnabled = false, AtscEnabled = true },
            [DialogueFile]), DialogueFile);

        Assert.Equal(ProcessingState.Done, row.State);
        // Half the file is sine and half noise, so the dialogue share lands near 50%.
        Assert.InRange(row.DiPercentage!.Value, 40, 60);
        // The anchor matches the level of the sine half.
        Assert.Equal(-23.0, row.DiAnchor!.Value, 0.5);
    }

    [Fact]
    public void MultiMonoPairIsOneStereoRow_UndecodableFileFails()
    {
        var left = signals.Get("pair_L.wav", () => [AnalysisSignals.Sine(1000, -23, 5)]);
        var right = signals.Get("pair_R.wav", () => [AnalysisSignals.Sine(1000, -23, 5)]);
        // Members with two channels each give their first.
        var wide = signals.Get("wide_L.wav", () => [AnalysisSignals.Sine(1000, -23, 5), AnalysisSignals.Sine(1000, -10, 5)]);
        var wideRight = signals.Get("wide_R.wav", () => [AnalysisSignals.Sine(1000, -23, 5), AnalysisSignals.Sine(1000, -10, 5)]);
        var broken = Path.Combine(signals.Dir, "broken.wav");
        // A text file given an audio extension must end as Failed with an error message.
        File.WriteAllText(broken, "not audio at all");

        var p = Analyze(Ebu(), [left, right, broken, wide, wideRight]);

        // Five paths give three rows: the pair group, the wide group and the broken file.
        Assert.Equal(3, p.Results.Count);
        Assert.InRange(Row(p, wide).IntegratedG10!.Value, -23.1, -22.9);
        var pair = Row(p, left);
        Assert.Equal(2, pair.MultiMonoFiles!.Count);
        Assert.Equal(2, pair.NumChannels);
        // Both channels count, as in the stereo sine: -23 LUFS, not the -26 of one channel.
        Assert.InRange(pair.IntegratedG10!.Value, -23.1, -22.9);
        var bad = Row(p, broken);
        Assert.Equal(ProcessingState.Failed, bad.State);
        Assert.False(string.IsNullOrEmpty(bad.Error));
    }

    [Fact]
    public void StopRightAfterStart_LeavesNoRowProcessing()
    {
        // StopAnalysis runs before any posted work has been pumped.
        var p = Analyze(Ebu(), [SineFile, DialogueFile], processor => processor.StopAnalysis());

        Assert.False(p.IsProcessing);
        Assert.DoesNotContain(p.Results, r => r.State == ProcessingState.Processing);
    }
}
