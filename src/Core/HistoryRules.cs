/*
 * Small static rules used across history capture: hashing frame content, reading a page sequence
 * from a frame id, gating runs on the OCR validation version, deciding when a source frame must be
 * kept, matching contact names, checking that a view is unchanged before resuming, and confirming
 * incremental anchors. Each reads only its arguments and shared constants.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace VeldeNex.Capture.Core;

public static class OcrFrameCacheKey
{
    /// <summary>SHA-256 hex of the frame's pixels.</summary>
    public static string Compute(byte[] pixels)
    {
        ArgumentNullException.ThrowIfNull(pixels);
        // Uppercase hex of 64 characters; equal bytes always give the same key. Also used as a
        // page's FrameContentHash.
        return Convert.ToHexString(SHA256.HashData(pixels));
    }
}

public static class ActiveHistoryFrameSequence
{
    private const string Marker = ":history-page:";

    /// <summary>Reads the sequence from a frame id <c>{runId}:history-page:{sequence}</c>.</summary>
    public static bool TryRead(CapturedFrame frame, out long sequence)
    {
        ArgumentNullException.ThrowIfNull(frame);
        sequence = 0;
        // LastIndexOf reads the final segment even when the run id itself contains the marker.
        // Requiring marker > 0 demands a non-empty run id. Example: "run-1:history-page:12" gives
        // 12. NumberStyles.None rejects "+3", " 3" and "-1", and a sequence of 0 returns false.
        var marker = frame.FrameId?.LastIndexOf(Marker, StringComparison.Ordinal) ?? -1;
        return marker > 0
            && long.TryParse(frame.FrameId![(marker + Marker.Length)..], NumberStyles.None, CultureInfo.InvariantCulture, out sequence)
            && sequence > 0;
    }
}

public static class HistoryOcrValidationPolicy
{
    public const int CurrentVersion = 1;

    public static bool IsCurrent(HistoryRunCheckpoint run)
    {
        ArgumentNullException.ThrowIfNull(run);
        // Only the exact current version passes; a run recorded with any other version fails,
        // whether older or newer.
        return run.OcrValidationVersion == CurrentVersion;
    }

    public static void EnsureCurrent(HistoryRunCheckpoint run)
    {
        if (!IsCurrent(run))
            throw new InvalidDataException("该运行的识别结果未经当前版本校验，需重新识别。");
    }
}

public static class HistorySourceEvidencePolicy
{
    /// <summary>A page of the run that holds OCR review candidates keeps its source frame as evidence.</summary>
    public static bool RequiresRetention(HistoryRunCheckpoint run, HistoryPageCheckpoint page)
    {
        ArgumentNullException.ThrowIfNull(run);
        ArgumentNullException.ThrowIfNull(page);
        // A page from another run, or one whose candidate list is null or empty, never requires
        // retention.
        return page.RunId == run.RunId && page.OcrReviewCandidates is { Count: > 0 };
    }
}

public static class WechatContactNameMatcher
{
    public const double MinimumConfidence = 0.9;

    public static bool IsMatch(string expected, string observed, double confidence)
    {
        if (string.IsNullOrWhiteSpace(expected) || string.IsNullOrWhiteSpace(observed))
            return false;
        // The confidence must be at least 0.9. NFKC folds compatibility forms, so a full-width "Ａ"
        // equals "A", and then surrounding whitespace is trimmed. The comparison after that is
        // ordinal, so case still matters.
        return confidence >= MinimumConfidence
            && string.Equals(Normalize(expected), Normalize(observed), StringComparison.Ordinal);
    }

    private static string Normalize(string name) => name.Normalize(NormalizationForm.FormKC).Trim();
}

public static class HistoryCaptureResumeGuard
{
    /// <summary>Both looks show the same messages in the same order within a viewport of positive size.</summary>
    public static bool MatchesVerifiedText(
        IReadOnlyList<HistoricalContextMessage> first,
        IReadOnlyList<HistoricalContextMessage> second,
        HistoryViewportProof proof,
        CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(first);
        ArgumentNullException.ThrowIfNull(second);
        ArgumentNullException.ThrowIfNull(proof);
        token.ThrowIfCancellationRequested();
        // SequenceEqual uses message record equality, so hashes must match as well as the text.
        // The proof is only checked for positive size here; its position is not checked.
        return proof.Width > 0 && proof.Height > 0 && first.SequenceEqual(second);
    }
}

public static class IncrementalHistoryDeltaSelector
{
    /// <summary>
    /// Confirmed when the last <paramref name="anchorMessages"/> known messages stand, in order and exactly
    /// once, in the recovered messages, starting within the first <paramref name="tailWindow"/> of them.
    /// </summary>
    public static IncrementalHistoryDeltaSelection Select(
        IReadOnlyList<HistoricalContextMessage> known,
        IReadOnlyList<HistoricalContextMessage> recovered,
        int anchorMessages,
        int tailWindow)
    {
        ArgumentNullException.ThrowIfNull(known);
        ArgumentNullException.ThrowIfNull(recovered);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(anchorMessages);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(tailWindow);
        // Unlike the bridge matcher, anchors compare only Sender and Text; VisualHash is ignored.
        var anchors = known.TakeLast(anchorMessages).ToArray();
        if (anchors.Length == 0)
            return new IncrementalHistoryDeltaSelection(false);
        // Example: with anchors [X, Y], recovered [X, Y, Z] has one start at 0, but [X, Y, X, Y]
        // has starts 0 and 2 and is not confirmed. Take(2) stops the search at the second hit.
        // When recovered is shorter than the anchors, the range is empty.
        var starts = Enumerable.Range(0, Math.Max(0, recovered.Count - anchors.Length + 1))
            .Where(start => anchors.Select((anchor, offset) => (anchor, message: recovered[start + offset]))
                .All(pair => pair.anchor.Sender == pair.message.Sender && pair.anchor.Text == pair.message.Text))
            .Take(2)
            .ToArray();
        // Example: tailWindow 2 accepts a single start at index 0 or 1 and rejects one at 2.
        return new IncrementalHistoryDeltaSelection(starts.Length == 1 && starts[0] < tailWindow);
    }
}
