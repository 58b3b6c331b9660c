using VeldeNex.Capture.Core;

namespace VeldeNex.Capture.Infrastructure;

/// <summary>
/// The active run's immutable source evidence for one ordering repair.
/// </summary>
public sealed record HistoryOrderingRepairSource(
    int Sequence,
    long ReferenceFirstSequence,
    int ReferencePageCount,
    CapturedFrame Frame,
    HistoryViewportProof ViewportProof,
    string FrameContentHash);
