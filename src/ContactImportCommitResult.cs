/*
 * Outcome of committing a contact import: status plus per-category counts.
 */
namespace VeldeNex.Capture.Infrastructure;

public sealed record ContactImportCommitResult(
    string ImportToken,
    string Status,
    int CreatedCount,
    int UpdatedCount,
    int InvalidCount,
    int DuplicateCount);
