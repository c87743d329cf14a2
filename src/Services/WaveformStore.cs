using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using OfflineAnalyzer.App.Models;

namespace OfflineAnalyzer.App.Services;

/// <summary>
/// Shared waveform cache. Waveform generation is expensive (decodes the
/// audio in full), so the results live here rather than in a page's own
/// state.
/// </summary>
public sealed class WaveformStore : ObservableObject
{
    public static WaveformStore Shared { get; } = new();

    private readonly Dictionary<Guid, IReadOnlyList<WaveformData>> _cache = new();
    private readonly HashSet<Guid> _loading = new();
    private readonly HashSet<Guid> _failed = new();

    private WaveformStore() { }

    public IReadOnlyList<WaveformData>? WaveformsFor(FileResult result) =>
        _cache.TryGetValue(result.Id, out var v) ? v : null;

    public bool IsLoading(Guid id) => _loading.Contains(id);
    public bool DidFail(Guid id) => _failed.Contains(id);

    public async Task LoadAsync(FileResult result, CancellationToken ct = default)
    {
        // Only a successful load is cached; failed or cancelled entries can be loaded again.
        if (_cache.ContainsKey(result.Id)) return;
        _loading.Add(result.Id);
        InvalidateBindings();

        string path = result.Path;
        // Copies the list before the background run so later edits to the result do not change
        // what is decoded.
        var mm = result.MultiMonoFiles is null ? null : new List<MultiMonoFile>(result.MultiMonoFiles);
        try
        {
            var data = await Task.Run(() => WaveformGenerator.Generate(path, mm, ct), ct);
            // Generation may return without throwing when cancelled,
            // so check the token explicitly.
            if (ct.IsCancellationRequested) return;
            // An empty list, or one where every waveform is empty, counts as a failure rather than
            // a cached result.
            if (data is not null && data.Any(d => !d.IsEmpty))
                _cache[result.Id] = data;
            else
                _failed.Add(result.Id);
        }
        catch (OperationCanceledException)
        {
            // Cancelled mid-load — leave it uncached so it retries.
        }
        catch
        {
            // Failures stay recorded until Invalidate, so DidFail reports them across pages.
            _failed.Add(result.Id);
        }
        finally
        {
            _loading.Remove(result.Id);
            InvalidateBindings();
        }
    }

    public void Invalidate(Guid id)
    {
        // Clears all three states so the next LoadAsync starts afresh.
        _cache.Remove(id);
        _loading.Remove(id);
        _failed.Remove(id);
        InvalidateBindings();
    }

    /// <summary>
    /// An empty property name tells WPF bindings that every property may have changed, which
    /// refreshes IsLoading and DidFail too.
    /// </summary>
    private void InvalidateBindings() => OnPropertyChanged(string.Empty);
}
