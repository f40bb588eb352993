using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using PokerTilingManager.Models;

namespace PokerTilingManager.Services;

/// <summary>
/// A screen's device name, identity and usable area (device coordinates).
/// </summary>
internal sealed record CaptureScreen(string DeviceName, string Identity, Rectangle WorkingArea);

/// <summary>
/// One recognised, visible poker table with its window bounds at the moment of capture.
/// </summary>
internal sealed record CapturedTable(PokerTable Table, Rectangle Bounds);

/// <summary>
/// Captures the positions of visible tables as reusable slots. Each slot is stored relative to its
/// screen's usable area.
/// </summary>
internal static class OpenTableLayout
{
    /// <summary>
    /// Field order must match the Win32 RECT layout, because both native calls fill this struct in
    /// place.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct Rect { public int Left, Top, Right, Bottom; }

    [DllImport("user32.dll")]
    private static extern bool GetWindowRect(nint hwnd, out Rect rect);

    [DllImport("user32.dll")]
    private static extern bool IsIconic(nint hwnd);

    /// <summary>
    /// Returns an HRESULT, so 0 means success. Any other value keeps the GetWindowRect result.
    /// </summary>
    [DllImport("dwmapi.dll")]
    private static extern int DwmGetWindowAttribute(
        nint hwnd, int attribute, out Rect rect, int size);

    /// <summary>Visible (non-minimised) recognised tables with their bounds.</summary>
    internal static List<CapturedTable> Read(IEnumerable<PokerTable> tables) =>
        tables
            .Where(t => t.Site != PokerSite.Unknown && t.WindowHandle != nint.Zero && !IsIconic(t.WindowHandle))
            .Select(t => TryBounds(t, out Rectangle b) ? new CapturedTable(t, b) : null)
            .Where(t => t is not null).Select(t => t!).ToList();

    /// <summary>
    /// Turns the captured tables into slots, or explains why capture is refused. A slot
    /// belongs to the screen that contains its table; a table outside every usable area
    /// refuses the whole capture (nothing is saved by this method either way).
    /// </summary>
    internal static bool TryCreate(
        IReadOnlyList<CapturedTable> tables, IReadOnlyList<CaptureScreen> screens,
        out List<TilingSlot> slots, out string error)
    {
        slots = [];
        error = "";
        if (tables.Count is < 1 or > 36)
        {
            error = "Capture needs between 1 and 36 visible, recognised poker tables. "
                + "Minimized tables are excluded.";
            return false;
        }

        foreach (CapturedTable captured in tables)
        {
            Rectangle bounds = captured.Bounds;
            // Contains needs the whole rectangle inside the area, and the first screen that holds
            // it wins. A table that straddles two screens matches none.
            CaptureScreen? screen = screens.FirstOrDefault(s => s.WorkingArea.Contains(bounds));
            if (captured.Table.Site == PokerSite.Unknown || bounds.Width < 1 || bounds.Height < 1
                || screen is null)
            {
                // Clears the slots added so far, so a refused capture never hands back a partial
                // list.
                slots = [];
                error = "Every table must fit entirely inside one screen's usable area. Move tables "
                    + "away from taskbars and screen edges, then capture again. Nothing was saved.";
                return false;
            }
            // Slots are numbered from 1 in capture order. Positions are offsets: a table at X 1930
            // on a screen whose area starts at 1920 gets X 10.
            slots.Add(new TilingSlot(
                slots.Count + 1,
                bounds.X - screen.WorkingArea.X, bounds.Y - screen.WorkingArea.Y,
                bounds.Width, bounds.Height, screen.DeviceName, screen.Identity, Guid.NewGuid().ToString("N")));
        }
        return true;
    }

    // Extended frame bounds for PokerStars and 888poker tables; the full window rectangle otherwise.
    internal static bool TryBounds(PokerTable table, out Rectangle bounds)
    {
        bool ok = GetWindowRect(table.WindowHandle, out Rect rect);
        // Extended frame bounds leave out the invisible resize border, so saved slots match what
        // the player sees.
        if (ok && table.Site is PokerSite.PokerStars or PokerSite.EightEightPoker
            && DwmGetWindowAttribute(table.WindowHandle, 9 /* extended frame bounds */,
                out Rect visible, Marshal.SizeOf<Rect>()) == 0)
        {
            rect = visible;
        }
        bounds = Rectangle.FromLTRB(rect.Left, rect.Top, rect.Right, rect.Bottom);
        // When GetWindowRect fails, bounds hold no real position, and Read drops the table.
        return ok;
    }
}
