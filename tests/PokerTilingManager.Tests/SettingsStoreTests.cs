/*
 * Checks SettingsStore's JSON round trip, and that backups are made only when a layout changes. It
 * also checks that an unreadable or invalid file sets LastError and blocks ordinary saves until
 * SaveRecoveredAsync moves the file aside.
 */
using PokerTilingManager.Models;
using PokerTilingManager.Services;
using Xunit;

namespace PokerTilingManager.Tests;

public sealed class SettingsStoreTests : IDisposable
{
    /// <summary>
    /// Fresh temp folder per test instance; Dispose deletes it with its contents.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("ptm-settings-").FullName;
    private string SettingsPath => Path.Combine(_folder, "settings.json");

    public void Dispose() => Directory.Delete(_folder, true);

    /// <summary>
    /// One layout "a" with a single 800×600 slot; only the layout name varies between saves.
    /// </summary>
    private static TilingSettings WithLayout(string name) =>
        new(ActiveLayoutId: "a", Layouts: [new TilingLayout("a", name, Slots: [new TilingSlot(1, 0, 0, 800, 600, "M")])]);

    [Fact]
    public async Task SavedSettingsLoadBackAndALayoutChangeKeepsABackup()
    {
        var store = new SettingsStore(SettingsPath);
        await store.SaveAsync(WithLayout("First"));
        // Changing only GridSize while keeping the same layout creates no .backups folder.
        await store.SaveAsync(WithLayout("First") with { GridSize = 50 });
        Assert.False(Directory.Exists(SettingsPath + ".backups"));

        // Renaming the layout makes the store back up the earlier "First" layout.
        await store.SaveAsync(WithLayout("Second"));
        var loaded = await new SettingsStore(SettingsPath).LoadAsync();

        Assert.Null(store.LastError);
        Assert.Equal("Second", loaded.EffectiveLayouts[0].Name);
        var backups = await store.ListBackupsAsync();
        // The list also holds an entry ending in ".previous"; the other entry holds the earlier
        // layout.
        var backup = await store.ReadBackupAsync(backups.First(b => !b.Path.EndsWith(".previous")));
        Assert.Equal("First", backup!.EffectiveLayouts[0].Name);
    }

    [Fact]
    public async Task AnUnreadableFileBlocksOrdinarySavesUntilARecoverySave()
    {
        await File.WriteAllTextAsync(SettingsPath, "{ not json");
        var store = new SettingsStore(SettingsPath);

        var loaded = await store.LoadAsync();
        Assert.NotNull(store.LastError);
        Assert.Empty(loaded.EffectiveLayouts);

        // While the last load failed, an ordinary save is refused: LastError stays set and the
        // file keeps its original bytes.
        await store.SaveAsync(WithLayout("Fresh"));
        Assert.NotNull(store.LastError);
        Assert.Equal("{ not json", await File.ReadAllTextAsync(SettingsPath));

        // The recovery save moves the unreadable file aside under a settings.json.unreadable-*
        // name, writes the new settings and clears LastError.
        await store.SaveRecoveredAsync(WithLayout("Recovered"));
        Assert.Null(store.LastError);
        Assert.Single(Directory.GetFiles(_folder, "settings.json.unreadable-*"));
        Assert.Equal("Recovered", (await store.LoadAsync()).EffectiveLayouts[0].Name);
    }

    [Fact]
    public async Task LayoutsWithEmptySpacesOrOtherDocumentsCountAsUnreadable()
    {
        // A slot with width 0 makes the whole file count as unreadable, not only that slot.
        await File.WriteAllTextAsync(SettingsPath, """{"Layouts":[{"Id":"a","Name":"x","Slots":[{"Slot":1,"Width":0,"Height":5,"MonitorDeviceName":"M"}]}]}""");
        var store = new SettingsStore(SettingsPath);
        await store.LoadAsync();
        Assert.NotNull(store.LastError);

        // A JSON object with none of the settings fields is treated as a different document and
        // marked unreadable.
        await File.WriteAllTextAsync(SettingsPath, """{"Unrelated":1}""");
        await store.LoadAsync();
        Assert.NotNull(store.LastError);

        // An out-of-range enum value falls back to CopyNames without an error, so one bad field
        // does not reject the file.
        await File.WriteAllTextAsync(SettingsPath, """{"Rows":2,"PlayerLookupMode":42}""");
        Assert.Equal(PlayerLookupMode.CopyNames, (await store.LoadAsync()).PlayerLookupMode);
        Assert.Null(store.LastError);
    }
}
