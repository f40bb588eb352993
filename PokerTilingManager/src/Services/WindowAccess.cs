using System.Runtime.InteropServices;

namespace PokerTilingManager.Services;

/// <summary>
/// Windows bars moving windows between privilege levels. The controller can recognise
/// elevated poker clients; when one runs as administrator, only an elevated controller
/// may tile it, and the buttons say so instead of appearing to be broken.
/// </summary>
internal static class WindowAccess
{
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(
        nint window, out uint pid);
    [DllImport("kernel32.dll")] private static extern nint OpenProcess(
        uint access, bool inherit, uint pid);
    [DllImport("kernel32.dll")] private static extern bool CloseHandle(nint handle);
    [DllImport("advapi32.dll")] private static extern bool OpenProcessToken(
        nint process, uint access, out nint token);
    [DllImport("advapi32.dll")] private static extern bool GetTokenInformation(
        nint token, int kind, nint data, uint size, out uint needed);
    [DllImport("advapi32.dll")] private static extern nint GetSidSubAuthorityCount(nint sid);
    [DllImport("advapi32.dll")] private static extern nint GetSidSubAuthority(nint sid, uint index);

    /// <summary>
    /// True/false when both levels were read; null when Windows refused (process gone,
    /// access denied). Equal integrity lets UIPI pass, so only a HIGHER window is
    /// "elevated".
    /// </summary>
    internal static bool? IsHigherIntegrity(nint window) =>
        IsHigherIntegrity(window, (uint)Environment.ProcessId);

    /// <summary>
    /// Compares the window's process against an explicit controller process id.
    /// </summary>
    internal static bool? IsHigherIntegrity(nint window, uint controllerPid)
    {
        // The return value is not checked; an unusable pid makes OpenProcess fail and the result
        // null.
        GetWindowThreadProcessId(window, out uint pid);
        int? theirs = Integrity(pid);
        int? ours = Integrity(controllerPid);
        return theirs is null || ours is null ? null : theirs > ours;
    }

    private static int? Integrity(uint pid)
    {
        // Limited query access is enough to open the token, even for many processes the controller
        // cannot otherwise inspect.
        const uint QueryLimitedInformation = 0x1000, TokenQuery = 0x0008;
        const int IntegrityLevelClass = 25;  // TOKEN_INFORMATION_CLASS.TokenIntegrityLevel

        nint process = OpenProcess(QueryLimitedInformation, false, pid);
        nint token = 0;
        try
        {
            if (process == 0 || !OpenProcessToken(process, TokenQuery, out token)) return null;
            // This first call has no buffer and is expected to fail. It only reports the size
            // needed.
            GetTokenInformation(token, IntegrityLevelClass, 0, 0, out uint needed);
            // Rejects a missing or implausibly large size before allocating.
            if (needed == 0 || needed > 65536) return null;

            nint block = Marshal.AllocHGlobal((int)needed);
            try
            {
                if (!GetTokenInformation(token, IntegrityLevelClass, block, needed, out _)) return null;
                // The label's SID pointer points inside this same block, so it is read before the
                // block is freed.
                nint sid = Marshal.ReadIntPtr(block);
                byte count = Marshal.ReadByte(GetSidSubAuthorityCount(sid));
                // The integrity level is the SID's last sub-authority, for example 0x2000 for
                // medium and 0x3000 for high.
                return count == 0 ? null : Marshal.ReadInt32(GetSidSubAuthority(sid, count - 1u));
            }
            finally { Marshal.FreeHGlobal(block); }
        }
        finally
        {
            if (token != 0) CloseHandle(token);
            if (process != 0) CloseHandle(process);
        }
    }
}
