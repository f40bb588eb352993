/*
 * Installs an update that a JSON manifest in the local application data Updates folder describes.
 * It checks the argument path, the manifest size and fields, and the archive's size and SHA-256,
 * all before touching the running copy. It then waits for the previous process to close, extracts
 * into a new Releases subfolder, records the previous executable path and starts the new
 * executable. Every failure ends in the warning shown by Main.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Text.Json;
using PokerTilingManager.Updates;

namespace PokerTilingManager.Updater;
internal static class Program
{
    /// <summary>
    /// Every exception from Install, validation failures included, ends in the same warning box and
    /// is not rethrown; Install itself deletes nothing from the previous copy.
    /// </summary>
    [STAThread] private static void Main(string[] args)
    { try { Install(args); } catch { System.Windows.Forms.MessageBox.Show("The update could not finish. Your previous application and saved layouts have not been removed. Open the previous copy or download again from releases.example/download.", "Poker Tiling Manager update", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning); } }
    private static void Install(string[] args)
    {
        string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PokerTilingManager"), updates = Path.Combine(root, "Updates");
        // IsWithin needs a separator after the root, so only paths strictly below Updates pass and
        // the Updates folder itself is rejected.
        if (args.Length != 1 || !UpdatePackagePolicy.IsWithin(args[0], updates)) throw new InvalidDataException();
        string manifestPath = Path.GetFullPath(args[0]); UpdatePackagePolicy.RejectReparseParents(Path.GetDirectoryName(manifestPath)!);
        // The manifest is capped at 16384 bytes before it is read whole into memory.
        if (new FileInfo(manifestPath).Length > 16384) throw new InvalidDataException();
        UpdateInstallPlan plan = JsonSerializer.Deserialize<UpdateInstallPlan>(File.ReadAllText(manifestPath)) ?? throw new InvalidDataException();
        // The archive must be package.zip next to the manifest, and the previous executable is
        // checked by file name only.
        if (!UpdatePackagePolicy.ValidManifest(plan.Package) || Path.GetFullPath(plan.ArchivePath) != Path.Combine(Path.GetDirectoryName(manifestPath)!, "package.zip") || !Path.GetFileName(plan.PreviousExecutable).Equals("PokerTilingManager.exe", StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException();
        // The hash is checked before waiting or extracting, so a mismatching package stops the
        // install before anything is written.
        UpdatePackagePolicy.VerifyArchiveAsync(plan.ArchivePath, plan.Package).GetAwaiter().GetResult();
        // Start time and executable path must both match, so a reused process ID is not taken for
        // the running copy: the old copy has then closed, and the install goes on without waiting.
        // GetProcessById throws ArgumentException when the process has already exited, and the
        // install then goes on too.
        try { using Process old = Process.GetProcessById(plan.ProcessId); if (old.StartTime.ToUniversalTime().Ticks == plan.ProcessStartedUtcTicks && string.Equals(old.MainModule?.FileName, plan.PreviousExecutable, StringComparison.OrdinalIgnoreCase) && !old.WaitForExit(120_000)) throw new IOException("Application has not closed."); } catch (ArgumentException) { }
        string releases = Path.Combine(root, "Releases"); UpdatePackagePolicy.RejectReparseParents(releases);
        // The GUID suffix gives each attempt a new folder, such as "1.4.2-" plus 32 hex digits,
        // and ExtractVerifiedArchive requires that folder not to exist yet.
        string destination = Path.Combine(releases, plan.Package.Version + "-" + Guid.NewGuid().ToString("N")); string executable = UpdatePackagePolicy.ExtractVerifiedArchive(plan.ArchivePath, destination, plan.Package.Version);
        File.WriteAllText(Path.Combine(destination, "Previous version.txt"), "Previous application (kept for recovery):\r\n" + plan.PreviousExecutable);
        using Process child = Process.Start(new ProcessStartInfo(executable) { UseShellExecute = true, WorkingDirectory = destination }) ?? throw new IOException();
    }
}
