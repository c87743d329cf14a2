namespace OfflineAnalyzer.App.Models;

/// <summary>One mono file of a multi-mono set with its channel position.</summary>
public sealed class MultiMonoFile
{
    public string Path { get; }
    public int ChannelIndex { get; }
    /// <summary>
    /// Suffix is the recognized channel token, such as "L" or "LFE", and ChannelIndex is its
    /// channel slot.
    /// </summary>
    public string Suffix { get; }

    public MultiMonoFile(string path, int channelIndex, string suffix)
    {
        Path = path;
        ChannelIndex = channelIndex;
        Suffix = suffix;
    }
}
