namespace OfflineAnalyzer.App.Models;

public static class FileResultPaths
{
    /// <summary>Every path the rows cover: a plain row's Path and each member of a multi-mono group.</summary>
    public static IEnumerable<string> AllPaths(this IEnumerable<FileResult> results) =>
        results.SelectMany(r => r.MultiMonoFiles?.Select(f => f.Path) ?? [r.Path]);
}
