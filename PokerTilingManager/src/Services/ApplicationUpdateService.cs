/*
 * Fetches a JSON release manifest over HTTPS, or plain HTTP to a loopback host, and lets
 * UpdatePackagePolicy vet it. It then compares the manifest's version with this assembly's. Every
 * expected failure becomes an Unavailable result, including a bad address, a network error, a
 * timeout, malformed JSON, a rejected manifest or a malformed version. Cancellation requested by
 * the caller still propagates. The manifest travels with the result only when an update is
 * available.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using PokerTilingManager.Updates;

namespace PokerTilingManager.Services;

internal enum ApplicationUpdateState
{
    UpToDate,
    UpdateAvailable,
    Unavailable
}

internal interface IApplicationUpdateService
{
    string InstalledVersion { get; }

    Task<ApplicationUpdateResult> CheckAsync(CancellationToken cancellation);
}

/// <summary>
/// Reads the release manifest at ProductConfiguration.LatestReleaseUrl and compares its version
/// with the installed one. Only a manifest the update policy accepts can offer an update.
/// </summary>
internal sealed class ApplicationUpdateService(ProductConfiguration configuration) : IApplicationUpdateService
{
    /// <summary>
    /// Shared by all checks. A timeout surfaces as TaskCanceledException, which CheckAsync reports
    /// as Unavailable.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    public ApplicationUpdateService() : this(ProductConfiguration.Load())
    {
    }

    /// <summary>
    /// Keeps only major.minor.build, so it lines up with x.y.z manifest versions. A missing
    /// assembly version reads as "0.0.0".
    /// </summary>
    public string InstalledVersion { get; } = typeof(ApplicationUpdateService).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";

    public async Task<ApplicationUpdateResult> CheckAsync(CancellationToken cancellation)
    {
        var unavailable = new ApplicationUpdateResult(ApplicationUpdateState.Unavailable, "");
        // && binds tighter than ||, so the address is refused unless it is HTTPS or HTTP to a
        // loopback host.
        if (!Uri.TryCreate(configuration.LatestReleaseUrl, UriKind.Absolute, out var address)
            || address.Scheme != Uri.UriSchemeHttps && !(address.Scheme == Uri.UriSchemeHttp && address.IsLoopback))
        {
            return unavailable;
        }
        try
        {
            var manifest = await Http.GetFromJsonAsync<VerifiedUpdatePackage>(address, new JsonSerializerOptions(JsonSerializerDefaults.Web), cancellation);
            if (manifest is null || !UpdatePackagePolicy.ValidManifest(manifest)) return unavailable;
            var state = CompareVersions(InstalledVersion, manifest.Version);
            return state == ApplicationUpdateState.UpdateAvailable
                ? new ApplicationUpdateResult(state, manifest.Version, manifest)
                : new ApplicationUpdateResult(state, manifest.Version);
        }
        catch (Exception exception) when (!cancellation.IsCancellationRequested
            && exception is HttpRequestException or TaskCanceledException or JsonException or NotSupportedException)
        {
            // The filter lets a cancellation requested by the caller escape as an exception
            // instead of being reported as Unavailable.
            return unavailable;
        }
    }

    /// <summary>Compares x.y.z versions by number; Unavailable when either is malformed.</summary>
    internal static ApplicationUpdateState CompareVersions(string installed, string latest)
    {
        if (!UpdatePackagePolicy.ValidVersion(installed) || !UpdatePackagePolicy.ValidVersion(latest)) return ApplicationUpdateState.Unavailable;
        // Compares by number, so installed 1.4.2 against latest 1.10.0 gives UpdateAvailable, and
        // an equal or older latest gives UpToDate. Version.Parse is reached only after both
        // strings pass ValidVersion.
        return Version.Parse(latest) > Version.Parse(installed) ? ApplicationUpdateState.UpdateAvailable : ApplicationUpdateState.UpToDate;
    }
}
