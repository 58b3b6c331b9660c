/*
 * Declares two empty records, a plan and a confirmation, with no members.
 */
namespace VeldeNex.Capture.Core;

public sealed record ManualBodyReviewPlan;

public sealed record ManualBodyConfirmation;
