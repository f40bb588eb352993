/*
 * Tests layout normalisation, naming, undo history, snapping, arranging, duplicating, size limits,
 * presets and adjacent spaces.
 */
using PokerTilingManager.Models;
using PokerTilingManager.Services;
using Xunit;

namespace PokerTilingManager.Tests;

public class LayoutTests
{
    /// <summary>
    /// A 100×80 space on the default display unless stated otherwise.
    /// </summary>
    private static TilingSlot Slot(int number, int x, int y, int width = 100, int height = 80, string monitor = @"\\.\DISPLAY1") =>
        new(number, x, y, width, height, monitor);

    [Fact]
    public void NormalizeDropsBlankAndRepeatedIdsAndMakesNamesUnique()
    {
        var settings = new TilingSettings(ActiveLayoutId: "missing", Layouts:
        [
            new TilingLayout("a", "Evening", Rows: 9),
            new TilingLayout("A", "Other"),
            new TilingLayout(" ", "Blank id"),
            new TilingLayout("b", " evening "),
            new TilingLayout("c", "")
        ]);

        // Ids compare case-insensitively and blank ids are dropped. Names are trimmed and made
        // unique in the same case-insensitive way.
        var (activeId, layouts) = TilingLayoutProfiles.Normalize(settings);

        // The missing active id falls back to the first layout that was kept.
        Assert.Equal("a", activeId);
        // " evening " is trimmed, collides with "Evening" and so becomes "evening 2". The empty
        // name comes back as "Default layout".
        Assert.Equal(["Evening", "evening 2", "Default layout"], layouts.Select(l => l.Name));
        // Rows 9 comes back as 6.
        Assert.Equal(6, layouts[0].Rows);
    }

    [Fact]
    public void NormalizeSeedsTheDefaultLayoutFromLegacySettings()
    {
        // With no layouts, the top-level monitor and slots of older settings become a single
        // default layout.
        var (activeId, layouts) = TilingLayoutProfiles.Normalize(new TilingSettings(MonitorDeviceName: "M", Slots: [Slot(1, 0, 0)]));

        Assert.Equal(TilingLayoutProfiles.DefaultLayoutId, activeId);
        Assert.Single(Assert.Single(layouts).EffectiveSlots);
    }

    [Fact]
    public void NameValidationRejectsBlankLongAndTakenNamesButKeepsTheRenamedLayoutsOwn()
    {
        TilingLayout[] layouts = [new("a", "Evening"), new("b", "Morning")];

        Assert.False(TilingLayoutProfiles.TryValidateName("  ", layouts, "a", out _, out _));
        // 51 characters is over the limit, and 50 is the longest accepted name, which the
        // Duplicate test below depends on.
        Assert.False(TilingLayoutProfiles.TryValidateName(new string('x', 51), layouts, "a", out _, out _));
        // Names are compared case-insensitively against the other layouts.
        Assert.False(TilingLayoutProfiles.TryValidateName("MORNING", layouts, "a", out _, out string error));
        Assert.Equal("A layout with that name already exists.", error);
        // Renaming a layout to its own name is allowed, and the name is trimmed.
        Assert.True(TilingLayoutProfiles.TryValidateName(" EVENING ", layouts, "a", out string name, out _));
        Assert.Equal("EVENING", name);
        // Numbers 1 and 3 are taken (compared case-insensitively), so the lowest free number, 2,
        // is used.
        Assert.Equal("New layout 2", TilingLayoutProfiles.NextNewLayoutName([new("x", "new layout 1"), new("y", "New layout 3")]));
    }

    [Fact]
    public void UndoAndRedoHandBackCopiesAndANewEditClearsRedo()
    {
        var history = new LayoutEditHistory();
        var layouts = new List<TilingLayout> { new("a", "One", Slots: [Slot(1, 0, 0)]) };
        history.Reset(new LayoutSnapshot("a", layouts));
        Assert.False(history.CanUndo);

        layouts[0].EffectiveSlots.Add(Slot(2, 100, 0));
        history.Record(new LayoutSnapshot("a", layouts));
        // Undo hands back the state from before the second slot was added.
        var undone = history.Undo();

        Assert.NotNull(undone);
        Assert.Single(undone.Layouts[0].EffectiveSlots);
        // Changing the returned snapshot must not reach the history, so redo still shows two
        // slots.
        undone.Layouts[0].EffectiveSlots.Add(Slot(9, 0, 0));
        Assert.Equal(2, history.Redo()!.Layouts[0].EffectiveSlots.Count);
        Assert.Single(history.Undo()!.Layouts[0].EffectiveSlots);

        // Recording a new edit after an undo discards the redo branch.
        history.Record(new LayoutSnapshot("a", [new("a", "Changed")]));
        Assert.False(history.CanRedo);
        Assert.Null(history.Redo());
    }

    [Fact]
    public void SnapRoundsToTheStepWithinItsBounds()
    {
        // 31 rounds to the nearest multiple of 20, which is 40. 29 rounds to 20.
        Assert.Equal(40, LayoutEditing.Snap(31, 20, 0, 100));
        Assert.Equal(20, LayoutEditing.Snap(29, 20, 0, 100));
        // 99 rounds to 100 and is then clamped to the maximum of 95.
        Assert.Equal(95, LayoutEditing.Snap(99, 20, 0, 95));
        // 5 rounds to 0 and is then clamped to the minimum of 1.
        Assert.Equal(1, LayoutEditing.Snap(5, 20, 1, 50));
    }

    [Fact]
    public void ArrangeLaysSectionsOutFromTheFirstAndKeepsSizes()
    {
        TilingSlot[] slots = [Slot(1, 10, 20, 100, 80), Slot(2, 500, 500, 120, 60), Slot(3, 0, 0, 100, 90)];

        // Horizontal: each space starts where the previous one ends, so 10+100=110 and
        // 110+120=230, all on the first space's y.
        Assert.True(LayoutEditing.TryArrange(slots, SectionArrangement.Horizontal, out var row, out _));
        Assert.Equal([(10, 20), (110, 20), (230, 20)], row.Select(s => (s.X, s.Y)));
        // Vertical: 20+80=100, then 100+60=160, all on the first space's x.
        Assert.True(LayoutEditing.TryArrange(slots, SectionArrangement.Vertical, out var column, out _));
        Assert.Equal([(10, 20), (10, 100), (10, 160)], column.Select(s => (s.X, s.Y)));
        // Grid with three spaces: two per row, with the third wrapping to y 20+80=100. Sizes stay
        // as they were.
        Assert.True(LayoutEditing.TryArrange(slots, SectionArrangement.Grid, out var grid, out _));
        Assert.Equal([(10, 20), (110, 20), (10, 100)], grid.Select(s => (s.X, s.Y)));
        Assert.Equal(120, grid[1].Width);
    }

    [Fact]
    public void ArrangeRefusesOneSectionOrSectionsOnDifferentScreens()
    {
        Assert.False(LayoutEditing.TryArrange([Slot(1, 0, 0)], SectionArrangement.Grid, out _, out string single));
        Assert.NotEmpty(single);
        Assert.False(LayoutEditing.TryArrange([Slot(1, 0, 0), Slot(2, 0, 0, monitor: "other")], SectionArrangement.Grid, out var arranged, out string screens));
        // The two refusals give different messages.
        Assert.NotEqual(single, screens);
        Assert.Empty(arranged);
    }

    [Fact]
    public void DuplicateGetsANewIdAndAUniqueNameWithinTheLimit()
    {
        var longName = new string('n', 50);
        List<TilingLayout> layouts = [new("a", longName, Slots: [Slot(1, 0, 0)]), new("b", new string('n', 45) + " copy")];

        var copy = LayoutEditing.Duplicate(layouts[0], layouts);

        Assert.NotEqual("a", copy.Id);
        // The 50-character name plus " copy" is too long. 45 n's plus " copy" is already taken, so
        // the name becomes 43 n's plus " copy 2", exactly 50 characters.
        Assert.Equal(new string('n', 43) + " copy 2", copy.Name);
        Assert.True(TilingLayoutProfiles.TryValidateName(copy.Name, layouts, copy.Id, out _, out _));
        // Clearing the copy's slots leaves the source's slots intact, so the slots are copied, not
        // shared.
        copy.EffectiveSlots.Clear();
        Assert.Single(layouts[0].EffectiveSlots);
    }

    [Fact]
    public void ChangesMonitorSeesAnotherNameOrAnotherMonitorOnTheSameName()
    {
        var slot = Slot(1, 0, 0) with { MonitorIdentity = "ID-1" };

        Assert.False(LayoutEditing.ChangesMonitor(slot, @"\\.\DISPLAY1", "ID-1"));
        // An empty target identity is not treated as a change.
        Assert.False(LayoutEditing.ChangesMonitor(slot, @"\\.\DISPLAY1", ""));
        Assert.True(LayoutEditing.ChangesMonitor(slot, @"\\.\DISPLAY2", "ID-1"));
        // The same device name with another identity counts as a change.
        Assert.True(LayoutEditing.ChangesMonitor(slot, @"\\.\DISPLAY1", "ID-2"));
    }

    [Fact]
    public void TableSizesAreConstrainedIndependently()
    {
        // Width 1200 is capped at 800 and height -5 is raised to 1, each on its own.
        Assert.Equal(new TablePixelSize(800, 1), TableSizeLimits.Constrain(1200, -5, 800, 600));
        Assert.Equal(new TablePixelSize(640, 600), TableSizeLimits.Constrain(640, 900, 800, 600));
    }

    [Fact]
    public void PresetsFillEachScreenAndRefuseMoreThanThirtySixSpaces()
    {
        Assert.True(LayoutPresets.TryCreate([new("S1", "I1", 1920, 1080), new("S2", "", 800, 600)], LayoutPresets.Options[0], out var slots, out _));
        // The first preset splits the 1920×1080 screen into two halves and gives the 800×600
        // screen one full-size space. Numbering continues across screens.
        Assert.Equal(3, slots.Count);
        Assert.Equal([(0, 0, 960, 1080), (960, 0, 960, 1080)], slots.Take(2).Select(s => (s.X, s.Y, s.Width, s.Height)));
        Assert.Equal(("S2", 800, 600), (slots[2].MonitorDeviceName, slots[2].Width, slots[2].Height));
        Assert.Equal([1, 2, 3], slots.Select(s => s.Slot));

        // The third preset would need more than 36 spaces on this very large screen, so nothing is
        // created.
        Assert.False(LayoutPresets.TryCreate([new("S", "", 7680, 4320)], LayoutPresets.Options[2], out var none, out string error));
        Assert.Empty(none);
        Assert.Contains("36", error);
        // Without any screens, no preset is created.
        Assert.False(LayoutPresets.TryCreate([], LayoutPresets.Options[0], out _, out _));
    }

    [Fact]
    public void ThePresetsDialogsIndexNamesTheListedPreset()
    {
        // Casting the index yields the very instance held in the options list.
        var balanced = (LayoutPreset)1;
        Assert.Same(LayoutPresets.Options[1], balanced);
        Assert.Equal("Balanced preset", balanced.DefaultName);
        Assert.Equal(new TablePixelSize(800, 600), LayoutPresets.Metrics(balanced));
    }

    [Fact]
    public void AdjacentSpacesCopyTheSourceOnlyWhereTheyFit()
    {
        var source = Slot(1, 100, 0, 400, 300);

        Assert.True(LayoutPresets.TryAdjacent(source, AdjacentSide.Right, 2, 1000, 600, out var right, out _));
        // To the right of (100,0,400,300) the new space starts at x 500 and ends at 900, inside
        // the 1000 width.
        Assert.Equal((2, 500, 0, 400, 300), (right.Slot, right.X, right.Y, right.Width, right.Height));
        Assert.True(LayoutPresets.TryAdjacent(source, AdjacentSide.Below, 2, 1000, 600, out var below, out _));
        // Below, the new space starts at y 300 and ends exactly at the 600 height.
        Assert.Equal((100, 300), (below.X, below.Y));
        // To the left it would start at -300, so the call fails and the source itself comes back.
        Assert.False(LayoutPresets.TryAdjacent(source, AdjacentSide.Left, 2, 1000, 600, out var unchanged, out _));
        Assert.Same(source, unchanged);
        // Space number 37 is beyond the limit of 36.
        Assert.False(LayoutPresets.TryAdjacent(source, AdjacentSide.Below, 37, 1000, 600, out _, out string full));
        Assert.Contains("36", full);
    }
}
