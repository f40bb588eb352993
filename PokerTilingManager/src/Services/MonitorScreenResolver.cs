using System.Runtime.InteropServices;
using PokerTilingManager.Models;
using Forms = System.Windows.Forms;

namespace PokerTilingManager.Services;

/// <summary>
/// Names and finds screens for saved layouts. Windows may renumber displays (\\.\DISPLAY1 becomes
/// \\.\DISPLAY2), so a stored monitor identity is looked up first and the stored name is kept
/// only when no connected display has that identity.
/// </summary>
internal static class MonitorScreenResolver
{
    /// <summary>A connected display's device name and monitor identity at one moment.</summary>
    internal sealed record Display(string DeviceName, string Identity);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DisplayDevice
    {
        public int Size;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string DeviceName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceString;
        public int StateFlags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceId;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceKey;
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern bool EnumDisplayDevices(string? device, uint index, ref DisplayDevice info, uint flags);

    /// <summary>
    /// The device interface path of the first monitor on the adapter: it carries the monitor's
    /// hardware id and instance, so it stays the same when the display number changes. Empty when
    /// Windows gives none.
    /// </summary>
    internal static string IdentityFor(string deviceName)
    {
        const uint GetDeviceInterfaceName = 1;
        if (string.IsNullOrWhiteSpace(deviceName)) return "";
        var device = new DisplayDevice { Size = Marshal.SizeOf<DisplayDevice>() };
        return EnumDisplayDevices(deviceName, 0, ref device, GetDeviceInterfaceName) ? device.DeviceId ?? "" : "";
    }

    internal static IReadOnlyList<Display> Snapshot() =>
        Forms.Screen.AllScreens.Select(screen => new Display(screen.DeviceName, IdentityFor(screen.DeviceName))).ToArray();

    /// <summary>The display that now has the stored identity, else the stored name.</summary>
    internal static string ResolveName(string deviceName, string identity, IReadOnlyList<Display> displays) =>
        string.IsNullOrEmpty(identity)
            ? deviceName
            : displays.FirstOrDefault(display => string.Equals(display.Identity, identity, StringComparison.OrdinalIgnoreCase))?.DeviceName ?? deviceName;

    /// <summary>
    /// Maps the slot to the display holding its identity; a slot saved without an identity takes
    /// the identity of the display now on its name.
    /// </summary>
    internal static TilingSlot RestoreSlot(TilingSlot slot, IReadOnlyList<Display> displays)
    {
        var (name, identity) = Restore(slot.MonitorDeviceName, slot.MonitorIdentity, displays);
        return slot with { MonitorDeviceName = name, MonitorIdentity = identity };
    }

    internal static TilingLayout RestoreLayout(TilingLayout layout, IReadOnlyList<Display> displays)
    {
        var (name, identity) = Restore(layout.MonitorDeviceName, layout.MonitorIdentity, displays);
        return layout with
        {
            MonitorDeviceName = name,
            MonitorIdentity = identity,
            Slots = layout.EffectiveSlots.Select(slot => RestoreSlot(slot, displays)).ToList()
        };
    }

    private static (string Name, string Identity) Restore(string deviceName, string identity, IReadOnlyList<Display> displays)
    {
        if (!string.IsNullOrEmpty(identity)) return (ResolveName(deviceName, identity, displays), identity);
        var current = displays.FirstOrDefault(display => string.Equals(display.DeviceName, deviceName, StringComparison.OrdinalIgnoreCase));
        return (deviceName, current?.Identity ?? "");
    }

    internal static Forms.Screen? FindExact(string deviceName) =>
        Forms.Screen.AllScreens.FirstOrDefault(screen => string.Equals(screen.DeviceName, deviceName, StringComparison.OrdinalIgnoreCase));

    internal static Forms.Screen? FindForSlot(TilingSlot slot) =>
        FindExact(ResolveName(slot.MonitorDeviceName, slot.MonitorIdentity, Snapshot()));

    /// <summary>The stored screens of these slots that are not connected now.</summary>
    internal static string[] MissingDeviceNames(IEnumerable<TilingSlot> slots) =>
        slots.Where(slot => FindForSlot(slot) is null)
            .Select(slot => slot.MonitorDeviceName)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

    /// <summary>"\\.\DISPLAY2" reads "Screen 2"; a name without a trailing number is shown as it is.</summary>
    internal static string Label(string deviceName)
    {
        string digits = new(deviceName.Reverse().TakeWhile(char.IsAsciiDigit).Reverse().ToArray());
        return digits.Length > 0 ? $"Screen {digits}" : string.IsNullOrWhiteSpace(deviceName) ? "No screen" : deviceName;
    }
}
