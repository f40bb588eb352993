using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace PokerTilingManager.Services;

/// <summary>
/// Remembers per account that the tutorial was dismissed: one file per account in the directory,
/// named by a hash of the email so the address is not in clear on disk.
/// </summary>
internal sealed class TutorialStore(string directory)
{
    private sealed record Dismissal(bool Completed, DateTimeOffset DismissedAtUtc);

    public bool ShouldShow(string email) => !File.Exists(PathFor(email));

    /// <summary>False when the dismissal could not be written.</summary>
    public bool RememberDismissal(string email, bool completed)
    {
        try
        {
            var json = JsonSerializer.Serialize(new Dismissal(completed, DateTimeOffset.UtcNow));
            AtomicFile.Write(PathFor(email), temporary => File.WriteAllText(temporary, json));
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    private string PathFor(string email) =>
        Path.Combine(directory, Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(email.Trim().ToLowerInvariant()))) + ".json");
}
