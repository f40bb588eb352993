/*
 * Validates and unpacks update packages. ValidManifest checks the version, size, hash format and
 * download URL. VerifyArchiveAsync compares the archive's length and SHA-256 with the manifest.
 * ExtractVerifiedArchive checks every entry name and the total size before creating anything, then
 * writes the files and compares the DLL's version with the manifest. IsWithin and
 * RejectReparseParents are path checks that the updater also calls directly.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.IO;
using System.Security.Cryptography;

namespace PokerTilingManager.Updates;

/// <summary>
/// Sha256 holds 64 hex characters, and Bytes is the exact archive length that VerifyArchiveAsync
/// compares.
/// </summary>
public sealed record VerifiedUpdatePackage(string Version, string Url, string Sha256, long Bytes);
/// <summary>
/// ProcessId and ProcessStartedUtcTicks together identify which running process the updater waits
/// for.
/// </summary>
public sealed record UpdateInstallPlan(VerifiedUpdatePackage Package, string ArchivePath, string PreviousExecutable, int ProcessId, long ProcessStartedUtcTicks);

public static class UpdatePackagePolicy
{
    public const long MaxDownloadBytes = 200L * 1024 * 1024;
    public const long MaxExpandedBytes = 800L * 1024 * 1024;
    public static bool ValidVersion(string value) => value.Split('.') is { Length: 3 } parts && parts.All(p => p.Length > 0 && p.All(char.IsAsciiDigit) && int.TryParse(p, out int n) && n >= 0);
    /// <summary>
    /// The URL must be absolute https on the default port, with a fixed host and path and no user
    /// info or fragment.
    /// </summary>
    public static bool ValidManifest(VerifiedUpdatePackage p) => ValidVersion(p.Version) && p.Bytes is > 0 and <= MaxDownloadBytes && p.Sha256.Length == 64 && p.Sha256.All(Uri.IsHexDigit) && Uri.TryCreate(p.Url, UriKind.Absolute, out Uri? u) && u.Scheme == "https" && u.IsDefaultPort && u.Host.Equals("releases.example", StringComparison.OrdinalIgnoreCase) && u.UserInfo == "" && u.Fragment == "" && u.AbsolutePath == "/downloads/PokerTilingManager-Windows.zip";
    /// <summary>
    /// Length is compared before hashing, so a wrong-size file fails without being read; the
    /// case-insensitive comparison matters because Convert.ToHexString returns upper case.
    /// </summary>
    public static async Task VerifyArchiveAsync(string archive, VerifiedUpdatePackage package, CancellationToken cancellation = default)
    { if (!ValidManifest(package) || new FileInfo(archive).Length != package.Bytes) throw new InvalidDataException("Update package size or manifest is invalid."); await using FileStream stream = File.OpenRead(archive); string hash = Convert.ToHexString(await SHA256.HashDataAsync(stream, cancellation)); if (!hash.Equals(package.Sha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Update verification failed. The current application has not been changed."); }
    public static string ExtractVerifiedArchive(string archivePath, string destination, string version)
    {
        // This check and FileMode.CreateNew below mean extraction never overwrites an existing
        // file.
        if (Directory.Exists(destination)) throw new IOException("The update destination must be a new folder.");
        using ZipArchive archive = ZipFile.OpenRead(archivePath);
        // The count includes directory entries.
        if (archive.Entries.Count is < 4 or > 3000) throw new InvalidDataException("Unexpected update archive.");
        HashSet<string> names = new(StringComparer.OrdinalIgnoreCase);
        long total = 0;
        foreach (ZipArchiveEntry e in archive.Entries)
        {
            // Backslashes become forward slashes so that Windows-style names get the same checks;
            // directory entries are skipped because folders are created from the file paths.
            string n = e.FullName.Replace('\\', '/'); if (n.EndsWith('/')) continue;
            // Rejects rooted names, empty or dot segments, trailing dots or spaces, invalid
            // characters, colons, names repeated ignoring case, Unix symlink mode (0xA000 in the
            // upper 16 bits) and the reparse-point attribute bit 0x400.
            if (n.Length == 0 || n.StartsWith('/') || n.Split('/').Any(p => p is "" or "." or ".." || p.EndsWith('.') || p.EndsWith(' ') || p.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) || n.Contains(':') || !names.Add(n) || ((e.ExternalAttributes >> 16) & 0xF000) == 0xA000 || (e.ExternalAttributes & 0x400) != 0) throw new InvalidDataException("Unsafe path in update archive.");
            // Sums the declared uncompressed lengths; checked arithmetic throws OverflowException
            // instead of wrapping, and a sum above 800 MiB fails.
            total = checked(total + e.Length); if (total > MaxExpandedBytes) throw new InvalidDataException("Update archive is too large.");
        }
        // The names use forward slashes, so each required file must sit at the archive root.
        foreach (string required in new[] { "PokerTilingManager.exe", "PokerTilingManager.dll", "PokerTilingManager.runtimeconfig.json", "PokerTilingManager.deps.json" }) if (!names.Contains(required)) throw new InvalidDataException("Update archive is missing application files.");
        if (names.Any(p => p.StartsWith("ReviewData/", StringComparison.OrdinalIgnoreCase) || p.EndsWith("settings.json", StringComparison.OrdinalIgnoreCase) || p.EndsWith("session.bin", StringComparison.OrdinalIgnoreCase))) throw new InvalidDataException("Unexpected private data in release archive.");
        Directory.CreateDirectory(destination);
        foreach (ZipArchiveEntry e in archive.Entries.Where(e => !e.FullName.Replace('\\', '/').EndsWith('/')))
        {
            // The fully resolved path is checked again against the destination.
            string p = Path.GetFullPath(Path.Combine(destination, e.FullName.Replace('/', Path.DirectorySeparatorChar))); if (!IsWithin(p, destination)) throw new InvalidDataException("Invalid archive destination.");
            // The parent chain is checked after creation, so every existing folder up to the drive
            // root is inspected.
            Directory.CreateDirectory(Path.GetDirectoryName(p)!); RejectReparseParents(Path.GetDirectoryName(p)!);
            using Stream input = e.Open(); using FileStream output = new(p, FileMode.CreateNew, FileAccess.Write); input.CopyTo(output);
        }
        FileVersionInfo i = FileVersionInfo.GetVersionInfo(Path.Combine(destination, "PokerTilingManager.dll"));
        if (!Version.TryParse(i.FileVersion, out Version? installed) || $"{installed.Major}.{installed.Minor}.{installed.Build}" != version || i.ProductVersion != version) throw new InvalidDataException("The downloaded application version does not match its release metadata.");
        return Path.Combine(destination, "PokerTilingManager.exe");
    }
    /// <summary>
    /// The appended separator stops C:\Root2 from counting as inside C:\Root, and the root itself
    /// never counts.
    /// </summary>
    public static bool IsWithin(string path, string root) { string full = Path.GetFullPath(path), rootFull = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar); return full.StartsWith(rootFull + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase); }
    /// <summary>
    /// Folders that do not exist are skipped, so the check also works on paths that have not been
    /// created yet.
    /// </summary>
    public static void RejectReparseParents(string path) { DirectoryInfo d = new(path); for (DirectoryInfo? p = d; p is not null; p = p.Parent) if (p.Exists && (p.Attributes & FileAttributes.ReparsePoint) != 0) throw new IOException("Update folders must not be symbolic links or junctions."); }
}
