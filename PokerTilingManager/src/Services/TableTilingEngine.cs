using System.Runtime.InteropServices;
using PokerTilingManager.Models;
using Forms = System.Windows.Forms;

namespace PokerTilingManager.Services;

/// <summary>
/// Keeps the recognised tables in the spaces of the active layout. Each new table takes the first
/// free space in priority order whose screen is connected and holds it; pinned tables keep their
/// space. In design review tables are assigned but no real window is moved.
/// </summary>
internal sealed class TableTilingEngine(Func<IReadOnlyList<PokerTable>> scan, bool designReview)
{
    private readonly Dictionary<nint, int> _assignments = [];
    private readonly Dictionary<nint, int> _pins = [];
    private List<TilingSlot> _slots = [];
    private List<int> _priority = [];
    private string _layoutId = "";
    private bool _enabled;

    public event EventHandler? TablesChanged;

    public IReadOnlyList<PokerTable> CurrentTables { get; private set; } = [];

    public bool IsEnabled => _enabled;

    /// <summary>Why a table waits for a space; null when every table is placed or tiling is off.</summary>
    public string? PlacementWarning { get; private set; }

    public int PinCount => _pins.Count;

    /// <summary>
    /// A new layout releases every assignment and pin; the same layout keeps the spaces that still
    /// exist, followed by SpaceId to their new numbers when spaces were renumbered.
    /// </summary>
    public void Configure(string monitor, IEnumerable<TilingSlot> slots, IEnumerable<int> priority, string layoutId)
    {
        var previous = _slots;
        _slots = AssignMonitorToLegacySlots(slots, monitor);
        _priority = priority.ToList();
        if (layoutId != _layoutId)
        {
            _layoutId = layoutId;
            _assignments.Clear();
            _pins.Clear();
            return;
        }
        foreach (var held in new[] { _assignments, _pins })
            foreach (var (handle, number) in held.ToArray())
            {
                var spaceId = previous.FirstOrDefault(slot => slot.Slot == number)?.SpaceId;
                var space = spaceId is null ? FindSlot(number) : _slots.FirstOrDefault(slot => slot.SpaceId == spaceId);
                if (space is null) held.Remove(handle);
                else held[handle] = space.Slot;
            }
    }

    /// <summary>Pausing releases the assignments; pins are kept for the next start.</summary>
    public void SetEnabled(bool enabled)
    {
        _enabled = enabled;
        _assignments.Clear();
        if (!enabled) PlacementWarning = null;
    }

    public void Tick()
    {
        RefreshTables();
        if (_enabled) Place();
    }

    /// <summary>Scans again; closed tables free their spaces and pins.</summary>
    public void RefreshTables()
    {
        var previous = CurrentTables;
        CurrentTables = scan();
        var open = CurrentTables.Select(table => table.WindowHandle).ToHashSet();
        foreach (var gone in _assignments.Keys.Where(handle => !open.Contains(handle)).ToArray()) _assignments.Remove(gone);
        foreach (var gone in _pins.Keys.Where(handle => !open.Contains(handle)).ToArray()) _pins.Remove(gone);
        if (!open.SetEquals(previous.Select(table => table.WindowHandle))) TablesChanged?.Invoke(this, EventArgs.Empty);
    }

    public bool IsPinned(nint handle) => _pins.ContainsKey(handle);

    public int? AssignedSlot(nint handle) => _assignments.TryGetValue(handle, out var slot) ? slot : null;

    public PokerTableScanner.PlacementSnapshot InspectPlacement(nint handle) =>
        new(_assignments.TryGetValue(handle, out var slot), _pins.ContainsKey(handle), slot);

    public void ClearPins() => _pins.Clear();

    /// <summary>Pins an assigned table to the space (its unpinned occupant moves on), or unpins it there.</summary>
    public bool TogglePin(nint handle, int slot)
    {
        if (!_enabled) return false;
        if (_pins.TryGetValue(handle, out var pinned) && pinned == slot) return _pins.Remove(handle);
        if (!_assignments.ContainsKey(handle) || !IsPlaceable(slot) || _pins.Any(pin => pin.Key != handle && pin.Value == slot)) return false;
        foreach (var occupant in _assignments.Where(pair => pair.Key != handle && pair.Value == slot).Select(pair => pair.Key).ToArray()) _assignments.Remove(occupant);
        _assignments[handle] = slot;
        _pins[handle] = slot;
        Place();
        return true;
    }

    /// <summary>Moves an unpinned table into a free space.</summary>
    public bool TryMoveToSlot(nint handle, int slot)
    {
        if (!_enabled || _pins.ContainsKey(handle) || !CurrentTables.Any(table => table.WindowHandle == handle) || !IsPlaceable(slot)) return false;
        if (_assignments.Any(pair => pair.Key != handle && pair.Value == slot) || _pins.Values.Contains(slot)) return false;
        _assignments[handle] = slot;
        Place();
        return true;
    }

    /// <summary>The space must lie wholly inside the screen's working area and be at least 1 × 1.</summary>
    public static bool CanPlaceSlot(TilingSlot slot, Forms.Screen? screen) =>
        screen is not null && slot.Width >= 1 && slot.Height >= 1 && slot.X >= 0 && slot.Y >= 0
        && (long)slot.X + slot.Width <= screen.WorkingArea.Width && (long)slot.Y + slot.Height <= screen.WorkingArea.Height;

    /// <summary>Spaces saved before screens were stored get the given screen.</summary>
    public static List<TilingSlot> AssignMonitorToLegacySlots(IEnumerable<TilingSlot> slots, string monitor) =>
        slots.Select(slot => string.IsNullOrWhiteSpace(slot.MonitorDeviceName) ? slot with { MonitorDeviceName = monitor } : slot).ToList();

    private TilingSlot? FindSlot(int number) => _slots.FirstOrDefault(slot => slot.Slot == number);

    private bool IsPlaceable(int number) => FindSlot(number) is { } slot && CanPlaceSlot(slot, MonitorScreenResolver.FindForSlot(slot));

    /// <summary>Pinned tables first, then the others in scan order, each into the first free placeable space.</summary>
    private void Place()
    {
        string? warning = null;
        var order = _priority.Concat(_slots.Select(slot => slot.Slot)).Distinct().ToArray();
        foreach (var table in CurrentTables.OrderBy(table => _pins.ContainsKey(table.WindowHandle) ? 0 : 1))
        {
            var handle = table.WindowHandle;
            if (_pins.TryGetValue(handle, out var pinned)) _assignments[handle] = pinned;
            if (!_assignments.ContainsKey(handle))
            {
                var taken = _assignments.Values.Concat(_pins.Values).ToHashSet();
                var free = order.Where(number => !taken.Contains(number)).ToArray();
                int? slot = free.Where(IsPlaceable).Select(number => (int?)number).FirstOrDefault();
                if (slot is null)
                {
                    warning ??= free.Length > 0
                        ? "A table is waiting: the screen of a free space is missing or too small for it."
                        : $"A table is waiting: all {order.Length} spaces are taken. Add spaces or close a table.";
                    continue;
                }
                _assignments[handle] = slot.Value;
            }
            var target = FindSlot(_assignments[handle])!;
            var screen = MonitorScreenResolver.FindForSlot(target);
            if (!CanPlaceSlot(target, screen))
            {
                warning ??= "A table is waiting: the screen of its space is missing or too small for it.";
                continue;
            }
            if (!designReview) warning ??= Move(table, target, screen!);
        }
        PlacementWarning = warning;
    }

    /// <summary>Moves the window when it is not already in its space; minimised tables are left alone.</summary>
    private static string? Move(PokerTable table, TilingSlot slot, Forms.Screen screen)
    {
        var handle = table.WindowHandle;
        // Tables are placed by the bounds capture reads, so a captured layout puts them back exactly.
        if (IsIconic(handle) || !GetWindowRect(handle, out var window) || !OpenTableLayout.TryBounds(table, out var visible)) return null;
        var area = screen.WorkingArea;
        int left = area.Left + slot.X, top = area.Top + slot.Y;
        if (visible == new System.Drawing.Rectangle(left, top, slot.Width, slot.Height)) return null;
        if (WindowAccess.IsHigherIntegrity(handle) == true)
            return "A poker client runs as administrator. Windows lets only Poker Tiling Manager started as administrator move its tables.";
        const uint NoZOrder = 0x0004, NoActivate = 0x0010, NoOwnerZOrder = 0x0200;
        int width = slot.Width + (window.Right - window.Left) - visible.Width;
        int height = slot.Height + (window.Bottom - window.Top) - visible.Height;
        return SetWindowPos(handle, 0, left - (visible.Left - window.Left), top - (visible.Top - window.Top), width, height, NoZOrder | NoActivate | NoOwnerZOrder)
            ? null
            : "Windows refused to move a table. Both apps should run at the same permission level.";
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct Rect { public int Left, Top, Right, Bottom; }

    [DllImport("user32.dll")] private static extern bool GetWindowRect(nint window, out Rect rect);
    [DllImport("user32.dll")] private static extern bool IsIconic(nint window);
    [DllImport("user32.dll")] private static extern bool SetWindowPos(nint window, nint insertAfter, int x, int y, int width, int height, uint flags);
}
