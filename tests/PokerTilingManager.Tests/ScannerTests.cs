/*
 * Covers PokerTableScanner's static helpers. It checks the detection reason built from window
 * title, process name and window class, and the placement sentence built from eligibility and
 * assignment. It also checks that the compatibility report leaves out the window title and handle.
 */
using PokerTilingManager.Models;
using PokerTilingManager.Services;
using Xunit;

namespace PokerTilingManager.Tests;

public class ScannerTests
{
    [Fact]
    public void PlayingTablesAreToldFromLobbiesAndUtilityWindows()
    {
        // Titles with stakes or table numbers are recognised when they come with a known process
        // and window class pair.
        Assert.Contains("Recognised playing table", PokerTableScanner.DetectionReason("PLO Example - $0.10/$0.20", "GGnet", "ApolloRuntimeContentWindow"));
        Assert.Contains("Recognised playing table", PokerTableScanner.DetectionReason("Sunday Million 12 | NL Hold'em | $1/$2 v.1.2.3", "PokerStars", "PokerStarsTableFrameClass"));
        Assert.Contains("Recognised playing table", PokerTableScanner.DetectionReason("Tournament 4512 Table 7", "PartyPoker", "Qt5QWindowIcon"));
        // "Lobby" or "Cashier" in the title marks the window as a lobby, even when the title has a
        // stake pattern and the class matches.
        Assert.Contains("Lobby", PokerTableScanner.DetectionReason("GG Poker Lobby", "GGnet", "ApolloRuntimeContentWindow"));
        Assert.Contains("Lobby", PokerTableScanner.DetectionReason("Cashier - $10/$20", "PokerStars", "PokerStarsTableFrameClass"));
        // A known client and class with no table pattern in the title is not recognised as a
        // table.
        Assert.Contains("not recognised as a playing table", PokerTableScanner.DetectionReason("My tables", "PokerStars", "PokerStarsTableFrameClass"));
        // An unknown process name gives "not verified", even with a table-like title.
        Assert.Contains("not verified", PokerTableScanner.DetectionReason("PLO Example - $0.10/$0.20", "SkyPoker", "Qt5QWindowIcon"));
    }

    [Fact]
    public void RegionalAliasesNeedTheClientsWindowStructure()
    {
        // A regional process alias is accepted only with that client's usual window class; any
        // other class gives "structure does not match".
        Assert.Contains("structure does not match", PokerTableScanner.DetectionReason("PLO Example - $0.10/$0.20", "GGPoker-DE", "Chrome_WidgetWin_1"));
        Assert.Contains("Recognised playing table", PokerTableScanner.DetectionReason("PLO Example - $0.10/$0.20", "GGPoker-DE", "ApolloRuntimeContentWindow"));
        Assert.Contains("Recognised playing table", PokerTableScanner.DetectionReason("PLO Example - $0.10/$0.20", "PartyDenmark", "Qt5QWindowIcon"));
    }

    [Fact]
    public void PlacementDetailFollowsEligibilityAndAssignment()
    {
        // When the second flag is false the text is always "Not eligible", whatever the
        // assignment. When the assignment's first value is false the window is not placed yet.
        // When both of its values are true it is pinned. With the first flag set and the second
        // value false it is assigned with a preview-only note.
        Assert.Equal("Not eligible for automatic placement.", PokerTableScanner.BuildPlacementDetail(false, false, new(true, true, 2)));
        Assert.Contains("Not placed yet", PokerTableScanner.BuildPlacementDetail(false, true, new(false, false, 0)));
        Assert.Equal("Pinned to space 2.", PokerTableScanner.BuildPlacementDetail(false, true, new(true, true, 2)));
        Assert.Contains("Assigned to space 5 (preview only", PokerTableScanner.BuildPlacementDetail(true, true, new(true, false, 5)));
    }

    [Fact]
    public void CompatibilityReportLeavesOutTitleAndHandle()
    {
        // The title holds a player name and the handle is 4242; neither may appear in the report.
        var window = new PokerTableScanner.DetectionWindow(4242, "Hero123 - $0.10/$0.20", "PokerStars", "PokerStarsTableFrameClass", PokerSite.PokerStars, true, false, "Recognised playing table.")
        {
            IdentityDetail = "PokerStars | Canonical process alias"
        };

        var report = PokerTableScanner.BuildCompatibilityReport(window, "7.46.1", new("7.46.1", "PokerStars.exe", "PokerStars", "Rational", "TSG"));

        Assert.DoesNotContain("Hero123", report);
        Assert.DoesNotContain("4242", report);
        Assert.Contains("PokerStarsTableFrameClass", report);
        Assert.Contains("Client version: 7.46.1", report);
        Assert.Contains("Signed by: TSG", report);
        // A negative handle makes ReadDiagnosticExecutable return null.
        Assert.Null(PokerTableScanner.ReadDiagnosticExecutable(window with { Handle = -1 }));
    }
}
