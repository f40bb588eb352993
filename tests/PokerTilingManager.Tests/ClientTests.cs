/*
 * Tests capturing open tables as screen-relative spaces, and resolving a client identity from
 * process names and from executable metadata.
 */
using System.Drawing;
using PokerTilingManager.Models;
using PokerTilingManager.Services;
using Xunit;

namespace PokerTilingManager.Tests;

public class ClientTests
{
    /// <summary>
    /// An 800×600 table with handle 1 at the given screen position.
    /// </summary>
    private static CapturedTable Captured(int x, int y, int width = 800, int height = 600, PokerSite site = PokerSite.PokerStars) =>
        new(new PokerTable(site, 1, "Table", "PokerStars"), new Rectangle(x, y, width, height));

    /// <summary>
    /// Two 1920×1040 screens side by side, the second starting at x 1920.
    /// </summary>
    private static readonly CaptureScreen[] Screens =
    [
        new("S1", "ID-1", new Rectangle(0, 0, 1920, 1040)),
        new("S2", "ID-2", new Rectangle(1920, 0, 1920, 1040))
    ];

    [Fact]
    public void CaptureStoresEachTableAsAnOffsetOnItsScreen()
    {
        // x 1930 lies on the second screen, so that table is stored there at offset 10. Slots are
        // numbered in input order.
        Assert.True(OpenTableLayout.TryCreate([Captured(10, 20), Captured(1930, 40)], Screens, out var slots, out _));

        Assert.Equal([(1, 10, 20, "S1", "ID-1"), (2, 10, 40, "S2", "ID-2")], slots.Select(s => (s.Slot, s.X, s.Y, s.MonitorDeviceName, s.MonitorIdentity)));
        Assert.Equal(800, slots[1].Width);
    }

    [Fact]
    public void CaptureIsRefusedWholeForNoTablesOrATableAcrossScreens()
    {
        Assert.False(OpenTableLayout.TryCreate([], Screens, out _, out string none));
        Assert.Contains("between 1 and 36", none);
        // At x 1500, the 800-wide table reaches 2300 and crosses into the second screen. The whole
        // capture is refused and no slots come back.
        Assert.False(OpenTableLayout.TryCreate([Captured(10, 20), Captured(1500, 0)], Screens, out var slots, out string error));
        Assert.Empty(slots);
        Assert.Contains("Nothing was saved", error);
        // Tables of an unknown site cannot be captured.
        Assert.False(OpenTableLayout.TryCreate([Captured(10, 20, site: PokerSite.Unknown)], Screens, out _, out _));
    }

    [Fact]
    public void ProcessNamesMatchCanonicalAndRegionalAliasesButNotHelpers()
    {
        var canonical = PokerClientProfiles.MatchProcess("PokerStars.exe");
        // The ".exe" suffix is ignored, and the canonical name needs no structural signature.
        Assert.Equal((PokerSite.PokerStars, "", false), (canonical!.Site, canonical.Region, canonical.RequiresStructuralSignature));
        var listed = PokerClientProfiles.MatchProcess("PokerStarsUK");
        Assert.Equal(("UK", "Canonical process alias"), (listed!.Region, listed.Method));
        var regional = PokerClientProfiles.MatchProcess("PokerStars-DE");
        // A dash-suffixed regional name is accepted, but it then needs the window class check.
        Assert.Equal(("DE", true), (regional!.Region, regional.RequiresStructuralSignature));
        // Updater helpers and unlisted suffix forms are not treated as clients.
        Assert.Null(PokerClientProfiles.MatchProcess("PokerStarsUpdate"));
        Assert.Null(PokerClientProfiles.MatchProcess("PokerStars_ONT"));
        Assert.Null(PokerClientProfiles.MatchProcess("Poker Stärs"));
        Assert.True(PokerClientProfiles.IsCandidateProcess("Natural8-CA"));
        Assert.False(PokerClientProfiles.IsCandidateProcess("PokerTilingManager"));
    }

    [Fact]
    public void MetadataIdentityNeedsTheVerifiedPublisherAndAgreesWithTheProcessName()
    {
        // The region comes from the metadata, and the identity still needs the structural
        // signature.
        var stars = PokerClientProfiles.ResolveMetadata("PokerStarsDE", "PokerStars.exe", "PokerStars DE", "Rational Intellectual Holdings Ltd.", "TSG Interactive Services Limited");
        Assert.Equal((PokerSite.PokerStars, "DE", "Verified publisher and client metadata", true), (stars!.Site, stars.Region, stars.Method, stars.RequiresStructuralSignature));

        // Without a verified publisher there is no identity.
        Assert.Null(PokerClientProfiles.ResolveMetadata("PokerStars", "PokerStars.exe", "PokerStars", "Rational Intellectual Holdings Ltd", ""));
        // The product name's region disagrees with the region in the process name.
        Assert.Null(PokerClientProfiles.ResolveMetadata("PokerStarsUK", "PokerStars.exe", "PokerStars EU", "Rational Intellectual Holdings Ltd", "TSG Interactive Services Limited"));
        // The process name belongs to another brand than the metadata.
        Assert.Null(PokerClientProfiles.ResolveMetadata("bet365", "PokerStars.exe", "PokerStars", "Rational Intellectual Holdings Ltd", "TSG Interactive Services Limited"));

        // A skin is accepted only when the window is a structural candidate.
        var skin = PokerClientProfiles.ResolveMetadata("bet365", "", "Playtech Poker", "Playtech", "Playtech Software Limited", structuralCandidate: true);
        Assert.Equal((PokerSite.IPoker, "iPoker"), (skin!.Site, skin.Brand));
    }
}
