// STAND-IN for the licensed dialogue (speech) classifier behind the DI measurement, which can't be
// had. It decides per window from two plain cues: the share of the window's energy that lies in
// the speech band (about 300-3400 Hz, 4th-order Butterworth high- and low-pass) and a -70 LUFS
// floor on the window's loudness. It tells speech-like programme from broadband noise or silence,
// nothing finer. The anchor, DI LRA and percentage arithmetic around it is the engine's own code
// (native/OfflineEngine/engine.cpp).
#include "offline_engine.h"

#include <cmath>

namespace {

constexpr double kPi = 3.14159265358979323846;
constexpr double kBandLowHz = 300.0;
constexpr double kBandHighHz = 3400.0;
constexpr double kMinBandShare = 0.5;
constexpr double kFloorLufs = -70.0;

// RBJ cookbook Butterworth (Q = 1/sqrt 2) low- or high-pass.
Biquad butterworth(double sampleRate, double hz, bool highPass)
{
    const double w0 = 2.0 * kPi * hz / sampleRate, c = std::cos(w0);
    const double alpha = std::sin(w0) / std::sqrt(2.0), a0 = 1.0 + alpha;
    Biquad q;
    q.b0 = (highPass ? (1.0 + c) : (1.0 - c)) / 2.0 / a0;
    q.b1 = (highPass ? -(1.0 + c) : (1.0 - c)) / a0;
    q.b2 = q.b0;
    q.a1 = -2.0 * c / a0;
    q.a2 = (1.0 - alpha) / a0;
    return q;
}

} // namespace

DialogueClassifier::DialogueClassifier(double sampleRate, const std::vector<bool>& used) : used_(used)
{
    std::vector<Biquad> chain;
    for (int i = 0; i < 2; ++i) chain.push_back(butterworth(sampleRate, kBandLowHz, true));
    if (kBandHighHz < sampleRate / 2)
        for (int i = 0; i < 2; ++i) chain.push_back(butterworth(sampleRate, kBandHighHz, false));
    band_.assign(used.size(), chain);
}

void DialogueClassifier::add(const float* interleaved, int numChannels, int numFrames)
{
    for (int c = 0; c < numChannels && c < (int)used_.size(); ++c)
    {
        if (!used_[c]) continue;
        for (int i = 0; i < numFrames; ++i)
        {
            double x = interleaved[(size_t)i * numChannels + c];
            totalEnergy_ += x * x;
            for (auto& q : band_[c]) x = q.run(x);
            bandEnergy_ += x * x;
        }
    }
}

bool DialogueClassifier::endWindow(double windowLufs)
{
    const bool speech = totalEnergy_ > 0 && bandEnergy_ / totalEnergy_ >= kMinBandShare && windowLufs > kFloorLufs;
    bandEnergy_ = totalEnergy_ = 0;
    return speech;
}
