/*
 * Immutable description of one named tiling grid, which defaults to two rows by two columns.
 */
using System.Collections.Generic;

namespace PokerTilingManager.Models;

public sealed record TilingLayout(
    string Id,
    string Name,
    string MonitorDeviceName = "",
    int Rows = 2,
    int Columns = 2,
    List<int>? PriorityOrder = null,
    List<TilingSlot>? Slots = null,
    string MonitorIdentity = "")
{
    /// <summary>
    /// A null list yields a fresh, unstored empty list on each read, so changes made to it are
    /// lost.
    /// </summary>
    public List<int> EffectivePriority => PriorityOrder ?? new();
    public List<TilingSlot> EffectiveSlots => Slots ?? new();
}
