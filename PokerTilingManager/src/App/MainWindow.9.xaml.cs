/*
 * Edits, saves and applies table-tiling layouts, and hosts the random-number, session-timer,
 * player-lookup, update-check and licence features of the main window. Edits to the active layout
 * live in _slots and _priority. CaptureActiveLayout and ReplaceActiveLayout copy them into
 * _layouts, _engine.Configure hands them to the tiling engine, and SaveAsync writes every layout
 * to the settings store and records an undo snapshot once LoadAsync has set _historyReady. The
 * flags _loading, _layoutPickerLoading and _slotEditorLoading mute selection-changed handlers
 * while code is filling the controls itself. Dispatcher timers tick the engine, revalidate the
 * licence, advance the session timer and reroll the random number, and closing or signing out
 * stops them.
 */
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using PokerTilingManager.Models;
using PokerTilingManager.Services;
using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;
using Color = System.Windows.Media.Color;
using Forms = System.Windows.Forms;

namespace PokerTilingManager.App;

public partial class MainWindow
{
	/// <summary>
	/// False until LoadAsync has seeded the edit history. While it is false, undo, redo, the Ctrl
	/// shortcuts and grid-preference saves do nothing, and SaveAsync records no snapshot.
	/// </summary>
	bool _historyReady;
	LicensingSession _session;
	readonly LicensingClient _licensingClient;
	readonly SecureSessionStore _sessionStore;
	readonly SettingsStore _settingsStore;
	readonly IApplicationUpdateService _applicationUpdateService;
	readonly PokerTableScanner _scanner = new();
	readonly TableTilingEngine _engine;
	readonly PlayerNameClipboardService _playerNameClipboard;
	readonly LayoutEditHistory _editHistory = new();
	/// <summary>
	/// Cancelled from the Closed handler so that an update check still awaiting its result is
	/// stopped.
	/// </summary>
	readonly CancellationTokenSource _updateCheckCancellation = new();
	/// <summary>
	/// Each tick calls _engine.Tick, so detected tables are processed every 250 ms while the timer
	/// runs.
	/// </summary>
	readonly System.Windows.Threading.DispatcherTimer _tilingTimer = new() { Interval = TimeSpan.FromMilliseconds(250) };
	readonly System.Windows.Threading.DispatcherTimer _licenceTimer = new() { Interval = TimeSpan.FromMinutes(10) };
	/// <summary>
	/// Its interval comes from the auto-refresh picker, and it only runs while a valid refresh
	/// interval is selected.
	/// </summary>
	readonly System.Windows.Threading.DispatcherTimer _rngRefreshTimer = new();
	/// <summary>
	/// Runs only while _dailySessionTimerState reports a running session; UpdateSessionTimer starts
	/// and stops it.
	/// </summary>
	readonly System.Windows.Threading.DispatcherTimer _sessionTimer = new() { Interval = TimeSpan.FromSeconds(1) };
	readonly DailySessionTimerState _dailySessionTimerState = new();
	/// <summary>
	/// Sections of the active layout being edited. RenumberSlots keeps their Slot numbers at
	/// 1..Count so that _priority can refer to them by number.
	/// </summary>
	readonly List<TilingSlot> _slots = [];
	/// <summary>
	/// Slot numbers in priority order, first entry first. Render repairs it with NormalizePriority
	/// before every redraw.
	/// </summary>
	readonly List<int> _priority = [];
	/// <summary>
	/// Every saved layout. The active one is found by _activeLayoutId using a case-insensitive
	/// comparison.
	/// </summary>
	readonly List<TilingLayout> _layouts = [];
	string _activeLayoutId = "default";
	/// <summary>
	/// Screen pixels times this factor give canvas units. RenderCanvas sets it, and the drag
	/// handlers divide by it to turn canvas positions back into pixels.
	/// </summary>
	double _canvasScale = 1;
	bool _loading, _layoutPickerLoading, _slotEditorLoading, _signedOut;
	string? _settingsWarning;
	string? _layoutMonitorWarning;
	/// <summary>
	/// Top-left corner, in screen coordinates, of the screens currently drawn. Canvas positions are
	/// offsets from this point.
	/// </summary>
	int _desktopLeft, _desktopTop;
	/// <summary>
	/// When set, RenderCanvas draws these fixed screens instead of the connected ones and places
	/// slots by their stored device name.
	/// </summary>
	IReadOnlyList<CanvasScreen>? _canvasScreenOverride;
	/// <summary>
	/// Null or blank means the canvas shows all screens; otherwise it shows only the screen with
	/// this device name.
	/// </summary>
	string? _canvasViewDeviceName;
	bool _updateCheckInProgress;
	bool _closed;
	bool _licenceCheckInProgress;
	bool _tutorialOpen;
	bool _startupTutorialChecked;
	/// <summary>
	/// Last result that was not Unavailable. Visits to the support page reuse it, and it stays on
	/// screen when a later check fails.
	/// </summary>
	ApplicationUpdateResult? _lastSuccessfulUpdateCheck;

	/// <summary>
	/// Reads the selected grid item's Tag. "10" and "50" map to those steps; anything else,
	/// including no selection or a missing picker, gives 20.
	/// </summary>
	int GridStep => (GridSizePicker?.SelectedItem as ComboBoxItem)?.Tag?.ToString() switch
	{
		"10" => 10,
		"50" => 50,
		_ => 20
	};

	/// <summary>
	/// Copies editor state into _layouts first so that the snapshot holds unsaved edits, then
	/// returns a copy of the snapshot.
	/// </summary>
	LayoutSnapshot CaptureLayoutSnapshot()
	{
		ReplaceActiveLayout(CaptureActiveLayout());
		return new LayoutSnapshot(_activeLayoutId, _layouts).Copy();
	}

	/// <summary>
	/// Both buttons stay disabled until the history is ready, even if it already holds entries.
	/// </summary>
	void UpdateHistoryButtons()
	{
		UndoLayoutButton.IsEnabled = _historyReady && _editHistory.CanUndo;
		RedoLayoutButton.IsEnabled = _historyReady && _editHistory.CanRedo;
	}

	async void UndoLayout_Click(object sender, RoutedEventArgs e) =>
		await ApplyHistoryAsync(_editHistory.Undo());

	async void RedoLayout_Click(object sender, RoutedEventArgs e) =>
		await ApplyHistoryAsync(_editHistory.Redo());

	/// <summary>
	/// Undo and Redo return null when there is nothing to apply. Saving with recordHistory false
	/// keeps the snapshot being applied from being recorded as a new edit.
	/// </summary>
	async Task ApplyHistoryAsync(LayoutSnapshot? snapshot)
	{
		if (snapshot is null)
			return;
		LoadSnapshot(snapshot);
		await SaveAsync(false);
		UpdateToggleState();
	}

	/// <summary>
	/// Order matters here. _layouts and _activeLayoutId must be set before ActiveLayout is read.
	/// LoadLayoutIntoEditor fills _slots and _priority, which Render, the warning check and the
	/// engine configuration then read.
	/// </summary>
	void LoadSnapshot(LayoutSnapshot snapshot)
	{
		_layouts.Clear();
		_layouts.AddRange(snapshot.Copy().Layouts);
		_activeLayoutId = snapshot.ActiveId;
		PopulateLayoutPicker();
		LoadLayoutIntoEditor(ActiveLayout);
		Render();
		RefreshLayoutMonitorWarning();
		_engine.Configure(SelectedMonitor()?.DeviceName ?? string.Empty, _slots, _priority);
	}

	async void LayoutShortcut_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
	{
		// Shortcuts work only on the tiling page and only with Ctrl alone, so Ctrl+Shift+Z is
		// ignored. They also do nothing while a text box has focus, which leaves the box's own
		// undo working.
		if (TilingPage.Visibility != Visibility.Visible ||
			System.Windows.Input.Keyboard.FocusedElement is System.Windows.Controls.Primitives.TextBoxBase ||
			System.Windows.Input.Keyboard.Modifiers != System.Windows.Input.ModifierKeys.Control ||
			!_historyReady)
			return;
		if (e.Key == System.Windows.Input.Key.Z)
		{
			e.Handled = true;
			await ApplyHistoryAsync(_editHistory.Undo());
		}
		if (e.Key == System.Windows.Input.Key.Y)
		{
			e.Handled = true;
			await ApplyHistoryAsync(_editHistory.Redo());
		}
	}

	async void GridPreference_Changed(object sender, RoutedEventArgs e)
	{
		// Skipped while settings are being loaded into the controls and before history is ready,
		// so setting the checkbox or picker from code never saves.
		if (_loading || !_historyReady)
			return;
		await SaveAsync();
	}

	bool ConfirmMonitorChange(TilingSlot slot, string targetName)
	{
		// Returns true without asking when the target name does not change the section's monitor.
		// Otherwise a Yes/No warning appears with No as the default, and only Yes allows the move.
		if (!LayoutEditing.ChangesMonitor(slot, targetName, MonitorScreenResolver.IdentityFor(targetName)))
			return true;
		return System.Windows.MessageBox.Show(
			this,
			$"Move section {slot.Slot} from {MonitorLabel(slot.MonitorDeviceName)} to {MonitorLabel(targetName)}? " +
			"Its position and size may be adjusted to fit. Your previous layout can be restored or undone.",
			"Change section screen",
			System.Windows.MessageBoxButton.YesNo,
			System.Windows.MessageBoxImage.Warning,
			System.Windows.MessageBoxResult.No) == System.Windows.MessageBoxResult.Yes;
	}

	async void DuplicateLayout_Click(object sender, RoutedEventArgs e)
	{
		// Writes the current edits into the active layout before duplicating, so the original and
		// the copy both hold them.
		var current = CaptureActiveLayout();
		ReplaceActiveLayout(current);
		var duplicate = LayoutEditing.Duplicate(current, _layouts);
		_layouts.Add(duplicate);
		_activeLayoutId = duplicate.Id;
		PopulateLayoutPicker();
		LoadLayoutIntoEditor(duplicate);
		Render();
		await ApplyConfigurationAsync();
		UpdateToggleState();
		// Focuses and selects the layout name so the new copy can be renamed straight away.
		LayoutNameBox.Focus();
		LayoutNameBox.SelectAll();
	}

	async void DuplicateSection_Click(object sender, RoutedEventArgs e)
	{
		// Needs exactly one selected section, and stops at 36 sections, the same cap
		// AddSection_Click uses.
		if (PriorityList.SelectedItems.Count != 1)
		{
			StatusText.Text = "Select one section to duplicate.";
			return;
		}
		if (_slots.Count >= 36)
		{
			StatusText.Text = "This layout already has 36 sections.";
			return;
		}
		var source = _slots.First(s => s.Slot == ((PriorityItem)PriorityList.SelectedItem).Slot);
		var monitor = MonitorScreenResolver.FindForSlot(source);
		// The source must sit on a connected screen where the engine can place it, because the
		// copy's offset is clamped to that screen's working area.
		if (monitor is null || !TableTilingEngine.CanPlaceSlot(source, monitor))
		{
			StatusText.Text = "Reconnect the section's screen and check its size before duplicating it.";
			return;
		}
		// The copy moves 20 px right and down but stays inside the working area. With X 950, width
		// 960 and a 1920 px wide area, X becomes min(970, 960) = 960. It gets the next slot number
		// and goes to the end of the priority list.
		var copy = source with
		{
			Slot = _slots.Count + 1,
			X = Math.Min(source.X + 20, monitor.WorkingArea.Width - source.Width),
			Y = Math.Min(source.Y + 20, monitor.WorkingArea.Height - source.Height)
		};
		_slots.Add(copy);
		_priority.Add(copy.Slot);
		Render(copy.Slot);
		await ApplyConfigurationAsync();
	}

	async void RestoreLayouts_Click(object sender, RoutedEventArgs e)
	{
		// With no readable backups, the store's LastError is shown if there is one, otherwise a
		// general explanation.
		var backups = await _settingsStore.ListBackupsAsync();
		if (backups.Count == 0)
		{
			System.Windows.MessageBox.Show(
				this,
				_settingsStore.LastError ?? "No readable layout backups yet. Backups are created automatically before saved layouts change.",
				"Restore layouts");
			return;
		}
		// A modal dialog built in code. The first backup is preselected, the restore button closes
		// with true only when an item is selected, and Cancel closes through IsCancel.
		var picker = new ListBox { ItemsSource = backups, SelectedIndex = 0, Height = 230, Margin = new Thickness(0, 14, 0, 14) };
		var restoreButton = new Button { Content = "Restore selected backup", Style = (Style)FindResource("PrimaryButton") };
		var cancelButton = new Button { Content = "Cancel", IsCancel = true, Style = (Style)FindResource("SubtleButton"), Margin = new Thickness(0, 8, 0, 0) };
		var panel = new StackPanel { Margin = new Thickness(22) };
		panel.Children.Add(new TextBlock { Text = "Restore all layouts from a previous save", FontSize = 20, FontWeight = FontWeights.Bold, TextWrapping = TextWrapping.Wrap });
		panel.Children.Add(new TextBlock { Text = "Up to 50 dated backups are kept on this PC. Restoring replaces the saved layout collection and pauses tiling. Your current layouts are backed up first. Login and billing are not affected.", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 0) });
		panel.Children.Add(picker);
		panel.Children.Add(restoreButton);
		panel.Children.Add(cancelButton);
		var dialog = new Window { Title = "Restore layouts", Owner = this, Content = panel, Width = 540, SizeToContent = SizeToContent.Height, WindowStartupLocation = WindowStartupLocation.CenterOwner, ResizeMode = ResizeMode.NoResize, Background = (Brush)FindResource("PanelBrush"), Foreground = Brushes.White };
		restoreButton.Click += (_, _) =>
		{
			if (picker.SelectedItem is not null)
				dialog.DialogResult = true;
		};
		// Closing the dialog any other way, or a selection that is not a BackupEntry, leaves
		// everything unchanged.
		if (dialog.ShowDialog() != true || picker.SelectedItem is not SettingsStore.BackupEntry chosen)
			return;
		await RestoreBackupAsync(chosen);
	}

	async Task RestoreBackupAsync(SettingsStore.BackupEntry chosen)
	{
		// A null result means the backup could not be read. Nothing in memory or on disk changes
		// in that case.
		var backup = await _settingsStore.ReadBackupAsync(chosen);
		if (backup is null)
		{
			StatusText.Text = _settingsStore.LastError ?? "Backup unavailable; no layouts changed.";
			return;
		}
		var normalized = TilingLayoutProfiles.Normalize(backup);
		// The restored layouts are saved with auto-tiling forced off. The current player-lookup
		// mode and grid preferences are kept in place of the backup's values.
		var toSave = backup with { Layouts = normalized.Layouts, ActiveLayoutId = normalized.ActiveId, AutoTileEnabled = false, PlayerLookupMode = _playerNameClipboard.Mode, SnapToGridEnabled = SnapGridCheck.IsChecked == true, GridSize = GridStep };
		await _settingsStore.SaveRecoveredAsync(toSave);
		// If the recovered save failed, the in-memory layouts stay as they were and only the error
		// is shown.
		if (_settingsStore.LastError is not null)
		{
			StatusText.Text = _settingsStore.LastError;
			return;
		}
		_engine.SetEnabled(false);
		LoadSnapshot(new LayoutSnapshot(normalized.ActiveId, normalized.Layouts));
		_settingsWarning = null;
		// Record, not Reset, so the state from before the restore stays reachable with undo.
		_editHistory.Record(CaptureLayoutSnapshot());
		UpdateHistoryButtons();
		UpdateToggleState();
		StatusText.Text = "Layouts restored. Tiling is paused; review the screens before enabling it. Undo is available.";
	}

	public event EventHandler? SignedOut;

	/// <summary>
	/// Opens the detection window modally, sharing this window's scanner.
	/// </summary>
	void Detection_Click(object sender, RoutedEventArgs e) => new DetectionWindow(_scanner) { Owner = this }.ShowDialog();

	/// <summary>
	/// Public entry point. It passes a null update service, so the internal constructor creates the
	/// default ApplicationUpdateService.
	/// </summary>
	public MainWindow(LicensingSession session, LicensingClient licensingClient, SecureSessionStore sessionStore, SettingsStore? settingsStore = null)
		: this(session, licensingClient, sessionStore, settingsStore, null)
	{
	}

	internal MainWindow(LicensingSession session, LicensingClient licensingClient, SecureSessionStore sessionStore, SettingsStore? settingsStore, IApplicationUpdateService? applicationUpdateService = null)
	{
		// Controls must exist before the event wiring and picker filling below. The engine is
		// built on the already-initialized _scanner field.
		InitializeComponent();
		PreviewKeyDown += LayoutShortcut_KeyDown;
		_engine = new(_scanner);
		_settingsStore = settingsStore ?? new SettingsStore();
		_applicationUpdateService = applicationUpdateService ?? new ApplicationUpdateService();
		_playerNameClipboard = new PlayerNameClipboardService(Dispatcher);
		_session = session;
		_licensingClient = licensingClient;
		_sessionStore = sessionStore;
		AccountEmailText.Text = session.Email;
		UpdateBillingDisplay();
		InstalledVersionText.Text = "Installed version: " + _applicationUpdateService.InstalledVersion;
		// The first view entry has a null device name, which RenderCanvas treats as showing all
		// screens.
		CanvasViewPicker.Items.Add(new CanvasViewItem(null, "ALL SCREENS"));
		// Every screen connected at construction is added once to all three pickers under the same
		// label text.
		foreach (var screen in Forms.Screen.AllScreens)
		{
			var label = $"{MonitorLabel(screen.DeviceName)}  ({screen.WorkingArea.Width} × {screen.WorkingArea.Height})";
			MonitorPicker.Items.Add(new MonitorItem(screen.DeviceName, label));
			SlotMonitorPicker.Items.Add(new MonitorItem(screen.DeviceName, label));
			CanvasViewPicker.Items.Add(new CanvasViewItem(screen.DeviceName, label));
		}
		CanvasViewPicker.SelectedIndex = 0;
		_tilingTimer.Tick += (_, _) => _engine.Tick();
		_licenceTimer.Tick += async (_, _) => await RevalidateLicenceAsync();
		_rngRefreshTimer.Tick += (_, _) => RollRng();
		_sessionTimer.Tick += (_, _) => UpdateSessionTimer();
		// Dispatcher.Invoke runs the handler on the UI thread, because it updates text and timer
		// state.
		_engine.TablesChanged += (_, _) => Dispatcher.Invoke(HandleTablesChanged);
		_playerNameClipboard.PlayerNameCopied += (_, name) => SetPlayerLookupStatus($"Copied “{name}” to the clipboard.");
		_playerNameClipboard.SharkScopeSearchOpened += (_, name) => SetPlayerLookupStatus($"Copied “{name}” and opened its SharkScope search.");
		_playerNameClipboard.PlayerNameCopyFailed += (_, message) => SetPlayerLookupStatus(message);
		// Layouts load only once the window is loaded, so the controls and the XAML resources used
		// by rendering are available.
		Loaded += async (_, _) => await LoadAsync();
		Closed += (_, _) =>
		{
			// Releases the scanner, stops every timer and any update check, and marks the window
			// closed so pending async work stops before touching the UI.
			_scanner.Dispose();
			_closed = true;
			_updateCheckCancellation.Cancel();
			_playerNameClipboard.Dispose();
			_tilingTimer.Stop();
			_licenceTimer.Stop();
			_rngRefreshTimer.Stop();
			_sessionTimer.Stop();
			// Exits the application only when this is the main window and no sign-out is under
			// way. Sign-out closes the window without exiting so that SignedOut handlers can
			// continue.
			if (!_signedOut && System.Windows.Application.Current.MainWindow == this)
				((App)System.Windows.Application.Current).ExitApplication();
		};
	}

	async Task LoadAsync()
	{
		_loading = true;
		var settings = await _settingsStore.LoadAsync();
		SnapGridCheck.IsChecked = settings.SnapToGridEnabled;
		// Grid size maps to picker index 10 → 0, 50 → 2 and anything else → 1 (20 px).
		GridSizePicker.SelectedIndex = settings.GridSize == 10 ? 0 : settings.GridSize == 50 ? 2 : 1;
		// Read straight after loading, before later saves can replace LastError.
		var storageError = _settingsStore.LastError;
		// No stored layouts means Normalize has produced them from the settings, so the result is
		// saved further down.
		var migrated = settings.EffectiveLayouts.Count == 0;
		var normalized = TilingLayoutProfiles.Normalize(settings);
		_layouts.Clear();
		var displays = MonitorScreenResolver.Snapshot();
		// Each layout is matched against the current displays. The comparison below detects
		// whether that changed any monitor identity or slot list, so the repaired form can be
		// saved.
		_layouts.AddRange(normalized.Layouts.Select(layout => MonitorScreenResolver.RestoreLayout(layout, displays)));
		var changedMonitorIdentity = _layouts.Zip(normalized.Layouts).Any(pair =>
			pair.First.MonitorIdentity != pair.Second.MonitorIdentity ||
			!pair.First.EffectiveSlots.SequenceEqual(pair.Second.EffectiveSlots));
		_activeLayoutId = normalized.ActiveId;
		PopulateLayoutPicker();
		LoadLayoutIntoEditor(ActiveLayout);
		RefreshLayoutMonitorWarning();
		// Kept true so that setting the lookup picker does not run its handler, which would start
		// the clipboard service and save.
		_loading = true;
		ApplyPlayerLookupMode(PlayerLookupModes.Normalize(settings.PlayerLookupMode));
		_loading = false;
		Render();
		// The engine gets the loaded layout before auto-tiling is enabled from settings, so the
		// first enabled tick already uses it.
		_engine.Configure(SelectedMonitor()?.DeviceName ?? string.Empty, _slots, _priority);
		_engine.SetEnabled(settings.AutoTileEnabled);
		if (_playerNameClipboard.Mode != PlayerLookupMode.Disabled && !_playerNameClipboard.Start())
			SetPlayerLookupStatus("Player lookup could not start. Restart Poker Tiling Manager.");
		_tilingTimer.Start();
		_licenceTimer.Start();
		RngAutoRefreshPicker.SelectedIndex = 0;
		UpdateSessionTimer();
		UpdateToggleState();
		// After a storage error the warning stays on the status line and no automatic save runs. A
		// save is also skipped while a monitor warning exists, so a layout waiting for a missing
		// screen is not rewritten.
		if (storageError is not null)
		{
			_settingsWarning = storageError;
			StatusText.Text = storageError;
		}
		else if ((migrated || changedMonitorIdentity) && _layoutMonitorWarning is null)
			await SaveAsync();
		// The tutorial is checked once per window, and only if the window was not closed while
		// settings were loading.
		if (!_closed && !_startupTutorialChecked)
		{
			_startupTutorialChecked = true;
			var tutorialStore = new TutorialStore(_settingsStore.TutorialDirectory);
			if (tutorialStore.ShouldShow(_session.Email))
				ShowTutorial();
		}
		// The grid preferences are applied again from the loaded settings, with _loading set so
		// GridPreference_Changed does not save.
		_loading = true;
		SnapGridCheck.IsChecked = settings.SnapToGridEnabled;
		GridSizePicker.SelectedIndex = settings.GridSize == 10 ? 0 : settings.GridSize == 50 ? 2 : 1;
		_loading = false;
		// The loaded state becomes the base of the history before _historyReady lets edits be
		// recorded.
		_editHistory.Reset(CaptureLayoutSnapshot());
		_historyReady = true;
		UpdateHistoryButtons();
	}

	void Tutorial_Click(object sender, RoutedEventArgs e) => ShowTutorial();

	void ShowTutorial()
	{
		// _tutorialOpen stops a second tutorial from opening while one is shown. The finally block
		// clears it even if the dialog throws.
		if (_closed || _tutorialOpen)
			return;
		_tutorialOpen = true;
		try
		{
			var tutorial = new TutorialWindow { Owner = this };
			tutorial.ShowDialog();
			var tutorialStore = new TutorialStore(_settingsStore.TutorialDirectory);
			// Whether the tutorial was completed is remembered per account email; a failed write
			// only leaves a status message.
			if (!tutorialStore.RememberDismissal(_session.Email, tutorial.Completed))
				StatusText.Text = "Tutorial closed. Its reminder could not be saved, so it may appear again next time. Your layouts are unchanged.";
		}
		finally
		{
			_tutorialOpen = false;
		}
	}

	/// <summary>
	/// First throws InvalidOperationException when no layout has the active id, so callers keep
	/// _activeLayoutId pointing at an existing layout.
	/// </summary>
	TilingLayout ActiveLayout =>
		_layouts.First(layout => string.Equals(layout.Id, _activeLayoutId, StringComparison.OrdinalIgnoreCase));

	void PopulateLayoutPicker()
	{
		// Suppresses LayoutPicker_SelectionChanged while the items are rebuilt and reselected.
		_layoutPickerLoading = true;
		LayoutPicker.Items.Clear();
		foreach (var layout in _layouts)
			LayoutPicker.Items.Add(new LayoutItem(layout.Id, layout.Name));
		LayoutPicker.SelectedItem = LayoutPicker.Items.OfType<LayoutItem>()
			.FirstOrDefault(item => string.Equals(item.Id, _activeLayoutId, StringComparison.OrdinalIgnoreCase));
		LayoutNameBox.Text = ActiveLayout.Name;
		// The last remaining layout cannot be deleted.
		DeleteLayoutButton.IsEnabled = _layouts.Count > 1;
		_layoutPickerLoading = false;
	}

	void LoadLayoutIntoEditor(TilingLayout layout)
	{
		// _loading stops the monitor picker's handler from saving while the editor is filled.
		_loading = true;
		// The layout's stored name and identity are resolved against the current displays, so a
		// monitor whose device name changed can still be selected.
		MonitorPicker.SelectedItem = MonitorPicker.Items.OfType<MonitorItem>()
			.FirstOrDefault(item => string.Equals(
				item.DeviceName,
				MonitorScreenResolver.ResolveName(layout.MonitorDeviceName, layout.MonitorIdentity, MonitorScreenResolver.Snapshot()),
				StringComparison.OrdinalIgnoreCase));
		_slots.Clear();
		// Older layouts without a monitor name take the currently selected monitor, which is
		// assigned to their monitor-less slots.
		var monitorName = string.IsNullOrWhiteSpace(layout.MonitorDeviceName)
			? SelectedMonitor()?.DeviceName ?? string.Empty
			: layout.MonitorDeviceName;
		_slots.AddRange(TableTilingEngine.AssignMonitorToLegacySlots(layout.EffectiveSlots, monitorName)
			.Select(slot => MonitorScreenResolver.RestoreSlot(slot, MonitorScreenResolver.Snapshot())));
		// A layout with no sections gets one default section, so the editor never holds an empty
		// list.
		if (_slots.Count == 0)
			CreateInitialSection();
		RenumberSlots();
		_priority.Clear();
		// The stored priority is repaired to cover exactly slots 1..Count.
		_priority.AddRange(NormalizePriority(layout.EffectivePriority, _slots.Count));
		LayoutNameBox.Text = layout.Name;
		_loading = false;
	}

	/// <summary>
	/// Monitor name and identity come from the picker when it has a selection, otherwise from the
	/// layout itself. Priority and slots are copied into new collections.
	/// </summary>
	TilingLayout CaptureActiveLayout() =>
		ActiveLayout with
		{
			MonitorDeviceName = (MonitorPicker.SelectedItem as MonitorItem)?.DeviceName ?? ActiveLayout.MonitorDeviceName,
			MonitorIdentity = (MonitorPicker.SelectedItem as MonitorItem) is { } selectedMonitor
				? MonitorScreenResolver.IdentityFor(selectedMonitor.DeviceName)
				: ActiveLayout.MonitorIdentity,
			PriorityOrder = [.. _priority],
			Slots = [.. _slots]
		};

	void ReplaceActiveLayout(TilingLayout layout)
	{
		// Does nothing when no layout has the active id.
		var index = _layouts.FindIndex(item => string.Equals(item.Id, _activeLayoutId, StringComparison.OrdinalIgnoreCase));
		if (index >= 0)
			_layouts[index] = layout;
	}

	void CreateInitialSection()
	{
		// Without a resolvable monitor nothing is added, and LoadLayoutIntoEditor leaves the list
		// empty.
		var monitor = SelectedMonitor();
		if (monitor is null)
			return;
		// The default 960 × 720 size is constrained to the working area. The first free grid
		// position is preferred, with a cascading position as the fallback.
		var size = ConstrainTableSize(960, 720, monitor.WorkingArea.Width, monitor.WorkingArea.Height);
		var position = FindFreePosition(monitor, size.Width, size.Height) ?? CascadingPosition(monitor, size.Width, size.Height);
		_slots.Add(new TilingSlot(1, position.X, position.Y, size.Width, size.Height, monitor.DeviceName, MonitorScreenResolver.IdentityFor(monitor.DeviceName)));
	}

	void Render(int? preferredSlot = null)
	{
		// The current multi-selection and the focused slot are remembered before the list is
		// rebuilt, so they can be restored afterwards.
		var selectedSlots = PriorityList.SelectedItems.OfType<PriorityItem>().Select(i => i.Slot).ToHashSet();
		var selected = preferredSlot ?? (PriorityList.SelectedItem as PriorityItem)?.Slot;
		// Drops out-of-range and repeated numbers and appends any missing slots before the list is
		// drawn.
		var repaired = NormalizePriority(_priority, _slots.Count);
		_priority.Clear();
		_priority.AddRange(repaired);
		PriorityList.Items.Clear();
		foreach (var item in _priority.Select((slot, index) => (Slot: slot, Index: index)))
			PriorityList.Items.Add(new PriorityItem(item.Slot, item.Index + 1));
		if (selected is { } slotNumber)
		{
			// _slotEditorLoading keeps PriorityList_SelectionChanged from repopulating the editor
			// and redrawing while the selection is set from code.
			_slotEditorLoading = true;
			// IndexOf gives -1 for a slot that no longer exists, which clears the selection.
			PriorityList.SelectedIndex = _priority.IndexOf(slotNumber);
			_slotEditorLoading = false;
			PopulateSlotEditor(slotNumber);
		}
		// With a preferred slot only that one stays selected. Otherwise the earlier
		// multi-selection is added back item by item.
		if (preferredSlot is null)
		{
			_slotEditorLoading = true;
			foreach (var item in PriorityList.Items.OfType<PriorityItem>().Where(item => selectedSlots.Contains(item.Slot)))
				if (!PriorityList.SelectedItems.Contains(item))
					PriorityList.SelectedItems.Add(item);
			_slotEditorLoading = false;
		}
		RenderCanvas();
	}

	void RenderCanvas()
	{
		var screens = (_canvasScreenOverride ?? System.Windows.Forms.Screen.AllScreens
			.Select(screen => new CanvasScreen(screen.DeviceName, screen.WorkingArea)))
			.ToArray();
		// A named view shows only that screen, matched case-insensitively.
		IReadOnlyList<CanvasScreen> renderedScreens = string.IsNullOrWhiteSpace(_canvasViewDeviceName)
			? screens
			: screens.Where(screen => string.Equals(screen.DeviceName, _canvasViewDeviceName, StringComparison.OrdinalIgnoreCase)).ToArray();
		// If the viewed screen is gone, the view falls back to all screens and the picker returns
		// to ALL SCREENS.
		if (renderedScreens.Count == 0)
		{
			_canvasViewDeviceName = null;
			renderedScreens = screens;
			if (CanvasViewPicker.Items.Count > 0)
				CanvasViewPicker.SelectedIndex = 0;
		}
		// With no screens at all nothing is drawn, and the earlier canvas contents stay.
		if (renderedScreens.Count == 0)
			return;
		var right = renderedScreens.Max(screen => screen.WorkingArea.Right);
		var bottom = renderedScreens.Max(screen => screen.WorkingArea.Bottom);
		_desktopLeft = renderedScreens.Min(screen => screen.WorkingArea.Left);
		_desktopTop = renderedScreens.Min(screen => screen.WorkingArea.Top);
		var desktopWidth = Math.Max(1, right - _desktopLeft);
		var desktopHeight = Math.Max(1, bottom - _desktopTop);
		// Fits the desktop into 515 × 260 units. Two 1920 × 1080 screens side by side give 3840 ×
		// 1080, so the scale is min(0.134, 0.241) = 0.134. The canvas is then 515 wide and 145
		// tall, raised to the 180 minimum.
		_canvasScale = Math.Min(515.0 / desktopWidth, 260.0 / desktopHeight);
		MonitorCanvas.Width = Math.Max(320, desktopWidth * _canvasScale);
		MonitorCanvas.Height = Math.Max(180, desktopHeight * _canvasScale);
		MonitorCanvas.Children.Clear();
		foreach (var screen in renderedScreens)
		{
			var workingArea = screen.WorkingArea;
			// Monitor outlines are drawn at ZIndex 0 and ignore hit-testing, so drags reach the
			// section rectangles above them.
			var monitorRectangle = new Border
			{
				Width = workingArea.Width * _canvasScale,
				Height = workingArea.Height * _canvasScale,
				Background = new SolidColorBrush(Color.FromArgb(90, 23, 32, 45)),
				BorderBrush = new SolidColorBrush(Color.FromRgb(91, 112, 137)),
				BorderThickness = new Thickness(1),
				CornerRadius = new CornerRadius(3),
				IsHitTestVisible = false,
				Child = new TextBlock
				{
					Text = $"  {MonitorLabel(screen.DeviceName)}  ·  {workingArea.Width} × {workingArea.Height}",
					Foreground = (System.Windows.Media.Brush)FindResource("MutedTextBrush"),
					FontSize = 10,
					Margin = new Thickness(4),
					VerticalAlignment = VerticalAlignment.Top
				}
			};
			System.Windows.Controls.Canvas.SetLeft(monitorRectangle, (workingArea.Left - _desktopLeft) * _canvasScale);
			System.Windows.Controls.Canvas.SetTop(monitorRectangle, (workingArea.Top - _desktopTop) * _canvasScale);
			System.Windows.Controls.Panel.SetZIndex(monitorRectangle, 0);
			MonitorCanvas.Children.Add(monitorRectangle);
		}
		var preferredSlotNumber = (PriorityList.SelectedItem as PriorityItem)?.Slot;
		foreach (var slot in _slots)
		{
			// Normally the screen is resolved from the slot's stored name and identity. With the
			// preview override the stored name is used as it is, because the preview screens may
			// not exist.
			var resolvedName = _canvasScreenOverride is null
				? MonitorScreenResolver.FindForSlot(slot)?.DeviceName
				: slot.MonitorDeviceName;
			var screen = renderedScreens.FirstOrDefault(
				monitor => string.Equals(monitor.DeviceName, resolvedName, StringComparison.OrdinalIgnoreCase));
			// Sections whose screen is not drawn in the current view are skipped.
			if (screen is null)
				continue;
			var workingArea = screen.WorkingArea;
			// One-based priority. The first-priority section gets the accent border, twice as
			// thick.
			var priorityIndex = _priority.IndexOf(slot.Slot) + 1;
			var rectangle = new Grid
			{
				Width = Math.Max(14, slot.Width * _canvasScale),
				Height = Math.Max(14, slot.Height * _canvasScale),
				Tag = slot.Slot
			};
			rectangle.Children.Add(new Border
			{
				Background = new SolidColorBrush(Color.FromArgb(150, 80, 145, 73)),
				BorderBrush = priorityIndex == 1
					? (System.Windows.Media.Brush)FindResource("AccentBrush")
					: System.Windows.Media.Brushes.White,
				BorderThickness = new Thickness(priorityIndex == 1 ? 2 : 1),
				CornerRadius = new CornerRadius(4),
				IsHitTestVisible = false,
				Child = new TextBlock
				{
					Text = $"S{slot.Slot} · P{priorityIndex}\n{MonitorLabel(slot.MonitorDeviceName)}\n{slot.X}, {slot.Y} · {slot.Width} × {slot.Height}",
					Foreground = System.Windows.Media.Brushes.White,
					FontSize = 9,
					TextAlignment = TextAlignment.Center,
					VerticalAlignment = VerticalAlignment.Center,
					TextWrapping = TextWrapping.Wrap,
					IsHitTestVisible = false
				}
			});
			// Full-size, almost invisible thumb for dragging the section from anywhere inside it.
			// The resize thumb sits above it at ZIndex 3 in the bottom-right corner.
			var move = new System.Windows.Controls.Primitives.Thumb
			{
				Cursor = System.Windows.Input.Cursors.SizeAll,
				Background = System.Windows.Media.Brushes.Transparent,
				Opacity = 0.01,
				Tag = slot.Slot
			};
			move.DragDelta += SlotMove_DragDelta;
			move.DragCompleted += SlotMove_DragCompleted;
			rectangle.Children.Add(move);
			var resize = new System.Windows.Controls.Primitives.Thumb
			{
				Width = 14,
				Height = 14,
				HorizontalAlignment = HorizontalAlignment.Right,
				VerticalAlignment = VerticalAlignment.Bottom,
				Cursor = System.Windows.Input.Cursors.SizeNWSE,
				Background = (System.Windows.Media.Brush)FindResource("AccentBrush"),
				BorderBrush = System.Windows.Media.Brushes.White,
				BorderThickness = new Thickness(1),
				Tag = slot.Slot
			};
			resize.DragDelta += SlotResize_DragDelta;
			resize.DragCompleted += SlotResize_DragCompleted;
			System.Windows.Controls.Panel.SetZIndex(resize, 3);
			rectangle.Children.Add(resize);
			// Position is the working-area origin plus the slot offset, relative to the drawn
			// desktop's top-left, times the scale.
			System.Windows.Controls.Canvas.SetLeft(rectangle, (workingArea.Left + slot.X - _desktopLeft) * _canvasScale);
			System.Windows.Controls.Canvas.SetTop(rectangle, (workingArea.Top + slot.Y - _desktopTop) * _canvasScale);
			// The focused section is drawn on top at 1000. The others use 100 + priority, so
			// lower-priority sections stack above higher ones.
			System.Windows.Controls.Panel.SetZIndex(rectangle, slot.Slot == preferredSlotNumber ? 1000 : 100 + priorityIndex);
			MonitorCanvas.Children.Add(rectangle);
		}
	}

	internal void ConfigureWebsiteScreenshotPreview()
	{
		// Real device names are used where screens exist so labels resolve, with placeholder names
		// otherwise.
		var names = System.Windows.Forms.Screen.AllScreens.Select(screen => screen.DeviceName).Take(2).ToArray();
		var firstName = names.ElementAtOrDefault(0) ?? "PREVIEW-SCREEN-1";
		var secondName = names.ElementAtOrDefault(1) ?? "PREVIEW-SCREEN-2";
		// Two 1920 × 1280 screens side by side, each split into four 960 × 640 sections in a 2 × 2
		// grid, giving slots 1–8 in order.
		_canvasScreenOverride =
		[
			new CanvasScreen(firstName, new Rectangle(0, 0, 1920, 1280)),
			new CanvasScreen(secondName, new Rectangle(1920, 0, 1920, 1280))
		];
		_slots.Clear();
		foreach (var monitor in new[] { firstName, secondName })
			for (var row = 0; row < 2; row++)
				for (var column = 0; column < 2; column++)
					_slots.Add(new TilingSlot(_slots.Count + 1, column * 960, row * 640, 960, 640, monitor, ""));
		_priority.Clear();
		_priority.AddRange(Enumerable.Range(1, 8));
		Render();
	}

	void ShowTilingPage_Click(object sender, RoutedEventArgs e) => ShowWorkspacePage(TilingPage, TableTilingNavButton);
	void ShowRngPage_Click(object sender, RoutedEventArgs e) => ShowWorkspacePage(RngPage, RngNavButton);

	async void ShowSupportPage_Click(object sender, RoutedEventArgs e)
	{
		// Switches to the page first, then reuses or fetches the update status without forcing a
		// new check.
		ShowWorkspacePage(SupportPage, SupportNavButton);
		await RefreshApplicationUpdateStatusAsync(false);
	}

	void ShowWorkspacePage(FrameworkElement page, Button navigationButton)
	{
		// Exactly one page is visible, and only its navigation button is highlighted.
		foreach (var item in new[] { (TilingPage, TableTilingNavButton), (RngPage, RngNavButton), (SupportPage, SupportNavButton) })
		{
			item.Item1.Visibility = ReferenceEquals(item.Item1, page) ? Visibility.Visible : Visibility.Collapsed;
			item.Item2.Background = ReferenceEquals(item.Item2, navigationButton)
				? new SolidColorBrush(Color.FromRgb(32, 42, 60))
				: Brushes.Transparent;
		}
	}

	void ExternalLink_Click(object sender, RoutedEventArgs e)
	{
		// The button's Tag holds the link. When opening fails, the message depends on whether the
		// Tag is "Download".
		if (sender is Button { Tag: string url } && ExternalLinks.TryOpen(url))
			return;
		var message = sender is Button { Tag: "Download" }
			? "The download page could not be opened. Please visit tablehelper.example/download."
			: "The link could not be opened. Please visit tablehelper.example/support.";
		System.Windows.MessageBox.Show(message, "Poker Tiling Manager", MessageBoxButton.OK, MessageBoxImage.Information);
	}

	async void CheckForUpdates_Click(object sender, RoutedEventArgs e) =>
		await RefreshApplicationUpdateStatusAsync(true);

	async Task RefreshApplicationUpdateStatusAsync(bool force)
	{
		// Skipped after close or while a check is running. The disabled button also stops
		// overlapping checks.
		if (_closed || _updateCheckInProgress)
			return;
		// A non-forced refresh shows the last successful result without going to the network.
		if (!force && _lastSuccessfulUpdateCheck is not null)
		{
			ApplyApplicationUpdateResult(_lastSuccessfulUpdateCheck);
			return;
		}
		_updateCheckInProgress = true;
		CheckForUpdatesButton.IsEnabled = false;
		UpdateStatusText.Foreground = (System.Windows.Media.Brush)FindResource("MutedTextBrush");
		UpdateStatusText.Text = "Checking for updates…";
		UpdateCheckDetailText.Text = string.Empty;
		try
		{
			var result = await _applicationUpdateService.CheckAsync(_updateCheckCancellation.Token);
			// The window may close while the check is awaited, so the UI is not touched
			// afterwards.
			if (_closed)
				return;
			// Unavailable never replaces a stored result. An earlier success stays on screen with
			// a note, otherwise a connection message is shown.
			if (result.State == ApplicationUpdateState.Unavailable)
			{
				if (_lastSuccessfulUpdateCheck is null)
				{
					LatestVersionText.Visibility = Visibility.Collapsed;
					UpdateStatusText.Text = "Couldn’t check for updates. Check your connection and try again.";
				}
				else
				{
					ApplyApplicationUpdateResult(_lastSuccessfulUpdateCheck);
					UpdateCheckDetailText.Text = "The latest check could not be refreshed. The previous result is still shown.";
				}
				return;
			}
			_lastSuccessfulUpdateCheck = result;
			ApplyApplicationUpdateResult(result);
		}
		finally
		{
			// Always clears the in-progress flag, and enables the button again only while the
			// window is open.
			_updateCheckInProgress = false;
			if (!_closed)
				CheckForUpdatesButton.IsEnabled = true;
		}
	}

	void ApplyApplicationUpdateResult(ApplicationUpdateResult result)
	{
		LatestVersionText.Text = "Latest version: " + result.LatestVersion;
		LatestVersionText.Visibility = Visibility.Visible;
		UpdateStatusText.Foreground = (System.Windows.Media.Brush)FindResource("AccentBrush");
		// Any state other than UpdateAvailable is reported as up to date.
		UpdateStatusText.Text = result.State == ApplicationUpdateState.UpdateAvailable
			? "A newer version is available: " + result.LatestVersion + "."
			: "Application up to date.";
		UpdateCheckDetailText.Text = result.State == ApplicationUpdateState.UpdateAvailable
			? "Close Poker Tiling Manager before extracting and opening the new version."
			: string.Empty;
	}

	void RollRng_Click(object sender, RoutedEventArgs e) => RollRng();

	void RollRng()
	{
		// Invariant culture keeps the number's format independent of the user's locale settings.
		RngNumberText.Text = RandomNumberService.Roll().ToString(System.Globalization.CultureInfo.InvariantCulture);
		RngLastRollText.Text = $"Rolled at {DateTimeOffset.Now:HH:mm:ss}";
	}

	void RngAutoRefreshPicker_SelectionChanged(object sender, SelectionChangedEventArgs e)
	{
		// The timer is stopped first, so any failure to parse or an unsupported interval leaves
		// automatic refresh off.
		_rngRefreshTimer.Stop();
		if (RngAutoRefreshPicker.SelectedItem is not ComboBoxItem
			|| !int.TryParse(
				(RngAutoRefreshPicker.SelectedItem as ComboBoxItem)?.Tag?.ToString(),
				System.Globalization.NumberStyles.Integer,
				System.Globalization.CultureInfo.InvariantCulture,
				out var seconds)
			|| RandomNumberService.RefreshInterval(seconds) is not { } interval)
		{
			RngRefreshStatusText.Text = "Automatic refresh is off.";
			return;
		}
		_rngRefreshTimer.Interval = interval;
		// Rolls at once only while the display still shows its initial dash, so turning refresh on
		// never shows an empty value.
		if (RngNumberText.Text == "—")
			RollRng();
		_rngRefreshTimer.Start();
		RngRefreshStatusText.Text = $"A new number will be rolled every {seconds} second{(seconds == 1 ? "" : "s")}.";
	}

	async void PlayerLookupModePicker_SelectionChanged(object sender, SelectionChangedEventArgs e)
	{
		// Ignored during loading. The selected item's Tag must parse as a PlayerLookupMode name.
		if (_loading
			|| PlayerLookupModePicker.SelectedItem is not ComboBoxItem item
			|| item.Tag is not string tag
			|| !Enum.TryParse<PlayerLookupMode>(tag, out var mode))
			return;
		ApplyPlayerLookupMode(mode);
		// Disabled stops the clipboard service. Any other mode starts it, and a failed start is
		// reported before the choice is saved.
		if (_playerNameClipboard.Mode == PlayerLookupMode.Disabled)
			_playerNameClipboard.Stop();
		else if (!_playerNameClipboard.Start())
			SetPlayerLookupStatus("Player lookup could not start. Restart Poker Tiling Manager.");
		await SaveAsync();
	}

	void ApplyPlayerLookupMode(PlayerLookupMode mode)
	{
		// The mode is normalized before use, and the picker item is matched by a Tag equal to the
		// enum name.
		mode = PlayerLookupModes.Normalize(mode);
		_playerNameClipboard.Mode = mode;
		PlayerLookupModePicker.SelectedItem = PlayerLookupModePicker.Items.OfType<ComboBoxItem>()
			.FirstOrDefault(candidate => string.Equals(candidate.Tag?.ToString(), mode.ToString(), StringComparison.Ordinal));
		var message = mode switch
		{
			PlayerLookupMode.Disabled => "Player-name Ctrl+click actions are disabled.",
			PlayerLookupMode.SharkScopeSearch => "Hold Ctrl and click a supported player name to copy it and open its SharkScope search.",
			_ => "Hold Ctrl and click a supported player name to copy it to your clipboard.",
		};
		SetPlayerLookupStatus(message);
	}

	void SetPlayerLookupStatus(string message)
	{
		// The same message goes to both status labels.
		PlayerCopyStatusText.Text = message;
		PlayerLookupModeStatusText.Text = message;
	}

	void UpdateSessionTimer()
	{
		var now = DateTimeOffset.Now;
		// The state is fed the current detected-table count; it decides whether the daily session
		// is running.
		_dailySessionTimerState.ObserveTables(_engine.CurrentTables.Count, now);
		SessionTimerText.Text = RandomNumberService.FormatElapsed(_dailySessionTimerState.ElapsedAt(now));
		if (_dailySessionTimerState.IsRunning)
		{
			// The one-second timer is started only if it is not already running, and it stops once
			// the session stops.
			if (!_sessionTimer.IsEnabled)
				_sessionTimer.Start();
		}
		else
		{
			_sessionTimer.Stop();
		}
	}

	void HandleTablesChanged()
	{
		// Runs on the UI thread through Dispatcher.Invoke from the TablesChanged subscription.
		UpdateDetectedTableCount();
		UpdateSessionTimer();
	}

	internal void ConfigureWebsiteRngScreenshotPreview()
	{
		ShowWorkspacePage(RngPage, RngNavButton);
		// Selects the third auto-refresh entry, which also configures the refresh timer through
		// its handler.
		RngAutoRefreshPicker.SelectedIndex = 2;
		RollRng();
		UpdateSessionTimer();
	}

	async void LayoutPicker_SelectionChanged(object sender, SelectionChangedEventArgs e)
	{
		// Ignored during loading, during programmatic picker changes, and when the already-active
		// layout is chosen again.
		if (_loading || _layoutPickerLoading ||
			LayoutPicker.SelectedItem is not LayoutItem selected ||
			string.Equals(selected.Id, _activeLayoutId, StringComparison.OrdinalIgnoreCase))
			return;
		_layoutPickerLoading = true;
		try
		{
			// The first save writes the edits into the outgoing layout. The second, after
			// switching, stores the new active id and the layout as loaded.
			await SaveAsync();
			_activeLayoutId = selected.Id;
			LoadLayoutIntoEditor(ActiveLayout);
			Render();
			_engine.Configure(SelectedMonitor()?.DeviceName ?? string.Empty, _slots, _priority);
			await SaveAsync();
			UpdateToggleState();
		}
		finally
		{
			// Cleared in finally so the picker keeps working even if saving throws.
			_layoutPickerLoading = false;
		}
	}

	async void SaveLayout_Click(object sender, RoutedEventArgs e)
	{
		// TryValidateName returns the accepted name, or an error that is shown and stops the save.
		if (!TilingLayoutProfiles.TryValidateName(LayoutNameBox.Text, _layouts, _activeLayoutId, out var name, out var error))
		{
			System.Windows.MessageBox.Show(error, "Poker Tiling Manager", MessageBoxButton.OK, MessageBoxImage.Information);
			return;
		}
		// Renaming also captures any unsaved section edits into the active layout.
		ReplaceActiveLayout(CaptureActiveLayout() with { Name = name });
		PopulateLayoutPicker();
		await SaveAsync();
		// A storage warning keeps the status line, so the confirmation appears only after a clean
		// save.
		if (_settingsWarning is null)
			StatusText.Text = $"Saved layout “{name}”.";
	}

	async void NewLayout_Click(object sender, RoutedEventArgs e)
	{
		// Saves the current layout before a new one is added and made active.
		await SaveAsync();
		var name = TilingLayoutProfiles.NextNewLayoutName(_layouts);
		// Id is a 32-character hexadecimal GUID ("N" format).
		var id = Guid.NewGuid().ToString("N");
		var monitorName = SelectedMonitor()?.DeviceName ?? string.Empty;
		// The new layout has no sections, so LoadLayoutIntoEditor creates one default section on
		// the selected monitor.
		_layouts.Add(new TilingLayout(id, name, monitorName, 2, 2));
		_activeLayoutId = id;
		PopulateLayoutPicker();
		LoadLayoutIntoEditor(ActiveLayout);
		Render();
		_engine.Configure(SelectedMonitor()?.DeviceName ?? string.Empty, _slots, _priority);
		await SaveAsync();
		UpdateToggleState();
		LayoutNameBox.Focus();
		LayoutNameBox.SelectAll();
	}

	async void DeleteLayout_Click(object sender, RoutedEventArgs e)
	{
		// The last layout can never be deleted.
		if (_layouts.Count <= 1)
			return;
		var layout = ActiveLayout;
		if (System.Windows.MessageBox.Show(
			$"Delete the saved layout “{layout.Name}”? You can undo this during this session or restore a backup.",
			"Delete layout",
			MessageBoxButton.YesNo,
			MessageBoxImage.Warning) != MessageBoxResult.Yes)
			return;
		// After removal the first remaining layout becomes active. The save records history, so
		// the deletion can be undone in this session.
		_layouts.RemoveAll(item => string.Equals(item.Id, layout.Id, StringComparison.OrdinalIgnoreCase));
		_activeLayoutId = _layouts[0].Id;
		PopulateLayoutPicker();
		LoadLayoutIntoEditor(ActiveLayout);
		Render();
		_engine.Configure(SelectedMonitor()?.DeviceName ?? string.Empty, _slots, _priority);
		await SaveAsync();
		UpdateToggleState();
	}

	void SlotMove_DragDelta(object sender, System.Windows.Controls.Primitives.DragDeltaEventArgs e)
	{
		if (sender is not System.Windows.Controls.Primitives.Thumb { Parent: System.Windows.Controls.Grid rectangle })
			return;
		// Moves the canvas rectangle live, clamped so it stays fully inside the canvas. No slot
		// data changes until the drag completes.
		var left = Math.Clamp(System.Windows.Controls.Canvas.GetLeft(rectangle) + e.HorizontalChange, 0, Math.Max(0, MonitorCanvas.Width - rectangle.Width));
		var top = Math.Clamp(System.Windows.Controls.Canvas.GetTop(rectangle) + e.VerticalChange, 0, Math.Max(0, MonitorCanvas.Height - rectangle.Height));
		System.Windows.Controls.Canvas.SetLeft(rectangle, left);
		System.Windows.Controls.Canvas.SetTop(rectangle, top);
	}

	async void SlotMove_DragCompleted(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
	{
		// A cancelled drag redraws from _slots, putting the rectangle back in place.
		if (e.Canceled)
		{
			Render();
			return;
		}
		if (sender is not System.Windows.Controls.Primitives.Thumb { Parent: System.Windows.Controls.Grid rectangle, Tag: int slotNumber })
			return;
		var index = _slots.FindIndex(slot => slot.Slot == slotNumber);
		if (index < 0)
			return;
		var source = _slots[index];
		// Canvas position back to screen pixels. Left 100 at scale 0.134 with desktop left 0 gives
		// round(746.3) = 746.
		var relativeX = _desktopLeft + (int)Math.Round(System.Windows.Controls.Canvas.GetLeft(rectangle) / _canvasScale);
		var relativeY = _desktopTop + (int)Math.Round(System.Windows.Controls.Canvas.GetTop(rectangle) / _canvasScale);
		// The original size's centre decides the target screen, so a section dropped mostly on
		// another screen moves there.
		var centerX = relativeX + source.Width / 2;
		var centerY = relativeY + source.Height / 2;
		// The screen containing the centre wins, then the nearest screen, then the slot's own
		// screen.
		var monitor = MonitorAtPoint(centerX, centerY) ?? MonitorScreenResolver.FindForSlot(source);
		if (monitor is null)
			return;
		if (!ConfirmMonitorChange(source, monitor.DeviceName))
		{
			// A declined screen change redraws the section at its old place.
			Render(slotNumber);
			return;
		}
		var workingArea = monitor.WorkingArea;
		// The size is shrunk to fit the target working area, and the position is made relative to
		// that area and clamped so the section stays inside.
		var candidateSize = ConstrainTableSize(source.Width, source.Height, workingArea.Width, workingArea.Height);
		_slots[index] = source with
		{
			MonitorDeviceName = monitor.DeviceName,
			MonitorIdentity = MonitorScreenResolver.IdentityFor(monitor.DeviceName),
			X = Math.Clamp(relativeX - workingArea.Left, 0, workingArea.Width - candidateSize.Width),
			Y = Math.Clamp(relativeY - workingArea.Top, 0, workingArea.Height - candidateSize.Height),
			Width = candidateSize.Width,
			Height = candidateSize.Height
		};
		// Grid snapping runs after clamping, and Snap is given the same bounds so the section
		// cannot snap off-screen.
		if (SnapGridCheck.IsChecked == true)
			_slots[index] = _slots[index] with
			{
				X = LayoutEditing.Snap(_slots[index].X, GridStep, 0, workingArea.Width - candidateSize.Width),
				Y = LayoutEditing.Snap(_slots[index].Y, GridStep, 0, workingArea.Height - candidateSize.Height)
			};
		Render(slotNumber);
		await ApplyConfigurationAsync();
	}

	void SlotResize_DragDelta(object sender, System.Windows.Controls.Primitives.DragDeltaEventArgs e)
	{
		if (sender is not System.Windows.Controls.Primitives.Thumb { Parent: System.Windows.Controls.Grid rectangle, Tag: int slotNumber })
			return;
		var source = _slots.FirstOrDefault(item => item.Slot == slotNumber);
		if (source is null)
			return;
		var monitor = MonitorScreenResolver.FindForSlot(source);
		if (monitor is null)
			return;
		// The limits in canvas units keep the right and bottom edges inside the working area. The
		// minimum is one screen pixel, but at least one canvas unit.
		var maximumWidthProjection = Math.Max(1, (monitor.WorkingArea.Width - source.X) * _canvasScale);
		var maximumHeightProjection = Math.Max(1, (monitor.WorkingArea.Height - source.Y) * _canvasScale);
		var minimumWidthProjection = Math.Min(maximumWidthProjection, Math.Max(1, _canvasScale));
		var minimumHeightProjection = Math.Min(maximumHeightProjection, Math.Max(1, _canvasScale));
		rectangle.Width = Math.Clamp(rectangle.Width + e.HorizontalChange, minimumWidthProjection, maximumWidthProjection);
		rectangle.Height = Math.Clamp(rectangle.Height + e.VerticalChange, minimumHeightProjection, maximumHeightProjection);
	}

	async void SlotResize_DragCompleted(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
	{
		if (e.Canceled)
		{
			Render();
			return;
		}
		if (sender is not System.Windows.Controls.Primitives.Thumb { Parent: System.Windows.Controls.Grid rectangle, Tag: int slotNumber })
			return;
		var index = _slots.FindIndex(slot => slot.Slot == slotNumber);
		if (index < 0)
			return;
		var source = _slots[index];
		var monitor = MonitorScreenResolver.FindForSlot(source);
		if (monitor is null)
			return;
		var workingArea = monitor.WorkingArea;
		// The rectangle size is turned back into pixels and constrained to the space right of and
		// below the section's fixed top-left corner.
		var candidateSize = ConstrainTableSize(
			(int)Math.Round(rectangle.Width / _canvasScale),
			(int)Math.Round(rectangle.Height / _canvasScale),
			workingArea.Width - source.X,
			workingArea.Height - source.Y);
		// Snapped sizes are at least 1 px and no larger than the remaining space.
		if (SnapGridCheck.IsChecked == true)
			candidateSize = new PokerTilingManager.Models.TablePixelSize(
				LayoutEditing.Snap(candidateSize.Width, GridStep, 1, Math.Max(1, workingArea.Width - source.X)),
				LayoutEditing.Snap(candidateSize.Height, GridStep, 1, Math.Max(1, workingArea.Height - source.Y)));
		_slots[index] = source with
		{
			X = Math.Clamp(source.X, 0, workingArea.Width - candidateSize.Width),
			Y = Math.Clamp(source.Y, 0, workingArea.Height - candidateSize.Height),
			Width = candidateSize.Width,
			Height = candidateSize.Height
		};
		Render(slotNumber);
		await ApplyConfigurationAsync();
	}

	async void Toggle_Click(object sender, RoutedEventArgs e)
	{
		// Flips the engine and saves the new enabled state with the layouts.
		_engine.SetEnabled(!_engine.IsEnabled);
		await SaveAsync();
		UpdateToggleState();
	}

	void UpdateToggleState()
	{
		ToggleButton.Content = _engine.IsEnabled ? "Disable table tiling" : "Enable table tiling";
		// Without layouts the text says "current layout", because ActiveLayout would throw.
		var profile = _layouts.Count == 0 ? "current layout" : $"“{ActiveLayout.Name}”";
		StatusText.Text = _engine.IsEnabled
			? $"Tiling is active with {profile}. New supported poker tables use the first available section."
			: $"Tiling is off. {profile} is selected and your poker windows will not be moved.";
		// A settings-storage warning takes precedence over a monitor warning, and both replace the
		// normal tiling text.
		if (_settingsWarning is not null)
			StatusText.Text = _settingsWarning;
		else if (_layoutMonitorWarning is not null)
			StatusText.Text = _layoutMonitorWarning;
	}

	async void MonitorPicker_SelectionChanged(object sender, SelectionChangedEventArgs e)
	{
		// Ignored while the editor is being filled. Otherwise it redraws and saves with the new
		// monitor captured.
		if (_loading || MonitorPicker.SelectedItem is null)
			return;
		RenderCanvas();
		await SaveAsync();
	}

	void CanvasViewPicker_SelectionChanged(object sender, SelectionChangedEventArgs e)
	{
		if (CanvasViewPicker.SelectedItem is not CanvasViewItem item)
			return;
		// The view choice is stored even while loading. The redraw waits until loading is over.
		_canvasViewDeviceName = item.DeviceName;
		if (!_loading)
			RenderCanvas();
	}

	void PriorityList_SelectionChanged(object sender, SelectionChangedEventArgs e)
	{
		// Ignored during programmatic selection. A user selection fills the editor fields and
		// redraws so the focused section comes to the top.
		if (!_slotEditorLoading && PriorityList.SelectedItem is PriorityItem selected)
		{
			PopulateSlotEditor(selected.Slot);
			RenderCanvas();
		}
	}

	void PopulateSlotEditor(int slotNumber)
	{
		var slot = _slots.FirstOrDefault(item => item.Slot == slotNumber);
		if (slot is null)
			return;
		// Stops SlotMonitorPicker_SelectionChanged from treating the filled-in monitor as a user
		// move.
		_slotEditorLoading = true;
		SlotMonitorPicker.SelectedItem = SlotMonitorPicker.Items.OfType<MonitorItem>()
			.FirstOrDefault(item => string.Equals(item.DeviceName, slot.MonitorDeviceName, StringComparison.OrdinalIgnoreCase));
		SlotXBox.Text = slot.X.ToString(System.Globalization.CultureInfo.InvariantCulture);
		SlotYBox.Text = slot.Y.ToString(System.Globalization.CultureInfo.InvariantCulture);
		SlotWidthBox.Text = slot.Width.ToString(System.Globalization.CultureInfo.InvariantCulture);
		SlotHeightBox.Text = slot.Height.ToString(System.Globalization.CultureInfo.InvariantCulture);
		_slotEditorLoading = false;
	}

	async void SlotMonitorPicker_SelectionChanged(object sender, SelectionChangedEventArgs e)
	{
		// Needs a selected section and a monitor item with a device name, and ignores changes made
		// by PopulateSlotEditor.
		if (_slotEditorLoading ||
			PriorityList.SelectedItem is not PriorityItem selected ||
			SlotMonitorPicker.SelectedItem is not MonitorItem { DeviceName: { } targetName })
			return;
		var targetMonitor = MonitorFor(targetName);
		var index = _slots.FindIndex(slot => slot.Slot == selected.Slot);
		if (targetMonitor is null || index < 0)
			return;
		var source = _slots[index];
		if (!ConfirmMonitorChange(source, targetMonitor.DeviceName))
		{
			// If the move is declined, the editor is reloaded so the picker shows the section's
			// current screen again.
			PopulateSlotEditor(source.Slot);
			return;
		}
		// The section is resized and clamped to fit the target working area, and the target's
		// identity is recorded.
		_slots[index] = NormalizeSlotForMonitor(source with { MonitorDeviceName = targetMonitor.DeviceName }, targetMonitor);
		Render(selected.Slot);
		await ApplyConfigurationAsync();
	}

	async void ApplySlot_Click(object sender, RoutedEventArgs e)
	{
		if (PriorityList.SelectedItem is not PriorityItem selected ||
			!TryReadSlot(out var slot))
		{
			System.Windows.MessageBox.Show("Enter valid positive whole-number pixel values for X, Y, width and height.", "Poker Tiling Manager");
			return;
		}
		// Uses the monitor chosen in the section editor, otherwise the section's current monitor.
		// An unknown monitor cancels the change.
		var monitor = MonitorFor((SlotMonitorPicker.SelectedItem as MonitorItem)?.DeviceName ??
			_slots.First(item => item.Slot == selected.Slot).MonitorDeviceName);
		if (monitor is null)
			return;
		// Typed values are normalized to the monitor, so an oversized width or an off-screen X is
		// pulled back inside.
		slot = NormalizeSlotForMonitor(slot with { Slot = selected.Slot, MonitorDeviceName = monitor.DeviceName }, monitor);
		_slots[_slots.FindIndex(item => item.Slot == selected.Slot)] = slot;
		Render(selected.Slot);
		await ApplyConfigurationAsync();
	}

	bool TryReadSlot(out TilingSlot slot)
	{
		var x = 0;
		var y = 0;
		var width = 0;
		var height = 0;
		// Width and height must parse to at least 1. X and Y only need to parse, and normalization
		// clamps them later.
		var parsed = int.TryParse(SlotXBox.Text, out x) && int.TryParse(SlotYBox.Text, out y) &&
			int.TryParse(SlotWidthBox.Text, out width) && width >= 1 &&
			int.TryParse(SlotHeightBox.Text, out height) && height >= 1;
		// The slot number and monitor are left empty for the caller to fill in.
		slot = new(0, x, y, width, height, "", "");
		return parsed;
	}

	async void AddSection_Click(object sender, RoutedEventArgs e)
	{
		var monitor = SelectedMonitor();
		// Sections are added to the layout's selected monitor, up to 36 per layout.
		if (monitor is null || _slots.Count >= 36)
			return;
		var candidateSize = ConstrainTableSize(960, 720, monitor.WorkingArea.Width, monitor.WorkingArea.Height);
		var width = candidateSize.Width;
		var height = candidateSize.Height;
		var position = FindFreePosition(monitor, width, height) ?? CascadingPosition(monitor, width, height);
		var x = position.X;
		var y = position.Y;
		// The new section gets the next number and becomes the lowest priority.
		_slots.Add(new(_slots.Count + 1, x, y, width, height, monitor.DeviceName, MonitorScreenResolver.IdentityFor(monitor.DeviceName)));
		_priority.Add(_slots.Count);
		Render(_slots.Count);
		await ApplyConfigurationAsync();
	}

	async void RemoveSection_Click(object sender, RoutedEventArgs e)
	{
		// At least one section always remains.
		if (PriorityList.SelectedItem is not PriorityItem selected || _slots.Count <= 1)
			return;
		_slots.RemoveAll(slot => slot.Slot == selected.Slot);
		// After removal the numbers are compacted to 1..n, and the priority is reset to that plain
		// order, dropping any custom ordering.
		RenumberSlots();
		_priority.Clear();
		_priority.AddRange(Enumerable.Range(1, _slots.Count));
		Render();
		await ApplyConfigurationAsync();
	}

	async void MoveUp_Click(object sender, RoutedEventArgs e) => await MovePriorityAsync(-1);
	async void MoveDown_Click(object sender, RoutedEventArgs e) => await MovePriorityAsync(1);

	async Task MovePriorityAsync(int direction)
	{
		var index = PriorityList.SelectedIndex;
		var newIndex = index + direction;
		// Swaps the selected entry with its neighbour. Moving past either end does nothing.
		if (index < 0 || newIndex < 0 || newIndex >= _priority.Count)
			return;
		(_priority[index], _priority[newIndex]) = (_priority[newIndex], _priority[index]);
		// The moved slot stays selected at its new position.
		var selected = _priority[newIndex];
		Render(selected);
		await ApplyConfigurationAsync();
	}

	async Task ApplyConfigurationAsync()
	{
		// Every edit goes through here, so the engine gets the new slots and priority before they
		// are saved.
		_engine.Configure(SelectedMonitor()?.DeviceName ?? string.Empty, _slots, _priority);
		await SaveAsync();
	}

	async Task SaveAsync(bool recordHistory = true)
	{
		// With no layouts there is nothing to capture, and ActiveLayout would throw.
		if (_layouts.Count == 0)
			return;
		var hadSettingsWarning = _settingsWarning is not null;
		// The editor state is written into _layouts before history is recorded and the settings
		// are written.
		var layout = CaptureActiveLayout();
		ReplaceActiveLayout(layout);
		if (_historyReady && recordHistory)
			_editHistory.Record(CaptureLayoutSnapshot());
		UpdateHistoryButtons();
		RefreshLayoutMonitorWarning();
		// Each stored layout keeps its effective priority and slots in fresh lists.
		var profiles = _layouts.Select(item => item with
		{
			PriorityOrder = [.. item.EffectivePriority],
			Slots = [.. item.EffectiveSlots],
		}).ToList();
		// The active layout's monitor, grid, priority and slots are also written at the top level,
		// next to the full profile list.
		await _settingsStore.SaveAsync(new TilingSettings(_engine.IsEnabled,
			layout.MonitorDeviceName, layout.Rows, layout.Columns,
			[.. layout.EffectivePriority], [.. layout.EffectiveSlots],
			_activeLayoutId, profiles,
			PlayerLookupModes.Normalize(_playerNameClipboard.Mode),
			SnapGridCheck.IsChecked == true, GridStep));
		// A successful save clears the warning. If one was showing before, the normal tiling
		// status text is restored.
		_settingsWarning = _settingsStore.LastError;
		if (_settingsWarning is not null)
			StatusText.Text = _settingsWarning;
		else if (hadSettingsWarning)
			UpdateToggleState();
	}

	Forms.Screen? SelectedMonitor()
	{
		// The picker's choice wins. Otherwise the active layout's monitor is resolved against the
		// current displays, or the primary screen is used when there are no layouts or no stored
		// monitor.
		if (MonitorPicker.SelectedItem is MonitorItem { DeviceName: { } deviceName })
			return MonitorFor(deviceName);
		return _layouts.Count == 0 || string.IsNullOrWhiteSpace(ActiveLayout.MonitorDeviceName)
			? Forms.Screen.PrimaryScreen
			: MonitorFor(MonitorScreenResolver.ResolveName(ActiveLayout.MonitorDeviceName, ActiveLayout.MonitorIdentity, MonitorScreenResolver.Snapshot()));
	}

	/// <summary>
	/// Keeps valid numbers in order without repeats, then appends numbers missing from the source.
	/// With [3, 1, 3, 5] and count 3 this gives [3, 1] plus the missing 2, so [3, 1, 2].
	/// </summary>
	static List<int> NormalizePriority(IReadOnlyList<int> source, int count) =>
		source.Where(slot => slot >= 1 && slot <= count)
			.Distinct()
			.Concat(Enumerable.Range(1, count).Where(slot => !source.Contains(slot)))
			.ToList();

	void RenumberSlots()
	{
		// Numbers follow list position, so priority entries must be rebuilt or normalized
		// afterwards.
		for (var index = 0; index < _slots.Count; index++)
			_slots[index] = _slots[index] with { Slot = index + 1 };
	}

	static PokerTilingManager.Models.TablePixelSize ConstrainTableSize(int requestedWidth, int requestedHeight, int maximumWidth, int maximumHeight) =>
		TableSizeLimits.Constrain(requestedWidth, requestedHeight, maximumWidth, maximumHeight);

	static TilingSlot NormalizeSlotForMonitor(TilingSlot slot, Forms.Screen monitor)
	{
		// A null monitor only makes sure the size is at least 1 × 1.
		if (monitor is null)
			return slot with { Width = Math.Max(1, slot.Width), Height = Math.Max(1, slot.Height) };
		var workingArea = monitor.WorkingArea;
		var size = ConstrainTableSize(slot.Width, slot.Height, workingArea.Width, workingArea.Height);
		return slot with
		{
			MonitorDeviceName = monitor.DeviceName,
			MonitorIdentity = MonitorScreenResolver.IdentityFor(monitor.DeviceName),
			X = Math.Clamp(slot.X, 0, Math.Max(0, workingArea.Width - size.Width)),
			Y = Math.Clamp(slot.Y, 0, Math.Max(0, workingArea.Height - size.Height)),
			Width = size.Width,
			Height = size.Height
		};
	}

	static Forms.Screen? MonitorFor(string deviceName) =>
		MonitorScreenResolver.FindExact(deviceName);

	void RefreshLayoutMonitorWarning()
	{
		// A missing screen takes precedence. Otherwise the warning reports any section that the
		// engine cannot place on its screen, and null means none.
		var missing = MonitorScreenResolver.MissingDeviceNames(_slots);
		_layoutMonitorWarning = missing.Length == 0
			? _slots.Any(slot =>
				!TableTilingEngine.CanPlaceSlot(slot, MonitorScreenResolver.FindForSlot(slot)))
				? "A saved section does not fit its screen's current resolution. Its size and position have been preserved; restore the screen resolution or edit that section to resume placement."
				: null
			: "A screen used by this saved layout is not currently available. The layout has been left unchanged and tables will wait for that screen instead of moving elsewhere.";
	}

	static Forms.Screen? MonitorAtPoint(int x, int y)
	{
		var screens = Forms.Screen.AllScreens;
		// Returns the screen whose working area contains the point, otherwise the one whose centre
		// is nearest by squared distance, or null if there are no screens.
		var exact = screens.FirstOrDefault(screen => screen.WorkingArea.Contains(x, y));
		return exact ?? screens
			.OrderBy(screen =>
			{
				var centerX = screen.WorkingArea.Left + screen.WorkingArea.Width / 2;
				var centerY = screen.WorkingArea.Top + screen.WorkingArea.Height / 2;
				return Math.Pow(centerX - x, 2) + Math.Pow(centerY - y, 2);
			})
			.FirstOrDefault();
	}

	static string MonitorLabel(string deviceName) =>
		MonitorScreenResolver.Label(deviceName);

	/// <summary>
	/// Edges that only touch do not overlap. With a at X 0 and width 960 and b at X 960, 0 + 960
	/// &gt; 960 is false.
	/// </summary>
	static bool Overlaps(TilingSlot a, TilingSlot b) =>
		a.X < b.X + b.Width && a.X + a.Width > b.X &&
		a.Y < b.Y + b.Height && a.Y + a.Height > b.Y;

	(int X, int Y)? FindFreePosition(Forms.Screen monitor, int width, int height)
	{
		// Scans the working area in 20 px steps, row by row, and returns the first spot that
		// overlaps no section on the same monitor. It returns null when none is free or the size
		// exceeds the area.
		for (var y = 0; y <= monitor.WorkingArea.Height - height; y += 20)
			for (var x = 0; x <= monitor.WorkingArea.Width - width; x += 20)
			{
				var candidate = new TilingSlot(0, x, y, width, height, monitor.DeviceName, "");
				if (_slots.Where(slot => string.Equals(slot.MonitorDeviceName, monitor.DeviceName, StringComparison.OrdinalIgnoreCase))
					.All(slot => !Overlaps(slot, candidate)))
					return (x, y);
			}
		return null;
	}

	(int X, int Y) CascadingPosition(Forms.Screen monitor, int width, int height)
	{
		// Offsets by 32 px for each section already on this monitor, wrapping within the free
		// range. On 1920 × 1080 with 960 × 720 the range is min(992, 392) = 392, so the fourth
		// section (index 3) lands at (96, 96).
		var index = _slots.Count(slot => string.Equals(slot.MonitorDeviceName, monitor.DeviceName, StringComparison.OrdinalIgnoreCase));
		var range = Math.Max(32, Math.Min(monitor.WorkingArea.Width - width + 32, monitor.WorkingArea.Height - height + 32));
		var offset = index * 32 % range;
		return (
			Math.Clamp(offset, 0, monitor.WorkingArea.Width - width),
			Math.Clamp(offset, 0, monitor.WorkingArea.Height - height));
	}

	void UpdateDetectedTableCount()
	{
		// The label is singular only for exactly one table.
		DetectedTablesText.Text = $"{_engine.CurrentTables.Count} TABLE{(_engine.CurrentTables.Count == 1 ? "" : "S")} DETECTED";
	}

	async Task RevalidateLicenceAsync()
	{
		// Skipped while a check is running or after sign-out or close, so timer ticks never
		// overlap.
		if (_licenceCheckInProgress || _signedOut || _closed)
			return;
		_licenceCheckInProgress = true;
		try
		{
			var refreshed = await _licensingClient.RefreshAsync(_session);
			// The window may be closed or signed out while the refresh is awaited, so nothing more
			// is done then.
			if (_closed || _signedOut)
				return;
			if (refreshed is not null)
			{
				_session = refreshed;
				// A renewed session stays in use even if it cannot be stored; the user is told
				// they may need to sign in after restarting.
				if (!await _sessionStore.TrySaveAsync(refreshed))
					StatusText.Text = "Your session renewed, but Windows could not save it. You may need to sign in after restarting.";
				UpdateBillingDisplay();
			}
			else
			{
				// A failed refresh stops tiling and signs out. The stored session is cleared only
				// when the failure was not transient, so it can still be used after a restart.
				_engine.SetEnabled(false);
				if (!_licensingClient.LastRefreshWasTransientFailure)
					_sessionStore.Clear();
				System.Windows.MessageBox.Show("Your licence could not be validated. Sign in again to continue.", "Poker Tiling Manager", MessageBoxButton.OK, MessageBoxImage.Information);
				SignOut();
			}
		}
		finally
		{
			_licenceCheckInProgress = false;
		}
	}

	void UpdateBillingDisplay()
	{
		// Only the "trialing" status shows the trial text, and every other status shows the
		// licence as active.
		LicenceStatusText.Text = _session.SubscriptionStatus == "trialing" ? "FREE TRIAL ACTIVE" : "LICENCE ACTIVE";
		LicenceExpiryText.Text = BillingStatusText.Format(_session.Billing, DateTimeOffset.UtcNow);
		// The expiry line is hidden when the billing text is blank.
		LicenceExpiryText.Visibility = string.IsNullOrWhiteSpace(LicenceExpiryText.Text) ? Visibility.Collapsed : Visibility.Visible;
	}

	async void SignOut_Click(object sender, RoutedEventArgs e)
	{
		if (_signedOut)
			return;
		// Set before the await, so timer revalidation stops during server sign-out and the Closed
		// handler does not exit the application.
		_signedOut = true;
		_licenceTimer.Stop();
		_engine.SetEnabled(false);
		await _licensingClient.SignOutAsync(_session);
		_sessionStore.Clear();
		// If the window was closed during the await, SignedOut is not raised.
		if (_closed)
			return;
		SignOut();
	}

	void SignOut()
	{
		// Stops tiling and the timers, raises SignedOut, then closes. Because _signedOut is set,
		// the Closed handler does not exit the application.
		_signedOut = true;
		_tilingTimer.Stop();
		_licenceTimer.Stop();
		_engine.SetEnabled(false);
		SignedOut?.Invoke(this, EventArgs.Empty);
		Close();
	}

	void Exit_Click(object sender, RoutedEventArgs e) =>
		((App)System.Windows.Application.Current).ExitApplication();
}
