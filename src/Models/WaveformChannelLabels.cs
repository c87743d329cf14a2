/*
 * Builds the row labels for a multichannel waveform display. LabelsFor prefers the suffixes of the
 * result's multi-mono files when their count matches the requested count. Otherwise it uses the
 * built-in set for 1, 2 or 6 channels, and BuiltInLabels numbers any other count from Ch1.
 */
using System.Collections.Generic;
using OfflineAnalyzer.App.Models;

namespace OfflineAnalyzer.App.Models;

/// <summary>
/// 多聲道 waveform 列標籤。
/// 內建回落：1=M, 2=L/R, 6=L/R/C/LFE/Ls/Rs，其餘為 Ch{i}。若有 <see cref="FileResult.MultiMonoFiles"/> 且數量相符，
/// 以其 Suffix 為準。
/// </summary>
public static class WaveformChannelLabels
{
    /// <summary>
    /// 以 <see cref="FileResult.MultiMonoFiles"/> 的 Suffix 回傳（數量與 <paramref name="count"/> 不符時回落內建標籤/Ch{i}）。
    /// </summary>
    public static List<string> LabelsFor(FileResult result, int count)
    {
        var mmList = result.MultiMonoFiles;
        if (mmList != null && mmList.Count > 0)
        {
            // Sorting a copy leaves the result's own list order untouched, so labels follow
            // ChannelIndex rather than list order.
            var mm = new List<MultiMonoFile>(mmList);
            mm.Sort((a, b) => a.ChannelIndex.CompareTo(b.ChannelIndex));
            // A mismatch, such as three mono files for a six-channel request, discards the
            // suffixes entirely.
            if (mm.Count == count)
            {
                var labels = new List<string>(count);
                foreach (var item in mm)
                {
                    labels.Add(item.Suffix);
                }
                return labels;
            }
            // 數量不符時繼續往下走 fallback
        }
        return count switch
        {
            1 => new List<string> { "M" },
            2 => new List<string> { "L", "R" },
            6 => new List<string> { "L", "R", "C", "LFE", "Ls", "Rs" },
            _ => BuiltInLabels(count),
        };
    }

    internal static List<string> BuiltInLabels(int n)
    {
        var list = new List<string>(n);
        for (int i = 0; i < n; i++)
        {
            // Numbering is 1-based, so n = 3 gives Ch1, Ch2, Ch3, and zero gives an empty list.
            list.Add($"Ch{i + 1}");
        }
        return list;
    }
}
