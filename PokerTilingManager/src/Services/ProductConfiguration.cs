using System;
using System.IO;
using System.Text.Json;

namespace PokerTilingManager.Services;

/// <summary>
/// Represents product configuration with service, purchase and release URLs.
/// </summary>
public sealed record ProductConfiguration(
    string? ApiBaseUrl,
    string? PurchaseUrl,
    string? LatestReleaseUrl)
{
    /// <summary>
    /// Loads configuration from optional JSON file.
    /// </summary>
    public static ProductConfiguration Load()
    {
        try
        {
            // BaseDirectory keeps the lookup beside the program, whatever the current working
            // directory.
            var path = Path.Combine(AppContext.BaseDirectory, "poker-tiling-manager.json");

            if (!File.Exists(path))
                return new ProductConfiguration(null, null, null);

            // A file holding only the JSON literal null deserializes to null, so that case also
            // gets all-empty values.
            return JsonSerializer.Deserialize<ProductConfiguration>(File.ReadAllText(path))
                   ?? new ProductConfiguration(null, null, null);
        }
        catch (Exception ex) when (ex is IOException or JsonException)
        {
            return new ProductConfiguration(null, null, null);
        }
    }

}
