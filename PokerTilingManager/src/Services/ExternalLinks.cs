/*
 * Turns a key or address into an https address and opens it through the shell, reporting success
 * as a bool. The exact key "Download" gives the download page, other keys are looked up
 * case-insensitively in the named table, and any other text is taken as an address itself.
 */
using System.ComponentModel;
using System.Diagnostics;

namespace PokerTilingManager.Services;

/// <summary>Opens https addresses and the app's named links in the default browser.</summary>
internal static class ExternalLinks
{
    private const string DownloadPage = "https://product-site.example/download";

    private static readonly Dictionary<string, string> Named = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Discord"] = "https://community.example/discord",
        ["Instagram"] = "https://community.example/instagram",
        ["X"] = "https://community.example/x",
        ["partnerstreamone"] = "https://www.twitch.tv/partnerstreamone",
        ["partnerstreamtwo"] = "https://www.twitch.tv/partnerstreamtwo",
        ["partnerstreamthree"] = "https://www.twitch.tv/partnerstreamthree"
    };

    /// <summary>False when the key is unknown, the address is not https, or no browser could be started.</summary>
    internal static bool TryOpen(string keyOrUrl)
    {
        // "Download" is compared case-sensitively, so "download" goes on to the named lookup,
        // misses, and is then checked as an address.
        var address = keyOrUrl == "Download" ? DownloadPage : Named.GetValueOrDefault(keyOrUrl) ?? keyOrUrl;
        if (!IsHttps(address)) return false;
        try
        {
            // With shell execution the default browser handles the address. The returned process,
            // which may be null, is disposed at once and still counts as success.
            using var browser = Process.Start(new ProcessStartInfo(address) { UseShellExecute = true });
            return true;
        }
        catch (Exception exception) when (exception is Win32Exception or InvalidOperationException or PlatformNotSupportedException)
        {
            return false;
        }
    }

    private static bool IsHttps(string address) =>
        Uri.TryCreate(address, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps;
}
