using System.Text;

namespace OfflineAnalyzer.Tests;

/// <summary>Writes the test's own audio: a RIFF/WAVE file, 16-bit PCM or 32-bit float.</summary>
internal static class WavWriter
{
    /// <summary>channels[c][i] is sample i of channel c, in -1..1.</summary>
    public static string Write(string path, int sampleRate, float[][] channels, bool float32 = false)
    {
        int nch = channels.Length, frames = channels[0].Length, bytes = float32 ? 4 : 2;
        using var w = new BinaryWriter(File.Create(path));
        w.Write(Encoding.ASCII.GetBytes("RIFF")); w.Write(36 + frames * nch * bytes);
        w.Write(Encoding.ASCII.GetBytes("WAVEfmt ")); w.Write(16);
        w.Write((short)(float32 ? 3 : 1)); w.Write((short)nch); w.Write(sampleRate);
        w.Write(sampleRate * nch * bytes); w.Write((short)(nch * bytes)); w.Write((short)(bytes * 8));
        w.Write(Encoding.ASCII.GetBytes("data")); w.Write(frames * nch * bytes);
        for (int i = 0; i < frames; i++)
            foreach (var ch in channels)
                if (float32) w.Write(ch[i]);
                else w.Write((short)Math.Round(Math.Clamp(ch[i], -1f, 1f) * 32767));
        return path;
    }

    /// <summary>A sine of the given frequency, amplitude (linear) and phase, seconds long.</summary>
    public static float[] Sine(int sampleRate, double freq, double amplitude, double seconds, double phase = 0) =>
        Enumerable.Range(0, (int)(sampleRate * seconds))
            .Select(i => (float)(amplitude * Math.Sin(2 * Math.PI * freq * i / sampleRate + phase))).ToArray();
}
