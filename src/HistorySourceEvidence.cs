/*
 * Decides the fate of an encrypted source frame once its page checkpoint is durable.
 * CompleteProcessedAsync requires current OCR validation, checks that spool and journal share one
 * run directory, loads the page for the sequence and verifies the leased frame against it. It then
 * either retains the lease as evidence or acknowledges it, as HistorySourceEvidencePolicy decides,
 * and returns true when retained. Any failed check throws before the spool is touched.
 */
using VeldeNex.Capture.Core;

namespace VeldeNex.Capture.Infrastructure;

/// <summary>Cross-store gate from a durable page checkpoint to source bytes.</summary>
public static class HistorySourceEvidence
{
    public static async Task<bool> CompleteProcessedAsync(
        HistoryRunJournal journal,
        AesFrameSpool spool,
        FrameSpoolLease lease,
        long sequence,
        CancellationToken cancellationToken)
    {
        HistoryOcrValidationPolicy.EnsureCurrent(journal.Checkpoint);
        EnsureSameRun(journal, spool);
        // A missing page throws, so a frame is never retained or acknowledged before its page is
        // persisted.
        var page = await journal.ReadPageAsync(
            sequence,
            cancellationToken)
            ?? throw new InvalidDataException("历史源帧尚无持久化页面，不能确认删除或归档。");
        Verify(page, lease.Frame);
        var retain = HistorySourceEvidencePolicy.RequiresRetention(
            journal.Checkpoint,
            page);
        if (retain)
        {
            await spool.RetainEvidenceAsync(lease, cancellationToken);
        }
        else
        {
            await spool.AcknowledgeAsync(lease, cancellationToken);
        }
        return retain;
    }

    internal static void EnsureSameRun(
        HistoryRunJournal journal,
        AesFrameSpool spool)
    {
        // A plain text comparison of the two directory paths, case-insensitive only on Windows; no
        // path normalization happens here.
        if (!string.Equals(
            journal.DirectoryPath,
            spool.DirectoryPath,
            OperatingSystem.IsWindows()
                ? StringComparison.OrdinalIgnoreCase
                : StringComparison.Ordinal))
        {
            throw new InvalidDataException("源帧缓冲不属于此运行，未修改日志或删除其他运行的证据。");
        }
    }

    /// <summary>
    /// The frame must carry a readable active sequence equal to the page's, the same FrameId and
    /// the same capture time to the millisecond, so sub-millisecond differences pass; the pixel
    /// hash is compared only when the page recorded one.
    /// </summary>
    internal static void Verify(
        HistoryPageCheckpoint page,
        CapturedFrame frame)
    {
        if (!ActiveHistoryFrameSequence.TryRead(
            frame,
            out var sequence)
            || sequence != page.Sequence
            || page.FrameId != frame.FrameId
            || page.CapturedAt.ToUnixTimeMilliseconds()
                != frame.CapturedAt.ToUnixTimeMilliseconds()
            || page.FrameContentHash is not null
                && page.FrameContentHash
                    != OcrFrameCacheKey.Compute(frame.Pixels))
        {
            throw new InvalidDataException("原始帧与检查点不匹配，未确认删除或替换截图。");
        }
    }
}
