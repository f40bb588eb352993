/*
 * Immutable settings record holding the current grid shape, priority and slots, auto-tile and
 * snap-to-grid flags, player lookup mode, and saved layouts with an active layout id.
 */
using System.Collections.Generic;

namespace PokerTilingManager.Models;

public sealed record TilingSettings(
    bool AutoTileEnabled = false,
    string MonitorDeviceName = "",
    int Rows = 2,
    int Columns = 2,
    List<int>? PriorityOrder = null,
    List<TilingSlot>? Slots = null,
    string ActiveLayoutId = "",
    List<TilingLayout>? Layouts = null,
    PlayerLookupMode PlayerLookupMode = PlayerLookupMode.CopyNames,
    bool SnapToGridEnabled = false,
    int GridSize = 20)
{
    public List<int> EffectivePriority => PriorityOrder ?? new();
    public List<TilingSlot> EffectiveSlots => Slots ?? new();
    /// <summary>
    /// As with the other Effective properties, a null list gives a new empty list on every read,
    /// never null.
    /// </summary>
    public List<TilingLayout> EffectiveLayouts => Layouts ?? new();
}
