/*
 * Keeps the chosen data directory in a pointer file under a fixed bootstrap directory, and checks
 * it before any data access. Each check requires that the directory exists, holds a matching
 * marker file, has no reparse points in its path and, optionally, accepts a test write. Configure
 * moves data to a new directory through a journal that is written before anything is copied. It
 * hashes the source files, copies each one through a temp file, checks both sides again along with
 * the SQLite databases, writes the pointer, marks the journal committed and then deletes the
 * sources. Because the journal stays on disk, calling Configure again with the same destination
 * resumes whichever phase was cut off, and until then RequireAvailable refuses all data
 * operations.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace VeldeNex.Capture.Infrastructure;

public sealed class DataStorageLocationStore
{
    /// <summary>
    /// The marker is written into the data directory and holds that location's path and a random
    /// id. ValidateMarker compares it with the pointer, so a different disk mounted at the same
    /// path is rejected.
    /// </summary>
    public const string MarkerName = ".veldenex-data-root.json";
    private const string PointerName = "storage-location.json";
    private const string JournalName = "storage-migration.json";
    /// <summary>
    /// The source and target open this file with FileShare.None to hold exclusive access.
    /// EnumerateDataFiles skips it, so it is never copied as data.
    /// </summary>
    private const string LeaseName = ".veldenex-data-lease";
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reading; indented output
    /// keeps the JSON files readable by hand.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    private readonly string _bootstrap;
    private readonly Action<string> _validateTarget;
    private readonly Action<string> _prepareDirectory;

    public DataStorageLocationStore(
        string bootstrap,
        Action<string>? validateTarget = null,
        Action<string>? prepareDirectory = null)
    {
        _bootstrap = Path.GetFullPath(bootstrap);
        // With no hooks given, both checks are no-ops and only the built-in path, marker and link
        // rules apply.
        _validateTarget = validateTarget ?? (_ => { });
        _prepareDirectory = prepareDirectory ?? (_ => { });
    }

    /// <summary>
    /// The pointer file is re-read on every access. The value is null when the file is absent, and
    /// Read throws IOException when the file holds JSON null.
    /// </summary>
    public DataStorageLocation? Location => Read<DataStorageLocation>(PointerName);
    public bool HasPendingMigration => File.Exists(Path.Combine(_bootstrap, JournalName));
    // 不创建锁文件、标识符或账本；让首次配置可以把旧数据原样移到选定位置。
    public bool HasExistingData()
    {
        // With no pointer, old data is looked for in the bootstrap directory itself, where
        // settings and storage- files are skipped. With a pointer, RequireAvailable throws if the
        // configured directory is unusable.
        var existingRoot = Location is null ? _bootstrap : RequireAvailable();
        return Directory.Exists(existingRoot) && EnumerateDataFiles(existingRoot).Any();
    }
    public string EnsureDefault(string defaultDirectory)
    {
        // A pending journal makes RequireAvailable throw, so during an unfinished migration this
        // path always ends in DataStorageUnavailableException.
        if (HasPendingMigration || Location is not null)
            return RequireAvailable();
        if (HasExistingData())
            throw new DataStorageUnavailableException(
                "发现本机旧采集数据。默认使用 D 盘，请在设置中选择同步历史或从空白开始；旧数据不会自动删除。");
        // With synchronizeHistory false the file list is empty, so nothing is copied and only the
        // target, its marker and the pointer are created.
        return Configure(defaultDirectory, false).Directory;
    }

    public string RequireAvailable(bool testWrite = false)
    {
        try
        {
            if (HasPendingMigration)
                throw new DataStorageUnavailableException("数据迁移尚未完成，已暂停数据操作。请在“数据存储位置”中继续迁移。");
            var location = Location ?? throw new DataStorageUnavailableException("请先选择非 C 盘的数据存储位置；尚未写入聊天数据。");
            ValidateMarker(location);
            _validateTarget(location.Directory);
            if (testWrite)
            {
                // The probe gets a random name and uses CreateNew, so it cannot clobber an
                // existing file, and DeleteOnClose removes it on dispose. Flushing to disk makes a
                // read-only or failing device raise IOException here.
                using var probe = new FileStream(
                    Path.Combine(location.Directory, ".write-probe-" + Guid.NewGuid().ToString("N")),
                    FileMode.CreateNew,
                    FileAccess.Write,
                    FileShare.None,
                    bufferSize: 1,
                    FileOptions.DeleteOnClose);
                probe.WriteByte(0);
                probe.Flush(flushToDisk: true);
            }
            return location.Directory;
        }
        catch (DataStorageUnavailableException)
        {
            throw;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException or ArgumentException)
        {
            throw new DataStorageUnavailableException(
                "数据盘不可用、目录标识不匹配或不可写。已暂停数据操作，不会改回 C 盘。请恢复原磁盘后重试。", exception);
        }
    }

    /// <summary>
    /// The caller owns the returned stream. While it is open, Configure's LockSource or its target
    /// lease on the same file fails with IOException because of FileShare.None.
    /// </summary>
    public FileStream AcquireLease()
    {
        var directory = RequireAvailable();
        return new FileStream(
            Path.Combine(directory, LeaseName),
            FileMode.OpenOrCreate,
            FileAccess.ReadWrite,
            FileShare.None);
    }

    public DataMigrationResult Migrate(string destination, Action<string>? progress = null,
        CancellationToken cancellationToken = default)
        => Configure(destination, true, progress, cancellationToken);

    public DataMigrationResult Configure(string destination, bool synchronizeHistory, Action<string>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // The bootstrap directory must exist before the operation lock file can be placed in it.
        Directory.CreateDirectory(_bootstrap);
        RejectLinks(_bootstrap);
        // Held until Configure returns, so a second concurrent Configure fails when it opens this
        // exclusive file.
        using var operation = new FileStream(
            Path.Combine(_bootstrap, "storage-operation.lock"),
            FileMode.OpenOrCreate,
            FileAccess.ReadWrite,
            FileShare.None);
        var journal = Read<DataMigrationJournal>(JournalName);
        if (journal is null)
        {
            // Trimming the trailing separator makes "D:\Data\" and "D:\Data" the same string,
            // which the resume comparison against journal.Target relies on.
            var target = Path.TrimEndingDirectorySeparator(Path.GetFullPath(destination));
            ValidateNewTarget(target);
            // On first configuration the bootstrap directory is the source. Otherwise the current
            // data directory must pass the full check including a write probe.
            var source = Location is null ? _bootstrap : RequireAvailable(true);
            // Example: with the source at "D:\Data" and the target at "D:\Data\New", the target
            // lies inside the source and is rejected.
            if (Overlaps(source, target) || Overlaps(_bootstrap, target))
                throw new IOException("新目录不能等于、包含或位于原数据/配置目录之内。");
            if (Directory.Exists(target) && Directory.EnumerateFileSystemEntries(target).Any())
                throw new IOException("请选择空的专用文件夹；不会覆盖目标目录已有数据。");
            using var sourceLease = LockSource(source);
            // Checkpointing moves WAL contents into each .db file first, so the hashes recorded
            // next cover complete databases.
            if (synchronizeHistory) PrepareDatabases(source);
            var files = synchronizeHistory
                ? EnumerateDataFiles(source).Select(path => new DataMigrationFile(Path.GetRelativePath(source, path), new FileInfo(path).Length, Hash(path))).ToArray()
                : [];
            var drive = new DriveInfo(Path.GetPathRoot(target)!);
            // Example: source files totalling 100 MB require at least 164 MB free, because 64 MB
            // of headroom is added.
            if (drive.AvailableFreeSpace < files.Sum(f => f.Bytes) + 64L * 1024 * 1024)
                throw new IOException("目标磁盘空间不足，原数据未修改。");
            journal = new DataMigrationJournal(source, new DataStorageLocation(target, Guid.NewGuid().ToString("N")), files, false,
                synchronizeHistory);
            // The journal is written before the target is touched, so a crash from here on resumes
            // from this plan with the same target id and file list.
            WriteAtomic(JournalName, journal);
        }
        else if (!string.Equals(Path.TrimEndingDirectorySeparator(Path.GetFullPath(destination)), journal.Target.Directory, StringComparison.OrdinalIgnoreCase))
            throw new IOException("存在未完成迁移，请先继续原迁移，不能切换到另一个目录。");
        // The journal was loaded from disk, so the target and overlap rules are checked again on
        // resume.
        ValidateNewTarget(journal.Target.Directory);
        if (Overlaps(journal.Source, journal.Target.Directory) || Overlaps(_bootstrap, journal.Target.Directory))
            throw new IOException("迁移目录范围无效。");
        using var sourceOperation = LockSource(journal.Source);
        // A missing target after commit, or one the pointer already names, means the data disk is
        // offline, so it is not recreated empty.
        if (!Directory.Exists(journal.Target.Directory))
        {
            if (journal.Committed || Location == journal.Target)
                throw new DataStorageUnavailableException("已切换的数据盘离线；不会重新创建空目录或回退。");
            Directory.CreateDirectory(journal.Target.Directory);
        }
        var marker = Path.Combine(journal.Target.Directory, MarkerName);
        // A missing marker is accepted only in an empty directory. This stops the migration from
        // taking over unrelated files, and _prepareDirectory runs once before the marker exists.
        if (!File.Exists(marker))
        {
            if (Directory.EnumerateFileSystemEntries(journal.Target.Directory).Any())
                throw new IOException("目标目录没有匹配的迁移标识，拒绝接管已有文件。");
            _prepareDirectory(journal.Target.Directory);
            using var stream = new FileStream(marker, FileMode.CreateNew, FileAccess.Write, FileShare.None);
            JsonSerializer.Serialize(stream, journal.Target, Json);
            stream.Flush(true);
        }
        // A marker left by a different journal carries a different id and fails here.
        ValidateMarker(journal.Target);
        using var targetOperation = new FileStream(
            Path.Combine(journal.Target.Directory, LeaseName),
            FileMode.OpenOrCreate,
            FileAccess.ReadWrite,
            FileShare.None);
        // Copying is skipped once committed, and also when the pointer already names the target,
        // which happens when the process stopped after the pointer write but before the journal
        // commit.
        if (!journal.Committed && Location != journal.Target)
        {
            foreach (var item in journal.Files)
            {
                cancellationToken.ThrowIfCancellationRequested();
                progress?.Invoke("复制并核对 " + item.RelativePath);
                var from = SafeChild(journal.Source, item.RelativePath);
                var to = SafeChild(journal.Target.Directory, item.RelativePath);
                // Each source file is checked against its recorded hash first, so a file changed
                // since planning stops the migration.
                RequireHash(from, item);
                // A target file left by an interrupted run is verified rather than copied again,
                // and a mismatch throws instead of overwriting it.
                if (File.Exists(to)) RequireHash(to, item);
                else
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(to)!);
                    // Copying to a temp name and then moving without overwrite means the real path
                    // only ever appears with verified content.
                    var temp = to + ".copy-" + Guid.NewGuid().ToString("N");
                    try
                    {
                        using (var input = new FileStream(from, FileMode.Open, FileAccess.Read, FileShare.Read))
                        using (var output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                        {
                            input.CopyTo(output);
                            output.Flush(true);
                        }
                        RequireHash(temp, item);
                        File.Move(temp, to, overwrite: false);
                    }
                    finally
                    {
                        // On a failed copy or hash check the partial temp file is removed, so a
                        // rerun finds no stray file at the target.
                        if (File.Exists(temp)) File.Delete(temp);
                    }
                }
            }
            // When history is synchronized, the source's current file set must equal the planned
            // set, compared case-insensitively, so files added or removed during copying block the
            // switch.
            var expected = journal.Files.Select(f => f.RelativePath).ToHashSet(StringComparer.OrdinalIgnoreCase);
            if (journal.SynchronizeHistory &&
                !expected.SetEquals(EnumerateDataFiles(journal.Source).Select(p => Path.GetRelativePath(journal.Source, p))))
                throw new IOException("迁移期间原目录新增或移除了文件，已停止切换，原数据保留。");
            // After all copies, every source and target file is hashed once more, so any change
            // during the copy loop is caught before the pointer moves.
            foreach (var item in journal.Files)
                RequireHash(SafeChild(journal.Source, item.RelativePath), item);
            foreach (var item in journal.Files)
                RequireHash(SafeChild(journal.Target.Directory, item.RelativePath), item);
            // Every .db under the target is checked, including any not named in the journal.
            CheckDatabases(journal.Target.Directory);
            cancellationToken.ThrowIfCancellationRequested();
            progress?.Invoke("全部校验通过，正在切换数据目录");
            // The pointer is written before the journal is marked committed. A crash between the
            // two writes is caught on resume by the Location == Target test, which skips copying.
            WriteAtomic(PointerName, journal.Target);
            journal = journal with { Committed = true };
            WriteAtomic(JournalName, journal);
        }

        // Cleanup runs on every resume. Each target file is verified before its source copy is
        // deleted, and sources already deleted by an earlier partial cleanup are skipped.
        foreach (var item in journal.Files)
        {
            RequireHash(SafeChild(journal.Target.Directory, item.RelativePath), item);
            var old = SafeChild(journal.Source, item.RelativePath);
            if (File.Exists(old))
            {
                RequireHash(old, item);
                File.Delete(old);
            }
        }
        // Emptied source subdirectories are removed longest path first, so children go before
        // parents. The source root and any non-empty directory are kept.
        foreach (var dir in journal.Files.Select(f => Path.GetDirectoryName(SafeChild(journal.Source, f.RelativePath))!)
                     .Where(d => d != journal.Source).Distinct().OrderByDescending(d => d.Length))
            if (Directory.Exists(dir) && !Directory.EnumerateFileSystemEntries(dir).Any())
                Directory.Delete(dir);
        // The finished journal is kept as storage-last-migration.json, and deleting the live
        // journal ends the pending state.
        WriteAtomic("storage-last-migration.json", journal);
        File.Delete(Path.Combine(_bootstrap, JournalName));
        return new DataMigrationResult(journal.Target.Directory, journal.Files.Count, journal.Files.Sum(f => f.Bytes));
    }
    public string? PendingDestination => Read<DataMigrationJournal>(JournalName)?.Target.Directory;

    /// <summary>
    /// Fails with IOException while another holder, such as an AcquireLease caller, has the source
    /// lease open.
    /// </summary>
    private static FileStream LockSource(string source)
    {
        RejectLinks(source);
        return new(Path.Combine(source, LeaseName), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
    }

    /// <summary>
    /// Recurses through subdirectories and rejects links on every entry. The name filter applies
    /// only at the bootstrap top level, so pointer, journal, lock, last-migration and WriteAtomic
    /// temp files there are never treated as data.
    /// </summary>
    private IEnumerable<string> EnumerateDataFiles(string directory)
    {
        foreach (var path in Directory.EnumerateFileSystemEntries(directory))
        {
            RejectLinks(path);
            var name = Path.GetFileName(path);
            if (name == MarkerName || name == LeaseName) continue;
            if (string.Equals(directory, _bootstrap, StringComparison.OrdinalIgnoreCase) &&
                (name.StartsWith("settings.json", StringComparison.OrdinalIgnoreCase) || name.StartsWith("storage-", StringComparison.OrdinalIgnoreCase))) continue;
            if (Directory.Exists(path)) foreach (var file in EnumerateDataFiles(path)) yield return file;
            else yield return path;
        }
    }

    private void PrepareDatabases(string source)
    {
        // Pooled connections held by this process would keep databases open and make the
        // checkpoint report busy, so pools are cleared first.
        SqliteConnection.ClearAllPools();
        foreach (var db in EnumerateDataFiles(source).Where(f => f.EndsWith(".db", StringComparison.OrdinalIgnoreCase)).ToArray())
        {
            // The connection waits at most 2 seconds on a locked database and is not pooled, so it
            // closes fully when disposed.
            var builder = new SqliteConnectionStringBuilder { DataSource = db, Mode = SqliteOpenMode.ReadWrite, Pooling = false, DefaultTimeout = 2 };
            using var connection = new SqliteConnection(builder.ToString());
            connection.Open();
            using var wal = connection.CreateCommand();
            wal.CommandText = "PRAGMA wal_checkpoint(TRUNCATE)";
            using (var reader = wal.ExecuteReader())
            {
                // The checkpoint row's first column is SQLite's busy flag, and any nonzero value
                // means another connection still blocks a full checkpoint.
                if (!reader.Read() || reader.GetInt32(0) != 0) throw new IOException("聊天数据库仍被占用，请停止采集后重试。");
            }
            using var check = connection.CreateCommand();
            check.CommandText = "PRAGMA quick_check";
            // quick_check returns the single text "ok" only when it finds no problems.
            if (!Equals(check.ExecuteScalar(), "ok")) throw new IOException("原聊天数据库检查失败，迁移已停止；不会删除原数据。");
        }
    }

    private static void CheckDatabases(string target)
    {
        foreach (var db in Directory.EnumerateFiles(target, "*.db", SearchOption.AllDirectories))
        {
            RejectLinks(db);
            // Read-only opening keeps the check from creating WAL or journal files in the target.
            var builder = new SqliteConnectionStringBuilder { DataSource = db, Mode = SqliteOpenMode.ReadOnly, Pooling = false };
            using var connection = new SqliteConnection(builder.ToString());
            connection.Open();
            using var check = connection.CreateCommand();
            check.CommandText = "PRAGMA quick_check";
            if (!Equals(check.ExecuteScalar(), "ok")) throw new IOException("复制后的数据库校验失败；原数据保留。");
        }
    }

    private void ValidateNewTarget(string target)
    {
        // Relative paths and drive roots are refused. For example, "D:\" trims to itself and is
        // rejected, while "D:\Data" passes.
        if (!Path.IsPathFullyQualified(target) || Path.GetPathRoot(target) == Path.TrimEndingDirectorySeparator(target))
            throw new IOException("请选择专用数据子目录，不能使用磁盘根目录。");
        RejectLinks(target);
        _validateTarget(target);
    }

    /// <summary>
    /// The separator is appended before the prefix test, so "D:\Data" overlaps "D:\Data\Sub" but
    /// not "D:\Data2".
    /// </summary>
    private static bool Overlaps(string a, string b)
        => string.Equals(Path.TrimEndingDirectorySeparator(a), Path.TrimEndingDirectorySeparator(b), StringComparison.OrdinalIgnoreCase)
           || a.StartsWith(Path.TrimEndingDirectorySeparator(b) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
           || b.StartsWith(Path.TrimEndingDirectorySeparator(a) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Example: a relative path "..\x" resolves outside the root and throws. A rooted relative path
    /// throws even if it lands inside.
    /// </summary>
    private static string SafeChild(string root, string relative)
    {
        var value = Path.GetFullPath(Path.Combine(root, relative));
        if (Path.IsPathRooted(relative) || !value.StartsWith(Path.TrimEndingDirectorySeparator(root) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            throw new IOException("迁移清单含越界路径。");
        RejectLinks(value);
        return value;
    }

    public static void RejectLinks(string path)
    {
        // Walks from the full path up through every parent to the root, skipping parts that do not
        // exist, and throws on the first reparse point.
        for (var current = Path.GetFullPath(path); current is not null; current = Path.GetDirectoryName(current))
            if ((File.Exists(current) || Directory.Exists(current)) &&
                (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("数据目录不能使用符号链接或目录联接。");
    }
    private static string Hash(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        // Returns uppercase hex, which the journal's Sha256 values are compared against with
        // ordinal string equality.
        return Convert.ToHexString(SHA256.HashData(stream));
    }
    private static void RequireHash(string path, DataMigrationFile file)
    {
        // The conditions short-circuit in order: a missing file or a wrong length fails before any
        // hashing.
        if (!File.Exists(path) || new FileInfo(path).Length != file.Bytes || Hash(path) != file.Sha256)
            throw new IOException("文件校验不一致，迁移已暂停，未删除原数据：" + file.RelativePath);
    }
    private static void ValidateMarker(DataStorageLocation location)
    {
        if (!Directory.Exists(location.Directory)) throw new IOException("原数据目录不存在。");
        RejectLinks(location.Directory);
        var path = Path.Combine(location.Directory, MarkerName);
        RejectLinks(path);
        // A missing marker makes ReadAllText throw, which is an IOException. A marker whose path
        // or id differs from the expected location also throws.
        if (JsonSerializer.Deserialize<DataStorageLocation>(File.ReadAllText(path), Json) != location)
            throw new IOException("数据盘标识不匹配，不能创建空账本。");
    }

    private T? Read<T>(string name)
    {
        var path = Path.Combine(_bootstrap, name);
        RejectLinks(path);
        // An absent file yields default, which is null for these types. A file holding JSON null
        // throws instead of reading as absent.
        return File.Exists(path)
            ? JsonSerializer.Deserialize<T>(File.ReadAllText(path), Json)
                ?? throw new IOException("数据位置配置为空或损坏。")
            : default;
    }
    private void WriteAtomic<T>(string name, T value)
    {
        var path = Path.Combine(_bootstrap, name);
        RejectLinks(path);
        var temp = path + ".tmp-" + Guid.NewGuid().ToString("N");
        try
        {
            // The content is flushed to disk before the move, so the final file never holds
            // partial JSON.
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                JsonSerializer.Serialize(stream, value, Json);
                stream.Flush(true);
            }
            // Replaces the existing file in one rename. If the move fails, the finally block
            // removes the temp copy.
            File.Move(temp, path, overwrite: true);
        }
        finally
        {
            if (File.Exists(temp)) File.Delete(temp);
        }
    }
}
