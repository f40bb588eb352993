/*
 * Persists TilingSettings as indented JSON, and one semaphore serializes loads, saves and backup
 * listing. When a load fails, _writeBlocked makes ordinary saves refuse to overwrite the file
 * until a later load succeeds or SaveRecoveredAsync writes. Each save writes a temporary file and
 * swaps it in, keeping a ".previous" copy. Before that, it copies the old file into a backups
 * folder when the layouts changed, then trims that folder to 50 files. ListBackupsAsync and
 * ReadBackupAsync expose these copies for restoring, and failures are reported through LastError
 * rather than thrown.
 */
using System.IO;
using System.Text.Json;
using PokerTilingManager.Models;

namespace PokerTilingManager.Services;

public sealed class SettingsStore
{
    private readonly string _path;
    /// <summary>
    /// Allows one holder at a time, so load, save and backup listing never interleave on the file,
    /// _writeBlocked or LastError.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// While set, SaveAsync returns without writing; only SaveRecoveredAsync, or a successful load,
    /// clears it.
    /// </summary>
    private bool _writeBlocked;
    public SettingsStore(string? path = null) => _path = path ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PokerTilingManager", "settings.json");
    public string? LastError { get; private set; }
    public async Task<TilingSettings> LoadAsync()
    {
        await _gate.WaitAsync();
        try
        {
            LastError = null;
            // A missing file is a normal first run: defaults are returned, no error is set and
            // _writeBlocked is left as it was.
            if (!File.Exists(_path)) return new TilingSettings(false, "", 2, 2, null, null, "", null, PlayerLookupMode.CopyNames, false, 20);
            var loaded = ReadSettings(await File.ReadAllTextAsync(_path));
            // A successful read lifts any block left by an earlier failed load.
            _writeBlocked = false;
            return loaded with { PlayerLookupMode = PlayerLookupModes.Normalize(loaded.PlayerLookupMode) };
        }
        catch (JsonException)
        {
            // This also catches ReadSettings' own shape and layout checks, so valid JSON that is
            // not a usable settings document blocks writes too.
            _writeBlocked = true;
            LastError = "The saved settings file could not be read. Your settings have not been overwritten.";
            return new TilingSettings(false, "", 2, 2, null, null, "", null, PlayerLookupMode.CopyNames, false, 20);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _writeBlocked = true;
            LastError = "Poker Tiling Manager could not open the saved settings file.";
            return new TilingSettings(false, "", 2, 2, null, null, "", null, PlayerLookupMode.CopyNames, false, 20);
        }
        finally { _gate.Release(); }
    }
    public Task SaveAsync(TilingSettings settings) => SaveCoreAsync(settings, false);

    private async Task SaveCoreAsync(TilingSettings settings, bool recovering)
    {
        await _gate.WaitAsync();
        // A GUID makes each temporary name unique; the finally block deletes it if the swap did
        // not consume it.
        var temporaryPath = $"{_path}.{Guid.NewGuid():N}.tmp";
        try
        {
            LastError = null;
            if (_writeBlocked && !recovering)
            {
                LastError = "The unreadable settings file is protected. Use Restore layouts to recover a backup before saving.";
                return;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            if (File.Exists(_path))
            {
                var existing = await File.ReadAllTextAsync(_path);
                try
                {
                    // Only changes to the normalized layouts trigger a backup; changes to other
                    // settings alone do not.
                    var oldLayouts = LayoutJson(ReadSettings(existing));
                    var newLayouts = LayoutJson(settings);
                    if (oldLayouts != newLayouts)
                    {
                        Directory.CreateDirectory(BackupDirectory);
                        // The UTC timestamp with seven fractional digits makes names sort
                        // chronologically, and the GUID prevents collisions within the same tick.
                        await File.WriteAllTextAsync(Path.Combine(BackupDirectory, $"{DateTime.UtcNow:yyyyMMdd-HHmmss-fffffff}-{Guid.NewGuid():N}.json"), existing);
                    }
                }
                catch (JsonException)
                {
                    // An unparseable existing file blocks an ordinary save; a recovery save first
                    // keeps it as ".unreadable-<guid>" and then overwrites it.
                    if (!recovering)
                    {
                        _writeBlocked = true;
                        LastError = "Saved settings are unreadable. Use Restore layouts; the original file has not been overwritten.";
                        return;
                    }
                    File.Copy(_path, _path + $".unreadable-{Guid.NewGuid():N}");
                }
            }
            await File.WriteAllTextAsync(temporaryPath, JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true }));
            // File.Replace moves the temporary file over the target and keeps the old content as
            // ".previous", which is overwritten on every save.
            if (File.Exists(_path)) File.Replace(temporaryPath, _path, _path + ".previous", true);
            else File.Move(temporaryPath, _path);
            _writeBlocked = false;
            if (!Directory.Exists(BackupDirectory)) return;
            // Because names start with the sortable stamp, descending name order is newest first;
            // everything past the 50 newest is deleted, and files that cannot be deleted are
            // skipped.
            foreach (var oldBackup in new DirectoryInfo(BackupDirectory).GetFiles("*.json").OrderByDescending(f => f.Name).Skip(50))
                try
                {
                    oldBackup.Delete();
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { LastError = "Settings changes could not be saved. Check that your Windows account can write to Local AppData."; }
        finally
        {
            try
            {
                // Cleanup errors are swallowed so the gate is still released after the temporary
                // file is handled.
                if (File.Exists(temporaryPath)) File.Delete(temporaryPath);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
            }
            _gate.Release();
        }
    }
    private static string LayoutJson(TilingSettings settings) => JsonSerializer.Serialize(TilingLayoutProfiles.Normalize(settings).Layouts);
    private static TilingSettings ReadSettings(string json)
    {
        using var document = JsonDocument.Parse(json);
        // The root must be an object carrying at least one known property; for example, "{}" or
        // "[1]" is rejected.
        if (document.RootElement.ValueKind != JsonValueKind.Object ||
            (!document.RootElement.TryGetProperty("Rows", out _) &&
             !document.RootElement.TryGetProperty("Layouts", out _) &&
             !document.RootElement.TryGetProperty("AutoTileEnabled", out _) &&
             !document.RootElement.TryGetProperty("PlayerLookupMode", out _)))
            throw new JsonException("Not a settings document.");
        var loaded = JsonSerializer.Deserialize<TilingSettings>(json) ?? throw new JsonException();
        // A null layout, a blank Id, or any slot narrower or shorter than 1 (inside a layout or at
        // the top level) becomes a JsonException, so callers treat it like corrupt JSON.
        if (loaded.EffectiveLayouts.Any(l => l == null || string.IsNullOrWhiteSpace(l.Id) ||
                                              l.EffectiveSlots.Any(s => s == null || s.Width < 1 || s.Height < 1)) ||
            loaded.EffectiveSlots.Any(s => s == null || s.Width < 1 || s.Height < 1)) throw new JsonException("Invalid saved layout.");
        return loaded;
    }
    private string BackupDirectory => _path + ".backups";
    internal string TutorialDirectory => _path + ".tutorial";
    internal async Task<List<BackupEntry>> ListBackupsAsync()
    {
        await _gate.WaitAsync();
        try
        {
            LastError = null;
            var files = Directory.Exists(BackupDirectory) ? Directory.GetFiles(BackupDirectory, "*.json").ToList() : new();
            // The ".previous" file left by File.Replace is offered alongside the timestamped
            // backups.
            if (File.Exists(_path + ".previous")) files.Add(_path + ".previous");
            var entries = new List<BackupEntry>();
            foreach (var file in files)
                try
                {
                    var settings = ReadSettings(await File.ReadAllTextAsync(file));
                    // Unreadable files are skipped silently, and SavedAt is the file's local
                    // last-write time.
                    entries.Add(new(file, File.GetLastWriteTime(file), TilingLayoutProfiles.Normalize(settings).Layouts.Count));
                }
                catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
                {
                }
            return entries.OrderByDescending(b => b.SavedAt).ToList();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { LastError = "Could not read the layout backup folder."; return new(); }
        finally { _gate.Release(); }
    }
    internal async Task<TilingSettings?> ReadBackupAsync(BackupEntry backup)
    {
        try
        {
            var path = Path.GetFullPath(backup.Path);
            // After GetFullPath, only the ".previous" file or a file directly inside the backups
            // folder is read; any other path returns null without setting LastError.
            if (path != Path.GetFullPath(_path + ".previous") && Path.GetDirectoryName(path) != Path.GetFullPath(BackupDirectory)) return null;
            return ReadSettings(await File.ReadAllTextAsync(path));
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        { LastError = "This backup could not be read. Your current layouts have not been changed."; return null; }
    }
    /// <summary>
    /// Bypasses the write block and preserves any unreadable original, so a restored backup can
    /// replace a corrupt file.
    /// </summary>
    internal Task SaveRecoveredAsync(TilingSettings settings) => SaveCoreAsync(settings, true);
    internal sealed record BackupEntry(string Path, DateTime SavedAt, int LayoutCount)
    {
        public override string ToString() => $"{SavedAt:g} - {LayoutCount} layout(s)";
    }
}
