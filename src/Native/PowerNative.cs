using System.Runtime.InteropServices;

namespace OfflineAnalyzer.App.Native;

/// <summary>
/// Windows power-management bindings for long-running analysis/export jobs.
/// Without this, an overnight test plan can hit Sleep/Hibernate when the user leaves the
/// machine alone during a multi-hour analysis. Begin once before a batch starts; End once
/// when it finishes so the machine is free to sleep again.
/// </summary>
internal static class PowerNative
{
    [Flags]
    private enum ExecutionState : uint
    {
        /// <summary>Keeps the requested state in effect until the next call with ES_CONTINUOUS.</summary>
        ES_CONTINUOUS = 0x80000000u,

        /// <summary>Prevents the system from entering sleep or hibernate.</summary>
        ES_SYSTEM_REQUIRED = 0x00000001u,

        /// <summary>Prevents the system from turning off the display.</summary>
        ES_DISPLAY_REQUIRED = 0x00000002u,
    }

    /// <summary>
    /// The return value, which is the previous state or zero on failure, is not checked by either
    /// caller.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern ExecutionState SetThreadExecutionState(ExecutionState flags);

    /// <summary>
    /// Tell Windows not to sleep for the duration of a long batch. Call EndBatch when finished
    /// (or before the app exits / reports a fatal error), otherwise the state sticks around
    /// for the thread`s lifetime and defeats the point of having a batch end at all.
    /// </summary>
    public static void BeginBatch()
    {
        // Both flags are passed together so that the sleep block persists until the matching
        // EndBatch rather than just resetting the idle timer once; the display may still turn off.
        SetThreadExecutionState(ExecutionState.ES_CONTINUOUS |
                                 ExecutionState.ES_SYSTEM_REQUIRED);
    }

    /// <summary>Release the sleep block. Safe to call even if BeginBatch failed or was skipped.</summary>
    public static void EndBatch()
    {
        // Sending ES_CONTINUOUS on its own clears the flags that were set earlier. The state
        // belongs to the calling thread, so this should run on the same thread as BeginBatch.
        SetThreadExecutionState(ExecutionState.ES_CONTINUOUS);
    }
}
