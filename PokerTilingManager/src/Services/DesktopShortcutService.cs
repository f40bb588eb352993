using System.IO;

namespace PokerTilingManager.Services;

/// <summary>Keeps a desktop shortcut that starts the running executable.</summary>
internal static class DesktopShortcutService
{
    /// <summary>Creates the shortcut, or points it at this executable again after an update; failures are ignored.</summary>
    internal static void EnsureForCurrentExecutable()
    {
        try
        {
            var executable = Environment.ProcessPath;
            var shellType = Type.GetTypeFromProgID("WScript.Shell");
            if (executable is null || shellType is null) return;
            var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Poker Tiling Manager.lnk");
            dynamic shell = Activator.CreateInstance(shellType)!;
            dynamic shortcut = shell.CreateShortcut(path);
            if (File.Exists(path) && string.Equals((string)shortcut.TargetPath, executable, StringComparison.OrdinalIgnoreCase)) return;
            shortcut.TargetPath = executable;
            shortcut.WorkingDirectory = Path.GetDirectoryName(executable);
            shortcut.IconLocation = executable + ",0";
            shortcut.Save();
        }
        catch (Exception)
        {
            // A missing desktop shortcut never stops the app.
        }
    }
}
