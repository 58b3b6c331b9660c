/*
 * Seals a value as JSON under AES-GCM with a fresh nonce, and reads and authenticates it back. A
 * write holds a quota reservation for its whole duration, writes to a temporary file, flushes it
 * to disk and only then moves it onto the target path. A read returns default for a missing file.
 * It throws InvalidDataException for a file too short to hold nonce and tag, for a tag mismatch
 * (wrong key, altered bytes or a changed file name), and for JSON that deserializes to null.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using VeldeNex.Capture.Infrastructure;

namespace VeldeNex.Capture.Core;

/// <summary>
/// AES-GCM files of one history run, written, deleted and moved only through the storage quota.
/// A file is nonce, tag and ciphertext; its name is the associated data, so a renamed file does not open.
/// </summary>
internal static class EncryptedRunFile
{
    private const int NonceSize = 12;
    private const int TagSize = 16;
    /// <summary>
    /// Web defaults: camelCase property names, matched case-insensitively when reading.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public static async Task WriteAsync<T>(
        HistoryStorageQuota quota,
        byte[] key,
        string path,
        T value,
        bool captureFrame,
        bool overwrite,
        CancellationToken cancellationToken)
    {
        var plaintext = JsonSerializer.SerializeToUtf8Bytes(value, Json);
        // Layout for a 100-byte JSON body: 128 bytes in total. Bytes 0–11 are the nonce, 12–27 the
        // tag and 28–127 the ciphertext, because GCM ciphertext is as long as its plaintext.
        var sealedBytes = new byte[NonceSize + TagSize + plaintext.Length];
        var nonce = sealedBytes.AsSpan(0, NonceSize);
        // A new random nonce on every write, since one key seals many files and a repeated nonce
        // under the same key breaks GCM.
        RandomNumberGenerator.Fill(nonce);
        using (var aes = new AesGcm(key, TagSize))
        {
            aes.Encrypt(nonce, plaintext, sealedBytes.AsSpan(NonceSize + TagSize),
                sealedBytes.AsSpan(NonceSize, TagSize), AssociatedData(path));
        }

        var temporary = path + ".tmp-" + Guid.NewGuid().ToString("N");
        await using (await quota.ReserveWriteAsync(path, temporary, sealedBytes.Length, captureFrame, cancellationToken))
        {
            try
            {
                await using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    await stream.WriteAsync(sealedBytes, cancellationToken);
                    stream.Flush(flushToDisk: true);
                }
                // With overwrite false, an existing target makes the move throw. The finally block
                // then removes the temporary file.
                File.Move(temporary, path, overwrite);
            }
            finally
            {
                if (File.Exists(temporary)) File.Delete(temporary);
            }
        }
    }

    /// <summary>The decrypted value, or the default when the file is absent.</summary>
    public static async Task<T?> ReadAsync<T>(byte[] key, string path, CancellationToken cancellationToken)
    {
        if (!File.Exists(path))
            return default;
        var sealedBytes = await File.ReadAllBytesAsync(path, cancellationToken);
        // Anything under 28 bytes cannot hold nonce and tag, so it is rejected before decryption.
        if (sealedBytes.Length < NonceSize + TagSize)
            throw new InvalidDataException("加密历史文件不完整，未作为证据使用。");
        var plaintext = new byte[sealedBytes.Length - NonceSize - TagSize];
        try
        {
            using var aes = new AesGcm(key, TagSize);
            aes.Decrypt(sealedBytes.AsSpan(0, NonceSize), sealedBytes.AsSpan(NonceSize + TagSize),
                sealedBytes.AsSpan(NonceSize, TagSize), plaintext, AssociatedData(path));
        }
        catch (AuthenticationTagMismatchException exception)
        {
            throw new InvalidDataException("加密历史文件校验失败，未作为证据使用。", exception);
        }
        return JsonSerializer.Deserialize<T>(plaintext, Json)
            ?? throw new InvalidDataException("加密历史文件内容为空。");
    }

    /// <summary>
    /// Only the file name is bound, not the folder. A same-named file moved to another folder still
    /// decrypts, while a renamed one fails.
    /// </summary>
    private static byte[] AssociatedData(string path) => Encoding.UTF8.GetBytes(Path.GetFileName(path));
}
