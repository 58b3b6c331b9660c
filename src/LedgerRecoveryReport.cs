/*
 * Immutable result of one ledger recovery: the file paths involved, row counts per table,
 * incomplete tables, timestamp and integrity error text.
 */
namespace VeldeNex.Capture.Infrastructure;

public sealed record LedgerRecoveryReport(
    string PreservedSourcePath,
    string ActiveDatabasePath,
    IReadOnlyDictionary<string, int> RecoveredRows,
    IReadOnlyList<string> IncompleteTables,
    DateTimeOffset RecoveredAt,
    string IntegrityError);
