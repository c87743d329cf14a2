/*
 * Reduces an audio file, or a set of mono files, to roughly 800 min/max peak pairs per channel for
 * waveform drawing. Generate takes the multi-mono path when a non-empty file list is given and the
 * single-file path otherwise. It returns null on any exception while cancellation is not
 * requested; once cancellation is requested, exceptions propagate. Both paths split the frame
 * count into fixed-size buckets, seek to each bucket start and read at most MaxWindowFrames
 * frames, so long buckets are sampled only from their first part.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using OfflineAnalyzer.App.Native;

namespace OfflineAnalyzer.App.Models;

public static class WaveformGenerator
{
    /// <summary>
    /// Integer division can give more buckets than this: 1,000 frames gives 1 frame per bucket and
    /// 1,000 buckets.
    /// </summary>
    public const int TargetBuckets = 800;
    public const int MaxWindowFrames = 4096;

    public static List<WaveformData>? Generate(string path, List<MultiMonoFile>? multiMono, CancellationToken ct = default)
    {
        try
        {
            return multiMono != null && multiMono.Count > 0
                ? GenerateMultiMono(multiMono, ct)
                : GenerateSingle(path, ct);
        }
        catch (Exception) when (!ct.IsCancellationRequested)
        {
            // The caller sees null instead of an exception when decoding fails without
            // cancellation.
            return null;
        }
    }

    private static List<WaveformData> GenerateSingle(string path, CancellationToken ct)
    {
        using var dec = new AudioDecoder(path);
        long total = dec.Frames;
        // Clamping to one channel keeps the buffer and the channel lists non-empty even if the
        // decoder reports zero channels.
        int ch = Math.Max(1, dec.Channels);
        if (total <= 0)
        {
            // An empty file still yields one empty peak list per channel.
            return EmptyChannels(ch);
        }

        // frames per bucket（至少 1）
        int frames = (int)Math.Max(1L, total / TargetBuckets);
        // 每次讀取的視窗大小；受 MaxWindowFrames 限制
        int chunk = Math.Min(frames, MaxWindowFrames);
        var window = new float[chunk * ch]; // interleaved 的暫存：每幀 ch 個樣本

        var channels = new List<List<WaveformPeak>>(ch);
        for (int c = 0; c < ch; c++)
        {
            channels.Add(new List<WaveformPeak>());
        }

        long start = 0;
        while (start < total)
        {
            ct.ThrowIfCancellationRequested();
            // Seeking to each bucket start lets chunk be smaller than frames. For example,
            // 8,000,000 frames give 10,000 frames per bucket, but only the first 4,096 of each
            // bucket are read.
            dec.Seek(start);
            // read is used as a frame count, since it bounds n in window[n * ch + c].
            int read = dec.Read(window, chunk);
            if (read > 0)
            {
                for (int c = 0; c < ch; c++)
                {
                    float mn = float.MaxValue;
                    float mx = float.MinValue;
                    for (int n = 0; n < read; n++)
                    {
                        float v = window[n * ch + c];
                        if (v < mn) mn = v;
                        if (v > mx) mx = v;
                    }
                    channels[c].Add(new WaveformPeak(mn, mx));
                }
            }
            else
            {
                // An empty read still adds a 0/0 peak, so every channel keeps exactly one peak per
                // bucket.
                for (int c = 0; c < ch; c++)
                {
                    channels[c].Add(new WaveformPeak(0f, 0f));
                }
            }
            // Stepping by frames rather than read keeps bucket boundaries fixed. For example,
            // 1,700 frames at 2 frames per bucket gives 850 buckets.
            start += frames;
        }

        return ToData(channels);
    }

    /// <summary>
    /// 多聲道單聲檔：每個 mono 檔各讀一個聲道，依 <see cref="MultiMonoFile.ChannelIndex"/> 排序。
    /// </summary>
    private static List<WaveformData> GenerateMultiMono(List<MultiMonoFile> mm, CancellationToken ct)
    {
        // 依 ChannelIndex 排序，確保 peaks[i] 與該聲道對應
        var ordered = new List<MultiMonoFile>(mm);
        ordered.Sort((a, b) => a.ChannelIndex.CompareTo(b.ChannelIndex));
        if (ordered.Count == 0)
        {
            return new List<WaveformData>();
        }

        // totalFrames = min of all mono frame counts
        long total = long.MaxValue;
        // These decoders are opened only to find frame counts and are disposed at once. The loop
        // below reopens each file.
        var decoders = new List<AudioDecoder>();
        try
        {
            foreach (var f in ordered)
            {
                var d = new AudioDecoder(f.Path);
                decoders.Add(d);
                // Using the shortest file as total gives every channel the same number of buckets.
                if (d.Frames < total) total = d.Frames;
            }
        }
        finally
        {
            foreach (var d in decoders) d.Dispose();
        }

        if (total <= 0)
        {
            return EmptyChannels(ordered.Count);
        }

        int frames = (int)Math.Max(1L, total / TargetBuckets);
        int chunk = Math.Min(frames, MaxWindowFrames);
        // Sizing the buffer for the widest file lets a multichannel member still hold chunk
        // interleaved frames.
        var window = new float[chunk * Math.Max(1, decoders.Max(d => d.Channels))];

        // 每個 mono 檔獨立讀一個聲道（單聲道 = 1 個 interleaved float）
        var channels = new List<WaveformData>(ordered.Count);
        foreach (var f in ordered)
        {
            var peaks = new List<WaveformPeak>();
            using var dec = new AudioDecoder(f.Path);
            long start = 0;
            while (start < total)
            {
                ct.ThrowIfCancellationRequested();
                dec.Seek(start);
                int read = dec.Read(window, chunk);
                // The 0/0 default marks an empty read, matching the single-file path.
                float mn = 0f, mx = 0f;
                if (read > 0)
                {
                    mn = float.MaxValue;
                    mx = float.MinValue;
                    for (int n = 0; n < read; n++)
                    {
                        // Striding by the file's channel count and taking offset 0 means only the
                        // first channel of each file is measured.
                        float v = window[n * dec.Channels];
                        if (v < mn) mn = v;
                        if (v > mx) mx = v;
                    }
                }
                peaks.Add(new WaveformPeak(mn, mx));
                start += frames;
            }
            channels.Add(new WaveformData(peaks));
        }
        return channels;
    }

    /// <summary>
    /// Each channel gets an empty WaveformData, so callers still receive the expected channel
    /// count.
    /// </summary>
    private static List<WaveformData> EmptyChannels(int n)
    {
        var list = new List<WaveformData>(n);
        for (int i = 0; i < n; i++)
        {
            list.Add(new WaveformData(new List<WaveformPeak>()));
        }
        return list;
    }

    /// <summary>
    /// Each channel's peak list is wrapped in WaveformData, keeping channel order.
    /// </summary>
    private static List<WaveformData> ToData(List<List<WaveformPeak>> channels)
    {
        var list = new List<WaveformData>(channels.Count);
        foreach (var peaks in channels)
        {
            list.Add(new WaveformData(peaks));
        }
        return list;
    }
}
