/*
 * Keeps one run's durable state as AES-GCM files in a single folder: checkpoint.bin, page-N.bin,
 * bridge-N.bin and repair-source-N.bin, all written through EncryptedRunFile and the storage
 * quota. OpenAsync holds an exclusive run.lease handle until Dispose, so a second OpenAsync on the
 * same folder fails meanwhile. Each checkpoint change runs through ChangeAsync, one at a time on a
 * semaphore, and is saved only when the change returned a new instance. Evidence files are written
 * before the checkpoint counts them, so an interruption can leave files past the registered count;
 * the Recover methods register those later.
 */
using System.Globalization;
using VeldeNex.Capture.Infrastructure;

namespace VeldeNex.Capture.Core;

/// <summary>
/// The encrypted, append-only journal of one history run: its checkpoint, recognized pages,
/// ordering bridges and ordering repair sources. Holds <c>run.lease</c> until disposed.
/// </summary>
public sealed class HistoryRunJournal : IDisposable
{
    /// <summary>
    /// The cap applies separately to bridges and to repair sources.
    /// </summary>
    public const int MaximumOrderingEvidence = 64;
    private const string CheckpointName = "checkpoint.bin";
    private readonly byte[] _key;
    private readonly HistoryStorageQuota _quota;
    /// <summary>
    /// Kept open only for its exclusive share mode; its content is never read or written.
    /// </summary>
    private readonly FileStream _lease;
    /// <summary>
    /// Allows one change at a time. Dispose disposes it, so any change attempted afterwards throws.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    private HistoryRunJournal(string directoryPath, byte[] key, HistoryStorageQuota quota, FileStream lease, HistoryRunCheckpoint checkpoint)
    {
        DirectoryPath = directoryPath;
        _key = key;
        _quota = quota;
        _lease = lease;
        Checkpoint = checkpoint;
    }

    public string DirectoryPath { get; }
    public HistoryRunCheckpoint Checkpoint { get; private set; }

    /// <summary>Creates the run from <paramref name="initial"/> when the directory holds none, else loads the saved one.</summary>
    public static async Task<HistoryRunJournal> OpenAsync(
        string directoryPath,
        byte[] key,
        HistoryStorageQuota quota,
        HistoryRunCheckpoint initial,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(key);
        ArgumentNullException.ThrowIfNull(quota);
        ArgumentNullException.ThrowIfNull(initial);
        directoryPath = FullDirectoryPath(directoryPath);
        Directory.CreateDirectory(directoryPath);
        // FileShare.None makes a second open of this lease fail while this handle lives, before
        // anything in the folder is read.
        var lease = new FileStream(Path.Combine(directoryPath, "run.lease"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        try
        {
            var journal = new HistoryRunJournal(directoryPath, key, quota, lease, initial);
            // Null only when checkpoint.bin is absent. A damaged file throws, and the catch below
            // releases the lease.
            var saved = await EncryptedRunFile.ReadAsync<HistoryRunCheckpoint>(key, journal.PathOf(CheckpointName), cancellationToken);
            if (saved is null)
                await journal.SaveCheckpointAsync(initial, cancellationToken);
            else if (saved.RunId != initial.RunId)
                throw new InvalidDataException("运行目录属于另一次采集，未沿用其日志。");
            else
                journal.Checkpoint = saved;
            return journal;
        }
        catch
        {
            lease.Dispose();
            throw;
        }
    }

    internal static string FullDirectoryPath(string directoryPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(directoryPath);
        // Example: "/data/history/run-1/" becomes "/data/history/run-1", so equivalent spellings
        // of the same folder give one string.
        return Path.TrimEndingDirectorySeparator(Path.GetFullPath(directoryPath));
    }

    public Task<HistoryPageCheckpoint?> ReadPageAsync(long sequence, CancellationToken cancellationToken)
        => EncryptedRunFile.ReadAsync<HistoryPageCheckpoint>(_key, PagePath(sequence), cancellationToken);

    /// <summary>Saves a page of a registered sequence once; a saved page is never overwritten.</summary>
    public Task SavePageAsync(HistoryPageCheckpoint page, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(page);
        return ChangeAsync(async run =>
        {
            // Example: with LastCapturedSequence 3, pages 1 to 3 are accepted and page 4 is
            // refused until RegisterCapturedAsync(4) runs.
            if (page.RunId != run.RunId || page.Sequence < 1 || page.Sequence > run.LastCapturedSequence)
                throw new InvalidDataException("页面不属于本运行或未登记捕获，未写入日志。");
            // Checked under the gate, and the write also uses overwrite false, so a saved page is
            // never replaced.
            if (File.Exists(PagePath(page.Sequence)))
                throw new InvalidDataException("该页已写入日志，不能覆盖。");
            await WriteAsync(PagePath(page.Sequence), page, cancellationToken);
            // Returning the same instance makes ChangeAsync skip saving the checkpoint; the page
            // write is still serialized with other changes.
            return run;
        }, cancellationToken);
    }

    public Task RegisterCapturedAsync(long sequence, CancellationToken cancellationToken)
        => ChangeAsync(run => sequence == run.LastCapturedSequence + 1
            ? Task.FromResult(run with { LastCapturedSequence = sequence })
            : throw new InvalidDataException("捕获序号不连续，未登记。"), cancellationToken);

    public Task MarkMessagesCommittedAsync(CancellationToken cancellationToken)
        => ChangeAsync(run => Task.FromResult(run with { MessagesCommitted = true }), cancellationToken);

    public async Task<HistoryRunReplay> ReplayAsync(CancellationToken cancellationToken)
    {
        var run = Checkpoint;
        var pages = new List<HistoryPageCheckpoint>();
        // Reads pages 1, 2, 3 and so on until the first absent one. A gap ends the replay there;
        // this loop is not bounded by LastCapturedSequence.
        while (await ReadPageAsync(pages.Count + 1, cancellationToken) is { } page)
            pages.Add(page);
        return new HistoryRunReplay(run.RunId, pages, await ReadRegisteredBridgesAsync(run, cancellationToken));
    }

    private async Task<List<HistoryOrderingBridgeCheckpoint>> ReadRegisteredBridgesAsync(HistoryRunCheckpoint run, CancellationToken cancellationToken)
    {
        var bridges = new List<HistoryOrderingBridgeCheckpoint>();
        // Only bridges 1 through OrderingBridgeCount are read. A registered bridge whose file is
        // missing throws instead of being skipped.
        for (var sequence = 1; sequence <= run.OrderingBridgeCount; sequence++)
            bridges.Add(await ReadOrderingBridgeAsync(sequence, cancellationToken)
                ?? throw new InvalidDataException("已登记的顺序桥接证据缺失。"));
        return bridges;
    }

    /// <summary>The bridge file, registered or not; null when absent.</summary>
    public Task<HistoryOrderingBridgeCheckpoint?> ReadOrderingBridgeAsync(int sequence, CancellationToken cancellationToken)
        => EncryptedRunFile.ReadAsync<HistoryOrderingBridgeCheckpoint>(_key, BridgePath(sequence), cancellationToken);

    /// <summary>Writes the next bridge file, then registers it.</summary>
    public Task SaveOrderingBridgeAsync(HistoryOrderingBridgeCheckpoint bridge, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(bridge);
        return ChangeAsync(async run =>
        {
            // The next bridge must be exactly count + 1, at most 64, and have no existing file. A
            // file left by an interrupted save must be recovered rather than overwritten.
            if (bridge.RunId != run.RunId || bridge.Sequence != run.OrderingBridgeCount + 1
                || bridge.Sequence > MaximumOrderingEvidence || File.Exists(BridgePath(bridge.Sequence)))
                throw new InvalidDataException("顺序桥接证据不属于本运行或序号不连续，未写入。");
            await WriteAsync(BridgePath(bridge.Sequence), bridge, cancellationToken);
            // The file is written before the count rises. An interruption between the two leaves
            // an unregistered file for RecoverUnregisteredOrderingBridgesAsync.
            return run with { OrderingBridgeCount = bridge.Sequence };
        }, cancellationToken);
    }

    /// <summary>Registers bridge files that were written past the registered count.</summary>
    public Task RecoverUnregisteredOrderingBridgesAsync(CancellationToken cancellationToken)
        => ChangeAsync(async run =>
        {
            // Registers files count + 1, count + 2 and so on while they exist, up to 64. A
            // mismatched bridge throws before the save, so none of them is registered.
            while (run.OrderingBridgeCount < MaximumOrderingEvidence
                && await ReadOrderingBridgeAsync(run.OrderingBridgeCount + 1, cancellationToken) is { } bridge)
            {
                if (bridge.RunId != run.RunId || bridge.Sequence != run.OrderingBridgeCount + 1)
                    throw new InvalidDataException("未登记的顺序桥接证据与本运行不符。");
                run = run with { OrderingBridgeCount = bridge.Sequence };
            }
            return run;
        }, cancellationToken);

    /// <summary>Marks the source pending, writes it, then registers it and clears the mark.</summary>
    public async Task<HistoryOrderingRepairSource> StoreOrderingRepairSourceAsync(
        int sequence,
        long referenceFirst,
        int referencePageCount,
        CapturedFrame frame,
        HistoryViewportProof proof,
        CancellationToken cancellationToken)
    {
        ValidateRepairFrame(frame, proof);
        var source = new HistoryOrderingRepairSource(sequence, referenceFirst, referencePageCount, frame, proof,
            OcrFrameCacheKey.Compute(frame.Pixels));
        // First change: the pending mark is saved before the file exists. It needs no other source
        // pending and a sequence equal to count + 1, at most 64.
        await ChangeAsync(run =>
            run.PendingRepairSource is null && sequence == run.OrderingRepairSourceCount + 1 && sequence <= MaximumOrderingEvidence
                ? Task.FromResult(run with { PendingRepairSource = new HistoryPendingRepairSource(sequence) })
                : throw new InvalidDataException("补拍源图序号不连续或已有待登记源图，未写入。"), cancellationToken);
        // Second change: writes the file, then registers it and clears the mark. If interrupted
        // after the write, recovery finds the file and registers it.
        await ChangeAsync(async run =>
        {
            await WriteAsync(RepairSourcePath(sequence), source, cancellationToken);
            return run with { OrderingRepairSourceCount = sequence, PendingRepairSource = null };
        }, cancellationToken);
        return source;
    }

    /// <summary>Registers a pending source whose file was written and verifies; one with no file stays pending.</summary>
    public Task RecoverUnregisteredOrderingRepairSourcesAsync(CancellationToken cancellationToken)
        => ChangeAsync(async run =>
        {
            // A pending mark without a file leaves the checkpoint unchanged. The mark then keeps
            // blocking new sources and keeps OrderingRepairSourcesCompleteAsync false.
            if (run.PendingRepairSource is not { } pending || !File.Exists(RepairSourcePath(pending.Sequence)))
                return run;
            // Registration happens only after this read decrypts and validates the file; a failure
            // throws and nothing is saved.
            await ReadOrderingRepairSourceAsync(pending.Sequence, cancellationToken);
            return run with { OrderingRepairSourceCount = pending.Sequence, PendingRepairSource = null };
        }, cancellationToken);

    public async Task<HistoryOrderingRepairSource> ReadOrderingRepairSourceAsync(int sequence, CancellationToken cancellationToken)
    {
        var source = await EncryptedRunFile.ReadAsync<HistoryOrderingRepairSource>(_key, RepairSourcePath(sequence), cancellationToken)
            ?? throw new InvalidDataException("补拍源图缺失。");
        ValidateRepairFrame(source.Frame, source.ViewportProof);
        // The hash is recomputed from the stored pixels and must equal the hash recorded when the
        // source was stored.
        if (source.Sequence != sequence || OcrFrameCacheKey.Compute(source.Frame.Pixels) != source.FrameContentHash)
            throw new InvalidDataException("补拍源图与登记内容不符。");
        return source;
    }

    /// <summary>Registered sources that no registered bridge names, ascending.</summary>
    public async Task<int[]> UnlinkedOrderingRepairSourcesAsync(CancellationToken cancellationToken)
    {
        var run = Checkpoint;
        var linked = (await ReadRegisteredBridgesAsync(run, cancellationToken))
            .Select(bridge => bridge.OrderingRepairSourceSequence).ToHashSet();
        // Example: with three sources and registered bridges naming 1 and 3, the result is [2].
        // Bridges without a source add null to the set and link nothing.
        return Enumerable.Range(1, run.OrderingRepairSourceCount).Where(sequence => !linked.Contains(sequence)).ToArray();
    }

    public async Task<bool> OrderingRepairSourcesCompleteAsync(CancellationToken cancellationToken)
        => Checkpoint.PendingRepairSource is null && (await UnlinkedOrderingRepairSourcesAsync(cancellationToken)).Length == 0;

    /// <summary>A repair frame needs an id and pixels, and a non-empty viewport inside the frame.</summary>
    public static void ValidateRepairFrame(CapturedFrame frame, HistoryViewportProof proof)
    {
        ArgumentNullException.ThrowIfNull(frame);
        ArgumentNullException.ThrowIfNull(proof);
        // The sums are computed as long so large values cannot overflow. Example: for a 100×50
        // frame, Left 80 with Width 30 reaches 110 > 100 and is rejected.
        if (string.IsNullOrWhiteSpace(frame.FrameId) || frame.Pixels is not { Length: > 0 }
            || proof.Width <= 0 || proof.Height <= 0 || proof.Left < 0 || proof.Top < 0
            || (long)proof.Left + proof.Width > frame.Width || (long)proof.Top + proof.Height > frame.Height)
            throw new InvalidDataException("补拍帧缺少内容或聊天区域超出画面。");
    }

    public void Dispose()
    {
        // Closing the lease lets another journal open this folder.
        _lease.Dispose();
        _gate.Dispose();
    }

    private async Task ChangeAsync(Func<HistoryRunCheckpoint, Task<HistoryRunCheckpoint>> change, CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            // The change gets the current checkpoint. If it throws, neither the checkpoint
            // property nor the file changes.
            var run = await change(Checkpoint);
            if (!ReferenceEquals(run, Checkpoint))
                await SaveCheckpointAsync(run, cancellationToken);
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task SaveCheckpointAsync(HistoryRunCheckpoint run, CancellationToken cancellationToken)
    {
        // The checkpoint is replaced in place on every change, so overwrite is true. The property
        // is updated only after the write succeeds.
        await EncryptedRunFile.WriteAsync(_quota, _key, PathOf(CheckpointName), run, captureFrame: false, overwrite: true, cancellationToken);
        Checkpoint = run;
    }

    private Task WriteAsync<T>(string path, T value, CancellationToken cancellationToken)
        => EncryptedRunFile.WriteAsync(_quota, _key, path, value, captureFrame: false, overwrite: false, cancellationToken);

    private string PathOf(string name) => Path.Combine(DirectoryPath, name);
    /// <summary>
    /// File names use invariant digits without zero padding, for example page-12.bin.
    /// </summary>
    private string PagePath(long sequence) => PathOf("page-" + sequence.ToString(CultureInfo.InvariantCulture) + ".bin");
    private string BridgePath(int sequence) => PathOf("bridge-" + sequence.ToString(CultureInfo.InvariantCulture) + ".bin");
    private string RepairSourcePath(int sequence) => PathOf("repair-source-" + sequence.ToString(CultureInfo.InvariantCulture) + ".bin");
}
