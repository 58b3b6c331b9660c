/*
 * Declares immutable records for one repair frame's recognition results and for an issue tied to a
 * source sequence with its reason.
 */
using VeldeNex.Capture.Core;

namespace VeldeNex.Capture.Infrastructure;

public sealed record HistoryRepairRecognition(
    string FrameId,
    DateTimeOffset CapturedAt,
    ContactIdentityEvidence Identity,
    HistoryViewportProof ViewportProof,
    IReadOnlyList<HistoricalContextMessage> Messages,
    int ReviewCandidates,
    bool IsStableChatScene);

public sealed record HistoryRepairSourceIssue(
    int SourceSequence,
    string Reason);
