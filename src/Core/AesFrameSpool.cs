/*
 * Keeps a run's captured frames as encrypted files and hands each one to a single holder at a
 * time. WriteAsync stores a frame under frames/ through EncryptedRunFile, reserving its size with
 * the quota. LeaseReferenceAsync decrypts a frame and records its reference in an in-memory set,
 * so a second lease of the same reference returns null until the first ends. The holder ends a
 * lease in one of three ways: ReleaseAsync keeps the file for a later lease, AcknowledgeAsync
 * deletes it, and RetainEvidenceAsync moves it to retained/. The leased set belongs to this
 * instance, so it only excludes holders that share this spool object.
 */
using VeldeNex.Capture.Infrastructure;

namespace VeldeNex.Capture.Core;

/// <summary>A frame leased from the spool; only its holder may release, acknowledge or retain it.</summary>
public sealed class FrameSpoolLease
{
    internal FrameSpoolLease(string reference, CapturedFrame frame)
    {
        Reference = reference;
        Frame = frame;
    }

    /// <summary>
    /// The frame's file name under frames/, as returned by WriteAsync. The constructor is internal,
    /// so leases can only be built inside this assembly.
    /// </summary>
    internal string Reference { get; }
    public CapturedFrame Frame { get; }
}

/// <summary>
/// The encrypted spool of a run's captured frames, in the run's directory: frames wait in <c>frames/</c>
/// until their page is durable, then are deleted, or moved to <c>retained/</c> as evidence.
/// </summary>
public sealed class AesFrameSpool
{
    private const string Extension = ".frame";
    private readonly byte[] _key;
    private readonly HistoryStorageQuota _quota;
    /// <summary>
    /// References currently leased, compared ordinally as file names. Every access locks on the set
    /// itself.
    /// </summary>
    private readonly HashSet<string> _leased = new(StringComparer.Ordinal);

    public AesFrameSpool(string directoryPath, byte[] key, HistoryStorageQuota quota)
    {
        ArgumentNullException.ThrowIfNull(key);
        ArgumentNullException.ThrowIfNull(quota);
        // Normalized the same way as the journal's folder, so a spool and a journal built from the
        // same path point at the same run directory.
        DirectoryPath = HistoryRunJournal.FullDirectoryPath(directoryPath);
        _key = key;
        _quota = quota;
    }

    public string DirectoryPath { get; }
    private string FramesPath => Path.Combine(DirectoryPath, "frames");
    private string RetainedPath => Path.Combine(DirectoryPath, "retained");

    /// <summary>Stores a frame under a name made from its id and returns its reference.</summary>
    public async Task<string> WriteAsync(CapturedFrame frame, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(frame);
        ArgumentException.ThrowIfNullOrWhiteSpace(frame.FrameId);
        // Example: frame id "run-1:history-page:2" becomes "run-1_history-page_2.frame". ChildPath
        // then requires this to be a bare file name with the .frame extension.
        var reference = frame.FrameId.Replace(':', '_') + Extension;
        var path = ChildPath(FramesPath, reference);
        Directory.CreateDirectory(FramesPath);
        // overwrite is false, so writing a frame id that is already stored throws instead of
        // replacing it.
        await EncryptedRunFile.WriteAsync(_quota, _key, path, frame,
            captureFrame: true, overwrite: false, cancellationToken);
        return reference;
    }

    public Task<IReadOnlyList<string>> ListReferencesAsync(CancellationToken cancellationToken)
        => ListAsync(FramesPath, cancellationToken);

    public Task<IReadOnlyList<string>> ListRetainedReferencesAsync(CancellationToken cancellationToken)
        => ListAsync(RetainedPath, cancellationToken);

    /// <summary>The frame, leased to the caller; null when it is gone or already leased.</summary>
    public async Task<FrameSpoolLease?> LeaseReferenceAsync(string reference, CancellationToken cancellationToken)
    {
        var path = ChildPath(FramesPath, reference);
        lock (_leased)
        {
            // The existence check and the claim happen under one lock, so two concurrent callers
            // cannot both lease the same reference. A missing file returns null without claiming
            // anything.
            if (!File.Exists(path) || !_leased.Add(reference))
                return null;
        }
        try
        {
            // Decryption runs outside the lock. If it throws, the claim is undone so the reference
            // is not left leased forever.
            var frame = await EncryptedRunFile.ReadAsync<CapturedFrame>(_key, path, cancellationToken);
            if (frame is not null)
                return new FrameSpoolLease(reference, frame);
        }
        catch
        {
            Release(reference);
            throw;
        }
        // ReadAsync returns null when the file disappeared between the check and the read. The
        // claim is then dropped and null returned, the same as for an absent frame.
        Release(reference);
        return null;
    }

    public Task ReleaseAsync(FrameSpoolLease lease, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(lease);
        Release(lease.Reference);
        return Task.CompletedTask;
    }

    /// <summary>Deletes a processed frame.</summary>
    public async Task AcknowledgeAsync(FrameSpoolLease lease, CancellationToken cancellationToken)
    {
        // HeldPath throws once the lease is released, so a frame can only be deleted while leased.
        // The release comes after the delete, so a failed delete leaves the lease held.
        await _quota.DeleteAccountedAsync(HeldPath(lease), cancellationToken);
        Release(lease.Reference);
    }

    /// <summary>Keeps a processed frame as evidence in the retained folder.</summary>
    public async Task RetainEvidenceAsync(FrameSpoolLease lease, CancellationToken cancellationToken)
    {
        var path = HeldPath(lease);
        Directory.CreateDirectory(RetainedPath);
        // The file keeps its name when moved, and only the name is the AES-GCM associated data, so
        // ReadRetainedAsync can still decrypt it from retained/.
        await _quota.MoveAccountedAsync(path, ChildPath(RetainedPath, lease.Reference), cancellationToken);
        Release(lease.Reference);
    }

    public async Task<CapturedFrame> ReadRetainedAsync(string reference, CancellationToken cancellationToken)
        => await EncryptedRunFile.ReadAsync<CapturedFrame>(_key, ChildPath(RetainedPath, reference), cancellationToken)
            ?? throw new InvalidDataException("待复核源帧缺失。");

    private string HeldPath(FrameSpoolLease lease)
    {
        ArgumentNullException.ThrowIfNull(lease);
        lock (_leased)
        {
            if (!_leased.Contains(lease.Reference))
                throw new InvalidOperationException("源帧租约已释放，不能确认或归档。");
        }
        return ChildPath(FramesPath, lease.Reference);
    }

    private void Release(string reference)
    {
        lock (_leased)
            _leased.Remove(reference);
    }

    private static Task<IReadOnlyList<string>> ListAsync(string directory, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Only *.frame files are listed, so leftover ".frame.tmp-…" files from interrupted writes
        // are skipped. Sorting is ordinal, not numeric: "…_10.frame" comes before "…_2.frame".
        IReadOnlyList<string> references = Directory.Exists(directory)
            ? Directory.EnumerateFiles(directory, "*" + Extension).Select(path => Path.GetFileName(path))
                .Order(StringComparer.Ordinal).ToArray()
            : [];
        return Task.FromResult(references);
    }

    private static string ChildPath(string directory, string reference)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(reference);
        // Example: "../x.frame" differs from its file name "x.frame" and is rejected. A reference
        // can only name a .frame file directly inside the given folder.
        if (reference != Path.GetFileName(reference) || !reference.EndsWith(Extension, StringComparison.Ordinal))
            throw new InvalidDataException("源帧引用无效。");
        return Path.Combine(directory, reference);
    }
}
