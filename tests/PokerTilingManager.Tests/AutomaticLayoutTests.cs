/*
 * Tests AutomaticLayoutSelector: rules are checked against layout sizes and for overlap, and a
 * layout change is suggested only after a hold time.
 */
using PokerTilingManager.Models;
using PokerTilingManager.Services;
using Xunit;

namespace PokerTilingManager.Tests;

public class AutomaticLayoutTests
{
    private static readonly TilingLayout[] Layouts =
    [
        new("small", "Small", Slots: [.. Enumerable.Range(1, 4).Select(n => new TilingSlot(n, 0, 0, 10, 10, "M"))]),
        new("large", "Large", Slots: [.. Enumerable.Range(1, 8).Select(n => new TilingSlot(n, 0, 0, 10, 10, "M"))])
    ];

    [Fact]
    public void RulesNeedEnoughSpacesAndRangesThatDoNotOverlap()
    {
        Assert.True(AutomaticLayoutSelector.Validate([new(1, 4, "small"), new(5, 8, "large")], Layouts, out _));
        // The small layout has only four spaces, so a range reaching 5 tables is refused.
        Assert.False(AutomaticLayoutSelector.Validate([new(1, 5, "small")], Layouts, out _));
        Assert.False(AutomaticLayoutSelector.Validate([new(1, 4, "missing")], Layouts, out _));
        // The ranges 1–4 and 4–8 both contain the count 4.
        Assert.False(AutomaticLayoutSelector.Validate([new(1, 4, "small"), new(4, 8, "large")], Layouts, out string error));
        Assert.Equal("Table-count ranges must not overlap.", error);
    }

    [Fact]
    public void ALayoutIsChosenOnlyAfterTheSameCountHoldsThreeSeconds()
    {
        AutomaticLayoutRule[] rules = [new(1, 4, "small"), new(5, 8, "large")];
        var selector = new AutomaticLayoutSelector();

        Assert.Null(selector.Observe(5, "small", rules, 0, false));
        Assert.Null(selector.Observe(6, "small", rules, 1000, false));
        // The count changed to 6 at 1000, so the three-second hold ends at 4000, not at 3000.
        Assert.Null(selector.Observe(6, "small", rules, 3999, false));
        Assert.Equal("large", selector.Observe(6, "small", rules, 4000, false));
        // Once a suggestion has been handed out, it is not repeated.
        Assert.Null(selector.Observe(6, "small", rules, 5000, false));

        Assert.Null(selector.Observe(6, "small", rules, 6000, false));
        Assert.Null(selector.Observe(6, "small", rules, 7000, true));
        Assert.Null(selector.Observe(6, "small", rules, 9000, false));
        // Three tables map to "small", which is already the current layout, so nothing is
        // suggested.
        Assert.Null(selector.Observe(3, "small", rules, 20000, false));
    }
}
