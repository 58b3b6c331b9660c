/*
 * Finds which messages of a current view already appear on checkpointed reference pages of the
 * same merchant and contact. ValidateWorkBudget caps the input sizes first and throws rather than
 * truncating. Locate then marks each current message as matched or unmatched by record equality.
 * It reports the view as located only when at least one message matched and no matched occurrence
 * id repeats.
 */
namespace VeldeNex.Capture.Core;

/// <summary>Matches a current view's messages against checkpointed reference pages.</summary>
public static class HistoryBridgePageMatcher
{
    public const int MaximumReferencePages = 64;
    public const int MaximumReferenceMessages = 4096;
    public const int MaximumCurrentMessages = 256;

    public static void ValidateWorkBudget(
        IReadOnlyList<HistoryBridgeReferencePage> references,
        IReadOnlyList<HistoricalContextMessage> current,
        CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(references);
        ArgumentNullException.ThrowIfNull(current);
        token.ThrowIfCancellationRequested();
        // Limits are 64 pages, 4096 reference messages in total and 256 current messages. The sum
        // is taken as long so that large page counts cannot overflow.
        if (references.Count > MaximumReferencePages
            || references.Sum(page => (long)page.Messages.Count) > MaximumReferenceMessages
            || current.Count > MaximumCurrentMessages)
            throw new InvalidDataException("补拍定位的参考页或消息数超出上限，未截断继续。");
    }

    public static HistoryBridgeMatchResult Locate(
        string merchantAccountId,
        string contactKey,
        IReadOnlyList<HistoryBridgeReferencePage> references,
        IReadOnlyList<HistoricalContextMessage> current,
        CancellationToken token)
    {
        ValidateWorkBudget(references, current, token);
        if (references.Any(page => page.MerchantAccountId != merchantAccountId || page.ContactKey != contactKey))
            throw new InvalidDataException("参考页不属于当前商户或联系人。");
        // Record equality compares VisualHash, Sender and Text together. A message with the same
        // text but a different hash does not match.
        var known = references.SelectMany(page => page.Messages).ToHashSet();
        var matches = new List<HistoryBridgeMatch>();
        var unmatched = new List<int>();
        for (var index = 0; index < current.Count; index++)
        {
            if (known.Contains(current[index]))
                matches.Add(new HistoryBridgeMatch(index, current[index].VisualHash));
            else
                unmatched.Add(index);
        }
        // Example: current [A, B, A], all known, gives occurrence ids A, B, A: two distinct out of
        // three matches, so Located is false.
        var located = matches.Count > 0
            && matches.Select(match => match.OccurrenceId).Distinct(StringComparer.Ordinal).Count() == matches.Count;
        return new HistoryBridgeMatchResult(located, matches, unmatched);
    }
}
