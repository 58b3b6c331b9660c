/*
 * Recovers ordering repair sources recorded in a history run journal and links each verified one
 * to the run as an ordering bridge. After checking that the run belongs to the given merchant and
 * contact and is still open, it registers any unregistered sources and bridges. It then reads each
 * unlinked source, passes it to the caller's recognizer in batches of at most `parallelism`
 * concurrent tasks, and validates the result. It locates the recognized messages against the
 * source's reference pages and saves a bridge checkpoint only when every message matches. Sources
 * that are rejected or unmatched are returned as pending issues with a code.
 */
using VeldeNex.Capture.Core;

namespace VeldeNex.Capture.Infrastructure;

/// <summary>
/// RecognizedSources counts every recognition that completed, including those later turned into
/// issues; LinkedSources counts only saved bridges.
/// </summary>
public sealed record HistoryRepairSourceRecoveryResult(
    int RecognizedSources,
    int LinkedSources,
    IReadOnlyList<HistoryRepairSourceIssue> Pending);

public static class HistoryRepairSourceRecovery
{
    public static async Task<HistoryRepairSourceRecoveryResult> RecoverAsync(
        HistoryRunJournal journal,
        string merchantAccountId,
        string contactKey,
        Func<HistoryOrderingRepairSource, CancellationToken, Task<HistoryRepairRecognition?>> recognize,
        int parallelism,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(journal);
        ArgumentNullException.ThrowIfNull(recognize);
        ArgumentOutOfRangeException.ThrowIfLessThan(parallelism, 1);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(parallelism, 3);
        cancellationToken.ThrowIfCancellationRequested();
        HistoryRunCheckpoint run = journal.Checkpoint;
        if (string.IsNullOrWhiteSpace(merchantAccountId) || string.IsNullOrWhiteSpace(contactKey) ||
            run.MerchantAccountId != merchantAccountId || run.Contact.ClientContactKey != contactKey)
            throw new InvalidDataException("补拍恢复不属于当前商户或联系人。");
        HistoryOcrValidationPolicy.EnsureCurrent(run); // stale OCR payload is never sent to the model.
        // A committed, finalized, retirement-authorized or superseded run returns an empty result
        // without touching the journal.
        if (run.MessagesCommitted || run.Finalized || run.PayloadRetirementAuthorized || run.SupersededByRunId is not null)
            return new(0, 0, Array.Empty<HistoryRepairSourceIssue>());
        if (run.OrderingRepairSourceCount == 0 && run.PendingRepairSource is null)
            return new(0, 0, Array.Empty<HistoryRepairSourceIssue>());
        // Both recovery calls run before the unlinked list is read, so sources and bridges they
        // register are included in this pass.
        await journal.RecoverUnregisteredOrderingRepairSourcesAsync(cancellationToken);
        await journal.RecoverUnregisteredOrderingBridgesAsync(cancellationToken);
        int[] pending = await journal.UnlinkedOrderingRepairSourcesAsync(cancellationToken);
        var issues = new List<HistoryRepairSourceIssue>();
        int recognized = 0, saved = 0;
        // With 7 pending sources and parallelism 3, offsets are 0, 3 and 6, giving batches of 3, 3
        // and 1; a batch starts only after the previous one is fully consumed.
        for (int offset = 0; offset < pending.Length; offset += parallelism)
        {
            cancellationToken.ThrowIfCancellationRequested();
            Task<(HistoryOrderingRepairSource Source, HistoryRepairRecognition? Result)>[] tasks = pending
                .Skip(offset).Take(parallelism)
                .Select(async sequence => {
                    HistoryOrderingRepairSource source = await journal.ReadOrderingRepairSourceAsync(sequence, cancellationToken);
                    return (source, await recognize(source, cancellationToken));
                })
                .ToArray();
            bool consumed = false;
            try
            {
                foreach (Task<(HistoryOrderingRepairSource Source, HistoryRepairRecognition? Result)> task in tasks)
                {
                    (HistoryOrderingRepairSource source, HistoryRepairRecognition? result) = await task;
                    cancellationToken.ThrowIfCancellationRequested();
                    recognized++;
                    string? issue = ValidateRecognition(run, source, result, cancellationToken);
                    if (issue is not null) { issues.Add(new(source.Sequence, issue)); continue; }
                    HistoryBridgeMatchResult match = await HistoryBridgeLocator.LocateAsync(journal, merchantAccountId,
                        contactKey, source.ReferenceFirstSequence, source.ReferencePageCount, result!.Messages, cancellationToken);
                    if (!match.Located || match.UnmatchedIndexes.Count != 0)
                    {
                        issues.Add(new(source.Sequence, match.Located ? "NEEDS_NEW_MESSAGE_RECONCILIATION" : "NEEDS_POSITION_EVIDENCE"));
                        continue;
                    }
                    // The bridge number is read from the journal's current checkpoint at each
                    // save, not once per batch.
                    var checkpoint = new HistoryOrderingBridgeCheckpoint(
                        run.RunId, merchantAccountId, contactKey, journal.Checkpoint.OrderingBridgeCount + 1,
                        source.ReferenceFirstSequence, source.ReferencePageCount, source.Frame.FrameId,
                        source.Frame.CapturedAt, source.FrameContentHash, result.Messages, OrderingRepairSourceSequence: source.Sequence);
                    await journal.SaveOrderingBridgeAsync(checkpoint, cancellationToken);
                    saved++;
                }
                consumed = true;
            }
            finally
            {
                // When the loop exits through an exception, the remaining tasks in the batch are
                // still awaited so that none run unobserved. Their own failures are discarded so
                // that the first exception propagates.
                if (!consumed)
                    try { await Task.WhenAll(tasks); } catch (Exception) { /* primary worker failure */ }
            }
        }
        // A source still marked pending after the loop is reported, because its pixels were never
        // saved and it cannot be recognized.
        if (journal.Checkpoint.PendingRepairSource is { } unfinished)
            issues.Add(new(unfinished.Sequence, "SOURCE_PIXELS_NOT_SAVED"));
        return new(recognized, saved, issues);
    }

    /// <summary>
    /// Throws when the result does not belong to the source frame (frame id, capture time, viewport
    /// proof or pixel hash differ) or is malformed. Returns an issue code for a genuine but
    /// unusable result, and null when the result can be linked.
    /// </summary>
    internal static string? ValidateRecognition(HistoryRunCheckpoint run, HistoryOrderingRepairSource source,
        HistoryRepairRecognition? result, CancellationToken token)
    {
        if (result is null || result.FrameId != source.Frame.FrameId ||
            result.CapturedAt != source.Frame.CapturedAt || result.ViewportProof != source.ViewportProof ||
            OcrFrameCacheKey.Compute(source.Frame.Pixels) != source.FrameContentHash)
            throw new InvalidDataException("补拍识别结果与认证源帧不一致，未写入关联。");
        if (result.Messages is null || result.ReviewCandidates < 0)
            throw new InvalidDataException("补拍识别消息或待复核数量无效。");
        HistoryBridgePageMatcher.ValidateWorkBudget(Array.Empty<HistoryBridgeReferencePage>(),
            result.Messages, token);
        // The checks run in a fixed order, so only the first failing code is reported, e.g. an
        // unstable scene hides an identity problem.
        if (!result.IsStableChatScene) return "UNSTABLE_CHAT_SCENE";
        ContactIdentityEvidence? identity = result.Identity;
        // Identity must be observed at the frame's capture time, have a finite confidence of at
        // most 1, and match the run contact's conversation type and display name.
        if (identity is null || !double.IsFinite(identity.Confidence) || identity.Confidence > 1 ||
            identity.ObservedAt != source.Frame.CapturedAt ||
            identity.ConversationType != run.Contact.ConversationType ||
            !WechatContactNameMatcher.IsMatch(run.Contact.DisplayName, identity.DisplayName, identity.Confidence))
            return "IDENTITY_UNCERTAIN";
        if (result.ReviewCandidates != 0) return "OCR_REVIEW_REQUIRED";
        if (result.Messages.Count == 0) return "NO_VERIFIED_TEXT";
        return null;
    }
}
