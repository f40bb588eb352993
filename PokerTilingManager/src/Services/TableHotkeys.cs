using System.Runtime.InteropServices;
using System.Windows.Interop;
using PokerTilingManager.Models;

namespace PokerTilingManager.Services;

/// <summary>
/// Ctrl+Alt+key global shortcuts for the table actions. A key another program holds is never
/// taken over: registering then fails as a whole and nothing stays registered.
/// </summary>
internal sealed class TableHotkeys : IDisposable
{
    private const int HotkeyMessage = 0x0312;
    private const uint Alt = 0x0001, Control = 0x0002, NoRepeat = 0x4000;
    private const int FirstFunctionKey = 0x70;

    private readonly nint _window;
    private readonly HwndSource? _source;
    private readonly Dictionary<int, TableHotkeyBinding> _registered = [];

    public TableHotkeys(nint windowHandle)
    {
        _window = windowHandle;
        _source = HwndSource.FromHwnd(windowHandle);
        _source?.AddHook(Hook);
    }

    /// <summary>The binding and the window that was in the foreground when it was pressed.</summary>
    public event Action<TableHotkeyBinding, nint>? Pressed;

    /// <summary>True while a mouse button is held, so nothing switches in the middle of a drag.</summary>
    public static bool MouseButtonDown =>
        new[] { 0x01, 0x02, 0x04 }.Any(button => (GetAsyncKeyState(button) & 0x8000) != 0);

    public bool Register(IReadOnlyList<TableHotkeyBinding> bindings, out string error)
    {
        Clear();
        error = "";
        if (!Validate(bindings))
        {
            error = "Each action needs a different shortcut key.";
            return false;
        }
        foreach (var binding in bindings)
        {
            var id = _registered.Count + 1;
            if (!RegisterHotKey(_window, id, Control | Alt | NoRepeat, (uint)binding.VirtualKey))
            {
                Clear();
                error = $"Ctrl+Alt+{KeyLabel(binding.VirtualKey)} is already used by another program. Choose another key; hotkeys are off.";
                return false;
            }
            _registered[id] = binding;
        }
        return true;
    }

    public void Clear()
    {
        foreach (var id in _registered.Keys) UnregisterHotKey(_window, id);
        _registered.Clear();
    }

    public void Dispose()
    {
        Clear();
        _source?.RemoveHook(Hook);
    }

    /// <summary>One binding per action but SelectLayout, on Ctrl+Alt+F6 to F10.</summary>
    public static List<TableHotkeyBinding> Defaults() =>
    [
        new(TableHotkeyAction.ToggleTiling, FirstFunctionKey + 5),
        new(TableHotkeyAction.NextTable, FirstFunctionKey + 6),
        new(TableHotkeyAction.NextLayout, FirstFunctionKey + 7),
        new(TableHotkeyAction.NextSlot, FirstFunctionKey + 8),
        new(TableHotkeyAction.TogglePin, FirstFunctionKey + 9)
    ];

    /// <summary>Distinct keys from A–Z and F1–F12, and a layout for each direct layout switch.</summary>
    public static bool Validate(IEnumerable<TableHotkeyBinding> bindings)
    {
        var list = bindings.ToList();
        return list.All(binding => IsSupportedKey(binding.VirtualKey) && (binding.Action != TableHotkeyAction.SelectLayout || !string.IsNullOrWhiteSpace(binding.LayoutId)))
            && list.Select(binding => binding.VirtualKey).Distinct().Count() == list.Count;
    }

    public static string KeyLabel(int virtualKey) =>
        virtualKey is >= 'A' and <= 'Z' ? ((char)virtualKey).ToString()
        : virtualKey is >= FirstFunctionKey and < FirstFunctionKey + 12 ? $"F{virtualKey - FirstFunctionKey + 1}"
        : $"Key {virtualKey}";

    /// <summary>Restores a minimised table and brings it to the front.</summary>
    public static bool TryFocus(nint window)
    {
        const int Restore = 9;
        if (IsIconic(window)) ShowWindow(window, Restore);
        return SetForegroundWindow(window);
    }

    private static bool IsSupportedKey(int virtualKey) =>
        virtualKey is >= 'A' and <= 'Z' or >= FirstFunctionKey and < FirstFunctionKey + 12;

    private nint Hook(nint window, int message, nint wParam, nint lParam, ref bool handled)
    {
        if (message == HotkeyMessage && _registered.TryGetValue((int)wParam, out var binding))
        {
            handled = true;
            Pressed?.Invoke(binding, GetForegroundWindow());
        }
        return 0;
    }

    [DllImport("user32.dll")] private static extern bool RegisterHotKey(nint window, int id, uint modifiers, uint virtualKey);
    [DllImport("user32.dll")] private static extern bool UnregisterHotKey(nint window, int id);
    [DllImport("user32.dll")] private static extern short GetAsyncKeyState(int virtualKey);
    [DllImport("user32.dll")] private static extern nint GetForegroundWindow();
    [DllImport("user32.dll")] private static extern bool SetForegroundWindow(nint window);
    [DllImport("user32.dll")] private static extern bool ShowWindow(nint window, int command);
    [DllImport("user32.dll")] private static extern bool IsIconic(nint window);
}
