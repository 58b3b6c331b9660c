/*
 * Builds reference pages for bridge matching from pages already saved in a history run journal. It
 * first checks that the journal belongs to the same merchant and contact, that its OCR policy is
 * current and that its page payloads are not retired. Pages are read one per sequence from
 * firstSequence onward, and a missing page throws instead of being skipped. The matcher's work
 * budget is checked before the loop and after each page is added, and the finished list goes with
 * the current messages to HistoryBridgePageMatcher.Locate.
 */
using System.IO;
using VeldeNex.Capture.Core;

namespace VeldeNex.Capture.Infrastructure;

// Loads already checkpointed previous-page evidence from the history run journal.
// The caller must prepare one complete current OCR view first; no reference is confirmed without matching it.
public static class HistoryBridgeLocator
{
    public static async Task<HistoryBridgeMatchResult> LocateAsync(
        HistoryRunJournal journal,
        string merchantAccountId,
        string contactKey,
        long firstSequence,
        int pageCount,
        IReadOnlyList<HistoricalContextMessage> current,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(journal);
        ArgumentException.ThrowIfNullOrWhiteSpace(merchantAccountId);
        ArgumentException.ThrowIfNullOrWhiteSpace(contactKey);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(firstSequence);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(pageCount);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(pageCount, HistoryBridgePageMatcher.MaximumReferencePages);
        cancellationToken.ThrowIfCancellationRequested();

        var checkpoint = journal.Checkpoint;
        if (!string.Equals(checkpoint.MerchantAccountId, merchantAccountId, StringComparison.Ordinal) ||
            !string.Equals(checkpoint.Contact.ClientContactKey, contactKey, StringComparison.Ordinal))
            throw new InvalidDataException("补拍定位的商户或联系人不匹配，未读取其他范围的证据。");
        HistoryOcrValidationPolicy.EnsureCurrent(checkpoint);
        EnsurePayloadAvailable(checkpoint);
        // Example: with firstSequence 5 and pageCount 3, the last page needed is 7, so this passes
        // when LastCapturedSequence is 7 and fails with pageCount 4. The test uses differences, so
        // no sum of the two inputs is formed.
        if (firstSequence > checkpoint.LastCapturedSequence ||
            pageCount - 1L > checkpoint.LastCapturedSequence - firstSequence)
            throw new ArgumentOutOfRangeException(nameof(pageCount), "补拍参考范围超出已捕获页，不能截断或猜测。");

        var references = new List<HistoryBridgeReferencePage>(pageCount);
        // The budget is checked with an empty list first, so an oversized current view fails
        // before any page is read.
        HistoryBridgePageMatcher.ValidateWorkBudget(references, current, cancellationToken);
        for (var offset = 0; offset < pageCount; offset++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // journal.Checkpoint is read fresh each time, so retirement starting during an awaited
            // read stops the loop.
            EnsurePayloadAvailable(journal.Checkpoint);
            var sequence = firstSequence + offset;
            var page = await journal.ReadPageAsync(sequence, cancellationToken)
                ?? throw new InvalidDataException($"补拍参考页 {sequence} 尚未处理或缺失，不能忽略后继续定位。");
            references.Add(new HistoryBridgeReferencePage(
                merchantAccountId,
                contactKey,
                sequence,
                page.ConfirmedMessages));
            HistoryBridgePageMatcher.ValidateWorkBudget(references, current, cancellationToken);
        }
        EnsurePayloadAvailable(journal.Checkpoint);
        return HistoryBridgePageMatcher.Locate(
            merchantAccountId,
            contactKey,
            references,
            current,
            cancellationToken);
    }

    private static void EnsurePayloadAvailable(HistoryRunCheckpoint run)
    {
        if (run.PayloadRetired || run.PayloadRetirementAuthorized)
            throw new InvalidOperationException("恢复页已清理或进入清理流程，不能用不完整的参考集进行补拍定位。");
    }
}
