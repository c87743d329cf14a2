namespace OfflineAnalyzer.App.Native;

/// <summary>Decodes any FFmpeg-supported audio to interleaved float32 via the native decoder
/// library (OfflineDecode.dll).</summary>
public sealed class AudioDecoder : IDisposable
{
    private IntPtr _h;

    /// <summary>Native sample rate of the opened source.</summary>
    public double SampleRate { get; }
    public int Channels { get; }
    public long Frames { get; }
    public string Path { get; }

    public AudioDecoder(string path)
    {
        Path = path;
        _h = OfflineDecodeNative.decode_open(path);
        // A null handle means the open failed; throwing here means every other member can assume
        // _h was valid once.
        if (_h == IntPtr.Zero) throw new AudioDecodeException($"Cannot open audio file: {path}");
        SampleRate = OfflineDecodeNative.decode_sample_rate(_h);
        Channels = OfflineDecodeNative.decode_channels(_h);
        Frames = OfflineDecodeNative.decode_frames(_h);
    }

    /// <summary>Read up to <paramref name="maxFrames"/> interleaved-float frames. Returns frames
    /// read; 0 = end of stream.</summary>
    public int Read(float[] dest, int maxFrames) => OfflineDecodeNative.decode_read(_h, dest, maxFrames);

    /// <summary>Seek to the given source-rate frame.</summary>
    public int Seek(long frame) => OfflineDecodeNative.decode_seek(_h, frame);

    /// <summary>
    /// Once disposed, the handle is zero and Error falls back to an empty string instead of calling
    /// into the decoder.
    /// </summary>
    public string Error => OfflineDecodeNative.Error(_h);

    public void Dispose()
    {
        // Zeroing the handle makes a second Dispose a no-op and keeps decode_close from ever
        // running twice on one handle.
        if (_h != IntPtr.Zero) { OfflineDecodeNative.decode_close(_h); _h = IntPtr.Zero; }
    }
}

public sealed class AudioDecodeException : Exception
{
    public AudioDecodeException(string message) : base(message) { }
}
