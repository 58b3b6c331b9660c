/*
 * Enforces a byte, file-count and free-disk ceiling on one root directory. The constructor
 * resolves the root, rejects links, opens storage.lease with no sharing, and walks the tree to
 * record the size of every existing file. ReserveWriteAsync, DeleteAccountedAsync and
 * MoveAccountedAsync are serialized through a one-slot semaphore; a reservation keeps that slot
 * until disposed, then re-measures its target and temporary files. Dispose sets a flag, and the
 * lease and semaphore are closed only once every outstanding claim has exited.
 */
using System.Threading.Tasks;
using System.IO;
using System.Threading;

namespace VeldeNex.Capture.Infrastructure;

/// <summary>Hard ceiling for encrypted history, including every SQLite sidecar.</summary>
public sealed class HistoryStorageQuota : IDisposable
{
    public const long DefaultCapacityBytes = 2_147_483_648L;

    /// <summary>
    /// Kept back from capacity only for capture-frame reservations, and limited there to one eighth
    /// of capacity.
    /// </summary>
    public const long JournalHeadroomBytes = 16L * 1024 * 1024 + 56;

    private readonly string _root;
    private readonly long _capacity;
    private readonly long _minimumFreeBytes;
    private readonly int _maximumFiles;
    private readonly FileStream _lease;
    /// <summary>
    /// Maps each full path to its last measured length; the lengths sum to _usedBytes, and keys
    /// compare case-insensitively on Windows.
    /// </summary>
    private readonly Dictionary<string, long> _files;
    private readonly Func<long> _availableBytes;
    private long _usedBytes;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly object _lifecycleGate = new();
    private bool _disposed;
    private bool _closed;
    /// <summary>
    /// Counts callers that are waiting for or holding the gate, so closing can wait until it
    /// reaches zero.
    /// </summary>
    private int _claims;
    public const long DefaultFreeSpaceReserveBytes = 128L * 1024 * 1024;

    public HistoryStorageQuota(
        string root,
        long capacityBytes = DefaultCapacityBytes,
        int maximumFiles = 200_000,
        long minimumFreeBytes = DefaultFreeSpaceReserveBytes,
        Func<long>? availableBytes = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(capacityBytes, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(maximumFiles, 1);
        ArgumentOutOfRangeException.ThrowIfNegative(minimumFreeBytes);
        cancellationToken.ThrowIfCancellationRequested();
        _root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
        DataStorageLocationStore.RejectLinks(_root);
        Directory.CreateDirectory(_root);
        _capacity = capacityBytes;
        _maximumFiles = maximumFiles;
        _minimumFreeBytes = minimumFreeBytes;
        _availableBytes = availableBytes
            ?? (() => new DriveInfo(Path.GetPathRoot(_root)!).AvailableFreeSpace);
        _files = new Dictionary<string, long>(
            OperatingSystem.IsWindows()
                ? StringComparer.OrdinalIgnoreCase
                : StringComparer.Ordinal);
        var leasePath = Path.Combine(_root, "storage.lease");
        DataStorageLocationStore.RejectLinks(leasePath);
        // FileShare.None keeps this root exclusive while the stream is open; opening the lease
        // again, as a second instance would, fails with an IOException.
        _lease = new FileStream(
            leasePath,
            FileMode.OpenOrCreate,
            FileAccess.ReadWrite,
            FileShare.None);
        try
        {
            var pending = new Stack<string>();
            // Starts at 1 to count the root; directories are capped separately from files, and
            // both limits use _maximumFiles.
            var enumerated = 1;
            pending.Push(_root);
            while (pending.TryPop(out var directory))
            {
                cancellationToken.ThrowIfCancellationRequested();
                DataStorageLocationStore.RejectLinks(directory);
                foreach (var child in Directory.EnumerateDirectories(directory))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    DataStorageLocationStore.RejectLinks(child);
                    if (++enumerated > _maximumFiles)
                    {
                        throw new HistoryStorageCapacityException(
                            _usedBytes,
                            _capacity);
                    }
                    pending.Push(child);
                }
                foreach (var path in Directory.EnumerateFiles(directory))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // The lease file itself is never accounted.
                    if (path == leasePath)
                    {
                        continue;
                    }
                    DataStorageLocationStore.RejectLinks(path);
                    Account(path);
                    if (_files.Count > _maximumFiles)
                    {
                        throw new HistoryStorageCapacityException(
                            _usedBytes,
                            _capacity);
                    }
                }
            }
        }
        catch
        {
            // The object is never returned on failure, so the lease and semaphore are released
            // here.
            _lease.Dispose();
            _gate.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Interlocked.Read gives an untorn 64-bit read without taking the gate.
    /// </summary>
    public long UsedBytes => Interlocked.Read(ref _usedBytes);
    public int FileCount => _files.Count;

    /// <summary>
    /// Reserves the exact encrypted bytes that a subsequent write will create.
    /// </summary>
    public async Task<IAsyncDisposable> ReserveWriteAsync(
        string path,
        string temporary,
        long bytes,
        bool captureFrame,
        CancellationToken cancellationToken)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(bytes);
        // On success the gate stays held until the returned reservation is disposed; any failed
        // check releases it through Exit.
        await EnterAsync(cancellationToken);
        try
        {
            path = ValidatePath(path);
            temporary = ValidatePath(temporary);
            if (_files.Comparer.Equals(path, temporary) || File.Exists(temporary))
            {
                throw new IOException("恢复缓冲临时文件已存在，不能覆盖。");
            }
            // Re-measuring the target first means an existing file's size counts as used, and the
            // new bytes are checked on top of it.
            Account(path);
            var availableBeforeWrite = _availableBytes();
            // Example: a 64 MiB capacity gives 64/8 = 8 MiB headroom, below JournalHeadroomBytes,
            // so a capture frame fits only while used plus bytes stays at or under 56 MiB.
            var journalHeadroom = captureFrame
                ? Math.Min(JournalHeadroomBytes, _capacity / 8)
                : 0;
            // Comparing by subtraction avoids overflow; the file check leaves room for one new
            // file, and the disk must keep _minimumFreeBytes free after the write.
            if (bytes > _capacity - journalHeadroom
                || _usedBytes > _capacity - journalHeadroom - bytes
                || _files.Count >= _maximumFiles
                || availableBeforeWrite < bytes
                || availableBeforeWrite - bytes < _minimumFreeBytes)
            {
                throw new HistoryStorageCapacityException(_usedBytes, _capacity);
            }
            return new Reservation(this, path, temporary);
        }
        catch
        {
            Exit();
            throw;
        }
    }

    /// <summary>
    /// The claim is registered before waiting so a concurrent Dispose does not close the semaphore
    /// under a waiter; disposal is checked again after acquiring, and a cancel or dispose undoes
    /// both the claim and the acquisition.
    /// </summary>
    private async Task EnterAsync(CancellationToken cancellationToken)
    {
        lock (_lifecycleGate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            _claims++;
        }

        var acquired = false;
        try
        {
            await _gate.WaitAsync(cancellationToken);
            acquired = true;
            lock (_lifecycleGate)
            {
                ObjectDisposedException.ThrowIf(_disposed, this);
            }
        }
        catch
        {
            lock (_lifecycleGate)
            {
                if (acquired)
                {
                    _gate.Release();
                }

                _claims--;
                CloseWhenDrained();
            }

            throw;
        }
    }

    private void Exit()
    {
        lock (_lifecycleGate)
        {
            _gate.Release();
            _claims--;
            CloseWhenDrained();
        }
    }

    /// <summary>
    /// Runs its closing body at most once; the semaphore is disposed even if disposing the lease
    /// throws.
    /// </summary>
    private void CloseWhenDrained()
    {
        if (!_disposed || _claims != 0 || _closed)
        {
            return;
        }

        _closed = true;
        try
        {
            _lease.Dispose();
        }
        finally
        {
            _gate.Dispose();
        }
    }

    /// <summary>
    /// Measures before deleting so the returned size is the current on-disk length; the second
    /// Account drops the entry, and a path with no file returns 0.
    /// </summary>
    public async Task<long> DeleteAccountedAsync(
        string path,
        CancellationToken cancellationToken)
    {
        await EnterAsync(cancellationToken);
        try
        {
            path = ValidatePath(path);
            Account(path);
            var removed = _files.GetValueOrDefault(path);
            File.Delete(path);
            Account(path);
            return removed;
        }
        finally
        {
            Exit();
        }
    }

    public async Task MoveAccountedAsync(
        string source,
        string destination,
        CancellationToken cancellationToken)
    {
        await EnterAsync(cancellationToken);
        try
        {
            source = ValidatePath(source);
            destination = ValidatePath(destination);
            // If the move throws, no accounting changes; otherwise both paths are re-measured,
            // moving the size entry to the destination.
            File.Move(source, destination);
            Account(source);
            Account(destination);
        }
        finally
        {
            Exit();
        }
    }

    /// <summary>
    /// The path must stay inside the root and be neither the root nor the lease, e.g. root/../x
    /// resolves to the relative path ../x and is rejected; the lease name is matched
    /// case-insensitively on every platform.
    /// </summary>
    private string ValidatePath(string path)
    {
        if (!Directory.Exists(_root))
        {
            throw new IOException("历史数据盘不可用，已暂停且不会改用其他目录。");
        }
        var full = Path.GetFullPath(path);
        var relative = Path.GetRelativePath(_root, full);
        if (Path.IsPathRooted(relative)
            || relative == ".."
            || relative.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal)
            || relative == "."
            || string.Equals(relative, "storage.lease", StringComparison.OrdinalIgnoreCase))
        {
            throw new IOException("历史缓冲路径不属于当前受限目录。");
        }
        DataStorageLocationStore.RejectLinks(full);
        return full;
    }

    /// <summary>
    /// Removes the old size and adds the current one, so a vanished file simply drops out; a
    /// zero-length run.lease is not tracked and does not count toward the file limit. checked
    /// throws OverflowException on wraparound.
    /// </summary>
    private void Account(string path)
    {
        if (_files.Remove(path, out var previous))
        {
            _usedBytes = checked(_usedBytes - previous);
        }
        if (File.Exists(path))
        {
            var current = new FileInfo(path).Length;
            if (current == 0 && Path.GetFileName(path) == "run.lease")
            {
                return;
            }
            _files[path] = current;
            _usedBytes = checked(_usedBytes + current);
        }
    }

    /// <summary>
    /// If claims are still outstanding, the last Exit performs the close instead.
    /// </summary>
    public void Dispose()
    {
        lock (_lifecycleGate)
        {
            _disposed = true;
            CloseWhenDrained();
        }
    }

    /// <summary>
    /// Interlocked.Exchange lets disposal run once; the target and temporary are re-measured so
    /// usage reflects the bytes actually written, and the gate is released even if measuring
    /// throws.
    /// </summary>
    private sealed class Reservation : IAsyncDisposable
    {
        private readonly HistoryStorageQuota _owner;
        private readonly string _path;
        private readonly string _temporary;
        private int _released;

        public Reservation(
            HistoryStorageQuota owner,
            string path,
            string temporary)
        {
            _owner = owner;
            _path = path;
            _temporary = temporary;
        }

        public ValueTask DisposeAsync()
        {
            if (Interlocked.Exchange(ref _released, 1) != 0)
            {
                return ValueTask.CompletedTask;
            }
            try
            {
                _owner.Account(_path);
                _owner.Account(_temporary);
            }
            finally
            {
                _owner.Exit();
            }
            return ValueTask.CompletedTask;
        }
    }
}

/// <summary>No-partial-write failure when the encrypted journal is full.</summary>
public sealed class HistoryStorageCapacityException(
    long usedBytes,
    long capacityBytes)
    : IOException("历史恢复缓冲已达到 2 GB 且无法安全释放其他证据，"
        + "请改用数据盘中其他位置后继续；当前文件未被删除或改写。")
{
    public long UsedBytes { get; } = usedBytes;
    public long CapacityBytes { get; } = capacityBytes;
}
