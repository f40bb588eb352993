using PokerTilingManager.Models;

namespace PokerTilingManager.Services;

/// <summary>
/// The active layout id and every layout at one moment of editing.
/// </summary>
public sealed record LayoutSnapshot(string ActiveId, List<TilingLayout> Layouts)
{
    /// <summary>
    /// Copies the layout list and each layout's priority and slot lists, so edits to the copy never
    /// reach this snapshot.
    /// </summary>
    public LayoutSnapshot Copy() => new(ActiveId, Layouts
        .Select(layout => layout with { PriorityOrder = [.. layout.EffectivePriority], Slots = [.. layout.EffectiveSlots] })
        .ToList());
}

/// <summary>
/// Undo and redo of whole-layout snapshots. Every snapshot handed out is a copy.
/// </summary>
public sealed class LayoutEditHistory
{
    private readonly Stack<LayoutSnapshot> _undo = new();
    private readonly Stack<LayoutSnapshot> _redo = new();
    private LayoutSnapshot? _current;

    public bool CanUndo => _undo.Count > 0;
    public bool CanRedo => _redo.Count > 0;

    /// <summary>Forgets all history; the given state is where undo stops.</summary>
    public void Reset(LayoutSnapshot current)
    {
        _undo.Clear();
        _redo.Clear();
        _current = current.Copy();
    }

    /// <summary>Records a new state after an edit; the previous state becomes undoable and redo is cleared.</summary>
    public void Record(LayoutSnapshot snapshot)
    {
        if (_current is not null) _undo.Push(_current);
        _redo.Clear();
        _current = snapshot.Copy();
    }

    public LayoutSnapshot? Undo() => Step(_undo, _redo);

    public LayoutSnapshot? Redo() => Step(_redo, _undo);

    private LayoutSnapshot? Step(Stack<LayoutSnapshot> from, Stack<LayoutSnapshot> to)
    {
        if (from.Count == 0 || _current is null) return null;
        to.Push(_current);
        _current = from.Pop();
        return _current.Copy();
    }
}

public static class LayoutEditing
{
    /// <summary>
    /// A copy of the layout with a new id and a name that no other layout has, within the
    /// 50-character limit: "Evening copy", then "Evening copy 2" and so on.
    /// </summary>
    public static TilingLayout Duplicate(TilingLayout layout, IReadOnlyList<TilingLayout> layouts)
    {
        string id = Guid.NewGuid().ToString("N");
        for (int number = 1; ; number++)
        {
            string suffix = number == 1 ? " copy" : $" copy {number}";
            string baseName = layout.Name[..Math.Min(layout.Name.Length, TilingLayoutProfiles.MaximumNameLength - suffix.Length)].TrimEnd();
            if (TilingLayoutProfiles.TryValidateName(baseName + suffix, layouts, id, out string name, out _))
            {
                return layout with
                {
                    Id = id,
                    Name = name,
                    PriorityOrder = [.. layout.EffectivePriority],
                    Slots = [.. layout.EffectiveSlots]
                };
            }
        }
    }

    /// <summary>
    /// True when the slot would move to another screen: another device name, or the same name now
    /// held by a monitor with another identity.
    /// </summary>
    public static bool ChangesMonitor(TilingSlot slot, string targetName, string targetIdentity) =>
        !string.Equals(slot.MonitorDeviceName, targetName, StringComparison.OrdinalIgnoreCase) ||
        (slot.MonitorIdentity.Length > 0 && targetIdentity.Length > 0 &&
         !string.Equals(slot.MonitorIdentity, targetIdentity, StringComparison.OrdinalIgnoreCase));

    /// <summary>Rounds to the nearest multiple of step, then keeps the result within min..max.</summary>
    public static int Snap(int value, int step, int min, int max)
    {
        int snapped = step > 1 ? (int)Math.Round(value / (double)step, MidpointRounding.AwayFromZero) * step : value;
        return Math.Max(min, Math.Min(snapped, max));
    }

    /// <summary>
    /// Places the sections side by side, stacked or in a near-square grid, starting at the first
    /// section's position, each keeping its size.
    /// </summary>
    public static bool TryArrange(IReadOnlyList<TilingSlot> slots, SectionArrangement arrangement,
        out List<TilingSlot> arranged, out string error)
    {
        arranged = [];
        if (slots.Count < 2)
        {
            error = "Select two or more sections to arrange.";
            return false;
        }
        if (slots.Any(s => !string.Equals(s.MonitorDeviceName, slots[0].MonitorDeviceName, StringComparison.OrdinalIgnoreCase)))
        {
            error = "Select sections on the same screen to arrange them.";
            return false;
        }

        int columns = arrangement switch
        {
            SectionArrangement.Horizontal => slots.Count,
            SectionArrangement.Vertical => 1,
            _ => (int)Math.Ceiling(Math.Sqrt(slots.Count))
        };
        int x = slots[0].X, y = slots[0].Y, rowHeight = 0;
        for (int index = 0; index < slots.Count; index++)
        {
            if (index > 0 && index % columns == 0)
            {
                x = slots[0].X;
                y += rowHeight;
                rowHeight = 0;
            }
            arranged.Add(slots[index] with { X = x, Y = y });
            x += slots[index].Width;
            rowHeight = Math.Max(rowHeight, slots[index].Height);
        }
        error = "";
        return true;
    }
}
