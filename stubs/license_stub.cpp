// STAND-IN for the vendor's licence activation scheme, which can't be had. It always refuses:
// nothing is ever authorised, every activation code is rejected, no days remain and no e-mail is
// registered. No key, setting, environment variable, file or date lets anything pass it. It still
// hands out a fresh challenge on every call, made from this machine's host name and a random
// nonce, so the licence dialog has something to show.
#include "offline_engine.h"

#include <cstdint>
#include <cstdio>
#include <random>
#include <string>

#if defined(_WIN32)
#include <windows.h>
#else
#include <unistd.h>
#endif

namespace {

std::string hostName()
{
    char name[256] = {};
#if defined(_WIN32)
    DWORD size = sizeof name;
    if (!GetComputerNameA(name, &size)) return "unknown";
#else
    if (gethostname(name, sizeof name - 1) != 0) return "unknown";
#endif
    return name;
}

} // namespace

OA_EXPORT void license_initialise(void) {}

OA_EXPORT int license_is_authorised(void) { return 0; }

OA_EXPORT int license_get_days_remaining(void) { return 0; }

OA_EXPORT int license_activate(const char*) { return 0; }

OA_EXPORT const char* license_get_email(void) { return ""; }

OA_EXPORT const char* license_generate_challenge(void)
{
    // FNV-1a of the host name identifies the machine; 64 random bits make each challenge new.
    uint64_t machine = 1469598103934665603ull;
    for (unsigned char ch : hostName()) machine = (machine ^ ch) * 1099511628211ull;
    std::random_device rd;
    const uint64_t nonce = ((uint64_t)rd() << 32) | rd();
    static thread_local char text[40];
    std::snprintf(text, sizeof text, "%016llX-%016llX", (unsigned long long)machine, (unsigned long long)nonce);
    return text;
}
