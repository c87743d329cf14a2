// OfflineEngine.dll, the DSP core: EBU R128 loudness (K-weighting, momentary blocks, LRA and true
// peak by libebur128; the block history and the three integrated values here), the dialogue (DI)
// windows, and Leq with A, C or M weighting. Each engine runs only what offline_prepare switched on.
#include "offline_engine.h"

#include <ebur128.h>

#include <algorithm>
#include <cmath>
#include <complex>
#include <cstdint>
#include <new>
#include <vector>

namespace {

constexpr double kPi = 3.14159265358979323846;
constexpr double kNoData = -200.0;

struct OAEBUBlock { double timestamp; double loudness; };
struct OAAnchorWindow { int32_t windowIndex; double loudness; };

double energyOf(double lufs) { return std::pow(10.0, (lufs + 0.691) / 10.0); }
double lufsOf(double energy) { return energy > 0 ? -0.691 + 10.0 * std::log10(energy) : -HUGE_VAL; }
double orNoData(double lufs) { return std::isfinite(lufs) && lufs > kNoData ? lufs : kNoData; }

double meanEnergy(const std::vector<double>& lufs, double above)
{
    double sum = 0;
    size_t n = 0;
    for (double l : lufs)
        if (l > above) { sum += energyOf(l); ++n; }
    return n ? sum / n : 0.0;
}

// BS.1770 gating over block loudnesses: absolute gate -70 LUFS, then relative gate `relative` LU
// below the mean of what passed it.
double gatedLoudness(const std::vector<double>& lufs, double relative)
{
    const double absMean = meanEnergy(lufs, -70.0);
    if (absMean <= 0) return -HUGE_VAL;
    return lufsOf(meanEnergy(lufs, std::max(-70.0, lufsOf(absMean) - relative)));
}

// The weighting filter as analog zeros and poles (Hz; every zero at DC), made digital for the
// engine's rate by the bilinear transform (poles below fs/4 pre-warped to their analog frequency,
// zeros beyond the poles' count at Nyquist), cascaded in biquads, 0 dB at 1 kHz.
std::vector<Biquad> weightingFilter(int mode, double fs)
{
    using C = std::complex<double>;
    const double f1 = 20.598997, f2 = 107.65265, f3 = 737.86223, f4 = 12194.217; // IEC 61672
    std::vector<C> poles;
    int dcZeros;
    if (mode == 0) { poles = {-f1, -f1, -f2, -f3, -f4, -f4}; dcZeros = 4; }   // A
    else if (mode == 1) { poles = {-f1, -f1, -f4, -f4}; dcZeros = 2; }         // C
    else                                                                       // M: ITU-R BS.468
    {
        poles = {C(-2983.15993789067, 9940.84264570956), C(-2983.15993789067, -9940.84264570956),
                 C(-3758.52916301073, 5790.04233660896), C(-3758.52916301073, -5790.04233660896),
                 -4122.70206613476, -9975.06312393029};
        dcZeros = 1;
    }
    std::vector<C> zd(dcZeros, C(1.0)), pd;
    zd.resize(poles.size(), C(-1.0));
    for (C p : poles)
    {
        C s = 2.0 * kPi * p;
        const double w = std::abs(s);
        if (std::abs(p) < fs / 4) s *= 2.0 * fs * std::tan(w / (2.0 * fs)) / w;
        pd.push_back((1.0 + s / (2.0 * fs)) / (1.0 - s / (2.0 * fs)));
    }
    std::vector<Biquad> chain;
    const C at1k = std::polar(1.0, 2.0 * kPi * 1000.0 / fs);
    C gain = 1.0;
    for (size_t i = 0; i < pd.size(); i += 2)
    {
        Biquad q;
        q.b1 = -(zd[i] + zd[i + 1]).real();
        q.b2 = (zd[i] * zd[i + 1]).real();
        q.a1 = -(pd[i] + pd[i + 1]).real();
        q.a2 = (pd[i] * pd[i + 1]).real();
        gain *= (at1k * at1k + q.b1 * at1k + q.b2) / (at1k * at1k + q.a1 * at1k + q.a2);
        chain.push_back(q);
    }
    const double norm = 1.0 / std::abs(gain);
    chain[0].b0 *= norm; chain[0].b1 *= norm; chain[0].b2 *= norm;
    return chain;
}

// Loudness range (EBU Tech 3342) over window loudnesses: absolute gate -70 LUFS, relative gate
// -20 LU, then the 10th to 95th percentile spread.
double loudnessRange(const std::vector<double>& lufs)
{
    const double absMean = meanEnergy(lufs, -70.0);
    if (absMean <= 0) return -HUGE_VAL;
    const double gate = std::max(-70.0, lufsOf(absMean) - 20.0);
    std::vector<double> kept;
    for (double l : lufs) if (l > gate) kept.push_back(l);
    std::sort(kept.begin(), kept.end());
    const size_t last = kept.size() - 1;
    return kept[(size_t)std::lround(last * 0.95)] - kept[(size_t)std::lround(last * 0.10)];
}

} // namespace

struct OfflineEngine
{
    int channels = 0;
    double rate = 0;
    size_t hop = 0;                   // frames in 100 ms, as libebur128 counts them
    std::vector<bool> used;           // false for the LFE

    // EBU R128
    ebur128_state* ebu = nullptr;
    bool history = false, truePeak = false;
    size_t ebuFill = 0, ebuHops = 0;
    std::vector<OAEBUBlock> blocks;

    // Dialogue windows (four hops, 400 ms, each)
    ebur128_state* di = nullptr;
    DialogueClassifier* classifier = nullptr;
    size_t diFill = 0;
    std::vector<double> windowLufs;   // kNoData where silent
    std::vector<bool> dialogue;
    double diAnchor = -HUGE_VAL, diLra = -HUGE_VAL;
    float diPercentage = -1.0f;

    // Leq
    bool leq = false;
    std::vector<std::vector<Biquad>> weighting; // per channel
    double leqEnergy = 0, leqTime = 0;

    ~OfflineEngine()
    {
        if (ebu) ebur128_destroy(&ebu);
        if (di) ebur128_destroy(&di);
        delete classifier;
    }
};

namespace {

// Channel map of the contract (SMPTE order): from six channels on, 3 is the LFE and left out and
// 4-7 are surrounds weighing 1.41; every other channel weighs 1.0.
ebur128_state* newLoudnessState(const OfflineEngine& e, int mode)
{
    ebur128_state* st = ebur128_init((unsigned)e.channels, (unsigned long)std::lround(e.rate), mode);
    if (!st) return nullptr;
    for (int c = 0; c < e.channels; ++c)
    {
        int ch = EBUR128_CENTER;
        if (!e.used[c]) ch = EBUR128_UNUSED;
        else if (e.channels >= 6 && c >= 4 && c <= 7) ch = EBUR128_Mp110;
        ebur128_set_channel(st, (unsigned)c, ch);
    }
    return st;
}

// Feeds frames to a libebur128 state in pieces that end where its period (in frames) does, and
// hands each piece to onPiece, saying whether it closes a period.
template <typename F>
void feedPeriods(ebur128_state* st, const float* x, int channels, int frames, size_t period, size_t& fill,
                 F onPiece)
{
    for (int done = 0; done < frames;)
    {
        const int take = (int)std::min<size_t>((size_t)(frames - done), period - fill);
        const float* piece = x + (size_t)done * channels;
        ebur128_add_frames_float(st, piece, (size_t)take);
        done += take;
        fill += take;
        const bool closes = fill == period;
        if (closes) fill = 0;
        onPiece(piece, take, closes);
    }
}

} // namespace

OA_EXPORT void* offline_create(void) { return new (std::nothrow) OfflineEngine(); }

OA_EXPORT void offline_destroy(void* eng) { delete static_cast<OfflineEngine*>(eng); }

OA_EXPORT void offline_prepare(void* eng, double sampleRate, int numChannels, int needsEbuHistory,
                               int needsAtscHistory, int runTruePeak, int runLeq, int leqMode)
{
    auto& e = *static_cast<OfflineEngine*>(eng);
    e.channels = numChannels;
    e.rate = sampleRate;
    e.hop = (size_t)((std::lround(sampleRate) + 5) / 10);
    e.used.assign((size_t)numChannels, true);
    if (numChannels >= 6) e.used[3] = false;

    e.history = needsEbuHistory != 0;
    e.truePeak = runTruePeak != 0;
    if (e.history || e.truePeak)
        e.ebu = newLoudnessState(e, EBUR128_MODE_LRA | (e.truePeak ? EBUR128_MODE_TRUE_PEAK : 0));
    if (needsAtscHistory)
    {
        e.di = newLoudnessState(e, EBUR128_MODE_M);
        e.classifier = new DialogueClassifier(sampleRate, e.used);
    }
    e.leq = runLeq != 0;
    if (e.leq) e.weighting.assign((size_t)numChannels, weightingFilter(leqMode, sampleRate));
}

OA_EXPORT void offline_process(void* eng, const float* interleaved, int numChannels, int numFrames)
{
    auto& e = *static_cast<OfflineEngine*>(eng);
    if (numChannels != e.channels || numFrames <= 0) return;

    if (e.ebu)
        feedPeriods(e.ebu, interleaved, numChannels, numFrames, e.hop, e.ebuFill, [&](const float*, int, bool closes) {
            // A momentary block is complete once four hops (400 ms) are in; it starts 300 ms
            // before the hop that ends it.
            if (!closes || ++e.ebuHops < 4 || !e.history) return;
            double m = -HUGE_VAL;
            ebur128_loudness_momentary(e.ebu, &m);
            e.blocks.push_back({(double)((e.ebuHops - 4) * e.hop) / e.rate, orNoData(m)});
        });

    if (e.di)
        feedPeriods(e.di, interleaved, numChannels, numFrames, 4 * e.hop, e.diFill, [&](const float* piece, int n, bool closes) {
            e.classifier->add(piece, numChannels, n);
            if (!closes) return;
            double m = -HUGE_VAL;
            ebur128_loudness_momentary(e.di, &m);
            e.windowLufs.push_back(orNoData(m));
            e.dialogue.push_back(e.classifier->endWindow(m));
        });

    if (e.leq)
    {
        for (int c = 0; c < numChannels; ++c)
        {
            if (!e.used[c]) continue;
            auto& chain = e.weighting[c];
            for (int i = 0; i < numFrames; ++i)
            {
                double x = interleaved[(size_t)i * numChannels + c];
                for (auto& q : chain) x = q.run(x);
                e.leqEnergy += x * x;
            }
        }
        e.leqTime += numFrames;
    }
}

OA_EXPORT double offline_get_integrated(void* eng, int mode)
{
    auto& e = *static_cast<OfflineEngine*>(eng);
    std::vector<double> lufs;
    for (auto& b : e.blocks) lufs.push_back(b.loudness);
    if (mode == 0) return gatedLoudness(lufs, 10.0);
    if (mode == 1) return gatedLoudness(lufs, 8.0);
    // Ungated: the energy mean over every block, silent ones included.
    double sum = 0;
    for (double l : lufs) if (l > kNoData) sum += energyOf(l);
    return lufs.empty() ? -HUGE_VAL : lufsOf(sum / lufs.size());
}

OA_EXPORT double offline_get_lra(void* eng)
{
    auto& e = *static_cast<OfflineEngine*>(eng);
    double lra = -HUGE_VAL;
    if (e.ebu && e.history && ebur128_loudness_range(e.ebu, &lra) != EBUR128_SUCCESS) return -HUGE_VAL;
    return lra;
}

OA_EXPORT double offline_get_true_peak(void* eng)
{
    auto& e = *static_cast<OfflineEngine*>(eng);
    double peak = 0;
    for (int c = 0; e.ebu && e.truePeak && c < e.channels; ++c)
    {
        double p = 0;
        if (ebur128_true_peak(e.ebu, (unsigned)c, &p) == EBUR128_SUCCESS) peak = std::max(peak, p);
    }
    return peak > 0 ? 20.0 * std::log10(peak) : -HUGE_VAL;
}

OA_EXPORT void offline_finalize_di(void* eng)
{
    auto& e = *static_cast<OfflineEngine*>(eng);
    if (!e.di) return;
    // The last window, shorter than the others, closes with the loudness of what it holds.
    const unsigned long openMs = (unsigned long)(e.diFill * 1000 / e.rate);
    if (openMs > 0)
    {
        double m = -HUGE_VAL;
        ebur128_loudness_window(e.di, openMs, &m);
        e.windowLufs.push_back(orNoData(m));
        e.dialogue.push_back(e.classifier->endWindow(m));
        e.diFill = 0;
    }
    std::vector<double> speech;
    for (size_t i = 0; i < e.windowLufs.size(); ++i)
        if (e.dialogue[i]) speech.push_back(e.windowLufs[i]);
    e.diAnchor = gatedLoudness(speech, 10.0);
    e.diLra = loudnessRange(speech);
    e.diPercentage = e.windowLufs.empty() ? -1.0f : (float)(100.0 * speech.size() / e.windowLufs.size());
}

OA_EXPORT double offline_get_di_anchor(void* eng) { return static_cast<OfflineEngine*>(eng)->diAnchor; }

OA_EXPORT double offline_get_di_lra(void* eng) { return static_cast<OfflineEngine*>(eng)->diLra; }

OA_EXPORT float offline_get_di_percentage(void* eng) { return static_cast<OfflineEngine*>(eng)->diPercentage; }

OA_EXPORT double offline_get_leq_raw_energy(void* eng) { return static_cast<OfflineEngine*>(eng)->leqEnergy; }

OA_EXPORT double offline_get_leq_raw_time(void* eng) { return static_cast<OfflineEngine*>(eng)->leqTime; }

OA_EXPORT void offline_set_leq_raw(void* eng, double energy, double time)
{
    auto& e = *static_cast<OfflineEngine*>(eng);
    e.leqEnergy = energy;
    e.leqTime = time;
}

OA_EXPORT double offline_get_leq_raw_dbfs(void* eng)
{
    auto& e = *static_cast<OfflineEngine*>(eng);
    return e.leqTime > 0 && e.leqEnergy > 0 ? 10.0 * std::log10(e.leqEnergy / e.leqTime) : -HUGE_VAL;
}

OA_EXPORT int offline_get_ebu_blocks(void* eng, OAEBUBlock* out, int max)
{
    auto& e = *static_cast<OfflineEngine*>(eng);
    const int n = (int)std::min<size_t>(e.blocks.size(), (size_t)std::max(0, max));
    std::copy(e.blocks.begin(), e.blocks.begin() + n, out);
    return n;
}

OA_EXPORT int offline_get_anchor_windows(void* eng, OAAnchorWindow* out, int max, double* periodSec)
{
    auto& e = *static_cast<OfflineEngine*>(eng);
    *periodSec = e.rate > 0 ? 4.0 * e.hop / e.rate : 0.0;
    const int n = (int)std::min<size_t>(e.windowLufs.size(), (size_t)std::max(0, max));
    for (int i = 0; i < n; ++i) out[i] = {i, e.dialogue[i] ? e.windowLufs[i] : kNoData};
    return n;
}
