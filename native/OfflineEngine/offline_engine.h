// Shared by the engine (native/OfflineEngine) and its stand-ins (stubs/): the export macro,
// a biquad section and the dialogue classifier's interface.
#pragma once

#include <vector>

#if defined(_WIN32)
#define OA_EXPORT extern "C" __declspec(dllexport)
#else
#define OA_EXPORT extern "C" __attribute__((visibility("default")))
#endif

// One second-order IIR section, transposed direct form II, a0 normalised to 1.
struct Biquad
{
    double b0 = 1, b1 = 0, b2 = 0, a1 = 0, a2 = 0;
    double z1 = 0, z2 = 0;
    double run(double x)
    {
        double y = b0 * x + z1;
        z1 = b1 * x - a1 * y + z2;
        z2 = b2 * x - a2 * y;
        return y;
    }
};

// Decides, window by window, whether a window holds dialogue (stubs/dialogue_classifier.cpp).
class DialogueClassifier
{
public:
    // used[c] is false for channels left out (the LFE).
    DialogueClassifier(double sampleRate, const std::vector<bool>& used);
    // Feeds interleaved frames of the current window.
    void add(const float* interleaved, int numChannels, int numFrames);
    // Closes the current window, whose BS.1770 loudness is windowLufs: true when it holds dialogue.
    bool endWindow(double windowLufs);

private:
    std::vector<bool> used_;
    std::vector<std::vector<Biquad>> band_; // per channel: the speech band-pass
    double bandEnergy_ = 0, totalEnergy_ = 0;
};
