/*
 * Saves and loads the licensing session as JSON, encrypted with DPAPI for the current user plus a
 * fixed entropy value. Loading returns null on any expected read, decrypt or parse failure, and
 * saving reports failure as false. Both paths zero the plaintext JSON bytes afterwards.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace PokerTilingManager.Services;

/// <summary>
/// Keeps the signed-in session in %LOCALAPPDATA%\PokerTilingManager\session.bin, protected with
/// DPAPI for the current Windows user.
/// </summary>
public sealed class SecureSessionStore
{
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("PokerTilingManager.Session.v1");
    private readonly string _path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PokerTilingManager", "session.bin");

    /// <summary>The stored session, or null when there is none or it cannot be read.</summary>
    public async Task<LicensingSession?> LoadAsync()
    {
        byte[]? bytes = null;
        try
        {
            // Files larger than 64 KiB are refused before anything is read or decrypted.
            if (!File.Exists(_path) || new FileInfo(_path).Length > 65536) return null;
            // Decryption throws CryptographicException for another user's file or different
            // entropy, and LoadAsync then returns null.
            bytes = ProtectedData.Unprotect(await File.ReadAllBytesAsync(_path), Entropy, DataProtectionScope.CurrentUser);
            return JsonSerializer.Deserialize<LicensingSession>(bytes);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or CryptographicException or JsonException or NotSupportedException)
        {
            return null;
        }
        finally
        {
            if (bytes is not null) CryptographicOperations.ZeroMemory(bytes);
        }
    }

    public async Task<bool> TrySaveAsync(LicensingSession session)
    {
        byte[]? bytes = null;
        try
        {
            bytes = JsonSerializer.SerializeToUtf8Bytes(session);
            var encrypted = ProtectedData.Protect(bytes, Entropy, DataProtectionScope.CurrentUser);
            // Runs the write on the thread pool through AtomicFile.Write, which is handed a
            // callback that writes the ciphertext to a temporary path.
            await Task.Run(() => AtomicFile.Write(_path, temporary => File.WriteAllBytes(temporary, encrypted)));
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or CryptographicException)
        {
            return false;
        }
        finally
        {
            if (bytes is not null) CryptographicOperations.ZeroMemory(bytes);
        }
    }

    public void Clear() => AtomicFile.TryDelete(_path);
}
