/*
 * Holds the records for moving data storage: a target location, per-file size and hash entries, a
 * journal whose Committed flag defaults to false and SynchronizeHistory to true, and a summary of
 * files and bytes moved.
 */
namespace VeldeNex.Capture.Infrastructure;

public sealed class DataStorageUnavailableException : IOException
{
    public DataStorageUnavailableException(string message, Exception? inner = null) : base(message, inner) { }
}

public sealed record DataStorageLocation(string Directory, string Identity);
public sealed record DataMigrationFile(string RelativePath, long Bytes, string Sha256);
public sealed record DataMigrationJournal(string Source, DataStorageLocation Target, IReadOnlyList<DataMigrationFile> Files, bool Committed = false, bool SynchronizeHistory = true);
public sealed record DataMigrationResult(string Directory, int Files, long Bytes);
