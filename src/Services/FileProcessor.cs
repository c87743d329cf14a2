/*
 * Keeps an observable list of audio files and measures them in background batches with native
 * loudness engines. AddFiles keeps only paths with known audio extensions and folds files that
 * MultiMonoDetector recognises as channels of one recording into a single group row; the rest
 * become single rows. ProcessAll builds one Job per row that still needs a measurement and runs
 * the jobs on worker threads. It posts progress and finished results back to the captured
 * synchronization context, which is where the batch touches Results and the observable properties.
 * Per file, ProcessFile feeds separate EBU, DI and segmented Leq engines, each through its own
 * reader, and StopAnalysis cancels through a flag shared by the whole batch.
 */
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.IO;
using System.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using OfflineAnalyzer.App.Models;
using OfflineAnalyzer.App.Native;

namespace OfflineAnalyzer.App.Services;

public sealed partial class FileProcessor : ObservableObject
{
    // GetExtension is '.'-prefixed; the set holds bare extensions, so the dot is trimmed.
    private static readonly HashSet<string> AudioExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        "wav", "aif", "aiff", "aifc", "caf", "mp3", "m4a", "aac",
        "flac", "ogg", "opus", "w64", "bwf", "rf64",
    };

    /// <summary>
    /// The match ignores case, so "take.WAV" yields "WAV" after the dot is trimmed and is accepted.
    /// </summary>
    public static bool IsAudioFile(string path)
        => AudioExtensions.Contains(Path.GetExtension(path).TrimStart('.'));

    /// <summary>
    /// An immutable snapshot of one row, taken on the UI thread, so workers never read the live
    /// FileResult. The Run flags say which engines to create, and ExistingHistogram is passed on to
    /// HistogramData.Build.
    /// </summary>
    private sealed record Job(Guid Id, string Path, List<MultiMonoFile>? Mm, string DisplayName,
        bool RunEBU, bool RunATSC, bool RunLeq, LeqMode LeqMode, bool RunTruePeak,
        bool BuildHistogram, HistogramData? ExistingHistogram);

    /// <summary>
    /// A cancel flag shared by every worker and reader task of one batch. It is set once and never
    /// reset; each batch gets a new instance.
    /// </summary>
    private sealed class CancelFlag
    {
        /// <summary>
        /// Written with Interlocked.Exchange and read with Volatile.Read, so a Cancel from the UI
        /// thread becomes visible to reader loops that poll IsCancelled between blocks.
        /// </summary>
        private int _val;
        public void Cancel() => Interlocked.Exchange(ref _val, 1);
        public bool IsCancelled => Volatile.Read(ref _val) != 0;
    }

    /// <summary>
    /// The source generator turns these fields into public change-notifying properties. During a
    /// batch they are set only inside callbacks posted to the UI context.
    /// </summary>
    [ObservableProperty] private bool _isProcessing;
    [ObservableProperty] private double _progress;
    [ObservableProperty] private string _currentFile = "";
    [ObservableProperty] private DateTime? _queueStartedAt;
    private Task? _processingTask;
    private CancelFlag? _batchCancelFlag;

    public ObservableCollection<FileResult> Results { get; } = [];

    /// <summary>
    /// The number of frames per read. Every interleaved buffer holds BlockSize times the channel
    /// count in floats.
    /// </summary>
    private const int BlockSize = 4096;

    /// <summary>
    /// A path already present, either as a single row or as a member of a group, is dropped. The
    /// exception is a path that detection regroups together with newer files.
    /// </summary>
    public void AddFiles(IEnumerable<string> paths)
    {
        // Dedup against everything already present, including files that live
        // inside a group's MultiMonoFiles (no longer in plain Path form).
        var existing = new HashSet<string>(Results.AllPaths(), StringComparer.OrdinalIgnoreCase);
        // Non-audio paths and duplicates are filtered out first. If nothing is left, no regrouping
        // happens at all.
        var newPaths = paths.Where(p => IsAudioFile(p) && !existing.Contains(p)).ToList();
        if (newPaths.Count == 0) return;

        var candidates = new List<(string Path, string Suffix, int Index, string GroupKey)>();
        foreach (var p in newPaths)
        {
            // Only paths the detector recognises become grouping candidates, together with their
            // suffix, channel index and group key.
            var det = MultiMonoDetector.Detect(p);
            if (det is not null) candidates.Add((p, det.Suffix, det.Index, det.GroupKey));
        }

        // Re-run detection over every existing ungrouped single file too, not
        // just the ones dropped now, so a newly dropped member can complete a
        // group whose other members are already in the list.
        foreach (var r in Results)
        {
            // Rows that are already groups are left alone. Only plain single rows can join a new
            // group.
            if (r.MultiMonoFiles is not null) continue;
            var det = MultiMonoDetector.Detect(r.Path);
            if (det is not null) candidates.Add((r.Path, det.Suffix, det.Index, det.GroupKey));
        }

        // Group keys are compared without regard to case. Groups are processed in ordinal key
        // order, so rows are added in a predictable sequence.
        foreach (var group in candidates.GroupBy(c => c.GroupKey, StringComparer.OrdinalIgnoreCase)
                                        .OrderBy(g => g.Key, StringComparer.Ordinal))
        {
            // Members are sorted by channel index, which makes files[0] the lowest channel and
            // files[^1] the highest.
            var files = group.OrderBy(f => f.Index).ToList();
            // A key matched by only one file adds nothing here. That file ends up as a single row
            // through the final loop below.
            if (files.Count < 2) continue; // a group needs at least two members

            // The count comes from the highest index, not from the number of members. Indices 0, 1
            // and 3 give 4.
            var expectedCount = files[^1].Index + 1;
            var firstPath = files[0].Path;
            var ext = Path.GetExtension(firstPath);
            var basePath = MultiMonoDetector.BaseName(Path.GetFileNameWithoutExtension(firstPath));

            var groupPaths = files.Select(f => f.Path).ToHashSet(StringComparer.OrdinalIgnoreCase);
            // The group's members are removed as single rows before the group row is added. ToList
            // snapshots the matches so Results is not changed while it is being enumerated.
            foreach (var r in Results.Where(r => r.MultiMonoFiles is null && groupPaths.Contains(r.Path)).ToList())
                Results.Remove(r);

            // Skip if a group with exactly these files is already in the list.
            var dupe = Results.Any(e => e.MultiMonoFiles is not null &&
                e.MultiMonoFiles.Select(m => m.Path).OrderBy(x => x, StringComparer.Ordinal)
                    .SequenceEqual(groupPaths.OrderBy(x => x, StringComparer.Ordinal)));
            // When an identical group already exists, the single rows removed just above are not
            // added back. Their paths stay covered by the existing group.
            if (!dupe)
            {
                var display = $"{basePath}{ext} [{MultiMonoDetector.FormatLabel(expectedCount)}]";
                // The group row takes the lowest channel's path, with a display name built from
                // the base name, the extension and a label for expectedCount.
                Results.Add(new FileResult(firstPath, display)
                {
                    MultiMonoFiles = files.Select(f => new MultiMonoFile(f.Path, f.Index, f.Suffix)).ToList()
                });
            }
        }

        // Paths are collected again because grouping may have absorbed some of the new paths. Only
        // new paths that no row covers yet are added as plain rows.
        var coveredAgain = new HashSet<string>(Results.AllPaths(), StringComparer.OrdinalIgnoreCase);
        foreach (var p in newPaths.Where(p => !coveredAgain.Contains(p)))
            Results.Add(new FileResult(p));
    }

    public void RemoveResult(Guid id) => RemoveResults([id]);

    /// <summary>
    /// Ids are collected into a set, and the matches are copied to a list before removal. Rows can
    /// be removed during a batch; posted updates look rows up by id and skip ids that are gone.
    /// </summary>
    public void RemoveResults(IEnumerable<Guid> ids)
    {
        var idSet = new HashSet<Guid>(ids);
        foreach (var r in Results.Where(r => idSet.Contains(r.Id)).ToList()) Results.Remove(r);
    }
    /// <summary>
    /// This and ClearResults do nothing while a batch runs, so workers never lose the rows they
    /// report to.
    /// </summary>
    public void ClearAll() { if (!IsProcessing) Results.Clear(); }

    public void ClearResults()
    {
        if (IsProcessing) return;
        foreach (var r in Results)
        {
            r.ClearMeasurements();
        }
    }

    /// <summary>
    /// Workers stop at their next check of the flag. The batch's final posted callback still resets
    /// the processing state.
    /// </summary>
    public void StopAnalysis() { _batchCancelFlag?.Cancel(); _processingTask = null; }

    public void ProcessAll(EngineConfig config)
    {
        // A second call while a batch runs is ignored, and so is a config with nothing enabled.
        if (IsProcessing || !config.AnyEnabled) return;

        var jobs = new List<Job>();
        foreach (var r in Results)
        {
            // Each engine also runs when the histogram needs that engine's cells and they are
            // missing, even if its measurement is already present. True peak is taken only when
            // the EBU engine runs.
            if (!r.NeedsProcessing(config)) continue;
            bool runEBU  = r.NeedsEBU(config);
            bool runATSC = r.NeedsATSC(config);
            bool runLeq  = r.NeedsLeq(config);
            bool needsHistEBU  = config.HistogramEnabled && config.Ebur128Enabled && (r.HistogramData == null || r.HistogramData.EbuCells.Count == 0);
            bool needsHistATSC = config.HistogramEnabled && config.AtscEnabled && (r.HistogramData == null || r.HistogramData.AnchorCells.Count == 0);
            bool runEbuEngine = runEBU || needsHistEBU;
            bool runDiEngine = runATSC || needsHistATSC;
            // MultiMonoFiles is copied with ToList so later changes to the row cannot affect a
            // worker that is holding the job.
            if (runEbuEngine || runDiEngine || runLeq)
                jobs.Add(new Job(r.Id, r.Path,
                    r.MultiMonoFiles?.ToList(),
                    r.DisplayName,
                    runEbuEngine,
                    runDiEngine,
                    runLeq,
                    config.LeqMode,
                    runEbuEngine && config.TruePeakEnabled,
                    needsHistEBU || needsHistATSC,
                    r.HistogramData));
        }
        // When no row needs work, IsProcessing is never set, so the UI shows no batch at all.
        if (jobs.Count == 0) return;

        IsProcessing  = true;
        Progress      = 0;
        QueueStartedAt = DateTime.UtcNow;

        // Reset per-file UI progress so the row doesn't show a stale 100%
        foreach (var r in Results.Where(r => jobs.Any(j => j.Id == r.Id)))
            r.Progress = 0;

        // Overall progress is based on file count, so each file weighs the same whatever its
        // length.
        var total = (double)jobs.Count;
        _batchCancelFlag = new CancelFlag();
        // A local copy of the flag is captured, so closures keep this batch's flag after the final
        // callback sets _batchCancelFlag to null.
        var batchFlag = _batchCancelFlag;

        // Files are processed a few at a time (2-8, by core count); each file
        // already runs its engines and Leq segments in parallel internally.
        int maxConcurrent = Math.Max(2, Math.Min(8, Environment.ProcessorCount));
        // This context is captured on the calling thread. Every later update to Results, to rows
        // and to the observable properties is posted to it, and a null context means no updates
        // are posted.
        var uiCtx = SynchronizationContext.Current;

        // Progress = completed files + partial fractions of files still in flight.
        var inFlight = new ConcurrentDictionary<Guid, double>();
        // Each job starts at 0 in the in-flight map. For example, with 4 jobs, 1 done and two in
        // flight at 0.5 and 0.25, Progress is (1 + 0.75) / 4 = 0.4375.
        foreach (var j in jobs) inFlight[j.Id] = 0.0;
        int completedCount = 0;

        // Mark every queued file as Processing (in list order) immediately, so the
        // column sort brings the whole queued block to the top before the first
        // file completes — not one file at a time.
        foreach (var r in Results) if (jobs.Any(j => j.Id == r.Id)) r.State = ProcessingState.Processing;

        // The batch runs on the thread pool, and ProcessAll returns at once.
        _processingTask = Task.Run(() =>
        {
            // BeginBatch is paired with EndBatch in the finally, so EndBatch runs even if the
            // parallel loop throws.
            PowerNative.BeginBatch();
            try
            {
                // Split the queue into contiguous chunks, one per worker; each worker
                // processes its chunk in order.
                int chunkSize = (jobs.Count + maxConcurrent - 1) / maxConcurrent;
                // Chunking uses ceiling division. For example, 10 jobs with 8 workers gives a
                // chunk size of 2 and therefore 5 chunks, so only 5 workers are busy.
                var chunks = new List<List<Job>>();
                for (int w = 0; w < jobs.Count; w += chunkSize)
                    chunks.Add(jobs.GetRange(w, Math.Min(chunkSize, jobs.Count - w)));

                Parallel.ForEach(
                    chunks,
                    new ParallelOptions { MaxDegreeOfParallelism = maxConcurrent },
                    chunk =>
                    {
                        foreach (var job in chunk)
                        {
                            // Returning ends only this worker's chunk. Jobs it never started keep
                            // the Processing state until the final callback moves them to Waiting.
                            if (batchFlag.IsCancelled) return;
                            var patch = ProcessFile(job, batchFlag, p =>
                            {
                                // Each progress report updates the map, the row and the overall
                                // figure on the UI thread, so inFlight and completedCount are
                                // changed only there.
                                uiCtx?.Post(_ =>
                                {
                                    inFlight[job.Id] = p;
                                    var row = Results.FirstOrDefault(r => r.Id == job.Id);
                                    if (row is not null) row.Progress = p;
                                    CurrentFile = job.DisplayName;
                                    Progress = Math.Min(1.0, (completedCount + inFlight.Values.Sum()) / total);
                                }, null);
                            });
                            // The flag is checked after ProcessFile returns. A file that finished
                            // just as Stop was pressed therefore has its patch discarded and goes
                            // back to Waiting.
                            if (batchFlag.IsCancelled)
                            {
                                // A file cut short by cancelling goes back to Waiting
                                // instead of staying marked Processing.
                                uiCtx?.Post(_ =>
                                {
                                    var row = Results.FirstOrDefault(r => r.Id == job.Id);
                                    if (row is { State: ProcessingState.Processing })
                                        row.State = ProcessingState.Waiting;
                                }, null);
                            }
                            else
                            {
                                uiCtx?.Post(_ =>
                                {
                                    var row = Results.FirstOrDefault(r => r.Id == job.Id);
                                    if (row is not null)
                                    {
                                        // The job's flags tell MergePatch which measurements this
                                        // run produced.
                                        row.MergePatch(patch, job.RunEBU, job.RunATSC, job.RunLeq, job.LeqMode);
                                    }
                                    // The counter goes up and the file's partial fraction is
                                    // removed in the same callback, so a finished file is counted
                                    // exactly once.
                                    completedCount++;
                                    inFlight.TryRemove(job.Id, out double _);
                                    Progress = Math.Min(1.0, (completedCount + inFlight.Values.Sum()) / total);
                                }, null);
                            }
                        }
                    });
            }
            finally
            {
                PowerNative.EndBatch();
            }

            // This callback is posted only after every chunk has ended, whether it completed or
            // was cancelled.
            uiCtx?.Post(_ =>
            {
                // Anything cancelled mid-flight goes back to Waiting before the
                // batch state is reset.
                foreach (var r in Results)
                    if (r.State == ProcessingState.Processing) r.State = ProcessingState.Waiting;
                IsProcessing   = false;
                Progress       = 1.0;
                CurrentFile    = "";
                QueueStartedAt = null;
                _batchCancelFlag = null;
                _processingTask = null;
            }, null);
        });
    }

    /// <summary>
    /// Returns a fresh FileResult that carries only this run's measurements. It starts as Failed,
    /// so the channel-count rejection and any exception leave it failed; cancellation returns
    /// Waiting.
    /// </summary>
    private static FileResult ProcessFile(Job job, CancelFlag cancelFlag, Action<double> onProgress)
    {
        var result = new FileResult(job.Path, job.DisplayName) { State = ProcessingState.Failed };
        try
        {
            double sampleRate;
            int    numChannels;
            long   totalFrames;

            // Multi-mono: sample rate from the first file, channel count from the
            // highest channel index, length from the shortest file.
            var mm = job.Mm;
            // For a multi-mono set, every member is opened once just to find the shortest length.
            // With files of 1000 and 990 frames, 990 frames are measured.
            if (mm is not null && mm.Count > 0)
            {
                using (var dec = new AudioDecoder(mm[0].Path)) { sampleRate = dec.SampleRate; }
                // Channel indices 0, 1 and 3 give 4 channels. Slot 2 then stays silent in the
                // interleaved stream.
                numChannels = mm.Max(f => f.ChannelIndex) + 1;
                totalFrames = long.MaxValue;
                foreach (var f in mm)
                {
                    using var dec = new AudioDecoder(f.Path);
                    if (dec.Frames < totalFrames) totalFrames = dec.Frames;
                }
            }
            else
            {
                using var dec = new AudioDecoder(job.Path);
                sampleRate  = dec.SampleRate;
                numChannels = dec.Channels;
                totalFrames = dec.Frames;
            }

            // Only counts from 1 to 32 go on to the engines. Anything else returns Failed with an
            // error message, and no engine is created.
            if (numChannels <= 0 || numChannels > 32)
            {
                result.Error = $"Unsupported channel count: {numChannels}";
                return result;
            }

            result.SampleRate   = sampleRate;
            result.NumChannels  = numChannels;
            // For example, 480000 frames at 48000 Hz gives 10 seconds.
            result.DurationSecs = totalFrames > 0 ? totalFrames / sampleRate : 0;

            // Leq is split into segments processed in parallel, one per spare core.
            int numLeqSegs = job.RunLeq ? Math.Max(1, Environment.ProcessorCount - 1) : 0;

            // The EBU and DI engines each read the whole file independently and in parallel.
            IntPtr ebuEng = IntPtr.Zero;
            // The handles start as zero, and the finally block destroys only the ones that were
            // actually created.
            IntPtr diEng  = IntPtr.Zero;
            var leqEngHandles = new List<IntPtr>();
            try
            {
                if (job.RunEBU)
                {
                    ebuEng = OfflineEngineNative.CreateEngineOrThrow();
                    OfflineEngineNative.offline_prepare(ebuEng, sampleRate, numChannels, needsEbuHistory: 1, needsAtscHistory: 0, runTruePeak: job.RunTruePeak ? 1 : 0, runLeq: 0, leqMode: 0);
                }
                if (job.RunATSC)
                {
                    diEng = OfflineEngineNative.CreateEngineOrThrow();
                    OfflineEngineNative.offline_prepare(diEng, sampleRate, numChannels, needsEbuHistory: 0, needsAtscHistory: 1, runTruePeak: 0, runLeq: 0, leqMode: 0);
                }
                // Each Leq segment gets its own full engine, fed only its own frame range.
                for (int i = 0; i < numLeqSegs; i++)
                {
                    // Each Leq engine is added to the list right after it is prepared, so the
                    // finally block can destroy it.
                    var h = OfflineEngineNative.CreateEngineOrThrow();
                    OfflineEngineNative.offline_prepare(h, sampleRate, numChannels, needsEbuHistory: 0, needsAtscHistory: 0, runTruePeak: 0, runLeq: 1, leqMode: (int)job.LeqMode);
                    leqEngHandles.Add(h);
                }

                var progLock = new object();
                double ebuProg = 0, diProg = 0;
                // The array holds at least one element, so the average below never divides by
                // zero.
                var leqProg = new double[Math.Max(1, numLeqSegs)];
                // Called from every reader thread. It weighs each running engine group equally;
                // with EBU and Leq running, combined is (ebuProg + average segment progress) / 2.
                void reportProgress()
                {
                    double ebuUnit   = ebuEng != IntPtr.Zero ? 1.0 : 0.0;
                    double diUnit    = diEng  != IntPtr.Zero ? 1.0 : 0.0;
                    double leqUnit   = numLeqSegs > 0 ? 1.0 : 0.0;
                    double total     = ebuUnit + diUnit + leqUnit;
                    if (total <= 0) return;
                    double combined;
                    lock (progLock)
                    {
                        double leqSegAvg = leqProg.Sum() / Math.Max(1, numLeqSegs);
                        combined = (ebuUnit * ebuProg + diUnit * diProg + leqUnit * leqSegAvg) / total;
                    }
                    onProgress(combined);
                }

                var tasks = new List<Task>();
                Exception? readError = null;
                if (ebuEng != IntPtr.Zero)
                {
                    tasks.Add(Task.Run(() =>
                    {
                        // Each reader has its own buffer and its own sink, because the lambda
                        // cannot capture a ref local and the readers run at the same time.
                        var buf = new float[BlockSize * numChannels];
                        long sink = 0;
                        try { ReadAndProcess(job.Path, job.Mm, numChannels, buf, 0, totalFrames, cancelFlag, ref sink,
                            p => { lock (progLock) { ebuProg = p; } reportProgress(); },
                            (b, f) => OfflineEngineNative.offline_process(ebuEng, b, numChannels, f)); }
                        catch (Exception ex) { readError = ex; }
                    }));
                }
                if (diEng != IntPtr.Zero)
                {
                    tasks.Add(Task.Run(() =>
                    {
                        var buf = new float[BlockSize * numChannels];
                        long sink = 0;
                        try { ReadAndProcess(job.Path, job.Mm, numChannels, buf, 0, totalFrames, cancelFlag, ref sink,
                            p => { lock (progLock) { diProg = p; } reportProgress(); },
                            (b, f) => OfflineEngineNative.offline_process(diEng, b, numChannels, f)); }
                        catch (Exception ex) { readError = ex; }
                    }));
                }
                if (numLeqSegs > 0)
                {
                    // Segment ranges split the frames evenly, and the last segment takes the
                    // remainder. With 1000 frames and 7 segments, segLen is 142 and the last
                    // segment covers frames 852 to 1000.
                    long segLen = totalFrames / numLeqSegs;
                    for (int si = 0; si < numLeqSegs; si++)
                    {
                        long from = si * segLen;
                        long to = (si == numLeqSegs - 1) ? totalFrames : (si + 1) * segLen;
                        // The index and the handle are copied into locals so each task captures
                        // its own segment.
                        int si2 = si;
                        var eng = leqEngHandles[si];
                        tasks.Add(Task.Run(() =>
                        {
                            var buf = new float[BlockSize * numChannels];
                            long sink = 0;
                            try { ReadAndProcess(job.Path, job.Mm, numChannels, buf, from, to, cancelFlag, ref sink,
                                p => { lock (progLock) { leqProg[si2] = p; } reportProgress(); },
                                (b, f) => OfflineEngineNative.offline_process(eng, b, numChannels, f)); }
                            catch (Exception ex) { readError = ex; }
                        }));
                    }
                }
                // All readers must finish before anything is finalized or read. Reader exceptions
                // are caught inside each task, so the wait itself does not throw for them; one is
                // rethrown below and the file fails.
                Task.WaitAll(tasks.ToArray());
                // Cancellation is checked before reader errors, so a cancelled file comes back as
                // Waiting even if a reader failed.
                if (cancelFlag.IsCancelled)
                {
                    result.State = ProcessingState.Waiting;
                    return result;
                }
                if (readError is not null) throw readError;

                // The DI engine is finalised before both the histogram build and the DI readings
                // below.
                if (diEng != IntPtr.Zero)
                {
                    OfflineEngineNative.offline_finalize_di(diEng);
                }

                if (ebuEng != IntPtr.Zero)
                {
                    // A non-finite result is stored as null, and so is an integrated level at or
                    // below -200 or a negative LRA.
                    double lra   = OfflineEngineNative.offline_get_lra(ebuEng);
                    double intG10 = OfflineEngineNative.offline_get_integrated(ebuEng, 0);
                    double intG8  = OfflineEngineNative.offline_get_integrated(ebuEng, 1);
                    double intUng = OfflineEngineNative.offline_get_integrated(ebuEng, 2);
                    result.Lra             = double.IsFinite(lra)   && lra   >= 0 ? lra   : null;
                    result.IntegratedG10   = double.IsFinite(intG10) && intG10 > -200 ? intG10 : null;
                    result.IntegratedG8    = double.IsFinite(intG8)  && intG8  > -200 ? intG8  : null;
                    result.IntegratedUngated = double.IsFinite(intUng) && intUng > -200 ? intUng : null;
                    if (job.RunTruePeak)
                    {
                        double tp = OfflineEngineNative.offline_get_true_peak(ebuEng);
                        result.TruePeak = double.IsFinite(tp) ? tp : null;
                    }
                }

                if (job.BuildHistogram)
                {
                    // The existing histogram is handed to Build together with the engines.
                    result.HistogramData = HistogramData.Build(
                        job.RunEBU ? ebuEng : IntPtr.Zero,
                        job.RunATSC ? diEng  : IntPtr.Zero,
                        job.ExistingHistogram);
                }

                if (diEng != IntPtr.Zero)
                {
                    var diAnchor = OfflineEngineNative.offline_get_di_anchor(diEng);
                    var diLRA    = OfflineEngineNative.offline_get_di_lra(diEng);
                    var diPct    = OfflineEngineNative.offline_get_di_percentage(diEng);
                    result.DiAnchor     = double.IsFinite(diAnchor) && diAnchor > -200 ? diAnchor : null;
                    result.DiLRA        = double.IsFinite(diLRA) && diLRA >= 0 ? diLRA : null;
                    // The percentage has no finiteness check; only a negative value becomes null.
                    result.DiPercentage = diPct >= 0 ? diPct : null;
                }

                if (leqEngHandles.Count > 0)
                {
                    // Sum the raw energy and time weight of all segments into the first
                    // engine, read the merged level and add the mode's offset.
                    double mergedEnergy = 0, mergedTimeWeight = 0;
                    // Each segment saw a separate frame range, so summing energy and time weight
                    // gives the same totals as one pass over the whole file.
                    foreach (var h in leqEngHandles)
                    {
                        mergedEnergy     += OfflineEngineNative.offline_get_leq_raw_energy(h);
                        mergedTimeWeight += OfflineEngineNative.offline_get_leq_raw_time(h);
                    }
                    OfflineEngineNative.offline_set_leq_raw(leqEngHandles[0], mergedEnergy, mergedTimeWeight);
                    {
                        double raw = OfflineEngineNative.offline_get_leq_raw_dbfs(leqEngHandles[0]);
                        // For example, a raw reading of -23.0 in mode A gives -20.0, which is
                        // stored in LeqA.
                        double modeOffset = job.LeqMode switch
                        {
                            LeqMode.A => 3.0,
                            LeqMode.C => 0.0,
                            LeqMode.M => 102.4,
                            _ => 0.0,
                        };
                        double leq = raw + modeOffset;
                        if (double.IsFinite(leq))
                        {
                            // A mode without a case here gets no offset and sets no field.
                            switch (job.LeqMode)
                            {
                                case LeqMode.A: result.LeqA = leq; break;
                                case LeqMode.C: result.LeqC = leq; break;
                                case LeqMode.M: result.LeqM = leq; break;
                            }
                        }
                    }
                }

                result.State = ProcessingState.Done;
                // Reports full progress for the file only on success. Cancelled or failed files
                // stop reporting at their last value.
                onProgress(1.0);
            }
            finally
            {
                // Runs on success, on cancellation and on exceptions, so no engine outlives the
                // call.
                if (ebuEng != IntPtr.Zero) OfflineEngineNative.offline_destroy(ebuEng);
                if (diEng  != IntPtr.Zero) OfflineEngineNative.offline_destroy(diEng);
                foreach (var h in leqEngHandles) OfflineEngineNative.offline_destroy(h);
            }
        }
        catch (Exception ex)
        {
            result.Error = ex.Message;
            result.State = ProcessingState.Failed;
        }
        return result;
    }

    /// <summary>
    /// Reads the given frame range of the file (or multi-mono set) and calls process()
    /// for each block. Multi-mono channel files are read one after another and
    /// interleaved into a single stream.
    /// </summary>
    private static void ReadAndProcess(
        string path,
        List<MultiMonoFile>? mm,
        int numChannels,
        float[] interleaved,
        long fromFrame,
        long toFrame,
        CancelFlag cancelFlag,
        ref long framesProcessed,
        Action<double> onRawProgress,
        Action<float[], int> process)
    {
        // Dispatches on the multi-mono list; a null or empty list reads the single path instead.
        if (mm is { Count: > 0 })
        {
            ReadMultiMono(mm, numChannels, interleaved, fromFrame, toFrame, cancelFlag, ref framesProcessed, onRawProgress, process);
            return;
        }

        ReadSingleFile(path, numChannels, interleaved, fromFrame, toFrame, cancelFlag, ref framesProcessed, onRawProgress, process);
    }

    private static void ReadSingleFile(
        string path,
        int numChannels,
        float[] interleaved,
        long fromFrame,
        long toFrame,
        CancelFlag cancelFlag,
        ref long framesProcessed,
        Action<double> onRawProgress,
        Action<float[], int> process)
    {
        using var file   = new AudioDecoder(path);
        // The file is opened and seeked separately in each call, so concurrent readers of one file
        // do not share a decoder position.
        file.Seek(fromFrame);
        long total       = toFrame - fromFrame;
        int  fileChans   = file.Channels;
        // Progress is reported about every 5%. For example, 100000 frames gives a step of 5000.
        long progStep    = Math.Max(1, total / 20);
        long nextProg    = progStep;
        long read        = 0;
        var  rawBuf      = new float[BlockSize * Math.Max(1, fileChans)];

        while (read < total)
        {
            if (cancelFlag.IsCancelled) return;
            // The cast is safe because frames never exceeds BlockSize.
            int frames = (int)Math.Min(BlockSize, total - read);
            int gotRaw = file.Read(rawBuf, frames);
            // A short or empty read ends the loop early. Progress is still reported as 1.0 after
            // the loop, but not after a cancel return.
            if (gotRaw <= 0) break;
            // Pad to numChannels so downstream code always sees a uniform layout;
            // channels the file doesn't have are left silent (0.0f).
            for (int i = 0; i < gotRaw; i++)
                for (int ch = 0; ch < numChannels; ch++)
                    interleaved[i * numChannels + ch] = ch < fileChans ? rawBuf[i * fileChans + ch] : 0f;
            // Only gotRaw frames are valid in the buffer. Data left from an earlier block beyond
            // that point is ignored because the frame count is passed.
            process(interleaved, gotRaw);
            read            += gotRaw;
            framesProcessed = read;
            if (read >= nextProg) { onRawProgress(Math.Min(1.0, (double)read / Math.Max(1, total))); nextProg += progStep; }
        }
        onRawProgress(1.0);
    }

    private static void ReadMultiMono(
        List<MultiMonoFile> mm,
        int numChannels,
        float[] interleaved,
        long fromFrame,
        long toFrame,
        CancelFlag cancelFlag,
        ref long framesProcessed,
        Action<double> onRawProgress,
        Action<float[], int> process)
    {
        var sortedMM = new List<MultiMonoFile>(mm);
        // A sorted copy is made, so the caller's list order does not change.
        sortedMM.Sort((a, b) => a.ChannelIndex.CompareTo(b.ChannelIndex));

        var decoders = new List<AudioDecoder>(sortedMM.Count);
        try
        {
            foreach (var f in sortedMM)
            {
                // Every decoder is added right after it opens, so the finally block disposes all
                // decoders opened before a failure.
                var d = new AudioDecoder(f.Path);
                d.Seek(fromFrame);
                decoders.Add(d);
            }

            long total    = toFrame - fromFrame;
            long progStep = Math.Max(1, total / 20);
            long nextProg = progStep;
            long read     = 0;
            // The scratch buffer is sized for the widest member file. Only the first channel of
            // each file is copied into its slot.
            var  tmp      = new float[BlockSize * Math.Max(1, decoders.Max(d => d.Channels))];
            var  chans    = sortedMM.Select(f => f.ChannelIndex).ToArray();

            while (read < total)
            {
                if (cancelFlag.IsCancelled) return;
                int frames = (int)Math.Min(BlockSize, total - read);
                // The block is zeroed first, so channel indices with no file, or files that return
                // fewer frames, leave silence.
                Array.Clear(interleaved, 0, frames * numChannels);

                // Read synchronously from each channel file — sequential I/O
                int minRead = frames;
                for (int i = 0; i < decoders.Count; i++)
                {
                    // minRead tracks the shortest read, so a block only advances as far as the
                    // member that returned the least.
                    int got = decoders[i].Read(tmp, frames);
                    if (got < minRead) minRead = got;
                    int ch    = chans[i];
                    if (ch < numChannels)
                        for (int j = 0; j < got; j++)
                            interleaved[j * numChannels + ch] = tmp[j * decoders[i].Channels];
                }

                // Reading stops once any member returns nothing.
                if (minRead <= 0) break;

                process(interleaved, minRead);
                read            += minRead;
                framesProcessed = read;
                if (read >= nextProg) { onRawProgress(Math.Min(1.0, (double)read / Math.Max(1, total))); nextProg += progStep; }
            }
            onRawProgress(1.0);
        }
        finally
        {
            // Disposes every decoder that was opened, whether the loop completed, was cancelled or
            // threw.
            foreach (var d in decoders) d.Dispose();
        }
    }
}
