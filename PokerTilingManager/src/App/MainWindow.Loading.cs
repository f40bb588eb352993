/*
 * Sets up and loads the main tiling window. The constructor builds the tiling engine around the
 * table scanner, fills the monitor pickers and wires the timers and events; a Closed handler stops
 * and disposes all of it. When the window has loaded, LoadAsync reads the saved settings and
 * matches the layouts to the current displays. It then fills the layout picker and slot editor,
 * starts the engine and timers, and resets the undo history. The layout helpers keep _layouts,
 * _activeLayoutId, _slots and _priority in step, with Render rebuilding the priority list from
 * them. InstallUpdate_Click checks for and downloads an update, asks the user, saves, then hands
 * off to a helper and exits.
 */
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using PokerTilingManager.Models;
using PokerTilingManager.Services;

namespace PokerTilingManager.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Undo/redo history; LoadAsync resets it with a snapshot only after loading finishes, so the
    /// first undo state is the layout as loaded.
    /// </summary>
    private readonly LayoutEditHistory _editHistory = new();
    private readonly AutomaticLayoutSelector _automaticSelector = new();
    private List<AutomaticLayoutRule> _automaticRules = [];
    private List<TableHotkeyBinding> _tableHotkeyBindings = TableHotkeys.Defaults();
    private string _pinPickerSignature = "";
    private List<CapturedTable> _reviewCapturedTables = [];
    private readonly List<(TextBox Minimum, TextBox Maximum, ComboBox Layout)> _ruleEditors = [];
    private readonly List<(TableHotkeyAction Action, ComboBox Key, ComboBox? Layout)> _hotkeyEditors = [];
    private readonly CancellationTokenSource _updateCheckCancellation = new();
    private readonly PokerTableScanner _scanner = new();
    /// <summary>
    /// Drives the engine's tick, the placement warning and the workflow tick four times a second;
    /// started in LoadAsync.
    /// </summary>
    private readonly DispatcherTimer _tilingTimer = new() { Interval = TimeSpan.FromMilliseconds(250) };
    /// <summary>
    /// Licence revalidation timer; LoadAsync starts it only outside design review.
    /// </summary>
    private readonly DispatcherTimer _licenceTimer = new() { Interval = TimeSpan.FromMinutes(10) };
    /// <summary>
    /// Created without an interval here; each tick rolls the RNG.
    /// </summary>
    private readonly DispatcherTimer _rngRefreshTimer = new();
    private readonly DispatcherTimer _sessionTimer = new() { Interval = TimeSpan.FromSeconds(1) };
    private readonly DailySessionTimerState _dailySessionTimerState = new();
    /// <summary>
    /// Editable copy of the active layout's slots, filled by LoadLayoutIntoEditor and copied back
    /// out by CaptureActiveLayout.
    /// </summary>
    private readonly List<TilingSlot> _slots = [];
    /// <summary>
    /// Slot numbers in rank order; Render passes it through NormalizePriority with the current slot
    /// count before listing it.
    /// </summary>
    private readonly List<int> _priority = [];
    private readonly List<TilingLayout> _layouts = [];
    /// <summary>
    /// Compared with layout ids ignoring case; ActiveLayout relies on it naming an entry in
    /// _layouts.
    /// </summary>
    private string _activeLayoutId = TilingLayoutProfiles.DefaultLayoutId;
    private double _canvasScale = 1;

    public event EventHandler? SignedOut;

    /// <summary>
    /// In design review no placement inspector is passed, so the detection dialog works from the
    /// scanner alone.
    /// </summary>
    private void Detection_Click(object sender, RoutedEventArgs e)
        => new DetectionWindow(_scanner, App.IsDesignReview ? null : _engine.InspectPlacement) { Owner = this }.ShowDialog();

    public MainWindow(LicensingSession session, LicensingClient licensingClient, SecureSessionStore sessionStore, SettingsStore? settingsStore = null)
        : this(session, licensingClient, sessionStore, settingsStore, null) { }

    internal MainWindow(LicensingSession session, LicensingClient licensingClient, SecureSessionStore sessionStore, SettingsStore? settingsStore, IApplicationUpdateService? applicationUpdateService = null)
    {
        InitializeComponent();
        if (App.IsDesignReview)
        {
            Title = "Poker Tiling Manager — Local design review (not published)";
            ReviewBanner.Visibility = Visibility.Visible;
        }

        PreviewKeyDown += LayoutShortcut_KeyDown;
        // The engine's table source returns the review sample tables when in design review and
        // samples are set; otherwise it runs a live scan on each call.
        _engine = new(() => App.IsDesignReview && _reviewSampleTables is not null ? _reviewSampleTables : _scanner.Scan(), App.IsDesignReview);
        _settingsStore = settingsStore ?? new(null);
        _applicationUpdateService = applicationUpdateService ?? new ApplicationUpdateService();
        _playerNameClipboard = new PlayerNameClipboardService(Dispatcher, null);
        _session = session;
        _licensingClient = licensingClient;
        _sessionStore = sessionStore;
        AccountEmailText.Text = session.Email;
        UpdateBillingDisplay();
        if (App.IsDesignReview)
        {
            LicenceStatusText.Text = "OFFLINE REVIEW";
        }

        InstalledVersionText.Text = "Installed version: " + _applicationUpdateService.InstalledVersion;
        HomeVersionText.Text = "Installed version: " + _applicationUpdateService.InstalledVersion;
        // First Loaded subscriber; LoadAsync is added later, and each async handler runs only up
        // to its first await before the next one starts.
        Loaded += async (_, _) => await ShowPartnerHomeAsync();

        // The entry with a null device name stands for the whole desktop and is selected by
        // default below.
        CanvasViewPicker.Items.Add(new CanvasViewItem(null, "ALL SCREENS"));
        foreach (var screen in System.Windows.Forms.Screen.AllScreens)
        {
            // For example, a working area of 1920 × 1040 gives a label such as "<monitor>  (1920 ×
            // 1040)".
            var label = $"{MonitorLabel(screen.DeviceName)}  ({screen.WorkingArea.Width} × {screen.WorkingArea.Height})";
            MonitorPicker.Items.Add(new MonitorItem(screen.DeviceName, label));
            SlotMonitorPicker.Items.Add(new MonitorItem(screen.DeviceName, label));
            CanvasViewPicker.Items.Add(new CanvasViewItem(screen.DeviceName, label));
        }
        CanvasViewPicker.SelectedIndex = 0;

        // The warning text is hidden whenever the engine reports no placement warning, and it is
        // cleared to an empty string.
        _tilingTimer.Tick += async (_, _) =>
        {
            _engine.Tick();
            PlacementWarningText.Text = _engine.PlacementWarning ?? "";
            PlacementWarningText.Visibility = _engine.PlacementWarning is null ? Visibility.Collapsed : Visibility.Visible;
            await WorkflowTickAsync();
        };
        _licenceTimer.Tick += async (_, _) => await RevalidateLicenceAsync();
        _rngRefreshTimer.Tick += (_, _) => RollRng();
        _sessionTimer.Tick += (_, _) => UpdateSessionTimer();
        // Dispatcher.Invoke runs HandleTablesChanged on the window's thread, whichever thread
        // raises the event.
        _engine.TablesChanged += (_, _) => Dispatcher.Invoke(HandleTablesChanged);
        _playerNameClipboard.PlayerNameCopied += (_, name) => SetPlayerLookupStatus($"Copied “{name}” to the clipboard.");
        _playerNameClipboard.SharkScopeSearchOpened += (_, name) => SetPlayerLookupStatus($"Copied “{name}” and opened its SharkScope search.");
        _playerNameClipboard.PlayerNameCopyFailed += (_, message) => SetPlayerLookupStatus(message);
        Loaded += async (_, _) => await LoadAsync();
        // Records at Closing whether this window is the application's main window, so the Closed
        // handler can decide whether to end the application.
        Closing += (_, _) => _wasMainWindowWhenClosing = Application.Current.MainWindow == this;
        // Cancelling the update token ends a pending check or download, and _closed tells async
        // continuations not to touch the UI.
        Closed += (_, _) =>
        {
            _scanner.Dispose();
            _tableHotkeys?.Dispose();
            _closed = true;
            PartnerHomeBrowser.Dispose();
            _updateCheckCancellation.Cancel();
            _playerNameClipboard.Dispose();
            _tilingTimer.Stop();
            _licenceTimer.Stop();
            _rngRefreshTimer.Stop();
            _sessionTimer.Stop();
            // The whole application exits only when the window closes without a sign-out and was
            // the main window.
            if (!_signedOut && _wasMainWindowWhenClosing) ((App)Application.Current).ExitApplication();
        };
    }

    private async void InstallUpdate_Click(object? sender, RoutedEventArgs e)
    {
        // _updateInstalling stops a second click from starting another install while one is
        // running; the button is also disabled below.
        if (_updateInstalling) return;
        if (App.IsDesignReview)
        {
            MessageBox.Show(this,
                "Update preview\n\n1. Download a newer package from the official PTM website.\n2. Check its size, SHA-256 hash, archive paths and application version.\n3. Ask before closing PTM.\n4. Install into a new per-user version folder and reopen.\n\nYour previous version and saved layouts are kept. No download, install, restart or desktop shortcut change happens in this review.",
                "One-click updates — preview");
            return;
        }

        _updateInstalling = true;
        InstallUpdateButton.IsEnabled = false;
        try
        {
            var updateResult = await _applicationUpdateService.CheckAsync(_updateCheckCancellation.Token);
            // A result with no package counts as "no update" even when its state says one is
            // available.
            if (updateResult.State != ApplicationUpdateState.UpdateAvailable || updateResult.Package is null)
            {
                UpdateStatusText.Text = "No verified newer update is available. Try checking again later.";
                return;
            }

            var installer = new ApplicationUpdateInstaller();
            UpdateStatusText.Text = "Downloading and checking the update. PTM will not close without your confirmation.";
            // Progress<int> posts each percentage back to the thread that created it, so the
            // detail text can be set from the callback.
            var progress = new Progress<int>(value =>
                UpdateCheckDetailText.Text = $"Downloaded {value}% — checking package integrity before installation.");
            var plan = await installer.PrepareAsync(
                updateResult.Package,
                progress,
                _updateCheckCancellation.Token);
            // The window may have closed during the download; if so, stop before showing a dialog.
            if (_closed) return;

            // No is the default button, so dismissing the dialog postpones the update.
            if (MessageBox.Show(this,
                    $"Version {updateResult.LatestVersion} is ready. Restart PTM to install?\n\n" +
                    "Tiling pauses during restart; poker tables stay open. Layouts and login data remain in your Windows profile. " +
                    "Your old version is kept. The desktop shortcut will point to the new version; replace any old pinned taskbar shortcut yourself.",
                    "Install verified update",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question,
                    MessageBoxResult.No) != MessageBoxResult.Yes)
            {
                UpdateStatusText.Text = "Update postponed. Your running version is unchanged.";
                return;
            }

            // Layouts are saved before exiting; a non-null _settingsWarning afterwards stops the
            // install.
            await SaveAsync(silent: true);
            if (_settingsWarning is not null)
            {
                UpdateStatusText.Text = "Update paused because layouts could not be saved.";
                return;
            }

            // After the helper starts, tiling, player lookup and hotkeys are turned off so nothing
            // acts on tables while the application exits.
            ApplicationUpdateInstaller.StartHelper(plan);
            _engine.SetEnabled(false);
            _playerNameClipboard.Stop();
            _tableHotkeys?.Clear();
            ((App)Application.Current).ExitApplication();
        }
        catch (OperationCanceledException)
        {
            if (!_closed) UpdateStatusText.Text = "Update cancelled. Current version unchanged.";
        }
        catch (Exception)
        {
            if (!_closed)
                UpdateStatusText.Text = "Update could not be verified or installed. Your current version is unchanged. Try again or use Download latest version.";
        }
        finally
        {
            // The flag is always cleared, but the button is re-enabled only while the window is
            // still open.
            _updateInstalling = false;
            if (!_closed) InstallUpdateButton.IsEnabled = true;
        }
    }

    private async Task LoadAsync()
    {
        _loading = true;
        var loaded = await _settingsStore.LoadAsync();
        SnapGridCheck.IsChecked = loaded.SnapToGridEnabled;
        // Maps the saved grid size to the picker: 10 → index 0, 50 → index 2, any other value (for
        // example 25) → index 1.
        GridSizePicker.SelectedIndex = loaded.GridSize == 10 ? 0 : loaded.GridSize == 50 ? 2 : 1;
        // Read right after loading, so it reflects this load rather than a later save.
        var hadLoadError = _settingsStore.LastError;
        // True when the saved settings held no layouts; together with monitor remapping, it later
        // triggers a silent save.
        var seededDefaults = loaded.EffectiveLayouts.Count == 0;
        var (normalizedActiveId, normalizedLayouts) = TilingLayoutProfiles.Normalize(loaded);
        _layouts.Clear();
        var displaysAtStartup = MonitorScreenResolver.Snapshot();
        // Each normalized layout is restored against one display snapshot taken at startup.
        _layouts.AddRange(normalizedLayouts.Select(layout => MonitorScreenResolver.RestoreLayout(layout, displaysAtStartup)));
        // Pairs each restored layout with its normalized original; any change in monitor identity
        // or slot list means restoring remapped something worth saving.
        var restoredAnyMonitor = _layouts.Zip(normalizedLayouts)
            .Any(pair => pair.First.MonitorIdentity != pair.Second.MonitorIdentity ||
                         !pair.First.EffectiveSlots.SequenceEqual(pair.Second.EffectiveSlots));
        _activeLayoutId = normalizedActiveId;
        PopulateLayoutPicker();
        LoadLayoutIntoEditor(ActiveLayout);
        LoadWorkflowSettings(loaded);
        RefreshLayoutMonitorWarning();
        _loading = true;
        ApplyPlayerLookupMode(PlayerLookupModes.Normalize(loaded.PlayerLookupMode));
        _loading = false;
        Render();
        ConfigureWorkflowEngine();
        // Auto-tiling starts only outside design review and only if it was enabled in the saved
        // settings.
        _engine.SetEnabled(!App.IsDesignReview && loaded.AutoTileEnabled);
        // Lookup is started only for a mode other than Disabled; a failed Start leaves a status
        // message instead of an exception.
        if (!App.IsDesignReview && _playerNameClipboard.Mode != PlayerLookupMode.Disabled && !_playerNameClipboard.Start())
        {
            SetPlayerLookupStatus("Player lookup could not start. Restart Poker Tiling Manager.");
        }

        _tilingTimer.Start();
        if (!App.IsDesignReview) _licenceTimer.Start();
        RngAutoRefreshPicker.SelectedIndex = 0;
        UpdateSessionTimer();
        UpdateToggleState();
        // A load error takes precedence: it is kept as the settings warning and nothing is saved
        // over the file.
        if (hadLoadError is not null)
        {
            _settingsWarning = hadLoadError;
            StatusText.Text = hadLoadError;
        }
        else if (seededDefaults || restoredAnyMonitor)
        {
            // Even when defaults were seeded or monitors remapped, nothing is saved while a layout
            // monitor warning is showing.
            if (_layoutMonitorWarning is null) await SaveAsync(silent: true);
        }

        // _startupTutorialChecked limits the automatic tutorial check to one per window; it is
        // shown only outside design review and when the store says this email should see it.
        if (!_closed && !_startupTutorialChecked)
        {
            _startupTutorialChecked = true;
            var tutorialStore = new TutorialStore(_settingsStore.TutorialDirectory);
            if (!App.IsDesignReview && tutorialStore.ShouldShow(_session.Email))
                ShowTutorial();
        }
        // Re-applies the saved snap and grid values once the rest of loading is done, with
        // _loading raised around the assignments.
        _loading = true;
        SnapGridCheck.IsChecked = loaded.SnapToGridEnabled;
        GridSizePicker.SelectedIndex = loaded.GridSize == 10 ? 0 : loaded.GridSize == 50 ? 2 : 1;
        _loading = false;
        _editHistory.Reset(CaptureLayoutSnapshot());
        _historyReady = true;
        UpdateHistoryButtons();
    }

    private void Tutorial_Click(object sender, RoutedEventArgs e)
        => ShowTutorial();

    /// <summary>
    /// _tutorialOpen prevents a second modal tutorial; the finally block clears it even if showing
    /// or saving throws.
    /// </summary>
    private void ShowTutorial()
    {
        if (_closed || _tutorialOpen) return;
        _tutorialOpen = true;
        try
        {
            var tutorial = new TutorialWindow { Owner = this };
            tutorial.ShowDialog();
            var tutorialStore = new TutorialStore(_settingsStore.TutorialDirectory);
            // The dismissal is recorded per account email, together with whether the tutorial was
            // completed.
            if (!tutorialStore.RememberDismissal(_session.Email, tutorial.Completed))
                StatusText.Text = "Tutorial closed. Its reminder could not be saved, so it may appear again next time. Your layouts are unchanged.";
        }
        finally
        {
            _tutorialOpen = false;
        }
    }

    /// <summary>
    /// First throws InvalidOperationException when no layout matches, so _activeLayoutId must
    /// always name an entry in _layouts.
    /// </summary>
    private TilingLayout ActiveLayout => _layouts.First(layout => string.Equals(layout.Id, _activeLayoutId, StringComparison.OrdinalIgnoreCase));

    private void PopulateLayoutPicker()
    {
        // _layoutPickerLoading is raised while the picker is refilled and its selection set.
        _layoutPickerLoading = true;
        LayoutPicker.Items.Clear();
        foreach (var layout in _layouts) LayoutPicker.Items.Add(new LayoutItem(layout.Id, layout.Name));
        LayoutPicker.SelectedItem = LayoutPicker.Items.OfType<LayoutItem>().FirstOrDefault(item => string.Equals(item.Id, _activeLayoutId, StringComparison.OrdinalIgnoreCase));
        LayoutNameBox.Text = ActiveLayout.Name;
        // Deletion is offered only while more than one layout exists.
        DeleteLayoutButton.IsEnabled = _layouts.Count > 1;
        _layoutPickerLoading = false;
    }

    private void LoadLayoutIntoEditor(TilingLayout layout)
    {
        _loading = true;
        // The saved device name and identity are resolved against the current displays; if nothing
        // matches, the picker selection becomes null.
        MonitorPicker.SelectedItem = MonitorPicker.Items.OfType<MonitorItem>()
            .FirstOrDefault(item => string.Equals(item.DeviceName,
                MonitorScreenResolver.ResolveName(layout.MonitorDeviceName, layout.MonitorIdentity, MonitorScreenResolver.Snapshot()),
                StringComparison.OrdinalIgnoreCase));
        _slots.Clear();
        // Slots are given the layout's monitor, or failing that the picker's monitor, or an empty
        // name when neither is known.
        var primaryMonitor = string.IsNullOrWhiteSpace(layout.MonitorDeviceName)
            ? SelectedMonitor()?.DeviceName ?? string.Empty
            : layout.MonitorDeviceName;
        var legacySlots = TableTilingEngine.AssignMonitorToLegacySlots(layout.EffectiveSlots, primaryMonitor);
        _slots.AddRange(legacySlots.Select(slot => MonitorScreenResolver.RestoreSlot(slot, MonitorScreenResolver.Snapshot())));
        EnsureSpaceIds();
        // An empty layout gets one starting section, so the editor always has a slot when a
        // monitor is selected.
        if (_slots.Count == 0) CreateInitialSection();
        RenumberSlots();
        _priority.Clear();
        // Priority is rebuilt for the new slot count after renumbering.
        _priority.AddRange(NormalizePriority(layout.EffectivePriority, _slots.Count));
        LayoutNameBox.Text = layout.Name;
        _loading = false;
    }

    /// <summary>
    /// Builds a copy of the active layout from the editor; the monitor falls back to the stored
    /// values when the picker has no selection, and the spreads copy _priority and _slots so later
    /// edits don't reach the returned layout.
    /// </summary>
    private TilingLayout CaptureActiveLayout() =>
        ActiveLayout with
        {
            MonitorDeviceName = (MonitorPicker.SelectedItem as MonitorItem)?.DeviceName ?? ActiveLayout.MonitorDeviceName,
            MonitorIdentity = MonitorPicker.SelectedItem is MonitorItem current
                ? MonitorScreenResolver.IdentityFor(current.DeviceName)
                : ActiveLayout.MonitorIdentity,
            PriorityOrder = [.. _priority],
            Slots = [.. _slots]
        };

    private void ReplaceActiveLayout(TilingLayout layout)
    {
        // When no layout has the active id, nothing is replaced.
        var index = _layouts.FindIndex(item => string.Equals(item.Id, _activeLayoutId, StringComparison.OrdinalIgnoreCase));
        if (index >= 0) _layouts[index] = layout;
    }

    /// <summary>
    /// Adds slot 1 as a 960 × 720 table, shrunk to fit the selected monitor's working area and
    /// placed in a free spot or cascaded; with no monitor selected, it adds nothing.
    /// </summary>
    private void CreateInitialSection()
    {
        var monitor = SelectedMonitor();
        if (monitor is null) return;
        const int width = 960;
        const int height = 720;
        var size = ConstrainTableSize(width, height, monitor.WorkingArea.Width, monitor.WorkingArea.Height);
        var (x, y) = FindFreePosition(monitor, size.Width, size.Height) ?? CascadingPosition(monitor, size.Width, size.Height);
        _slots.Add(new(1, x, y, size.Width, size.Height, monitor.DeviceName, MonitorScreenResolver.IdentityFor(monitor.DeviceName), ""));
    }

    /// <summary>
    /// Rebuilds the priority list and keeps the user's selection; preferredSlot, when given,
    /// replaces the single selection and skips restoring the multi-selection.
    /// </summary>
    private void Render(int? preferredSlot = null)
    {
        var selectedSlots = PriorityList.SelectedItems.OfType<PriorityItem>().Select(item => item.Slot).ToHashSet();
        var selectedSlot = preferredSlot ?? (PriorityList.SelectedItem as PriorityItem)?.Slot;
        // A remembered slot that no longer exists is dropped, so the editor is not filled for a
        // missing slot.
        if (selectedSlot is not null && !_slots.Any(slot => slot.Slot == selectedSlot)) selectedSlot = null;
        var priority = NormalizePriority(_priority, _slots.Count);
        _priority.Clear();
        _priority.AddRange(priority);
        PriorityList.Items.Clear();
        // Ranks are one-based: a priority of [3, 1, 2] lists slot 3 as rank 1, slot 1 as rank 2
        // and slot 2 as rank 3.
        foreach (var (slot, rank) in _priority.Select((slot, index) => (slot, index)))
            PriorityList.Items.Add(new PriorityItem(slot, rank + 1));

        if (selectedSlot is int selected)
        {
            // _slotEditorLoading is raised around the selection change, and the slot editor is
            // then filled once explicitly.
            _slotEditorLoading = true;
            PriorityList.SelectedIndex = _priority.IndexOf(selected);
            _slotEditorLoading = false;
            PopulateSlotEditor(selected);
        }

        if (preferredSlot is null)
        {
            _slotEditorLoading = true;
            // Restores the earlier multi-selection by slot number, since the list items were
            // rebuilt as new objects.
            foreach (var item in PriorityList.Items.OfType<PriorityItem>().Where(item => selectedSlots.Contains(item.Slot)))
            {
                if (!PriorityList.SelectedItems.Contains(item)) PriorityList.SelectedItems.Add(item);
            }
            _slotEditorLoading = false;
        }

        UpdateSelectionSummary();
        RenderCanvas();
    }
}
