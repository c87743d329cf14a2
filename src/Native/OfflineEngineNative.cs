/*
 * Declares the cdecl entry points of the DSP engine library. Engine calls take the handle from
 * offline_create, which CreateEngineOrThrow checks for null, and the result getters read from that
 * same handle until offline_destroy. offline_process takes interleaved float frames like those
 * AudioDecoder reads. The license and pipeline functions take no handle, so they act on state held
 * inside the library rather than on one engine.
 */
using System.Runtime.InteropServices;

namespace OfflineAnalyzer.App.Native;

/// <summary>
/// P/Invoke bindings for OfflineEngine.dll (the C++ DSP core) and its licensing entry points.
/// </summary>
public static class OfflineEngineNative
{
    /// <summary>
    /// Same file name NativeResolver recognises; renaming it here alone would leave this import to
    /// the default loader.
    /// </summary>
    private const string Dll = "OfflineEngine.dll";
    private const CallingConvention Cdecl = CallingConvention.Cdecl;

    [DllImport(Dll, CallingConvention = Cdecl)] public static extern IntPtr offline_create();
    [DllImport(Dll, CallingConvention = Cdecl)] public static extern void offline_destroy(IntPtr eng);
    [DllImport(Dll, CallingConvention = Cdecl)]
    public static extern void offline_prepare(IntPtr eng, double sampleRate, int numChannels,
        int needsEbuHistory, int needsAtscHistory, int runTruePeak, int runLeq, int leqMode);

    /// <summary>
    /// Fallible wrapper over the create member: throws (rather than handing back a null handle
    /// that would NRE deep inside the next engine call) if the native allocation fails.
    /// </summary>
    public static IntPtr CreateEngineOrThrow()
    {
        var h = offline_create();
        return h != IntPtr.Zero
            ? h
            : throw new InvalidOperationException("DSP engine allocation failed (offline_create returned NULL).");
    }
    /// <summary>
    /// [In] marshals the samples one way only; numFrames times numChannels values must fit in the
    /// array.
    /// </summary>
    [DllImport(Dll, CallingConvention = Cdecl)]
    public static extern void offline_process(IntPtr eng, [In] float[] samples, int numChannels, int numFrames);

    [DllImport(Dll, CallingConvention = Cdecl)] public static extern double offline_get_integrated(IntPtr eng, int mode);
    [DllImport(Dll, CallingConvention = Cdecl)] public static extern double offline_get_lra(IntPtr eng);
    [DllImport(Dll, CallingConvention = Cdecl)] public static extern double offline_get_true_peak(IntPtr eng);
    [DllImport(Dll, CallingConvention = Cdecl)] public static extern double offline_get_sample_peak(IntPtr eng);
    [DllImport(Dll, CallingConvention = Cdecl)] public static extern double offline_get_di_anchor(IntPtr eng);
    [DllImport(Dll, CallingConvention = Cdecl)] public static extern double offline_get_di_lra(IntPtr eng);
    [DllImport(Dll, CallingConvention = Cdecl)] public static extern float offline_get_di_percentage(IntPtr eng);
    [DllImport(Dll, CallingConvention = Cdecl)] public static extern double offline_get_leq_raw_dbfs(IntPtr eng);
    [DllImport(Dll, CallingConvention = Cdecl)] public static extern double offline_get_leq_raw_energy(IntPtr eng);
    [DllImport(Dll, CallingConvention = Cdecl)] public static extern double offline_get_leq_raw_time(IntPtr eng);
    [DllImport(Dll, CallingConvention = Cdecl)] public static extern void offline_set_leq_raw(IntPtr eng, double energy, double time);
    [DllImport(Dll, CallingConvention = Cdecl)] public static extern void offline_finalize_di(IntPtr eng);
    /// <summary>
    /// The caller allocates outBlocks, and maxBlocks bounds how many entries native code may write,
    /// so it must not exceed the array length; [Out] brings the filled structs back.
    /// </summary>
    [DllImport(Dll, CallingConvention = Cdecl)]
    public static extern int offline_get_ebu_blocks(IntPtr eng, [Out] OAEBUBlock[] outBlocks, int maxBlocks);

    /// <summary>
    /// Works like the block getter, and also returns the window period through the out parameter.
    /// </summary>
    [DllImport(Dll, CallingConvention = Cdecl)]
    public static extern int offline_get_anchor_windows(IntPtr eng, [Out] OAAnchorWindow[] outWin, int maxWindows,
        out double windowPeriodSec);

    [DllImport(Dll, CallingConvention = Cdecl)] public static extern void license_initialise();
    [DllImport(Dll, CallingConvention = Cdecl)] public static extern int license_is_authorised();
    [DllImport(Dll, CallingConvention = Cdecl)] public static extern int license_get_days_remaining();
    [DllImport(Dll, CallingConvention = Cdecl)] public static extern uint license_get_dsp_token();
    [DllImport(Dll, CallingConvention = Cdecl)] public static extern uint license_dsp_valid_token();
    /// <summary>
    /// The auth string is converted to a narrow string in the system ANSI code page before the
    /// call.
    /// </summary>
    [DllImport(Dll, CallingConvention = Cdecl, CharSet = CharSet.Ansi)]
    public static extern int license_activate([MarshalAs(UnmanagedType.LPStr)] string authString);
    [DllImport(Dll, CallingConvention = Cdecl)] public static extern void license_deactivate();
    /// <summary>
    /// These return IntPtr rather than string, so the marshaller does not try to free memory the
    /// library owns; the public wrappers copy the text instead.
    /// </summary>
    [DllImport(Dll, CallingConvention = Cdecl)] static extern IntPtr license_get_email();
    [DllImport(Dll, CallingConvention = Cdecl)] static extern IntPtr license_generate_challenge();
    [DllImport(Dll, CallingConvention = Cdecl)] static extern IntPtr license_get_runtime_key();

    public static string LicenseEmail() => PtrToAnsi(license_get_email());
    public static string LicenseChallenge() => PtrToAnsi(license_generate_challenge());
    /// <summary>
    /// Passed through unconverted, so the caller decides how to read the pointer.
    /// </summary>
    public static IntPtr LicenseRuntimeKey() => license_get_runtime_key();
    /// <summary>
    /// A null pointer yields an empty string, so the wrappers never return null.
    /// </summary>
    static string PtrToAnsi(IntPtr p) => Marshal.PtrToStringAnsi(p) ?? string.Empty;

    /// <summary>
    /// These take no engine handle, so they act on library-wide state shared by every engine.
    /// </summary>
    [DllImport(Dll, CallingConvention = Cdecl)] public static extern void offline_pipeline_calibrate();
    [DllImport(Dll, CallingConvention = Cdecl)] public static extern void offline_pipeline_reset();
    [DllImport(Dll, CallingConvention = Cdecl)] public static extern int offline_pipeline_is_clean();
    [DllImport(Dll, CallingConvention = Cdecl)] public static extern void offline_pipeline_arm_now();
    /// <summary>
    /// A double[] is blittable and gets pinned, so values the native side writes into buf are
    /// visible afterwards; count should not exceed buf.Length.
    /// </summary>
    [DllImport(Dll, CallingConvention = Cdecl)] public static extern void offline_gate_apply(double[] buf, int count);
}
