/*
 * Checks how FileProcessor.AddFiles turns a list of paths into rows. No file is written here, so
 * it works on names alone: what gets dropped by extension, what is skipped as already listed, and
 * how multi-mono members become one row.
 */
using OfflineAnalyzer.App.Services;

namespace OfflineAnalyzer.Tests;

public class AddFilesTests
{
    /// <summary>
    /// The folder is never created. Only the names built under it matter to these tests.
    /// </summary>
    private static readonly string Dir = Path.Combine(Path.GetTempPath(), "adds");

    private static string P(string name) => Path.Combine(Dir, name);

    [Fact]
    public void AddFiles_KeepsAudioByExtension_AndSkipsPathsAlreadyListed()
    {
        var fp = new FileProcessor();
        // notes.txt and the extensionless name are dropped. The extension check ignores case,
        // since b.FLAC is kept.
        fp.AddFiles([P("a.wav"), P("notes.txt"), P("b.FLAC"), P("noext")]);
        // A.WAV is skipped as the same path as a.wav despite its case, and c.mp3 is kept. The rows
        // stay in the order they were added.
        fp.AddFiles([P("A.WAV"), P("c.mp3")]);
        Assert.Equal(["a.wav", "b.FLAC", "c.mp3"], fp.Results.Select(r => r.DisplayName));
    }

    [Fact]
    public void AddFiles_GroupsMultiMonoMembers_IntoOneRowWithItsLayoutLabel()
    {
        var fp = new FileProcessor();
        // mix_R comes before mix_L, yet the group lists L as channel 0 and R as channel 1, so
        // members are ordered by channel, not by input. solo.wav stays a plain row.
        fp.AddFiles([P("mix_R.wav"), P("mix_L.wav"), P("solo.wav")]);
        var group = Assert.Single(fp.Results, r => r.IsMultiMono);
        Assert.Equal("mix.wav [Stereo]", group.DisplayName);
        Assert.Equal([0, 1], group.MultiMonoFiles!.Select(m => m.ChannelIndex));
        Assert.Equal(2, fp.Results.Count);
        // A member of a group counts as already listed.
        fp.AddFiles([P("mix_L.wav")]);
        Assert.Equal(2, fp.Results.Count);
    }

    [Fact]
    public void AddFiles_LaterMemberCompletesAGroup_ReplacingTheSingleRow_AndAGapWidensTheLayout()
    {
        var fp = new FileProcessor();
        fp.AddFiles([P("film.L.wav"), P("film.R.wav")]);
        // A lone member with no partner yet stays a plain row under its own file name.
        fp.AddFiles([P("take-L.wav")]);
        Assert.Equal("take-L.wav", fp.Results[^1].DisplayName);
        fp.AddFiles([P("take-R.wav"), P("take-LFE.wav")]);
        var take = Assert.Single(fp.Results, r => r.DisplayName.StartsWith("take"));
        // Three files give "4 ch" rather than a count of 3. Going by the test name, a gap in the
        // channel slots widens the layout.
        Assert.Equal("take.wav [4 ch]", take.DisplayName);
        Assert.Equal(3, take.MultiMonoFiles!.Count);
        // Only the film group and the take group remain, so the earlier single take-L row was
        // replaced, not kept beside the group.
        Assert.Equal(2, fp.Results.Count);
    }
}
