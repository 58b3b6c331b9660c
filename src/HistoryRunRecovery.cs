/*
 * Decides whether a journaled capture run can have its recovered messages committed, and commits
 * them once every gate passes. TryCommitProcessedAsync checks the journal checkpoint in a fixed
 * order: not already committed, OCR validation current, capture boundary known. For full runs it
 * first recovers unregistered repair sources and bridges. It then replays the journal and requires
 * a matching last sequence, no evidence conflict and confirmed order, and incremental runs must
 * also find an anchor through SelectIncrementalDelta. The journal is marked committed only after
 * the caller's commit delegate accepts the snapshot. IsSuperseded separately reports whether a
 * finalized, committed, full and complete run for the same merchant and contact replaced this one.
 */
using VeldeNex.Capture.Core;

namespace VeldeNex.Capture.Infrastructure;

/// <summary>
/// Connects the append-only run journal to the recovery gate.
/// </summary>
public static class HistoryRunRecovery
{
    /// <summary>
    /// A run without SupersededByRunId returns false; otherwise the named run must be among
    /// availableRuns and pass every listed condition, so an unfinalized, incremental or differently
    /// scoped replacement also returns false.
    /// </summary>
    public static bool IsSuperseded(
        HistoryRunCheckpoint run,
        IEnumerable<HistoryRunCheckpoint> availableRuns)
    {
        return run.SupersededByRunId is not null
            && availableRuns.Any(completed =>
                completed.RunId == run.SupersededByRunId
                && completed.Finalized
                && completed.MessagesCommitted
                && HistoryOcrValidationPolicy.IsCurrent(completed)
                && completed.Mode == HistoryCaptureMode.Full
                && completed.Boundary == HistoryCaptureBoundary.Complete
                && completed.MerchantAccountId == run.MerchantAccountId
                && completed.Contact.ClientContactKey
                    == run.Contact.ClientContactKey);
    }

    public static async Task<HistoryRunRecoveryStatus> TryCommitProcessedAsync(
        HistoryRunJournal journal,
        Func<HistoricalContextSnapshot, CancellationToken, Task<bool>> commit,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(journal);
        ArgumentNullException.ThrowIfNull(commit);
        // The checkpoint is taken again after full-mode recovery so that the later sequence and
        // assembly steps see the state those recovery calls leave behind.
        var run = journal.Checkpoint;
        // Checked first so a repeated call after success returns before any journal recovery,
        // replay or commit call.
        if (run.MessagesCommitted)
        {
            return HistoryRunRecoveryStatus.AlreadyCommitted;
        }
        if (!HistoryOcrValidationPolicy.IsCurrent(run))
            return HistoryRunRecoveryStatus.NeedsCurrentOcrValidation;
        if (run.Boundary == HistoryCaptureBoundary.Unknown)
        {
            return HistoryRunRecoveryStatus.NeedsCaptureBoundary;
        }
        // Only full-mode runs recover unregistered repair sources and bridges; incremental runs go
        // straight to the completeness check.
        if (run.Mode == HistoryCaptureMode.Full)
        {
            await journal.RecoverUnregisteredOrderingRepairSourcesAsync(
                cancellationToken);
            await journal.RecoverUnregisteredOrderingBridgesAsync(
                cancellationToken);
            run = journal.Checkpoint;
        }
        if (!await journal.OrderingRepairSourcesCompleteAsync(
            cancellationToken))
            return HistoryRunRecoveryStatus.NeedsRepairSourceProcessing;
        var replay = await journal.ReplayAsync(cancellationToken);
        // Replay must reach the checkpoint's last captured sequence, e.g. LastCapturedSequence 40
        // with replay ending at 38 returns NeedsOcrFrames.
        if (replay.LastSequence != run.LastCapturedSequence)
        {
            return HistoryRunRecoveryStatus.NeedsOcrFrames;
        }
        if (replay.HasEvidenceConflict)
        {
            return HistoryRunRecoveryStatus.NeedsOriginalEvidenceReview;
        }
        if (!replay.IsOrderConfirmed)
        {
            return HistoryRunRecoveryStatus.NeedsOrderingEvidence;
        }
        var recoveredMessages = replay.AssembleConfirmed(run);
        // The delta selection only gates the commit; the snapshot still receives the whole
        // recoveredMessages list, not the selected delta.
        if (run.Mode == HistoryCaptureMode.Incremental
            && !SelectIncrementalDelta(
                run,
                recoveredMessages).IsConfirmed)
        {
            return HistoryRunRecoveryStatus.NeedsIncrementalAnchor;
        }
        // Page 1 supplies the snapshot's capture time; its absence is treated as corrupt data and
        // thrown rather than reported as a status.
        var first = await journal.ReadPageAsync(1L, cancellationToken)
            ?? throw new InvalidDataException("恢复日志缺少首帧。");
        var snapshot = new HistoricalContextSnapshot(
            "history-run-" + run.RunId,
            run.Contact.ClientContactKey,
            run.Contact.DisplayName,
            run.Contact.ConversationType,
            first.CapturedAt,
            recoveredMessages);

        // A rejected commit throws before MarkMessagesCommittedAsync, so the run stays uncommitted
        // and a later call goes through every gate again.
        if (!await commit(snapshot, cancellationToken))
        {
            throw new InvalidDataException("恢复消息未被当前采集范围或顺序校验接受，未标记为已提交。");
        }

        await journal.MarkMessagesCommittedAsync(cancellationToken);
        return HistoryRunRecoveryStatus.Committed;
    }

    /// <summary>
    /// Known tail anchors take precedence over known messages; the tail window is never below 64,
    /// e.g. an option of 20 becomes 64 while 100 stays 100.
    /// </summary>
    internal static IncrementalHistoryDeltaSelection SelectIncrementalDelta(
        HistoryRunCheckpoint run, IReadOnlyList<HistoricalContextMessage> messages)
    {
        return run.KnownTailAnchors.Count == 0
            ? IncrementalHistoryDeltaSelector.Select(
                run.KnownMessages, messages, run.Options.IncrementalAnchorMessages,
                Math.Max(64, run.Options.IncrementalAnchorTailWindow))
            : IncrementalHistoryDeltaSelector.Select(
                run.KnownTailAnchors, messages, run.Options.IncrementalAnchorMessages,
                Math.Max(64, run.Options.IncrementalAnchorTailWindow));
    }
}
