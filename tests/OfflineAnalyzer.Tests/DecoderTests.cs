using OfflineAnalyzer.App.Native;

namespace OfflineAnalyzer.Tests;

/// <summary>OfflineDecode.dll through AudioDecoder, as every reader of the app drives it.</summary>
public sealed class DecoderTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("oa-decode-").FullName;
    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>Reads up to frames frames in blocks of 1000, as interleaved samples.</summary>
    private static float[] Read(AudioDecoder d, int frames)
    {
        var all = new List<float>();
        var buf = new float[1000 * d.Channels];
        for (int n; frames > 0 && (n = d.Read(buf, Math.Min(1000, frames))) > 0; frames -= n)
            all.AddRange(buf.Take(n * d.Channels));
        return all.ToArray();
    }

    private static float[] Interleave(float[][] ch) =>
        Enumerable.Range(0, ch[0].Length).SelectMany(i => ch.Select(c => c[i])).ToArray();

    // The names hold non-ASCII letters: the path goes in as UTF-16 and must reach FFmpeg intact.
    // 16-bit PCM comes back within two steps of 1/32768 (WavWriter scales by 32767 and rounds).
    [Theory]
    [InlineData("pcm16 é.wav", false, 44100, 6.2e-5)]
    [InlineData("float32 音.wav", true, 96000, 0.0)]
    public void ReportsFormatAndReadsBackEverySample(string name, bool float32, int rate, double tolerance)
    {
        int frames = rate / 2 + 123;
        float[][] ch = [WavWriter.Sine(rate, 997, 0.8, 1.0)[..frames], WavWriter.Sine(rate, 50, 0.3, 1.0, 1)[..frames]];
        var path = WavWriter.Write(Path.Combine(_dir, name), rate, ch, float32);

        using var dec = new AudioDecoder(path);
        Assert.Equal(rate, dec.SampleRate);
        Assert.Equal(2, dec.Channels);
        Assert.Equal(frames, dec.Frames);
        var got = Read(dec, int.MaxValue);
        var want = Interleave(ch);
        Assert.Equal(want.Length, got.Length);
        for (int i = 0; i < want.Length; i++)
            Assert.True(Math.Abs(want[i] - got[i]) <= tolerance, $"sample {i}: {got[i]} != {want[i]}");
        Assert.Equal(0, dec.Read(new float[2000], 1000));
    }

    [Fact]
    public void ReadAfterSeekStartsExactlyAtTheFrame()
    {
        var rnd = new Random(7);
        float[][] ch = [.. Enumerable.Range(0, 2).Select(_ => Enumerable.Range(0, 96000).Select(_ => (float)rnd.NextDouble() - 0.5f).ToArray())];
        var path = WavWriter.Write(Path.Combine(_dir, "noise.wav"), 48000, ch);
        using var dec = new AudioDecoder(path);
        var all = Read(dec, int.MaxValue);

        // Back from the end, back again, a short hop forward (decoded on), a long jump forward, back
        // to just after the start.
        foreach (int n in new[] { 70001, 12345, 15345, 60000, 1 })
        {
            Assert.Equal(0, dec.Seek(n));
            Assert.Equal(all[(2 * n)..(2 * (n + 2000))], Read(dec, 2000));
        }
    }

    [Fact]
    public void UnreadablePathThrows() =>
        Assert.Throws<AudioDecodeException>(() => new AudioDecoder(Path.Combine(_dir, "missing.wav")));

    [Fact]
    public void PreflightFindsTheDecoderBesideTheTestAssembly()
    {
        Assert.True(File.Exists(Path.Combine(AppContext.BaseDirectory, "OfflineDecode.dll")));
        Assert.True(NativeResolver.Preflight(out var error), error);
    }
}
