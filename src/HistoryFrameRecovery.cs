/*
 * Restores history capture progress after a restart from the run journal and its encrypted frame
 * spool. It indexes spooled and retained frame references by the sequence in their names, rejects
 * duplicates or conflicts, and checks retained frames against their saved pages. Spooled frames
 * that continue the captured range are then registered one at a time. Saved pages are replayed in
 * order through restore, settling each matching spooled frame, until the first missing page.
 * Remaining captured sequences are recognized in batches of up to parallelism frames, then
 * processed, saved and settled in sequence order, with every lease released under
 * CancellationToken.None.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Threading;
using VeldeNex.Capture.Core;

namespace VeldeNex.Capture.Infrastructure;

/// <summary>
/// Recovers only the verified durable prefix after restart.  No screenshot is
/// discarded until the page meeting its associated-identity proof is durable.
/// </summary>
public sealed record HistoryFrameRecoveryResult(
    long RestoredPages,
    long RecognizedPages,
    long AcknowledgedFrames,
    long RetainedFrames = 0);

public static class HistoryFrameRecovery
{
    /// <summary>
    /// Returns pages replayed, pages newly recognized, and frames settled without retention
    /// (acknowledged) or kept for review (retained); parallelism must be 1 to 3.
    /// </summary>
    public static async Task<HistoryFrameRecoveryResult> RecoverAsync<T>(
        HistoryRunJournal journal,
        AesFrameSpool spool,
        Func<HistoryPageCheckpoint, CancellationToken, Task> restore,
        Func<CapturedFrame, CancellationToken, Task<T>> recognize,
        Func<CapturedFrame, T, long, CancellationToken, Task<HistoryPageCheckpoint>> process,
        int parallelism,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(journal);
        ArgumentNullException.ThrowIfNull(spool);
        ArgumentNullException.ThrowIfNull(restore);
        ArgumentNullException.ThrowIfNull(recognize);
        ArgumentNullException.ThrowIfNull(process);
        ArgumentOutOfRangeException.ThrowIfLessThan(parallelism, 1);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(parallelism, 3);
        HistoryOcrValidationPolicy.EnsureCurrent(journal.Checkpoint);
        HistorySourceEvidence.EnsureSameRun(journal, spool);

        // Resume only from a contiguous spool; never infer ordering from mtime.
        var references = new SortedDictionary<long, string>();
        foreach (var reference in await spool.ListReferencesAsync(cancellationToken))
        {
            if (!TryReadSequence(reference, out var sequence) ||
                !references.TryAdd(sequence, reference))
            {
                throw new InvalidDataException(
                    "残留帧序号缺失或重复；未删除证据，不能按文件时间猜测顺序。");
            }
        }

        var retainedReferences = new SortedDictionary<long, string>();
        foreach (var reference in await spool.ListRetainedReferencesAsync(cancellationToken))
        {
            // A retained reference is rejected if its name has no sequence, repeats a sequence,
            // also appears in the live spool, or lies beyond the last captured sequence; each must
            // have a saved page whose evidence matches its bytes.
            if (!TryReadSequence(reference, out var sequence) ||
                !retainedReferences.TryAdd(sequence, reference) ||
                references.ContainsKey(sequence) ||
                sequence > journal.Checkpoint.LastCapturedSequence)
            {
                throw new InvalidDataException(
                    "待复核源帧序号冲突或超出本轮范围，未删除任一证据。");
            }

            var page = await journal.ReadPageAsync(sequence, cancellationToken)
                ?? throw new InvalidDataException(
                    "待复核源帧没有对应页面，未猜测归属或自动删除。");
            var bytes = await spool.ReadRetainedAsync(reference, cancellationToken);
            HistorySourceEvidence.Verify(page, bytes);
        }

        // The filter and the check re-read journal.Checkpoint on every item, and each key must
        // equal LastCapturedSequence + 1 at that moment; with LastCapturedSequence 5, a spool
        // holding 7 but not 6 throws at 7.
        foreach (var item in references.Where(
            item => item.Key > journal.Checkpoint.LastCapturedSequence))
        {
            if (journal.Checkpoint.Boundary != HistoryCaptureBoundary.InProgress ||
                item.Key != journal.Checkpoint.LastCapturedSequence + 1)
            {
                throw new InvalidDataException(
                    "残留帧超出已确认边界或序号不连续，未覆盖原日志。");
            }

            // The frame is leased and its encrypted sequence checked before registration, and the
            // lease is released whether registration succeeds or throws.
            var lease = await LeaseVerifiedAsync(
                spool, item.Key, item.Value, cancellationToken);
            try
            {
                await journal.RegisterCapturedAsync(item.Key, cancellationToken);
            }
            finally
            {
                await spool.ReleaseAsync(
                    lease, CancellationToken.None);
            }
        }

        long restored = 0;
        long recognized = 0;
        long acknowledged = 0;
        long retained = 0;
        // Pages are read from 1 upward and the loop stops at the first missing page, so restored
        // ends as the length of the contiguous saved prefix.
        while (restored < journal.Checkpoint.LastCapturedSequence)
        {
            var page = await journal.ReadPageAsync(restored + 1, cancellationToken);
            if (page is null) break;
            // A page with review candidates whose policy requires retained evidence must still
            // have its source frame in the spool or the retained set; otherwise recovery throws
            // rather than treating the review as resolved.
            if (page.OcrReviewCandidates is not null &&
                HistorySourceEvidencePolicy.RequiresRetention(
                    journal.Checkpoint, page) &&
                !references.ContainsKey(page.Sequence) &&
                !retainedReferences.ContainsKey(page.Sequence))
            {
                throw new InvalidDataException(
                    "HISTORY_REVIEW_SOURCE_MISSING: 待复核页面的源图缺失；"
                    + "未当作已解决，需补采。");
            }

            await restore(page, cancellationToken);
            restored++;
            // After the increment, restored is the sequence just read, so any spooled frame for it
            // is settled: CompleteProcessedAsync returning true counts as retained, false as
            // acknowledged.
            if (references.TryGetValue(restored, out var reference))
            {
                var lease = await LeaseVerifiedAsync(
                    spool, restored, reference, cancellationToken);
                try
                {
                    if (await HistorySourceEvidence.CompleteProcessedAsync(
                        journal, spool, lease, page.Sequence, cancellationToken))
                    {
                        retained++;
                    }
                    else
                    {
                        acknowledged++;
                    }
                }
                finally
                {
                    await spool.ReleaseAsync(lease, CancellationToken.None);
                }
            }
        }

        // Recognition resumes at the first sequence without a saved page, in windows of
        // parallelism; with parallelism 3, restored 4 and LastCapturedSequence 9, the batches are
        // 5–7 and 8–9.
        var next = restored + 1;
        while (next <= journal.Checkpoint.LastCapturedSequence)
        {
            var end = Math.Min(journal.Checkpoint.LastCapturedSequence, next + parallelism - 1);
            var held = new ConcurrentBag<FrameSpoolLease>();
            try
            {
                // All recognitions in a batch start at once; a saved page at any of these
                // sequences means a gap before it, so that throws, as does a missing frame. Leases
                // go into held so the outer finally releases them.
                var tasks = Enumerable.Range(0, checked((int)(end - next + 1)))
                    .Select(async offset =>
                    {
                        var sequence = next + offset;
                        if (await journal.ReadPageAsync(sequence, cancellationToken) is not null)
                        {
                            throw new InvalidDataException(
                                "历史检查点存在断页，不能从后续页跳过缺页恢复。");
                        }

                        if (!references.TryGetValue(sequence, out var reference))
                        {
                            throw new InvalidDataException(
                                $"历史第 {sequence} 帧与结果都缺失；保留其他页面，不标记完成。");
                        }

                        var lease = await LeaseVerifiedAsync(
                            spool, sequence, reference, cancellationToken);
                        held.Add(lease);
                        return (sequence, lease,
                            value: await recognize(lease.Frame, cancellationToken));
                    })
                    .ToArray();
                var allConsumed = false;
                try
                {
                    // Results are awaited in sequence order, so pages are saved in order despite
                    // concurrent recognition; each processed page must carry this run id and
                    // sequence and match the leased frame before it is saved.
                    foreach (var task in tasks)
                    {
                        var (sequence, lease, value) = await task;
                        cancellationToken.ThrowIfCancellationRequested();
                        var page = await process(
                            lease.Frame, value, sequence, cancellationToken);
                        if (page.RunId != journal.Checkpoint.RunId ||
                            page.Sequence != sequence)
                        {
                            throw new InvalidDataException(
                                "续识别返回错误的运行或页面序号。");
                        }

                        HistorySourceEvidence.Verify(page, lease.Frame);
                        await journal.SavePageAsync(page, cancellationToken);
                        if (await HistorySourceEvidence.CompleteProcessedAsync(
                            journal, spool, lease, sequence, cancellationToken))
                        {
                            retained++;
                        }
                        else
                        {
                            acknowledged++;
                        }
                        recognized++;
                    }
                    allConsumed = true;
                }
                finally
                {
                    // When consumption stops early, the remaining tasks are awaited and their
                    // exceptions discarded so no recognition still uses a lease when held is
                    // released; the original exception continues.
                    if (!allConsumed)
                    {
                        try
                        {
                            await Task.WhenAll(tasks);
                        }
                        catch (Exception)
                        {
                        }
                    }
                }

                next = end + 1;
            }
            finally
            {
                foreach (var lease in held)
                {
                    await spool.ReleaseAsync(
                        lease, CancellationToken.None);
                }
            }
        }
        return new HistoryFrameRecoveryResult(
            restored, recognized, acknowledged, retained);
    }

    /// <summary>
    /// A missing lease throws; the lease is returned only when the sequence read from the frame
    /// content equals the one from the file name, and on mismatch it is released before throwing.
    /// </summary>
    private static async Task<FrameSpoolLease> LeaseVerifiedAsync(
        AesFrameSpool spool,
        long sequence,
        string reference,
        CancellationToken cancellationToken)
    {
        var lease = await spool.LeaseReferenceAsync(reference, cancellationToken)
            ?? throw new InvalidDataException(
                "残留帧不再可用或已被另一任务租借。");
        if (ActiveHistoryFrameSequence.TryRead(lease.Frame, out var stored) &&
            stored == sequence)
        {
            return lease;
        }

        await spool.ReleaseAsync(lease, CancellationToken.None);
        throw new InvalidDataException(
            "残留帧文件名与加密内容序号不符，未删除证据。");
    }

    /// <summary>
    /// Uses the file name without extension, finds the last ":history-page:" marker or else the
    /// last "_history-page_", and parses the rest with NumberStyles.None, so no sign or whitespace
    /// is allowed. "a_history-page_12.bin" yields 12, while "_history-page_0" and
    /// "_history-page_-3" fail.
    /// </summary>
    internal static bool TryReadSequence(string reference, out long sequence)
    {
        var name = Path.GetFileNameWithoutExtension(reference);
        var marker = name.LastIndexOf(":history-page:", StringComparison.Ordinal);
        var markerLength = ":history-page:".Length;
        if (marker < 0)
        {
            marker = name.LastIndexOf("_history-page_", StringComparison.Ordinal);
            markerLength = "_history-page_".Length;
        }

        sequence = 0;
        return marker >= 0 &&
            long.TryParse(
                name[(marker + markerLength)..],
                NumberStyles.None,
                CultureInfo.InvariantCulture,
                out sequence) &&
            sequence > 0;
    }

}
