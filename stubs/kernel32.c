/* Stand-in for the Windows API's kernel32.dll, built only when not on Windows.
 * src/Native/PowerNative.cs calls SetThreadExecutionState at the start and end of every analysis batch
 * (FileProcessor.ProcessAll) to keep Windows from sleeping; without a library of that name the call
 * throws inside the batch task on Linux. Here it keeps the calling thread's state and returns the
 * previous one, nothing more: there is no sleep to hold off. */
#include <stdint.h>

/* A thread starts in ES_CONTINUOUS (0x80000000) with nothing requested, as on Windows, where 0 means failure. */
static _Thread_local uint32_t state = 0x80000000u;

__attribute__((visibility("default"))) uint32_t SetThreadExecutionState(uint32_t flags)
{
    uint32_t previous = state;
    state = flags;
    return previous;
}
