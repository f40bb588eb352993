namespace PokerTilingManager.Models;

/// <summary>
/// One space of a layout: its position relative to its screen's working area, its size, and the
/// screen it belongs to. SpaceId stays the same when the space is moved or renumbered.
/// </summary>
public sealed record TilingSlot(
    int Slot,
    int X,
    int Y,
    int Width,
    int Height,
    string MonitorDeviceName,
    string MonitorIdentity = "",
    string? SpaceId = null);

public enum PokerSite
{
    Unknown,
    PokerStars,
    GGPoker,
    CoinPoker,
    Wpn,
    PartyPoker,
    EightEightPoker,
    IPoker
}

/// <summary>A recognised poker table window.</summary>
public sealed record PokerTable(PokerSite Site, nint WindowHandle, string Title, string ProcessName);

public enum PlayerLookupMode
{
    Disabled,
    CopyNames,
    SharkScopeSearch
}

public readonly record struct TablePixelSize(int Width, int Height);

public static class TableSizeLimits
{
    /// <summary>
    /// Width and height are limited independently, each to at least 1 and at most its maximum, so
    /// the aspect ratio is not kept.
    /// </summary>
    public static TablePixelSize Constrain(int width, int height, int maximumWidth, int maximumHeight) =>
        new(Math.Max(1, Math.Min(width, maximumWidth)), Math.Max(1, Math.Min(height, maximumHeight)));
}

public enum TableHotkeyAction
{
    ToggleTiling,
    NextTable,
    NextLayout,
    NextSlot,
    TogglePin,
    SelectLayout
}

/// <summary>The edge of a space where an identical space is added.</summary>
public enum AdjacentSide
{
    Left,
    Right,
    Above,
    Below
}

/// <summary>How selected sections are arranged; the names are the view's tags.</summary>
public enum SectionArrangement
{
    Horizontal,
    Vertical,
    Grid
}
