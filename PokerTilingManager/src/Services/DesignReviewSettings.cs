using System.IO;

namespace PokerTilingManager.Services;

/// <summary>The design review works on its own copy of the live settings, never on them.</summary>
internal static class DesignReviewSettings
{
    /// <summary>Copies the live settings into the review folder; throws IOException or UnauthorizedAccessException when it cannot.</summary>
    internal static SettingsStore Create()
    {
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PokerTilingManager");
        var live = Path.Combine(folder, "settings.json");
        var review = Path.Combine(folder, "DesignReview", "settings.json");
        Directory.CreateDirectory(Path.GetDirectoryName(review)!);
        if (File.Exists(live)) File.Copy(live, review, overwrite: true);
        return new SettingsStore(review);
    }
}
