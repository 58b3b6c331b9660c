/*
 * Tries to link one ordering-repair source by capturing the current screen twice and accepting it
 * only when both captures agree. It first needs a Ready plan from the ordering repair planner,
 * room under the journal's evidence limits and no incomplete repair source. Then each capture is
 * validated, and the two must show the same window, a newer distinct frame, equal viewport proof
 * and text, and identical bridge positions that include both repair targets. Only then is the
 * second frame stored and handed to source recovery, whose outcome becomes the result. Early exits
 * return zero linked sources with a reason code, while a replaced checkpoint or cancellation
 * throws.
 */
using VeldeNex.Capture.Core;

namespace VeldeNex.Capture.Infrastructure;

/// <summary>
/// Captures a fresh current view and lets the caller's ordinary V2 recognition,
/// boundary and identity gates decide whether the collapsed source may link.
/// </summary>
public sealed record HistoryCurrentViewRepairResult(
    int LinkedSources,
    string Reason);

public static class HistoryCurrentViewRepair
{
    public static async Task<HistoryCurrentViewRepairResult> TryAsync(
        HistoryRunJournal journal,
        string merchantAccountId,
        string contactKey,
        Func<CancellationToken, Task<HistoryRepairLiveObservation>> capture,
        CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(journal);
        ArgumentNullException.ThrowIfNull(capture);
        var plan = await HistoryOrderingRepairPlanner.PlanAsync(
            journal,
            merchantAccountId,
            contactKey,
            token);
        // The checkpoint is captured once after planning; ThrowIfObservationStale compares it by
        // reference, so a replaced checkpoint aborts instead of letting plan and run describe
        // stale state.
        var run = journal.Checkpoint;
        if (plan.Status != HistoryOrderingRepairPlanStatus.Ready)
        {
            return new HistoryCurrentViewRepairResult(
                0,
                plan.Status.ToString());
        }

        // Either count at the maximum blocks, because the new source would take sequence
        // OrderingRepairSourceCount + 1; with a maximum of N and N sources stored, it would be N +
        // 1.
        if (run.OrderingRepairSourceCount >= HistoryRunJournal.MaximumOrderingEvidence
            || run.OrderingBridgeCount >= HistoryRunJournal.MaximumOrderingEvidence)
        {
            return new HistoryCurrentViewRepairResult(0, "REPAIR_SOURCE_LIMIT");
        }

        if (!await journal.OrderingRepairSourcesCompleteAsync(token))
        {
            return new HistoryCurrentViewRepairResult(0, "EXISTING_SOURCE_PENDING");
        }

        // Called around each await, so a cancelled token or a replaced journal checkpoint throws
        // instead of returning a reason code.
        void ThrowIfObservationStale()
        {
            token.ThrowIfCancellationRequested();
            if (!ReferenceEquals(run, journal.Checkpoint))
            {
                throw new InvalidOperationException(
                    "现场补拍期间运行状态已变化，未沿用旧计划。");
            }
        }

        ThrowIfObservationStale();
        var firstObservation = await capture(token);
        // Throws for a structurally incomplete observation (null parts, or a blank or
        // over-256-character window instance) but returns a reason string when recognition fails
        // validation; null means acceptable. The candidate uses the same sequence and reference
        // range as the later store call, so validation judges the frame as it would be saved.
        string? BlockReason(HistoryRepairLiveObservation observation)
        {
            if (observation is null || observation.Frame is null ||
                observation.Recognition is null ||
                string.IsNullOrWhiteSpace(observation.WindowInstance) ||
                observation.WindowInstance.Length > 256)
            {
                throw new InvalidDataException("现场补拍缺少窗口或识别证据。");
            }

            HistoryRunJournal.ValidateRepairFrame(
                observation.Frame,
                observation.Recognition.ViewportProof);
            var candidate = new HistoryOrderingRepairSource(
                run.OrderingRepairSourceCount + 1,
                plan.ReferenceFirstSequence,
                plan.ReferencePageCount,
                observation.Frame,
                observation.Recognition.ViewportProof,
                OcrFrameCacheKey.Compute(observation.Frame.Pixels));
            return HistoryRepairSourceRecovery.ValidateRecognition(
                run, candidate, observation.Recognition, token);
        }

        ThrowIfObservationStale();
        // Checking the first capture before taking the second avoids a second capture when the
        // first is already unusable.
        var blockReason = BlockReason(firstObservation);
        if (blockReason is not null)
        {
            return new HistoryCurrentViewRepairResult(0, blockReason);
        }

        var secondObservation = await capture(token);
        ThrowIfObservationStale();
        // Both captures are validated against the same run; ?? stops at the first non-null reason,
        // so the second is validated only if the first passes.
        blockReason = BlockReason(firstObservation) ?? BlockReason(secondObservation);
        if (blockReason is not null)
        {
            return new HistoryCurrentViewRepairResult(0, blockReason);
        }

        if (firstObservation.WindowInstance != secondObservation.WindowInstance)
        {
            return new HistoryCurrentViewRepairResult(0, "WINDOW_CHANGED");
        }

        // Fresh means a different FrameId and a strictly later CapturedAt; an equal timestamp
        // counts as not fresh.
        if (firstObservation.Frame.FrameId == secondObservation.Frame.FrameId ||
            secondObservation.Frame.CapturedAt <= firstObservation.Frame.CapturedAt)
        {
            return new HistoryCurrentViewRepairResult(0, "FRAME_NOT_FRESH");
        }

        // Equal viewport proofs plus text that MatchesVerifiedText accepts under the second proof
        // show the screen held still across two distinct captures.
        var sameView =
            firstObservation.Recognition.ViewportProof == secondObservation.Recognition.ViewportProof &&
            HistoryCaptureResumeGuard.MatchesVerifiedText(
                firstObservation.Recognition.Messages,
                secondObservation.Recognition.Messages,
                secondObservation.Recognition.ViewportProof,
                token);
        if (!sameView)
        {
            return new HistoryCurrentViewRepairResult(0, "CURRENT_VIEW_CHANGED");
        }

        async Task<HistoryBridgeMatchResult> LocateAsync(
            HistoryRepairLiveObservation observation)
            => await HistoryBridgeLocator.LocateAsync(
                journal,
                merchantAccountId,
                contactKey,
                plan.ReferenceFirstSequence,
                plan.ReferencePageCount,
                observation.Recognition.Messages,
                token);

        // Both captures are located against the plan's reference page range, and their match lists
        // must later be equal element by element.
        var previous = await LocateAsync(firstObservation);
        var current = await LocateAsync(secondObservation);
        ThrowIfObservationStale();
        if (!previous.Located || !current.Located)
        {
            return new HistoryCurrentViewRepairResult(
                0,
                "NEEDS_POSITION_EVIDENCE");
        }

        // Any unmatched message index means the view shows messages the journal cannot place, so
        // linking waits for reconciliation.
        if (previous.UnmatchedIndexes.Count != 0 ||
            current.UnmatchedIndexes.Count != 0)
        {
            return new HistoryCurrentViewRepairResult(
                0,
                "NEEDS_NEW_MESSAGE_RECONCILIATION");
        }

        if (!previous.Matches.SequenceEqual(current.Matches))
        {
            return new HistoryCurrentViewRepairResult(0, "POSITION_CHANGED");
        }

        var visibleOccurrences = current.Matches
            .Select(match => match.OccurrenceId)
            .ToHashSet(StringComparer.Ordinal);
        // Target is taken as non-null for a Ready plan; both target occurrences must be among
        // those matched in the current view.
        if (!visibleOccurrences.Contains(plan.Target!.First.OccurrenceId) ||
            !visibleOccurrences.Contains(plan.Target.Second.OccurrenceId))
        {
            return new HistoryCurrentViewRepairResult(
                0,
                "REPAIR_TARGET_NOT_VISIBLE");
        }

        // Only the second frame is stored, under the same sequence OrderingRepairSourceCount + 1
        // used for validation.
        var source = await journal.StoreOrderingRepairSourceAsync(
            run.OrderingRepairSourceCount + 1,
            plan.ReferenceFirstSequence,
            plan.ReferencePageCount,
            secondObservation.Frame,
            secondObservation.Recognition.ViewportProof,
            token);
        // The recognizer returns the already validated second recognition instead of running OCR
        // again, but only for the source just stored; a saved source with another sequence, frame
        // id or content hash throws, so this result is never applied to a different frame.
        var recovered = await HistoryRepairSourceRecovery.RecoverAsync(
            journal,
            merchantAccountId,
            contactKey,
            (saved, recoveryToken) =>
            {
                if (saved.Sequence != source.Sequence ||
                    saved.Frame.FrameId != secondObservation.Frame.FrameId ||
                    saved.FrameContentHash != source.FrameContentHash)
                {
                    throw new InvalidDataException(
                        "现场补拍期间出现其他待处理源图，未套用当前识别结果。");
                }

                return Task.FromResult(secondObservation.Recognition);
            },
            parallelism: 1,
            token);
        // The reason is LINKED_CURRENT_VIEW when nothing remains pending, otherwise the first
        // pending item's reason.
        return new HistoryCurrentViewRepairResult(
            recovered.LinkedSources,
            recovered.Pending.Count == 0
                ? "LINKED_CURRENT_VIEW"
                : recovered.Pending[0].Reason);
    }
}
