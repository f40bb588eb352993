/*
 * Tests UpdatePackagePolicy. A manifest is valid only with the official HTTPS address, a
 * three-part version, a size within the limit and a hex SHA-256. A downloaded archive must match
 * both its stated size and its hash. Extraction refuses the whole archive on any bad entry.
 * IsWithin needs a real path separator after the root.
 */
using System.IO.Compression;
using PokerTilingManager.Updates;
using Xunit;

namespace PokerTilingManager.Tests;

public sealed class UpdatePolicyTests : IDisposable
{
    /// <summary>
    /// Scheme, host, port and path must all match this address for ValidManifest to pass.
    /// </summary>
    internal const string OfficialUrl = "https://releases.example/downloads/PokerTilingManager-Windows.zip";
    private readonly string _folder = Directory.CreateTempSubdirectory("ptm-update-").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    /// <summary>
    /// The default hash is 64 hex characters that match no real file; the default size is 10 bytes.
    /// </summary>
    internal static VerifiedUpdatePackage Package(string version = "1.2.0", string url = OfficialUrl, long bytes = 10) =>
        new(version, url, new string('a', 64), bytes);

    [Fact]
    public void OnlyTheOfficialAddressAndAPlainVersionMakeAValidManifest()
    {
        Assert.True(UpdatePackagePolicy.ValidManifest(Package()));
        // Each case changes one thing: the port, the scheme, the host, a two-part version, a size
        // one over MaxDownloadBytes, or 'g', which is not a hex digit.
        Assert.False(UpdatePackagePolicy.ValidManifest(Package(url: "https://releases.example:8443/downloads/PokerTilingManager-Windows.zip")));
        Assert.False(UpdatePackagePolicy.ValidManifest(Package(url: "http://releases.example/downloads/PokerTilingManager-Windows.zip")));
        Assert.False(UpdatePackagePolicy.ValidManifest(Package(url: "https://mirror.example/downloads/PokerTilingManager-Windows.zip")));
        Assert.False(UpdatePackagePolicy.ValidManifest(Package(version: "1.2")));
        Assert.False(UpdatePackagePolicy.ValidManifest(Package(bytes: UpdatePackagePolicy.MaxDownloadBytes + 1)));
        Assert.False(UpdatePackagePolicy.ValidManifest(Package() with { Sha256 = new string('g', 64) }));
    }

    [Fact]
    public async Task AnArchiveIsCheckedBySizeAndHash()
    {
        string archive = Path.Combine(_folder, "package.zip");
        // Ten bytes, the same as the default package size.
        await File.WriteAllTextAsync(archive, "0123456789");
        string hash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(archive)));

        await UpdatePackagePolicy.VerifyArchiveAsync(archive, Package() with { Sha256 = hash });
        // The default hash fails; the right hash with size 11 also fails, so both size and hash
        // are checked.
        await Assert.ThrowsAsync<InvalidDataException>(() => UpdatePackagePolicy.VerifyArchiveAsync(archive, Package()));
        await Assert.ThrowsAsync<InvalidDataException>(() => UpdatePackagePolicy.VerifyArchiveAsync(archive, Package(bytes: 11) with { Sha256 = hash }));
    }

    [Theory]
    [InlineData("../escape.txt")]
    [InlineData("sub/settings.json")]
    [InlineData("ReviewData/notes.txt")]
    public void UnsafeOrPrivateEntriesRefuseTheWholeArchive(string entry)
    {
        string archive = Path.Combine(_folder, "package.zip");
        // Each archive holds the four application files plus one bad entry: one that climbs out
        // with "..", one in a subfolder, or one under ReviewData.
        using (var zip = ZipFile.Open(archive, ZipArchiveMode.Create))
        {
            foreach (var name in new[] { "PokerTilingManager.exe", "PokerTilingManager.dll", "PokerTilingManager.runtimeconfig.json", "PokerTilingManager.deps.json", entry })
                using (var writer = new StreamWriter(zip.CreateEntry(name).Open())) writer.Write("x");
        }

        string destination = Path.Combine(_folder, "out");
        Assert.Throws<InvalidDataException>(() => UpdatePackagePolicy.ExtractVerifiedArchive(archive, destination, "1.2.0"));
        // After the refusal the destination does not exist, so no partial extraction is left
        // behind.
        Assert.False(Directory.Exists(destination));
    }

    [Fact]
    public void WithinNeedsASeparatorAfterTheRoot()
    {
        // A child path is within the root. The sibling "Updates2" shares the prefix but has no
        // separator after the root, so it is not within. The root itself is not within.
        Assert.True(UpdatePackagePolicy.IsWithin(Path.Combine(_folder, "Updates", "a", "install.json"), Path.Combine(_folder, "Updates")));
        Assert.False(UpdatePackagePolicy.IsWithin(Path.Combine(_folder, "Updates2", "install.json"), Path.Combine(_folder, "Updates")));
        Assert.False(UpdatePackagePolicy.IsWithin(Path.Combine(_folder, "Updates"), Path.Combine(_folder, "Updates")));
    }
}
