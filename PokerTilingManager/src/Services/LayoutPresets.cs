/*
 * Turns a table-size preset into numbered tiling slots across one or more screens, and builds a
 * same-sized slot beside an existing one. TryCreate fits whole target-size cells on each screen,
 * then stretches them to fill it, while TryAdjacent shifts a copy of a slot by its own width or
 * height. Both cap a layout at 36 slots and report failure with a message in error.
 */
namespace PokerTilingManager.Services;

using PokerTilingManager.Models;

/// <summary>Connected screen working area.</summary>
internal sealed record PresetScreen(string DeviceName, string Identity, int Width, int Height);
/// <summary>Named target size for a poker client window.</summary>
internal sealed record LayoutPreset(string Name, int TargetWidth, int TargetHeight)
{
    public override string ToString() => Name;
    /// <summary>The layout name the presets dialog suggests, such as "Balanced preset".</summary>
    public string DefaultName => Name.Split(" · ")[0] + " preset";
    /// <summary>Preset i is item i of LayoutPresets.Options, as the presets dialog lists them.</summary>
    public static explicit operator LayoutPreset(int index) => LayoutPresets.Options[index];
}
internal static partial class LayoutPresets
{
    internal static readonly LayoutPreset[] Options =
    [
        new("Spacious · fewer, larger tables", 960, 720),
        new("Balanced · medium tables", 800, 600),
        new("Compact · more tables", 640, 480)
    ];

    /// <summary>The table size a preset aims for on each screen.</summary>
    internal static TablePixelSize Metrics(LayoutPreset preset) => new(preset.TargetWidth, preset.TargetHeight);

    internal static bool TryCreate(IReadOnlyList<PresetScreen> screens, LayoutPreset preset,
        out List<TilingSlot> slots, out string error)
    {
        slots = [];
        error = "";
        // Any side under 100 pixels rejects the whole request, which also keeps the divisions
        // below from dividing by zero.
        if (screens.Count == 0 || screens.Any(s => s.Width < 100 || s.Height < 100) ||
            preset.TargetWidth < 100 || preset.TargetHeight < 100)
        {
            error = "Choose a connected screen with a usable working area.";
            return false;
        }
        foreach (var screen in screens)
        {
            // At least one cell even when the screen is smaller than the target; for example,
            // 1920x1080 with 800x600 gives 2 columns and 1 row.
            int columns = Math.Max(1, screen.Width / preset.TargetWidth);
            int rows = Math.Max(1, screen.Height / preset.TargetHeight);
            // The long product enforces the 36-slot cap across all screens combined, before this
            // screen adds anything.
            if ((long)columns * rows + slots.Count > 36)
            {
                // Callers never receive a partial layout.
                slots.Clear();
                error = "This preset exceeds 36 spaces. Choose a larger-table preset or fewer screens.";
                return false;
            }
            for (int row = 0; row < rows; row++)
                for (int column = 0; column < columns; column++)
                {
                    // Integer division of the full size spreads rounding so the last cell ends at
                    // the screen edge: width 1000 over 3 columns gives x 0, 333, 666 and widths
                    // 333, 333, 334.
                    int x = column * screen.Width / columns;
                    int y = row * screen.Height / rows;
                    // Slot numbers run from 1 across screens in creation order.
                    slots.Add(new(slots.Count + 1, x, y, (column + 1) * screen.Width / columns - x,
                        (row + 1) * screen.Height / rows - y, screen.DeviceName, screen.Identity,
                        Guid.NewGuid().ToString("N")));
                }
        }
        return true;
    }

    internal static bool TryAdjacent(TilingSlot source, AdjacentSide side, int newId, int screenWidth,
        int screenHeight, out TilingSlot result, out string error)
    {
        result = source;
        error = "";
        // Long arithmetic keeps position plus size from overflowing int before the bounds test.
        long x = source.X, y = source.Y;
        switch (side)
        {
            case AdjacentSide.Left: x -= source.Width; break;
            case AdjacentSide.Right: x += source.Width; break;
            case AdjacentSide.Above: y -= source.Height; break;
            case AdjacentSide.Below: y += source.Height; break;
            default: error = "Choose an edge of the selected space."; return false;
        }
        if (newId > 36 || newId < 1)
        {
            error = "A layout can contain up to 36 spaces.";
            return false;
        }
        if (source.Width <= 0 || source.Height <= 0 || x < 0 || y < 0 || x + source.Width > screenWidth || y + source.Height > screenHeight)
        {
            error = "There isn't room for an identical space on that side of this screen. Move or resize the original, or add a space on another screen. Nothing was changed.";
            return false;
        }
        // On success only the slot number and position change; size and screen stay those of the
        // source.
        result = source with { Slot = newId, X = (int)x, Y = (int)y };
        return true;
    }
}
