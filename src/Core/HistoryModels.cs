/*
 * Records and enums shared by frame capture, the run journal, bridge matching and recovery.
 * HistoricalContextMessage holds only strings, so two messages are equal exactly when hash, sender
 * and text all match; the matcher, resume guard and journal rely on that. Records that hold arrays
 * or lists compare those members by reference, not by content. HistoryRunCheckpoint is changed
 * only through `with` expressions, producing new instances that the journal detects and saves.
 */
namespace VeldeNex.Capture.Core;

/// <summary>One screenshot; a history frame's id is <c>{runId}:history-page:{sequence}</c>.</summary>
public sealed record CapturedFrame(string FrameId, DateTimeOffset CapturedAt, int Width, int Height, byte[] Pixels);

/// <summary>The chat viewport inside a frame; two looks at an unchanged view give equal proofs.</summary>
public sealed record HistoryViewportProof(int Left, int Top, int Width, int Height);

/// <summary>One message occurrence; <c>VisualHash</c> is the same wherever that occurrence is seen.</summary>
public sealed record HistoricalContextMessage(string VisualHash, string Sender, string Text);

/// <summary>A recognized history page, its messages oldest first.</summary>
public sealed record HistoryPageCheckpoint(
    string RunId,
    long Sequence,
    string FrameId,
    DateTimeOffset CapturedAt,
    string? FrameContentHash,
    IReadOnlyList<HistoricalContextMessage> ConfirmedMessages,
    IReadOnlyList<HistoricalContextMessage>? OcrReviewCandidates = null);

public enum HistoryCaptureMode { Full, BackfillOlder, Incremental }

public enum HistoryCaptureBoundary { Unknown, InProgress, ReachedStart, Complete }

public sealed record HistoryRunContact(string ClientContactKey, string DisplayName, string ConversationType);

public sealed record HistoryCaptureOptions(int IncrementalAnchorMessages, int IncrementalAnchorTailWindow);

public sealed record HistoryPendingRepairSource(int Sequence);

/// <summary>The durable state of one history run; every change makes a new instance.</summary>
public sealed record HistoryRunCheckpoint(
    string RunId,
    string MerchantAccountId,
    HistoryRunContact Contact,
    HistoryCaptureMode Mode,
    HistoryCaptureBoundary Boundary,
    HistoryCaptureOptions Options,
    int OcrValidationVersion)
{
    /// <summary>
    /// The highest sequence registered through RegisterCapturedAsync. The journal accepts pages
    /// numbered 1 through this value.
    /// </summary>
    public long LastCapturedSequence { get; init; }
    /// <summary>
    /// Counts of registered repair sources and bridges. The journal raises each by exactly one at a
    /// time and caps both at 64.
    /// </summary>
    public int OrderingRepairSourceCount { get; init; }
    public int OrderingBridgeCount { get; init; }
    /// <summary>
    /// Set before a repair source file is written and cleared once it is registered. While it is
    /// set, no new source is accepted.
    /// </summary>
    public HistoryPendingRepairSource? PendingRepairSource { get; init; }
    public bool MessagesCommitted { get; init; }
    public bool Finalized { get; init; }
    public bool PayloadRetired { get; init; }
    public bool PayloadRetirementAuthorized { get; init; }
    public string? SupersededByRunId { get; init; }
    /// <summary>
    /// Initialized to empty so a new checkpoint never holds null lists.
    /// </summary>
    public IReadOnlyList<HistoricalContextMessage> KnownMessages { get; init; } = [];
    public IReadOnlyList<HistoricalContextMessage> KnownTailAnchors { get; init; } = [];
}

public enum HistoryRunRecoveryStatus
{
    AlreadyCommitted,
    NeedsCurrentOcrValidation,
    NeedsCaptureBoundary,
    NeedsRepairSourceProcessing,
    NeedsOcrFrames,
    NeedsOriginalEvidenceReview,
    NeedsOrderingEvidence,
    NeedsIncrementalAnchor,
    Committed
}

public enum HistoryOrderingRepairPlanStatus
{
    AlreadyCommitted,
    IncrementalRequiresReconciliation,
    NeedsCaptureBoundary,
    NeedsBridgeRecovery,
    NeedsOcrFrames,
    OrderConfirmed,
    OriginalEvidenceConflict,
    OrderingCycle,
    ReferenceRangeTooWide,
    Ready
}

public enum HistoryOrderingRepairKind { None, Ambiguous, OriginalEvidenceChanged, OrderingCycle }

public sealed record HistoryOrderingOccurrence(long PageSequence, string OccurrenceId);

public sealed record HistoryOrderingRepairTarget(
    HistoryOrderingRepairKind Kind,
    HistoryOrderingOccurrence? First = null,
    HistoryOrderingOccurrence? Second = null);

/// <summary>A live view that links reference pages; its messages oldest first.</summary>
public sealed record HistoryOrderingBridgeCheckpoint(
    string RunId,
    string MerchantAccountId,
    string ContactKey,
    int Sequence,
    long ReferenceFirstSequence,
    int ReferencePageCount,
    string FrameId,
    DateTimeOffset CapturedAt,
    string FrameContentHash,
    IReadOnlyList<HistoricalContextMessage> Messages,
    int? OrderingRepairSourceSequence = null);

/// <summary>
/// Carries merchant and contact so Locate can reject pages from another conversation.
/// </summary>
public sealed record HistoryBridgeReferencePage(
    string MerchantAccountId,
    string ContactKey,
    long Sequence,
    IReadOnlyList<HistoricalContextMessage> Messages);

/// <summary>
/// Locate fills OccurrenceId with the current message's VisualHash.
/// </summary>
public sealed record HistoryBridgeMatch(int CurrentIndex, string OccurrenceId);

public sealed record HistoryBridgeMatchResult(
    bool Located,
    IReadOnlyList<HistoryBridgeMatch> Matches,
    IReadOnlyList<int> UnmatchedIndexes);

public sealed record ContactIdentityEvidence(
    string DisplayName,
    string ConversationType,
    double Confidence,
    DateTimeOffset ObservedAt);

public sealed record HistoricalContextSnapshot(
    string SnapshotId,
    string ClientContactKey,
    string DisplayName,
    string ConversationType,
    DateTimeOffset CapturedAt,
    IReadOnlyList<HistoricalContextMessage> Messages);

/// <summary>
/// True only when IncrementalHistoryDeltaSelector finds the anchors exactly once, starting inside
/// the tail window.
/// </summary>
public sealed record IncrementalHistoryDeltaSelection(bool IsConfirmed);
