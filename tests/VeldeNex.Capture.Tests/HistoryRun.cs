/*
 * Gives each test one history run on a fresh temporary folder, with a real storage quota, journal
 * and encrypted frame spool. Static builders make frames, pages, recognitions and live
 * observations from short string ids. A frame's pixels are its ids joined by newlines, so a fake
 * recognizer can read the messages back and OcrFrameCacheKey ties each page to its frame.
 * OpenAsync registers and saves the requested pages in order, ReopenAsync swaps in a reopened
 * journal on the same folder, and Dispose removes everything.
 */
using System.Security.Cryptography;
using System.Text;
using VeldeNex.Capture.Core;
using VeldeNex.Capture.Infrastructure;

namespace VeldeNex.Capture.Tests;

/// <summary>One history run on a temporary folder: a real quota, journal and spool.</summary>
internal sealed class HistoryRun : IDisposable
{
    public const string Merchant = "merchant-1";
    public const string ContactKey = "contact-1";
    public const string ContactName = "客户甲";
    public const string RunId = "run-1";
    public static readonly DateTimeOffset Start = new(2026, 12, 1, 9, 0, 0, TimeSpan.FromHours(8));
    public static readonly HistoryViewportProof Proof = new(0, 0, 4, 4);
    /// <summary>
    /// One random key per test process is shared by every journal and spool, so a reopened journal
    /// or a new spool instance can read what an earlier one wrote.
    /// </summary>
    private static readonly byte[] Key = RandomNumberGenerator.GetBytes(32);
    private readonly string _root;
    private readonly HistoryStorageQuota _quota;

    private HistoryRun(string root, HistoryStorageQuota quota, HistoryRunJournal journal)
    {
        _root = root;
        _quota = quota;
        Journal = journal;
    }

    public HistoryRunJournal Journal { get; private set; }
    /// <summary>
    /// Each access builds a new spool over the journal's folder, so spool state persists on disk
    /// rather than in one instance.
    /// </summary>
    public AesFrameSpool Spool => new(Journal.DirectoryPath, Key, _quota);
    public static CancellationToken None => CancellationToken.None;

    /// <summary>
    /// Defaults to a backfill of older messages that has reached the start, with options (2, 8) and
    /// the current OCR validation version.
    /// </summary>
    public static HistoryRunCheckpoint NewRun(
        HistoryCaptureMode mode = HistoryCaptureMode.BackfillOlder,
        HistoryCaptureBoundary boundary = HistoryCaptureBoundary.ReachedStart) =>
        new(RunId, Merchant, new HistoryRunContact(ContactKey, ContactName, "PRIVATE"), mode, boundary,
            new HistoryCaptureOptions(2, 8), HistoryOcrValidationPolicy.CurrentVersion);

    /// <summary>Opens the run and saves one page per list of message ids, page 1 first.</summary>
    public static async Task<HistoryRun> OpenAsync(HistoryRunCheckpoint initial, params string[][] pages)
    {
        var root = Directory.CreateTempSubdirectory("veldenex-history-").FullName;
        var quota = new HistoryStorageQuota(root, minimumFreeBytes: 0);
        var run = new HistoryRun(root, quota, await HistoryRunJournal.OpenAsync(Path.Combine(root, RunId), Key, quota, initial, None));
        foreach (var page in pages)
        {
            // Each page takes the next sequence after the last captured one and is registered as
            // captured before it is saved, so on a new run the pages become 1, 2 and so on.
            var frame = HistoryFrame(run.Journal.Checkpoint.LastCapturedSequence + 1, page);
            await run.Journal.RegisterCapturedAsync(frame.Sequence, None);
            await run.Journal.SavePageAsync(Page(frame.Frame, frame.Sequence, page), None);
        }
        return run;
    }

    /// <summary>Closes and reopens the journal, as after a restart.</summary>
    public async Task ReopenAsync()
    {
        // The old journal is disposed before the same folder is opened again with the same key and
        // quota.
        var directory = Journal.DirectoryPath;
        Journal.Dispose();
        Journal = await HistoryRunJournal.OpenAsync(directory, Key, _quota, NewRun(), None);
    }

    public static HistoricalContextMessage Message(string id) => new(id, ContactName, "消息 " + id);

    /// <summary>A history frame whose pixels carry its messages' ids, one line each.</summary>
    public static (CapturedFrame Frame, long Sequence) HistoryFrame(long sequence, params string[] ids) =>
        (new CapturedFrame($"{RunId}:history-page:{sequence}", Start.AddSeconds(sequence), 4, 4,
            Encoding.UTF8.GetBytes(string.Join('\n', ids))), sequence);

    /// <summary>
    /// The cache key is computed from the frame's pixels. Review messages are optional and stay
    /// null when not given.
    /// </summary>
    public static HistoryPageCheckpoint Page(CapturedFrame frame, long sequence, string[] ids, string[]? review = null) =>
        new(RunId, sequence, frame.FrameId, frame.CapturedAt, OcrFrameCacheKey.Compute(frame.Pixels),
            ids.Select(Message).ToArray(), review?.Select(Message).ToArray());

    public static HistoryRepairRecognition Recognition(CapturedFrame frame, string[] ids, string name = ContactName) =>
        new(frame.FrameId, frame.CapturedAt, new ContactIdentityEvidence(name, "PRIVATE", 0.99, frame.CapturedAt),
            Proof, ids.Select(Message).ToArray(), 0, true);

    /// <summary>A live look at the current view, the given seconds after the run started.</summary>
    public static HistoryRepairLiveObservation Observe(int second, string window, params string[] ids)
    {
        // Live frames are captured a minute after Start, which is later than history frames with
        // sequences below 60. The window name lets two looks be compared.
        var frame = new CapturedFrame("live:" + second, Start.AddMinutes(1).AddSeconds(second), 4, 4,
            Encoding.UTF8.GetBytes(string.Join('\n', ids)));
        return new HistoryRepairLiveObservation(frame, Recognition(frame, ids), window);
    }

    /// <summary>
    /// The commit callback records each snapshot it is given and reports success.
    /// </summary>
    public Task<HistoryRunRecoveryStatus> CommitAsync(List<HistoricalContextSnapshot> committed) =>
        HistoryRunRecovery.TryCommitProcessedAsync(Journal, (snapshot, _) =>
        {
            committed.Add(snapshot);
            return Task.FromResult(true);
        }, None);

    public void Dispose()
    {
        // The journal and quota are disposed before the folder is deleted.
        Journal.Dispose();
        _quota.Dispose();
        Directory.Delete(_root, recursive: true);
    }
}
