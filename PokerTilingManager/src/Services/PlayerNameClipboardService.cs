using System.Runtime.InteropServices;
using System.Windows.Automation;
using System.Windows.Threading;
using PokerTilingManager.Models;

namespace PokerTilingManager.Services;

internal enum PokerStarsExactNameResolutionKind
{
    Exact,
    Shortened
}

/// <summary>
/// Ctrl+left-click on a player name at a supported table copies the name (UI Automation reads it
/// under the pointer) and, in SharkScope mode, opens that player's SharkScope search. A low-level
/// mouse hook watches the clicks while the service is started; ordinary clicks pass untouched.
/// </summary>
internal sealed class PlayerNameClipboardService : IDisposable
{
    private const int MouseLowLevelHook = 14, LeftButtonDown = 0x0201, ControlKey = 0x11;

    private readonly Dispatcher _dispatcher;
    private readonly PokerTableScanner _scanner;
    private readonly bool _ownsScanner;
    private readonly HookProc _hookProc;
    private nint _hook;
    private int _busy;

    /// <summary>The scanner tells tables from other windows; without one the service uses its own.</summary>
    public PlayerNameClipboardService(Dispatcher dispatcher, PokerTableScanner? scanner)
    {
        _dispatcher = dispatcher;
        _ownsScanner = scanner is null;
        _scanner = scanner ?? new PokerTableScanner();
        _hookProc = OnMouse;
    }

    public event EventHandler<string>? PlayerNameCopied;
    public event EventHandler<string>? SharkScopeSearchOpened;
    public event EventHandler<string>? PlayerNameCopyFailed;

    public PlayerLookupMode Mode { get; set; } = PlayerLookupMode.CopyNames;

    /// <summary>Installs the mouse hook; false when Windows refuses it.</summary>
    public bool Start()
    {
        if (_hook == 0) _hook = SetWindowsHookEx(MouseLowLevelHook, _hookProc, GetModuleHandle(null), 0);
        return _hook != 0;
    }

    public void Stop()
    {
        if (_hook != 0) UnhookWindowsHookEx(_hook);
        _hook = 0;
    }

    public void Dispose()
    {
        Stop();
        if (_ownsScanner) _scanner.Dispose();
    }

    private nint OnMouse(int code, nint message, nint data)
    {
        // The hook must return at once: the lookup runs on a worker thread, one click at a time.
        if (code >= 0 && message == LeftButtonDown && Mode != PlayerLookupMode.Disabled
            && (GetAsyncKeyState(ControlKey) & 0x8000) != 0 && Interlocked.Exchange(ref _busy, 1) == 0)
        {
            var point = Marshal.PtrToStructure<MouseHookData>(data).Point;
            var mode = Mode;
            _dispatcher.InvokeAsync(() => FindTable(point)).Task.ContinueWith(table =>
            {
                try { if (table.Result is { } found) LookUp(found, point, mode); }
                finally { Interlocked.Exchange(ref _busy, 0); }
            }, TaskScheduler.Default);
        }
        return CallNextHookEx(_hook, code, message, data);
    }

    /// <summary>The supported table under the point; GGPoker and CoinPoker tables do not show names to read.</summary>
    private PokerTable? FindTable(Point point)
    {
        var root = GetAncestor(WindowFromPoint(point), 2 /* GA_ROOT */);
        var table = _scanner.Scan().FirstOrDefault(candidate => candidate.WindowHandle == root);
        return table?.Site is PokerSite.PokerStars or PokerSite.PartyPoker or PokerSite.Wpn or PokerSite.EightEightPoker or PokerSite.IPoker ? table : null;
    }

    private void LookUp(PokerTable table, Point point, PlayerLookupMode mode)
    {
        string name;
        try
        {
            name = AutomationElement.FromPoint(new System.Windows.Point(point.X, point.Y)).Current.Name?.Trim() ?? "";
        }
        catch (Exception exception) when (exception is ElementNotAvailableException or COMException or InvalidOperationException)
        {
            name = "";
        }
        if (table.Site == PokerSite.PokerStars && ResolvePokerStars(name) is { Kind: PokerStarsExactNameResolutionKind.Shortened })
        {
            Fail("PokerStars shows a shortened name here. Widen the table and try again.");
            return;
        }
        if (!IsPlausibleName(name))
        {
            Fail("No player name could be read clearly there. Ctrl+click directly on the name.");
            return;
        }
        _dispatcher.InvokeAsync(() =>
        {
            try
            {
                System.Windows.Clipboard.SetText(name);
            }
            catch (COMException)
            {
                PlayerNameCopyFailed?.Invoke(this, "The clipboard is busy. Try again.");
                return;
            }
            if (mode == PlayerLookupMode.SharkScopeSearch && ExternalLinks.TryOpen(SharkScopeAddress(table.Site, name)))
                SharkScopeSearchOpened?.Invoke(this, name);
            else
                PlayerNameCopied?.Invoke(this, name);
        });
    }

    private void Fail(string message) => _dispatcher.InvokeAsync(() => PlayerNameCopyFailed?.Invoke(this, message));

    /// <summary>PokerStars ends a name it has cut short with an ellipsis; the exact name cannot be read then.</summary>
    private static PokerStarsExactNameResolution ResolvePokerStars(string name) =>
        name.EndsWith("...", StringComparison.Ordinal) || name.EndsWith('…')
            ? new PokerStarsExactNameResolution(PokerStarsExactNameResolutionKind.Shortened, "")
            : new PokerStarsExactNameResolution(PokerStarsExactNameResolutionKind.Exact, name);

    private static readonly HashSet<string> TableWords = new(StringComparer.OrdinalIgnoreCase)
    {
        "Fold", "Call", "Check", "Bet", "Raise", "All-in", "All In", "Sit Out", "Sitting Out", "Pot", "Dealer", "Chat", "Empty Seat", "Seat Open", "Take Seat", "Reserved"
    };

    /// <summary>A plausible screen name: 2–24 characters with a letter (so no bare amount), no line breaks, no table word.</summary>
    private static bool IsPlausibleName(string name) =>
        name.Length is >= 2 and <= 24 && name.Any(char.IsLetter) && !name.Any(char.IsControl) && !TableWords.Contains(name);

    private static string SharkScopeAddress(PokerSite site, string name)
    {
        var network = site switch
        {
            PokerSite.PokerStars => "PokerStars",
            PokerSite.PartyPoker => "PartyPoker",
            PokerSite.Wpn => "WPN",
            PokerSite.EightEightPoker => "888Poker",
            _ => "iPoker"
        };
        return $"https://www.sharkscope.com/poker-statistics/networks/{network}/players/{Uri.EscapeDataString(name)}";
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct Point { public int X, Y; }

    [StructLayout(LayoutKind.Sequential)]
    private struct MouseHookData
    {
        public Point Point;
        public uint MouseData, Flags, Time;
        public nint ExtraInfo;
    }

    private delegate nint HookProc(int code, nint message, nint data);

    [DllImport("user32.dll", SetLastError = true)] private static extern nint SetWindowsHookEx(int hook, HookProc proc, nint module, uint threadId);
    [DllImport("user32.dll")] private static extern bool UnhookWindowsHookEx(nint hook);
    [DllImport("user32.dll")] private static extern nint CallNextHookEx(nint hook, int code, nint message, nint data);
    [DllImport("user32.dll")] private static extern short GetAsyncKeyState(int virtualKey);
    [DllImport("user32.dll")] private static extern nint WindowFromPoint(Point point);
    [DllImport("user32.dll")] private static extern nint GetAncestor(nint window, uint flags);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] private static extern nint GetModuleHandle(string? module);
}
