/*
 * Exercises DataStorageLocationStore and HistoryStorageQuota against real folders. The store
 * records the chosen data folder under a bootstrap config folder. It refuses old data, non-empty
 * targets and mismatched markers, migrates history files, and hands out an exclusive lease. The
 * quota tracks the bytes and file count under a history folder through reserved writes, moves and
 * deletes, and it enforces a capacity. Each test works inside its own temporary root, which
 * Dispose removes.
 */
using Microsoft.Data.Sqlite;
using VeldeNex.Capture.Infrastructure;

namespace VeldeNex.Capture.Tests;

public sealed class StorageTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance per test, so each test gets a fresh temporary root.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("veldenex-storage-").FullName;
    private string Bootstrap => Path.Combine(_root, "config");
    private string Data => Path.Combine(_root, "data");

    public void Dispose() => Directory.Delete(_root, recursive: true);

    [Fact]
    public void First_setup_leases_the_chosen_folder()
    {
        var store = new DataStorageLocationStore(Bootstrap);

        Assert.False(store.HasExistingData());
        Assert.Equal(Data, store.EnsureDefault(Data));
        Assert.Equal(Data, store.RequireAvailable(testWrite: true));
        // The lease is held until the method ends, so the second acquisition must fail while the
        // first is still open.
        using var lease = store.AcquireLease();
        Assert.Throws<IOException>(() => store.AcquireLease());
    }

    [Fact]
    public void EnsureDefault_refuses_old_data()
    {
        Directory.CreateDirectory(Bootstrap);
        // Any file already in the bootstrap folder counts as existing data.
        File.WriteAllText(Path.Combine(Bootstrap, "ledger.bin"), "old");

        Assert.Throws<DataStorageUnavailableException>(() => new DataStorageLocationStore(Bootstrap).EnsureDefault(Data));
        // A fresh store instance shows that the refused call persisted no location.
        Assert.Null(new DataStorageLocationStore(Bootstrap).Location);
    }

    [Fact]
    public void Migration_moves_a_checked_wal_database()
    {
        Directory.CreateDirectory(Path.Combine(Bootstrap, "history"));
        var source = Path.Combine(Bootstrap, "history", "chat.db");
        // Pooling is off so the file handle closes on dispose and the migration can move the
        // database.
        using (var connection = new SqliteConnection($"Data Source={source};Pooling=False"))
        {
            connection.Open();
            using var command = connection.CreateCommand();
            // WAL mode and non-ASCII text check that a database in that mode keeps its contents
            // after the move.
            command.CommandText = "PRAGMA journal_mode=WAL; CREATE TABLE message(text TEXT); INSERT INTO message VALUES ('你好');";
            command.ExecuteNonQuery();
        }
        var store = new DataStorageLocationStore(Bootstrap);

        var result = store.Migrate(Data);

        Assert.Equal(1, result.Files);
        Assert.False(File.Exists(source));
        Assert.Equal(Data, store.RequireAvailable());
        // The database keeps its relative path, history/chat.db, under the new root.
        using var migrated = new SqliteConnection($"Data Source={Path.Combine(Data, "history", "chat.db")};Pooling=False");
        migrated.Open();
        using var read = migrated.CreateCommand();
        read.CommandText = "SELECT text FROM message";
        Assert.Equal("你好", read.ExecuteScalar());
    }

    [Fact]
    public void Configure_refuses_a_target_that_is_not_empty()
    {
        Directory.CreateDirectory(Data);
        File.WriteAllText(Path.Combine(Data, "other.txt"), "keep");
        var store = new DataStorageLocationStore(Bootstrap);

        // A refused target leaves no recorded location, and the stranger's file is not touched.
        Assert.Throws<IOException>(() => store.Configure(Data, synchronizeHistory: false));
        Assert.Null(store.Location);
        Assert.True(File.Exists(Path.Combine(Data, "other.txt")));
    }

    [Fact]
    public void RequireAvailable_refuses_a_mismatched_marker()
    {
        var store = new DataStorageLocationStore(Bootstrap);
        store.EnsureDefault(Data);
        // The directory in the marker matches, but the identity does not, and that alone must make
        // the store refuse the folder.
        File.WriteAllText(Path.Combine(Data, DataStorageLocationStore.MarkerName), $$"""{"directory":"{{Data}}","identity":"other"}""");

        Assert.Throws<DataStorageUnavailableException>(() => store.RequireAvailable());
    }

    /// <summary>
    /// With no free-space minimum and unlimited available bytes, only the capacity can refuse a
    /// write.
    /// </summary>
    private HistoryStorageQuota Quota(long capacity) =>
        new(Path.Combine(_root, "history"), capacity, minimumFreeBytes: 0, availableBytes: () => long.MaxValue);

    private static async Task WriteAsync(HistoryStorageQuota quota, string path, int bytes, bool captureFrame = false)
    {
        var temporary = path + ".tmp";
        // The file is written to the temporary path and moved into place while the reservation is
        // still open.
        await using (await quota.ReserveWriteAsync(path, temporary, bytes, captureFrame, CancellationToken.None))
        {
            await File.WriteAllBytesAsync(temporary, new byte[bytes]);
            File.Move(temporary, path);
        }
    }

    [Fact]
    public async Task Quota_accounts_writes_deletes_and_moves()
    {
        using var quota = Quota(1000);
        var path = Path.Combine(_root, "history", "a.bin");

        await WriteAsync(quota, path, 300);
        Assert.Equal(300, quota.UsedBytes);
        var moved = Path.Combine(_root, "history", "b.bin");
        await quota.MoveAccountedAsync(path, moved, CancellationToken.None);
        Assert.Equal((300, 1), (quota.UsedBytes, quota.FileCount));
        // A delete returns the bytes it freed, which here is the 300 that carried over from the
        // move.
        Assert.Equal(300, await quota.DeleteAccountedAsync(moved, CancellationToken.None));
        Assert.Equal((0, 0), (quota.UsedBytes, quota.FileCount));
    }

    [Fact]
    public async Task Quota_refuses_writes_past_capacity()
    {
        var path = Path.Combine(_root, "history", "a.bin");
        using (var first = Quota(1000))
            await WriteAsync(first, path, 800);
        // A second quota over the same folder starts at 800, so existing files are counted when
        // the quota is built.
        using var quota = Quota(1000);

        Assert.Equal(800, quota.UsedBytes);
        // 800 + 201 = 1001, which is over the capacity of 1000.
        await Assert.ThrowsAsync<HistoryStorageCapacityException>(() => WriteAsync(quota, path + "2", 201));
        // Frames leave an eighth of the capacity for the journal.
        await Assert.ThrowsAsync<HistoryStorageCapacityException>(() => WriteAsync(quota, path + "3", 100, captureFrame: true));
        await WriteAsync(quota, path + "4", 100);
        // The refused attempts left no usage behind, so a plain 100-byte write brings the total to
        // exactly 900.
        Assert.Equal(900, quota.UsedBytes);
    }
}
