/*
 * Keeps an optional remembered email and password for the current Windows user in a small file
 * encrypted with ProtectedData (CurrentUser scope) and a fixed entropy value. Load reads, decrypts
 * and deserializes that file. It returns null when the file is missing, too large, undecryptable
 * or fails Valid. ApplySuccessfulSignIn writes or deletes the record after a sign-in, depending on
 * whether the user asked to be remembered. Both paths apply the same Valid rule and zero the
 * plaintext byte buffer in a finally block.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace PokerTilingManager.Services;

internal sealed record RememberedLoginDetails(string Email, string Password)
{
    /// <summary>
    /// Replaces the record's generated ToString, so logging or interpolating the record never
    /// prints the email or password.
    /// </summary>
    public override string ToString() => "Remembered login (protected)";
}

internal sealed class RememberedLoginStore
{
    private readonly string _path;
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("PokerTilingManager.OptionalLogin.v1");

    internal RememberedLoginStore() : this(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PokerTilingManager", "remembered-login.bin"))
    {
    }

    internal RememberedLoginStore(string path) => _path = path;

    internal RememberedLoginDetails? Load()
    {
        byte[]? bytes = null;
        try
        {
            // Files over 8192 bytes are treated like a missing file and are never read into
            // memory.
            if (!File.Exists(_path) || new FileInfo(_path).Length > 8192) return null;
            bytes = ProtectedData.Unprotect(File.ReadAllBytes(_path), Entropy, DataProtectionScope.CurrentUser);
            var details = JsonSerializer.Deserialize<RememberedLoginDetails>(bytes);
            return details is not null && Valid(details) ? details : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException or JsonException)
        {
            return null;
        }
        finally
        {
            // Zeroes the decrypted JSON bytes whether deserialization succeeded or threw.
            if (bytes is not null) CryptographicOperations.ZeroMemory(bytes);
        }
    }

    internal bool ApplySuccessfulSignIn(SignInResult result, bool remember, string password)
    {
        // A failed sign-in, or one without a session, leaves any stored record untouched and still
        // reports true.
        if (!result.Success || result.Session is null) return true;
        // Unticking remember deletes the stored record and returns whatever Clear reports.
        if (!remember) return Clear();
        var details = new RememberedLoginDetails(result.Session.Email, password);
        // Invalid details, such as a 9-character password, return false and nothing is written.
        if (!Valid(details)) return false;

        byte[]? bytes = null;
        try
        {
            bytes = JsonSerializer.SerializeToUtf8Bytes(details);
            var encrypted = ProtectedData.Protect(bytes, Entropy, DataProtectionScope.CurrentUser);
            AtomicFile.Write(_path, temporary => File.WriteAllBytes(temporary, encrypted));
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException)
        {
            return false;
        }
        finally
        {
            if (bytes is not null) CryptographicOperations.ZeroMemory(bytes);
        }
    }

    internal bool Clear() => AtomicFile.TryDelete(_path);

    /// <summary>
    /// The email must be non-blank, contain '@' and be at most 254 characters; the password must be
    /// 10 to 128 characters, and a null password fails the pattern.
    /// </summary>
    private static bool Valid(RememberedLoginDetails details) =>
        !string.IsNullOrWhiteSpace(details.Email) && details.Email.Contains('@') && details.Email.Length <= 254 &&
        details.Password is { Length: >= 10 and <= 128 };
}
