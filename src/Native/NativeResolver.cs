using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace OfflineAnalyzer.App.Native;

/// <summary>
/// Resolves the unmanaged DSP/decoder libraries before the OS loader gets a chance.
///
/// Every P/Invoke names only its library ("OfflineEngine.dll", not a path). The probe order is:
/// the app's own bin, a native\ subfolder, runtimes\win-x64\native, the build output folders
/// found by walking up from the app directory, then the standard loader (PATH / System32 stay
/// a valid fallback).
///
/// Preflight() loads both libraries so the app can show a named, actionable error instead of
/// failing with a DllNotFoundException. The resolver is installed by a module initializer, so
/// it is in place before any of this assembly's P/Invokes are used.
/// </summary>
public static class NativeResolver
{
    private static readonly string[] OurLibs = { "OfflineEngine.dll", "OfflineDecode.dll" };

    private static readonly Dictionary<string, IntPtr> Loaded =
        new(StringComparer.OrdinalIgnoreCase);

    private static readonly object Gate = new();

    [ModuleInitializer]
    internal static void Install()
    {
        // The resolver hook applies to this assembly's P/Invokes. On other platforms the
        // default loader is left in charge.
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) return;
        NativeLibrary.SetDllImportResolver(typeof(NativeResolver).Assembly, Resolve);
    }

    private static IntPtr Resolve(string libraryName, Assembly assembly, DllImportSearchPath? searchPath)
    {
        if (!IsOurs(libraryName)) return IntPtr.Zero;        // let the loader handle everything else
        // Returning zero hands the name back to the default loader, which then raises its own
        // DllNotFoundException.
        return TryLoad(libraryName, out var h, out _) ? h : IntPtr.Zero;
    }

    /// <summary>
    /// Loads both libraries and reports every one that could not be loaded in a single message.
    /// </summary>
    public static bool Preflight(out string error)
    {
        var problems = new List<string>();
        // Every library is tried even after one fails, so a single message can list them all.
        foreach (var lib in OurLibs)
            if (!TryLoad(lib, out _, out var why))
                problems.Add($"• {lib} — {why}");
        if (problems.Count == 0) { error = ""; return true; }
        error = string.Join(Environment.NewLine, problems);
        return false;
    }

    private static bool TryLoad(string lib, out IntPtr handle, out string error)
    {
        lock (Gate)
        {
            // Loaded is shared by the module-initializer resolver and Preflight; the lock keeps
            // two threads from loading and caching the same library at once, and a cached hit
            // never probes the disk again.
            if (Loaded.TryGetValue(lib, out handle) && handle != IntPtr.Zero)
            { error = ""; return true; }

            foreach (var dir in CandidateDirs())
            {
                var full = Path.Combine(dir, lib);
                // Checking File.Exists first skips TryLoad for directories that do not hold the
                // file; when the file is there but fails to load (for example, a missing FFmpeg
                // dependency), the search moves on to the next directory.
                if (!File.Exists(full)) continue;
                if (NativeLibrary.TryLoad(full, out handle))
                { Loaded[lib] = handle; error = ""; return true; }
            }

            // Standard loader as a last resort: application directory, System32, PATH.
            if (NativeLibrary.TryLoad(lib, typeof(NativeResolver).Assembly, null, out handle))
            { Loaded[lib] = handle; error = ""; return true; }

            handle = IntPtr.Zero;
            // Preflight reports this same text for each missing library, so it names no specific
            // directory.
            error = "could not be found next to the app, in native\\, in the build output, or on PATH. " +
                    "Ensure the native + FFmpeg DLLs are deployed together (see BUILDING.md ▸ Packaging).";
            return false;
        }
    }

    private static bool IsOurs(string name) =>
        name.Equals("OfflineEngine.dll", StringComparison.OrdinalIgnoreCase)
        || name.Equals("OfflineDecode.dll", StringComparison.OrdinalIgnoreCase);

    /// <summary>Probe order: the app bin, its native\ and runtimes\win-x64\native folders, then
    /// build\x64\Release, build\x64\Debug and build\ in the app directory and up to five of its
    /// parents — which also resolves straight out of a working checkout.</summary>
    private static IEnumerable<string> CandidateDirs()
    {
        var baseDir = AppContext.BaseDirectory;
        yield return baseDir;
        yield return Path.Combine(baseDir, "native");
        yield return Path.Combine(baseDir, "runtimes", "win-x64", "native");

        var dir = new DirectoryInfo(baseDir);
        // up runs 0..5, so the app directory and five parents are searched; it stops early at the
        // filesystem root, where Parent is null.
        for (int up = 0; up < 6 && dir != null; up++, dir = dir.Parent)
        {
            foreach (var cfg in new[] { "Release", "Debug" })
                yield return Path.Combine(dir.FullName, "build", "x64", cfg);
            yield return Path.Combine(dir.FullName, "build");
        }
    }
}
