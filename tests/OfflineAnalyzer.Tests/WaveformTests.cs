using OfflineAnalyzer.App.Models;
using OfflineAnalyzer.App.Services;

namespace OfflineAnalyzer.Tests;

/// <summary>The waveform job as WaveformCard starts it: WaveformStore.Shared.LoadAsync, then
/// WaveformsFor / DidFail. LoadAsync records its outcome before its task completes, so awaiting it
/// is enough. Every test of the shared store lives in this class, so none run at once.</summary>
public sealed class WaveformTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("oa-wave-").FullName;
    public void Dispose() => Directory.Delete(_dir, true);

    private static async Task<IReadOnlyList<WaveformData>> Load(FileResult result)
    {
        await WaveformStore.Shared.LoadAsync(result);
        return WaveformStore.Shared.WaveformsFor(result) ?? throw new Xunit.Sdk.XunitException("no waveform");
    }

    [Fact]
    public async Task StereoFileGivesARowPerChannelWithItsPeaks()
    {
        var left = WavWriter.Sine(48000, 440, 0.5, 1.0);
        var path = WavWriter.Write(Path.Combine(_dir, "tone.wav"), 48000, [left, new float[left.Length]]);

        var rows = await Load(new FileResult(path));
        Assert.Equal(2, rows.Count);
        Assert.InRange(rows[0].Peaks.Max(p => p.Max), 0.495f, 0.5001f);
        Assert.InRange(rows[0].Peaks.Min(p => p.Min), -0.5001f, -0.495f);
        Assert.All(rows[1].Peaks, p => Assert.True(p.Min == 0 && p.Max == 0));
    }

    [Fact]
    public async Task MultiMonoSetGivesARowPerFileInChannelOrder()
    {
        // A member with two channels gives its first.
        var r = WavWriter.Write(Path.Combine(_dir, "mix.R.wav"), 48000, [WavWriter.Sine(48000, 440, 0.75, 0.5), WavWriter.Sine(48000, 440, 0.9, 0.5)]);
        var l = WavWriter.Write(Path.Combine(_dir, "mix.L.wav"), 48000, [WavWriter.Sine(48000, 440, 0.25, 0.5)]);
        var processor = new FileProcessor();
        processor.AddFiles([r, l]);

        var rows = await Load(Assert.Single(processor.Results));
        Assert.Equal(2, rows.Count);
        Assert.InRange(rows[0].Peaks.Max(p => p.Max), 0.245f, 0.2501f);
        Assert.InRange(rows[1].Peaks.Max(p => p.Max), 0.745f, 0.7501f);
    }

    [Fact]
    public async Task FileThatIsNotAudioIsReportedAsFailed()
    {
        var path = Path.Combine(_dir, "notes.wav");
        File.WriteAllText(path, "a text file, not audio");
        var result = new FileResult(path);

        await WaveformStore.Shared.LoadAsync(result);
        Assert.True(WaveformStore.Shared.DidFail(result.Id));
        Assert.Null(WaveformStore.Shared.WaveformsFor(result));
    }
}
