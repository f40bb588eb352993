/*
 * Tests ApplicationUpdateService, which fetches a JSON release manifest, compares versions and
 * offers a package only when it is newer and valid. The tests show 1.0.0 counting as the current
 * version. ApplicationUpdateInstaller must reject packages that are not newer or have an invalid
 * size.
 */
using System.Text.Json;
using PokerTilingManager.Services;
using PokerTilingManager.Updates;
using Xunit;

namespace PokerTilingManager.Tests;

public class UpdateCheckTests
{
    /// <summary>
    /// Only the third configuration argument, the latest-release address, is set.
    /// </summary>
    private static ApplicationUpdateService Service(string? latestReleaseUrl) => new(new ProductConfiguration(null, null, latestReleaseUrl));

    /// <summary>
    /// The manifest body is the JSON serialisation of the package record.
    /// </summary>
    private static LoopbackService Manifest(VerifiedUpdatePackage package) => new(200, JsonSerializer.Serialize(package));

    [Fact]
    public void VersionsCompareByNumber()
    {
        // Versions compare part by part as numbers, so 1.10.0 is newer than 1.9.0 and 2.0.0 stays
        // ahead of 1.99.99.
        Assert.Equal(ApplicationUpdateState.UpdateAvailable, ApplicationUpdateService.CompareVersions("1.9.0", "1.10.0"));
        Assert.Equal(ApplicationUpdateState.UpToDate, ApplicationUpdateService.CompareVersions("1.2.0", "1.2.0"));
        Assert.Equal(ApplicationUpdateState.UpToDate, ApplicationUpdateService.CompareVersions("2.0.0", "1.99.99"));
        // Only plain three-part versions compare; "1.1" or a "v" prefix gives Unavailable.
        Assert.Equal(ApplicationUpdateState.Unavailable, ApplicationUpdateService.CompareVersions("1.0.0", "1.1"));
        Assert.Equal(ApplicationUpdateState.Unavailable, ApplicationUpdateService.CompareVersions("v1.0.0", "1.1.0"));
    }

    [Fact]
    public async Task CheckOffersOnlyANewerValidManifest()
    {
        using (var newer = Manifest(UpdatePolicyTests.Package("1.2.0")))
        {
            // The endpoint answers any path, so the appended manifest path still reaches it.
            var result = await Service(newer.BaseUrl + "releases/latest.json").CheckAsync(CancellationToken.None);
            Assert.Equal(ApplicationUpdateState.UpdateAvailable, result.State);
            Assert.Equal("1.2.0", result.Package!.Version);
        }
        using (var same = Manifest(UpdatePolicyTests.Package("1.0.0")))
        {
            var result = await Service(same.BaseUrl).CheckAsync(CancellationToken.None);
            Assert.Equal((ApplicationUpdateState.UpToDate, "1.0.0"), (result.State, result.LatestVersion));
            Assert.Null(result.Package);
        }
        // A newer version with a non-official download address fails manifest validation and
        // reports Unavailable.
        using (var mirror = Manifest(UpdatePolicyTests.Package("1.2.0", url: "https://mirror.example/downloads/PokerTilingManager-Windows.zip")))
            Assert.Equal(ApplicationUpdateState.Unavailable, (await Service(mirror.BaseUrl).CheckAsync(CancellationToken.None)).State);
        using (var broken = new LoopbackService(500, ""))
            Assert.Equal(ApplicationUpdateState.Unavailable, (await Service(broken.BaseUrl).CheckAsync(CancellationToken.None)).State);
        // With no address configured the check reports Unavailable without a request.
        Assert.Equal(ApplicationUpdateState.Unavailable, (await Service(null).CheckAsync(CancellationToken.None)).State);
    }

    [Fact]
    public async Task AnUnreachableServiceIsUnavailableButCancellationPropagates()
    {
        string unreachable;
        using (var closed = new LoopbackService(200, "")) unreachable = closed.BaseUrl;
        Assert.Equal(ApplicationUpdateState.Unavailable, (await Service(unreachable).CheckAsync(CancellationToken.None)).State);

        using var newer = Manifest(UpdatePolicyTests.Package("1.2.0"));
        // An already-cancelled token throws OperationCanceledException, unlike the connection
        // failure above, which was reported as Unavailable.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => Service(newer.BaseUrl).CheckAsync(new CancellationToken(true)));
    }

    [Fact]
    public async Task InstallRefusesAnOlderOrInvalidPackageBeforeDownloading()
    {
        var installer = new ApplicationUpdateInstaller();
        var progress = new Progress<int>();
        // 0.9.0 and 1.0.0 are not newer than the current version, and a size of 0 is invalid; each
        // is refused with InvalidDataException.
        await Assert.ThrowsAsync<InvalidDataException>(() => installer.PrepareAsync(UpdatePolicyTests.Package("0.9.0"), progress, CancellationToken.None));
        await Assert.ThrowsAsync<InvalidDataException>(() => installer.PrepareAsync(UpdatePolicyTests.Package("1.0.0"), progress, CancellationToken.None));
        await Assert.ThrowsAsync<InvalidDataException>(() => installer.PrepareAsync(UpdatePolicyTests.Package("2.0.0", bytes: 0), progress, CancellationToken.None));
    }
}
