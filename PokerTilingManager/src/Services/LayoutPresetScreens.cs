using PokerTilingManager.Models;
using Forms = System.Windows.Forms;

namespace PokerTilingManager.Services;

/// <summary>The presets dialog's side of LayoutPresets: connected screens in, proposed spaces out.</summary>
internal static partial class LayoutPresets
{
    /// <summary>The preset's spaces on these screens, or none when the preset cannot be made.</summary>
    internal static List<TilingSlot> Generate(LayoutPreset preset, IEnumerable<Forms.Screen> screens) =>
        TryCreate(screens.Select(screen => new PresetScreen(screen.DeviceName, MonitorScreenResolver.IdentityFor(screen.DeviceName), screen.WorkingArea.Width, screen.WorkingArea.Height)).ToArray(),
            preset, out var slots, out _) ? slots : [];

    /// <summary>True when every space lies within the usable area of its connected screen.</summary>
    internal static bool HasScreenUsableSpace(IEnumerable<TilingSlot> slots) =>
        slots.All(slot => TableTilingEngine.CanPlaceSlot(slot, MonitorScreenResolver.FindForSlot(slot)));

    /// <summary>"6 spaces on 2 screens: Screen 1 · 4 × 960 × 520 px; Screen 2 · 2 × 960 × 1040 px."</summary>
    internal static string Summary(IReadOnlyCollection<TilingSlot> slots, IReadOnlyCollection<Forms.Screen> screens) =>
        $"{slots.Count} spaces on {screens.Count} screen{(screens.Count == 1 ? "" : "s")}: " + string.Join("; ", screens.Select(screen =>
        {
            var own = slots.Where(slot => slot.MonitorDeviceName == screen.DeviceName).ToArray();
            return $"{MonitorScreenResolver.Label(screen.DeviceName)} · {own.Length} × " + string.Join(" / ", own.Select(slot => $"{slot.Width} × {slot.Height} px").Distinct());
        })) + ".";
}
