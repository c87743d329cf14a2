namespace OfflineAnalyzer.App.Models;

/// <summary>
/// Multi-mono files: one mono file per channel, named with a channel suffix after a
/// separator, regrouped by their shared base name.
/// </summary>
public static class MultiMonoDetector
{
    /// <summary>Suffix recognition keys (after upcase) mapped to channel indices; several
    /// aliases map to the same channel.</summary>
    public static readonly Dictionary<string, int> SuffixToIndex = new()
    {
        ["L"]=0, ["R"]=1, ["C"]=2, ["LS"]=4, ["RS"]=5,
        ["LFE"]=3, ["LF"]=3, ["SUB"]=3, ["SW"]=3, ["LFE1"]=3, ["SUBWOOFER"]=3,
        ["SL"]=4,
        ["LSS"]=6, ["LRS"]=6, ["BL"]=6, ["RL"]=6, ["LSR"]=6, ["SBL"]=6,
        ["SR"]=5, ["RSS"]=7, ["RRS"]=7, ["BR"]=7, ["RR"]=7, ["RSR"]=7, ["SBR"]=7,
        ["LW"]=8, ["RW"]=9,
        ["LTF"]=10, ["LFH"]=10, ["TFL"]=10, ["LVH"]=10, ["LH"]=10, ["TOPFRONTLEFT"]=10,
        ["RTF"]=11, ["RFH"]=11, ["TFR"]=11, ["RVH"]=11, ["RH"]=11, ["TOPFRONTRIGHT"]=11,
        ["LTM"]=12, ["LMH"]=12, ["TSL"]=12, ["TOPMIDDLELEFT"]=12,
        ["RTM"]=13, ["RMH"]=13, ["TSR"]=13, ["TOPMIDDLERIGHT"]=13,
        ["LTR"]=14, ["TRL"]=14, ["TOPREARLEFT"]=14,
        ["RTR"]=15, ["TRR"]=15, ["TOPREARRIGHT"]=15,
    };

    /// <summary>
    /// The order matters: '.' is tried first, then '_', then '-', and the first separator whose
    /// trailing token matches wins.
    /// </summary>
    public static readonly char[] Separators = ['.', '_', '-'];

    /// <summary>Display label for a channel count.</summary>
    public static string FormatLabel(int numChannels) => numChannels switch
    {
        1 => "Mono",
        2 => "Stereo",
        5 => "5.0",
        6 => "5.1",
        7 => "7.0",
        8 => "7.1",
        10 => "7.1.2",
        12 => "7.1.4",
        14 => "9.1.4",
        16 => "9.1.6",
        _ => $"{numChannels} ch",
    };

    /// <param name="GroupKey">directory + base name + "." + lower-case extension ("Where_L.WAV" →
    /// "Where.wav") — two separate multi-mono sets must stay two rows even with identical suffixes.</param>
    public sealed record Detection(string GroupKey, string Suffix, int Index);

    /// <summary>Parse one file path. Returns null when no recognized suffix follows a separator.
    /// E.g. "Where_L.WAV" → ("Where.wav", "L", 0).</summary>
    public static Detection? Detect(string path)
    {
        // The extension is lower-cased so "A_L.WAV" and "A_R.wav" fall into the same group.
        string ext = Path.GetExtension(path).TrimStart('.').ToLowerInvariant();
        string nameNoExt = Path.GetFileNameWithoutExtension(path);
        string dir = Path.GetDirectoryName(path) ?? string.Empty;
        foreach (char sep in Separators)
        {
            // Only the last occurrence of each separator is tried, so "Mix_L_v2" yields no match:
            // "V2" is not a known suffix.
            int idx = nameNoExt.LastIndexOf(sep);
            if (idx < 0) continue;
            string suffix = nameNoExt[(idx + 1)..].ToUpperInvariant();
            if (!SuffixToIndex.TryGetValue(suffix, out int channelIndex)) continue;
            string basePart = nameNoExt[..idx];
            // The directory is part of the key, so identically named sets in different folders
            // stay separate.
            return new Detection(Path.Combine(dir, basePart + "." + ext), suffix, channelIndex);
        }
        return null;
    }

    /// <summary>Title label: the part of a multi-mono nameNoExt before its last recognized
    /// separator+suffix. Returns nameNoExt unchanged if no suffix matches.</summary>
    public static string BaseName(string nameNoExt)
    {
        // This uses the same separator order and last-occurrence rule as Detect, so the title
        // agrees with the group key.
        foreach (char sep in Separators)
        {
            int idx = nameNoExt.LastIndexOf(sep);
            if (idx < 0) continue;
            string suffix = nameNoExt[(idx + 1)..].ToUpperInvariant();
            if (SuffixToIndex.ContainsKey(suffix))
                return nameNoExt[..idx];
        }
        return nameNoExt;
    }
}
