/*
 * Declares the cdecl entry points of the decoder library that AudioDecoder wraps. A handle from
 * decode_open is passed to every other call until decode_close. Error turns the native error text
 * into a managed string.
 */
using System.Runtime.InteropServices;

namespace OfflineAnalyzer.App.Native;

/// <summary>
/// P/Invoke bindings for OfflineDecode.dll — the FFmpeg (libavformat/libavcodec) decoder
/// that turns audio/video container streams into interleaved float PCM for the analysis engine.
/// </summary>
public static class OfflineDecodeNative
{
    /// <summary>
    /// Must match a name NativeResolver recognises, so on Windows the library is loaded from its
    /// probed folders.
    /// </summary>
    const string Dll = "OfflineDecode.dll";
    const CallingConvention Cdecl = CallingConvention.Cdecl;

    [DllImport(Dll, CallingConvention = Cdecl)]
    public static extern IntPtr decode_open([MarshalAs(UnmanagedType.LPWStr)] string pathUtf16);
    [DllImport(Dll, CallingConvention = Cdecl)] public static extern void decode_close(IntPtr d);
    [DllImport(Dll, CallingConvention = Cdecl)] public static extern double decode_sample_rate(IntPtr d);
    [DllImport(Dll, CallingConvention = Cdecl)] public static extern int decode_channels(IntPtr d);
    [DllImport(Dll, CallingConvention = Cdecl)] public static extern long decode_frames(IntPtr d);
    [DllImport(Dll, CallingConvention = Cdecl)]
    public static extern int decode_read(IntPtr d, [Out] float[] outInterleaved, int maxFrames);
    [DllImport(Dll, CallingConvention = Cdecl)] public static extern int decode_seek(IntPtr d, long frame);
    [DllImport(Dll, CallingConvention = Cdecl)] static extern IntPtr decode_error(IntPtr d);

    /// <summary>
    /// A zero handle skips the native call, and a null message pointer becomes an empty string.
    /// </summary>
    public static string Error(IntPtr d) => Marshal.PtrToStringAnsi(d != IntPtr.Zero ? decode_error(d) : IntPtr.Zero) ?? string.Empty;
}
