/*
 * Holds tiling, layout and hotkey preferences as an immutable record whose list settings may be
 * null and are read through properties that substitute empty lists.
 */
using System.Collections.Generic;

namespace PokerTilingManager.Models
{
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
        int GridSize = 20,
        bool AutomaticLayoutsEnabled = false,
        List<AutomaticLayoutRule>? AutomaticLayoutRules = null,
        bool TableHotkeysEnabled = false,
        List<TableHotkeyBinding>? TableHotkeys = null)
    {
        /// <summary>
        /// When PriorityOrder is null, each read builds a new empty list, so anything added to it
        /// is lost; these three properties share that behavior.
        /// </summary>
        public List<int> EffectivePriority => PriorityOrder ?? [];
        public List<TilingSlot> EffectiveSlots => Slots ?? [];
        public List<TilingLayout> EffectiveLayouts => Layouts ?? [];
    }
}
