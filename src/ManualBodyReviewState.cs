/*
 * Immutable snapshot of a manual body review plan, its confirmations and a committed flag.
 */
using VeldeNex.Capture.Core;

namespace VeldeNex.Capture.Infrastructure;

public sealed record ManualBodyReviewState(
    ManualBodyReviewPlan Plan,
    IReadOnlyList<ManualBodyConfirmation> Confirmations,
    bool Committed);
