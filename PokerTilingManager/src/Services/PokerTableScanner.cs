/*
 * Enumerates visible, titled top-level windows and resolves each to a supported client identity.
 * Each window is then classed as an automatic table, a user-added manual table or neither.
 * Identification tries the process name first. Only windows with a structural class or a candidate
 * process name fall back to the executable's version metadata and verified signer, which are
 * cached per path. Scan feeds tiling, while InspectWindows runs the same tests for the detection
 * dialog and adds reasons and placement text. AddManualTable records user choices in _manual,
 * which Scan prunes when a handle disappears. After Dispose the instance returns empty results.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using PokerTilingManager.Models;

namespace PokerTilingManager.Services;

/// <summary>
/// Finds the visible windows of supported poker clients and tells playing tables from lobbies,
/// cashiers and utility windows. A client is identified by its process name, else by the
/// executable's metadata and Authenticode signer; clients that need a structural signature must
/// also show the window class the profile expects.
/// </summary>
public sealed partial class PokerTableScanner : IDisposable
{
    /// <summary>
    /// One row of the detection dialog. Automatic and Manual are the two ways a window gets placed,
    /// and Reason is the text Reason produces for the same identity, title and class.
    /// </summary>
    public sealed record DetectionWindow(nint Handle, string Title, string Process, string ClassName, PokerSite Site, bool Automatic, bool Manual, string Reason)
    {
        public string IdentityDetail { get; init; } = "";
        public string PlacementDetail { get; init; } = "";
        public bool CanAddManual { get; init; }
    }

    /// <summary>
    /// Slot is the number of the space the window occupies. Pinned only changes the wording in
    /// BuildPlacementDetail.
    /// </summary>
    public sealed record PlacementSnapshot(bool Assigned, bool Pinned, int Slot);

    /// <summary>
    /// Empty strings stand for missing metadata. Publisher is empty whenever the signature was not
    /// trusted or could not be read.
    /// </summary>
    public sealed record DiagnosticExecutable(string? Version, string OriginalFilename, string ProductName, string CompanyName, string Publisher);

    /// <summary>
    /// Process is the executable's file name without extension. Path is never null for windows from
    /// EnumerateWindows, because it drops windows whose image path cannot be read.
    /// </summary>
    private sealed record WindowInfo(nint Handle, string Title, string ClassName, uint ProcessId, string Process, string? Path);

    /// <summary>
    /// Stored with the handle so that a reused handle belonging to another process, class or site
    /// no longer counts as the manual table.
    /// </summary>
    private sealed record ManualEntry(uint ProcessId, string ClassName, PokerSite Site);

    private const string PokerStarsTableClass = "PokerStarsTableFrameClass";
    private const string GGPokerWindowClass = "ApolloRuntimeContentWindow";

    /// <summary>
    /// Manual tables keyed by window handle. An entry is removed by Scan once its handle is no
    /// longer enumerated, by RemoveManualTable, or by Dispose.
    /// </summary>
    private readonly Dictionary<nint, ManualEntry> _manual = [];
    /// <summary>
    /// Executable metadata per image path, compared case-insensitively. Identify fills it and it is
    /// kept until Dispose, so a file replaced at the same path keeps its first reading.
    /// </summary>
    private readonly Dictionary<string, DiagnosticExecutable> _executables = new(StringComparer.OrdinalIgnoreCase);
    private bool _disposed;

    /// <summary>
    /// Matches whole words, ignoring case. "log ?in" catches both "Login" and "Log in", and
    /// "withdraw\w*" catches "Withdrawal".
    /// </summary>
    [GeneratedRegex(@"\b(?:lobby|cashier|deposit|withdraw\w*|settings|options|preferences|hand history|replayer|notes|log ?in|sign ?in|account|promotions?|rewards|news|help|update\w*|statistics|waiting list|chat)\b", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex UtilityTitleRegex();

    /// <summary>Tournament and zoom tables name their table number ("Tournament 123 Table 4").</summary>
    [GeneratedRegex(@"\b(?:Table|Tisch|Mesa|Tavolo)\s*#?\d+\b", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex TableNumberRegex();

    /// <summary>Recognised automatic tables, then the manual ones whose window is still the same.</summary>
    public IReadOnlyList<PokerTable> Scan()
    {
        // After Dispose the scan returns nothing instead of working on the cleared state.
        if (_disposed) return [];
        var windows = EnumerateWindows();
        // Prunes manual entries before classifying, so a window that becomes hidden or untitled
        // loses its manual status, since EnumerateWindows skips such windows. ToArray lets the
        // dictionary change inside the loop.
        foreach (var gone in _manual.Keys.Where(handle => !windows.Any(window => window.Handle == handle)).ToArray()) _manual.Remove(gone);
        List<PokerTable> tables = [];
        foreach (var window in windows)
        {
            var identity = Identify(window);
            // An unidentified window is never placed, even if it has a manual entry.
            if (identity is null) continue;
            // A manual entry counts only while the window's process id, class and site still match
            // the stored ones.
            if (IsAutomaticTable(identity, window.Title, window.ClassName) || IsManual(window, identity.Site))
                tables.Add(new PokerTable(identity.Site, window.Handle, window.Title, window.Process));
        }
        return tables;
    }

    /// <summary>One entry per visible window of a supported or possible client, for the detection dialog.</summary>
    public IReadOnlyList<DetectionWindow> InspectWindows(Func<nint, PlacementSnapshot>? readPlacement)
    {
        if (_disposed) return [];
        List<DetectionWindow> result = [];
        foreach (var window in EnumerateWindows())
        {
            var identity = Identify(window);
            // Unverified windows of candidate processes still get a row, with site Unknown and
            // neither flag set.
            if (identity is null && !PokerClientProfiles.IsCandidateProcess(window.Process)) continue;
            var site = identity?.Site ?? PokerSite.Unknown;
            var automatic = identity is not null && IsAutomaticTable(identity, window.Title, window.ClassName);
            var manual = identity is not null && IsManual(window, site);
            result.Add(new DetectionWindow(window.Handle, window.Title, window.Process, window.ClassName, site, automatic, manual, Reason(identity, window.Title, window.ClassName))
            {
                IdentityDetail = identity is null
                    ? $"Possible {PokerClientProfiles.GetSkinHint(window.Process)?.Brand ?? window.Process} client | Unverified (diagnostic only)"
                    : $"{identity.DisplayName} | {identity.Method}",
                PlacementDetail = BuildPlacementDetail(false, automatic || manual, automatic || manual ? readPlacement?.Invoke(window.Handle) : null),
                CanAddManual = identity is not null && !automatic && !manual && IsManualCandidate(identity, window)
            });
        }
        return result;
    }

    /// <summary>Adds the window only when it is still the same window of the same client and still eligible.</summary>
    public bool AddManualTable(DetectionWindow window)
    {
        // Non-positive handles belong to sample rows and can never be added.
        if (_disposed || window.Handle <= 0) return false;
        // Enumerates again instead of trusting the dialog row, because the window may have closed
        // or its handle been reused since it was listed.
        var current = EnumerateWindows().FirstOrDefault(info => info.Handle == window.Handle);
        if (current is null || !string.Equals(current.Process, window.Process, StringComparison.OrdinalIgnoreCase) || current.ClassName != window.ClassName) return false;
        var identity = Identify(current);
        // The identity must still resolve to the same site. Automatic tables are refused because
        // they are placed anyway.
        if (identity is null || identity.Site != window.Site || IsAutomaticTable(identity, current.Title, current.ClassName) || !IsManualCandidate(identity, current)) return false;
        // Overwrites any earlier entry for this handle with the current process id and class.
        _manual[current.Handle] = new ManualEntry(current.ProcessId, current.ClassName, identity.Site);
        return true;
    }

    public void RemoveManualTable(nint handle) => _manual.Remove(handle);

    public void Dispose()
    {
        // Set before clearing, so later calls return early. RemoveManualTable still works on the
        // empty dictionary.
        _disposed = true;
        _manual.Clear();
        _executables.Clear();
    }

    /// <summary>Why a window of this process is or is not placed, judged by its process name.</summary>
    public static string DetectionReason(string title, string process, string className) =>
        Reason(PokerClientProfiles.MatchProcess(process), title, className);

    public static string BuildPlacementDetail(bool diagnosticOnly, bool classifierEligible, PlacementSnapshot? placement)
    {
        // Checks eligibility, then whether the caller supplied a placement, then assignment. For
        // example, (Assigned true, Pinned true, Slot 3) with diagnosticOnly false gives "Pinned to
        // space 3.".
        if (!classifierEligible) return "Not eligible for automatic placement.";
        if (placement is null) return "Eligible. Placement is not shown in this view.";
        if (!placement.Assigned) return "Eligible. Not placed yet: tiling is off or every space is taken.";
        var where = $"{(placement.Pinned ? "Pinned to" : "Assigned to")} space {placement.Slot}";
        return diagnosticOnly ? where + " (preview only; the window is not moved)." : where + ".";
    }

    /// <summary>The client executable's version, metadata and signer. Sample windows (negative handles) have none.</summary>
    public static DiagnosticExecutable? ReadDiagnosticExecutable(DetectionWindow window)
    {
        // Reads the executable afresh and bypasses the _executables cache.
        if (window.Handle <= 0) return null;
        // Only the process id output is used.
        GetWindowThreadProcessId(window.Handle, out uint pid);
        var path = ProcessPath(pid);
        return path is null ? null : ReadExecutable(path);
    }

    /// <summary>A support report without the window title, player names or the window handle.</summary>
    public static string BuildCompatibilityReport(DetectionWindow window, string? version, DiagnosticExecutable? executable)
    {
        // Writes only fields of the row that carry no title text. The app version uses the same
        // ToString(3) form as the update check.
        var report = new StringBuilder()
            .AppendLine("Poker Tiling Manager compatibility report")
            .AppendLine($"App version: {typeof(PokerTableScanner).Assembly.GetName().Version?.ToString(3) ?? "unknown"}")
            .AppendLine($"Windows: {Environment.OSVersion.Version}")
            .AppendLine($"Process: {window.Process}")
            .AppendLine($"Window class: {window.ClassName}")
            .AppendLine($"Site: {window.Site}")
            .AppendLine($"Identity: {window.IdentityDetail}")
            .AppendLine($"Automatic: {(window.Automatic ? "yes" : "no")} · Manual: {(window.Manual ? "yes" : "no")} · Can add manually: {(window.CanAddManual ? "yes" : "no")}")
            .AppendLine($"Reason: {window.Reason}")
            .AppendLine($"Placement: {window.PlacementDetail}")
            .AppendLine($"Client version: {version ?? "unknown"}");
        if (executable is not null)
        {
            report.AppendLine($"Original filename: {executable.OriginalFilename}")
                .AppendLine($"Product: {executable.ProductName}")
                .AppendLine($"Company: {executable.CompanyName}")
                .AppendLine($"Signed by: {(executable.Publisher.Length > 0 ? executable.Publisher : "not verified")}");
        }
        // TrimEnd drops the line break left by the last AppendLine.
        return report.ToString().TrimEnd();
    }

    private static string Reason(PokerClientIdentity? identity, string title, string className)
    {
        // The first failing check decides the text. A utility title on a window with the wrong
        // class therefore reads as a structure mismatch.
        if (identity is null) return "Client not verified. Automatic and manual placement are unavailable.";
        if (!HasStructuralSignature(identity, className)) return "The window structure does not match this client. Diagnostic only.";
        if (IsUtilityTitle(title)) return "Lobby, cashier or utility window. It is never placed.";
        return IsTableTitle(title)
            ? "Recognised playing table. It is placed when tiling is on."
            : "Title not recognised as a playing table. Add it manually if it is one.";
    }

    /// <summary>
    /// Blank or whitespace-only titles count as utility windows, so they can never be tables or
    /// manual candidates.
    /// </summary>
    internal static bool IsUtilityTitle(string title) => string.IsNullOrWhiteSpace(title) || UtilityTitleRegex().IsMatch(title);

    /// <summary>
    /// The utility test wins over every table pattern. For example, "Hand History - Table 5" has a
    /// table number but is rejected by "hand history".
    /// </summary>
    internal static bool IsTableTitle(string title) =>
        !IsUtilityTitle(title)
        && (RegexHelper.PokerTableHeaderRegex().IsMatch(title) || StakeTitleParsing.IsStakeTitle(title) || TableNumberRegex().IsMatch(title));

    private static bool IsAutomaticTable(PokerClientIdentity identity, string title, string className) =>
        HasStructuralSignature(identity, className) && IsTableTitle(title);

    /// <summary>
    /// Profiles without the requirement pass outright. Otherwise the two sites with fixed classes
    /// need an exact, case-sensitive class name, and every other site needs a class that matches
    /// RegexHelper.QWindowIconRegex.
    /// </summary>
    private static bool HasStructuralSignature(PokerClientIdentity identity, string className) =>
        !identity.RequiresStructuralSignature || identity.Site switch
        {
            PokerSite.PokerStars => className == PokerStarsTableClass,
            PokerSite.GGPoker => className == GGPokerWindowClass,
            _ => RegexHelper.QWindowIconRegex().IsMatch(className)
        };

    /// <summary>An unrecognised title of a verified client that is no utility window and that Windows lets this app move.</summary>
    private static bool IsManualCandidate(PokerClientIdentity identity, WindowInfo window) =>
        HasStructuralSignature(identity, window.ClassName) && !IsUtilityTitle(window.Title)
        && WindowAccess.IsHigherIntegrity(window.Handle) != true;

    /// <summary>
    /// A handle lookup alone is not enough: process id, class and site must all equal the stored
    /// entry.
    /// </summary>
    private bool IsManual(WindowInfo window, PokerSite site) =>
        _manual.TryGetValue(window.Handle, out var entry)
        && entry.ProcessId == window.ProcessId && entry.ClassName == window.ClassName && entry.Site == site;

    private PokerClientIdentity? Identify(WindowInfo window)
    {
        // A process-name match wins and needs no file access.
        var identity = PokerClientProfiles.MatchProcess(window.Process);
        if (identity is not null) return identity;
        // A class that looks like a supported client's window is the structural hint passed on to
        // ResolveMetadata.
        var structural = RegexHelper.QWindowIconRegex().IsMatch(window.ClassName) || window.ClassName is PokerStarsTableClass or GGPokerWindowClass;
        // Metadata is read only for windows with that hint or a candidate process name, which
        // keeps file and signature reads off unrelated windows.
        if (window.Path is null || !structural && !PokerClientProfiles.IsCandidateProcess(window.Process)) return null;
        // Caches by path, so each executable is read and its signature verified once per instance
        // instead of on every scan.
        if (!_executables.TryGetValue(window.Path, out var executable)) _executables[window.Path] = executable = ReadExecutable(window.Path);
        return PokerClientProfiles.ResolveMetadata(window.Process, executable.OriginalFilename, executable.ProductName, executable.CompanyName, executable.Publisher, structural);
    }

    private static DiagnosticExecutable ReadExecutable(string path)
    {
        try
        {
            // Null FileVersionInfo fields become empty strings. The signer lookup runs only after
            // the version read succeeds.
            var info = FileVersionInfo.GetVersionInfo(path);
            return new DiagnosticExecutable(info.FileVersion, info.OriginalFilename ?? "", info.ProductName ?? "", info.CompanyName ?? "", VerifiedPublisher(path));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // An unreadable file yields an all-empty record, and Identify caches that record for
            // its path.
            return new DiagnosticExecutable(null, "", "", "", "");
        }
    }

    /// <summary>The signer's name when Windows trusts the file's Authenticode signature; empty otherwise.</summary>
    private static string VerifiedPublisher(string path)
    {
        // Size carries the struct's marshalled size, as the native call expects in the first
        // field.
        var fileInfo = new WinTrustFileInfo { Size = Marshal.SizeOf<WinTrustFileInfo>(), FilePath = path };
        // WinTrustData refers to the file info by pointer, so the info is copied into unmanaged
        // memory that lives through the call.
        var filePointer = Marshal.AllocHGlobal(fileInfo.Size);
        try
        {
            // Marshalling copies the path string into unmanaged memory. DestroyStructure releases
            // it later.
            Marshal.StructureToPtr(fileInfo, filePointer, false);
            var data = new WinTrustData
            {
                Size = Marshal.SizeOf<WinTrustData>(),
                UiChoice = 2, // WTD_UI_NONE
                RevocationChecks = 0,
                UnionChoice = 1, // WTD_CHOICE_FILE
                File = filePointer,
                ProvFlags = 0x1000 // WTD_CACHE_ONLY_URL_RETRIEVAL
            };
            var action = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE"); // WINTRUST_ACTION_GENERIC_VERIFY_V2
            // Any nonzero result means the signature was not trusted, and the signer is reported
            // as empty.
            if (WinVerifyTrust(-1, ref action, ref data) != 0) return "";
            // X509CertificateLoader reads no Authenticode signature, so the signed-file reader stays.
#pragma warning disable SYSLIB0057
            using var certificate = new X509Certificate2(X509Certificate.CreateFromSignedFile(path));
#pragma warning restore SYSLIB0057
            // The subject's simple name is what gets passed on as the publisher.
            return certificate.GetNameInfo(X509NameType.SimpleName, false);
        }
        catch (Exception exception) when (exception is System.Security.Cryptography.CryptographicException or IOException)
        {
            return "";
        }
        finally
        {
            // Releases the marshalled path string first and then the block itself. Both run even
            // when verification fails.
            Marshal.DestroyStructure<WinTrustFileInfo>(filePointer);
            Marshal.FreeHGlobal(filePointer);
        }
    }

    private static List<WindowInfo> EnumerateWindows()
    {
        List<WindowInfo> windows = [];
        // The callback returns true in every case, so enumeration covers all top-level windows.
        EnumWindows((handle, _) =>
        {
            if (!IsWindowVisible(handle)) return true;
            var title = new StringBuilder(512);
            // Titles longer than 511 characters are cut off, because the capacity of 512 includes
            // the terminating null.
            GetWindowText(handle, title, title.Capacity);
            // Untitled windows are skipped, so Scan and InspectWindows never see them.
            if (title.Length == 0) return true;
            var className = new StringBuilder(256);
            GetClassName(handle, className, className.Capacity);
            GetWindowThreadProcessId(handle, out uint pid);
            // A window whose process image path cannot be read is dropped entirely.
            var path = ProcessPath(pid);
            // The process name is the file name without extension, so "Client.exe" becomes
            // "Client".
            if (path is not null) windows.Add(new WindowInfo(handle, title.ToString(), className.ToString(), pid, Path.GetFileNameWithoutExtension(path), path));
            return true;
        }, 0);
        return windows;
    }

    private static string? ProcessPath(uint pid)
    {
        const uint QueryLimitedInformation = 0x1000;
        var process = OpenProcess(QueryLimitedInformation, false, pid);
        // Zero means the process could not be opened, and the caller then skips the window.
        if (process == 0) return null;
        try
        {
            var path = new StringBuilder(1024);
            // size goes in as the buffer capacity and comes back as the number of characters
            // written, which bounds ToString.
            int size = path.Capacity;
            return QueryFullProcessImageName(process, 0, path, ref size) ? path.ToString(0, size) : null;
        }
        finally { CloseHandle(process); }
    }

    private delegate bool EnumWindowsProc(nint handle, nint parameter);

    /// <summary>
    /// Field order and types follow the native WINTRUST_FILE_INFO layout, so reordering them breaks
    /// the call.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WinTrustFileInfo
    {
        public int Size;
        [MarshalAs(UnmanagedType.LPWStr)] public string FilePath;
        public nint File;
        public nint KnownSubject;
    }

    /// <summary>
    /// Follows the native WINTRUST_DATA layout field for field. Unset fields stay zero, for example
    /// StateAction.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct WinTrustData
    {
        public int Size;
        public nint PolicyCallbackData;
        public nint SipClientData;
        public int UiChoice;
        public int RevocationChecks;
        public int UnionChoice;
        public nint File;
        public int StateAction;
        public nint StateData;
        public nint UrlReference;
        public int ProvFlags;
        public int UiContext;
        public nint SignatureSettings;
    }

    /// <summary>
    /// The Unicode charset matches how the StringBuilder buffers and the path string are
    /// marshalled.
    /// </summary>
    [DllImport("user32.dll")] private static extern bool EnumWindows(EnumWindowsProc callback, nint parameter);
    [DllImport("user32.dll")] private static extern bool IsWindowVisible(nint window);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetWindowText(nint window, StringBuilder text, int count);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetClassName(nint window, StringBuilder text, int count);
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(nint window, out uint pid);
    [DllImport("kernel32.dll")] private static extern nint OpenProcess(uint access, bool inherit, uint pid);
    [DllImport("kernel32.dll")] private static extern bool CloseHandle(nint handle);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] private static extern bool QueryFullProcessImageName(nint process, int flags, StringBuilder path, ref int size);
    [DllImport("wintrust.dll", CharSet = CharSet.Unicode)] private static extern int WinVerifyTrust(nint window, ref Guid action, ref WinTrustData data);
}
