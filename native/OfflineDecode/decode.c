/* OfflineDecode.dll: the FFmpeg decoder behind src/Native/AudioDecoder.cs (contract: shared native-api.md).
 * It opens the first audio stream of any file FFmpeg reads and hands out interleaved float32 frames at
 * the source's own rate and channel count: libswresample converts the sample format only, never the rate.
 * Positions are source frames, taken from the decoded frames' timestamps after an open or a seek and
 * counted on from there, so a read after decode_seek(n) starts exactly at frame n. */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <uchar.h>
#include <libavformat/avformat.h>
#include <libavcodec/avcodec.h>
#include <libswresample/swresample.h>

#ifdef _WIN32
#define API __declspec(dllexport)
#else
#define API __attribute__((visibility("default")))
#endif

typedef struct {
    AVFormatContext *fmt;
    AVCodecContext *cc;
    SwrContext *swr;
    AVPacket *pkt;
    AVFrame *frm;
    int stream, rate, channels, eof, swr_fmt;
    int64_t frames;
    float *buf;                     /* the last decoded frame, converted and interleaved */
    int buf_cap, buf_len, buf_pos;  /* in frames */
    int64_t pos;                    /* source frame of buf[buf_pos]; -1 until the next frame's timestamp tells */
    int64_t skip_to;                /* frames before this one are decoded and dropped (after a seek) */
    char err[256];
} Decoder;

static int fail(Decoder *d, const char *what, int averr)
{
    char text[128];
    av_strerror(averr, text, sizeof text);
    snprintf(d->err, sizeof d->err, "%s: %s", what, text);
    return -1;
}

/* FFmpeg takes UTF-8 paths (on Windows too); the caller passes UTF-16. */
static char *utf8_from_utf16(const char16_t *s)
{
    size_t n = 0;
    while (s[n]) n++;
    char *out = malloc(n * 3 + 1), *p = out;
    if (!out) return NULL;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        if (c < 0x80) *p++ = (char)c;
        else if (c < 0x800) { *p++ = (char)(0xC0 | c >> 6); *p++ = (char)(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) { *p++ = (char)(0xE0 | c >> 12); *p++ = (char)(0x80 | (c >> 6 & 0x3F)); *p++ = (char)(0x80 | (c & 0x3F)); }
        else { *p++ = (char)(0xF0 | c >> 18); *p++ = (char)(0x80 | (c >> 12 & 0x3F)); *p++ = (char)(0x80 | (c >> 6 & 0x3F)); *p++ = (char)(0x80 | (c & 0x3F)); }
    }
    *p = 0;
    return out;
}

static AVRational frame_base(const Decoder *d) { return (AVRational){ 1, d->rate }; }

static int64_t start_time(const Decoder *d)
{
    int64_t t0 = d->fmt->streams[d->stream]->start_time;
    return t0 == AV_NOPTS_VALUE ? 0 : t0;
}

/* Decodes the next frame of the stream into buf. Returns its frame count, 0 at the end, -1 on error. */
static int fill(Decoder *d)
{
    int r;
    while ((r = avcodec_receive_frame(d->cc, d->frm)) != 0) {
        if (r == AVERROR_EOF || (r == AVERROR(EAGAIN) && d->eof)) return 0;
        if (r != AVERROR(EAGAIN)) return fail(d, "decode", r);
        if (av_read_frame(d->fmt, d->pkt) < 0) { d->eof = 1; avcodec_send_packet(d->cc, NULL); continue; }
        r = d->pkt->stream_index == d->stream ? avcodec_send_packet(d->cc, d->pkt) : 0;
        av_packet_unref(d->pkt);
        if (r < 0 && r != AVERROR_INVALIDDATA) return fail(d, "decode", r);   /* a damaged packet is skipped */
    }
    AVFrame *f = d->frm;
    int n = f->nb_samples;
    if (f->ch_layout.nb_channels != d->channels) { av_frame_unref(f); snprintf(d->err, sizeof d->err, "channel count changed mid-stream"); return -1; }
    if (!d->swr || d->swr_fmt != f->format) {
        swr_free(&d->swr);
        if ((r = swr_alloc_set_opts2(&d->swr, &f->ch_layout, AV_SAMPLE_FMT_FLT, f->sample_rate,
                                     &f->ch_layout, f->format, f->sample_rate, 0, NULL)) < 0
            || (r = swr_init(d->swr)) < 0) { av_frame_unref(f); return fail(d, "swresample", r); }
        d->swr_fmt = f->format;
    }
    if (n > d->buf_cap) {
        float *b = realloc(d->buf, (size_t)n * d->channels * sizeof(float));
        if (!b) { av_frame_unref(f); snprintf(d->err, sizeof d->err, "out of memory"); return -1; }
        d->buf = b; d->buf_cap = n;
    }
    uint8_t *out = (uint8_t *)d->buf;
    n = swr_convert(d->swr, &out, d->buf_cap, (const uint8_t **)f->extended_data, n);
    if (d->pos < 0)
        d->pos = f->best_effort_timestamp == AV_NOPTS_VALUE ? d->skip_to
               : av_rescale_q(f->best_effort_timestamp - start_time(d), d->fmt->streams[d->stream]->time_base, frame_base(d));
    av_frame_unref(f);
    if (n < 0) return fail(d, "swresample", n);
    d->buf_len = n; d->buf_pos = 0;
    return n;
}

API void decode_close(Decoder *d)
{
    if (!d) return;
    swr_free(&d->swr);
    av_frame_free(&d->frm);
    av_packet_free(&d->pkt);
    avcodec_free_context(&d->cc);
    avformat_close_input(&d->fmt);
    free(d->buf);
    free(d);
}

static int open_file(Decoder *d, const char *path)
{
    if (avformat_open_input(&d->fmt, path, NULL, NULL) < 0 || avformat_find_stream_info(d->fmt, NULL) < 0) return 0;
    d->stream = -1;
    for (unsigned i = 0; i < d->fmt->nb_streams && d->stream < 0; i++)
        if (d->fmt->streams[i]->codecpar->codec_type == AVMEDIA_TYPE_AUDIO) d->stream = (int)i;
    if (d->stream < 0) return 0;
    AVStream *st = d->fmt->streams[d->stream];
    const AVCodec *codec = avcodec_find_decoder(st->codecpar->codec_id);
    if (!codec || !(d->cc = avcodec_alloc_context3(codec)) || avcodec_parameters_to_context(d->cc, st->codecpar) < 0)
        return 0;
    d->cc->pkt_timebase = st->time_base;    /* so the timestamps account for the priming samples the codec drops */
    if (avcodec_open2(d->cc, codec, NULL) < 0 || !(d->pkt = av_packet_alloc()) || !(d->frm = av_frame_alloc()))
        return 0;
    d->rate = d->cc->sample_rate;
    d->channels = d->cc->ch_layout.nb_channels;
    if (d->rate <= 0 || d->channels <= 0) return 0;
    if (st->duration != AV_NOPTS_VALUE) d->frames = av_rescale_q(st->duration, st->time_base, frame_base(d));
    else if (d->fmt->duration != AV_NOPTS_VALUE) d->frames = av_rescale_q(d->fmt->duration, AV_TIME_BASE_Q, frame_base(d));
    d->pos = -1;    /* frames before the stream's start time (codec priming) are dropped */
    d->swr_fmt = -1;
    return 1;
}

API Decoder *decode_open(const char16_t *path)
{
    char *utf8 = path ? utf8_from_utf16(path) : NULL;
    Decoder *d = utf8 ? calloc(1, sizeof *d) : NULL;
    if (d && !open_file(d, utf8)) { decode_close(d); d = NULL; }
    free(utf8);
    return d;
}

API double decode_sample_rate(Decoder *d) { return d ? d->rate : 0; }
API int decode_channels(Decoder *d) { return d ? d->channels : 0; }
API int64_t decode_frames(Decoder *d) { return d ? d->frames : 0; }
API const char *decode_error(Decoder *d) { return d ? d->err : ""; }

API int decode_read(Decoder *d, float *out, int maxFrames)
{
    int done = 0;
    if (!d || !out) return 0;
    while (done < maxFrames) {
        if (d->buf_pos == d->buf_len && fill(d) <= 0) break;
        int64_t k = d->buf_len - d->buf_pos;
        if (d->pos < d->skip_to) {      /* still before the frame a seek asked for */
            if (k > d->skip_to - d->pos) k = d->skip_to - d->pos;
        } else {
            if (k > maxFrames - done) k = maxFrames - done;
            memcpy(out + (size_t)done * d->channels, d->buf + (size_t)d->buf_pos * d->channels,
                   (size_t)k * d->channels * sizeof(float));
            done += (int)k;
        }
        d->buf_pos += (int)k;
        d->pos += k;
    }
    return done;
}

API int decode_seek(Decoder *d, int64_t frame)
{
    if (!d) return -1;
    if (frame < 0) frame = 0;
    d->err[0] = 0;
    /* A short hop forward (the next waveform bucket, the first read after open) just decodes on. */
    int64_t at = d->pos >= 0 ? d->pos : d->skip_to;
    if (frame >= at && frame - at <= d->rate) { d->skip_to = frame; return 0; }
    /* Otherwise seek back to a point before the frame, leaving lossy codecs a pre-roll to settle in (they
     * overlap each frame with the one before); if the demuxer lands later than asked, go further back. */
    AVStream *st = d->fmt->streams[d->stream];
    for (int64_t back = st->codecpar->seek_preroll + d->rate / 10 + 1;; back *= 2) {
        int64_t to = frame - back;      /* may fall before the start: codec priming packets sit there */
        int r = av_seek_frame(d->fmt, d->stream, av_rescale_q(to, frame_base(d), st->time_base) + start_time(d), AVSEEK_FLAG_BACKWARD);
        if (r < 0 && to < 0) r = av_seek_frame(d->fmt, d->stream, start_time(d), AVSEEK_FLAG_BACKWARD);  /* some refuse times before the start */
        if (r < 0) return fail(d, "seek", r);
        avcodec_flush_buffers(d->cc);
        d->eof = 0; d->buf_len = d->buf_pos = 0; d->pos = -1; d->skip_to = frame;
        int n = fill(d);
        if (n < 0) return -1;
        if (n == 0 || d->pos <= to || to < 0) return 0;
    }
}
