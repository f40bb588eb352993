/*
 * Draws the monitor canvas, on which tiling slots appear as scaled tiles that can be dragged and
 * resized. It also switches the window's workspace pages, shows the application update status,
 * rolls random numbers with optional auto-refresh, applies the player lookup mode, drives the
 * session timer, and creates, saves, switches and deletes layouts. RenderCanvas reads _slots,
 * _priority and the priority list's selection. The screenshot preview methods replace those with
 * fixed data through _canvasScreenOverride. Every layout handler follows the same order: save,
 * change _activeLayoutId, load the layout into the editor, Render, reconfigure the workflow
 * engine, save again, then update toggle state.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using PokerTilingManager.Models;
using PokerTilingManager.Services;
using Rectangle = System.Drawing.Rectangle;

namespace PokerTilingManager.App;

public partial class MainWindow : Window
{
	/// <summary>
	/// Rebuilds every canvas child from scratch on each call. It takes the override screens or the
	/// live screens, narrows them to _canvasViewDeviceName when one is set, and fits their combined
	/// working-area bounds into the viewport.
	/// </summary>
	private void RenderCanvas()
	{
		var screens = _canvasScreenOverride ?? System.Windows.Forms.Screen.AllScreens
			.Select(screen => new CanvasScreen(screen.DeviceName, screen.WorkingArea)).ToArray();
		var canvasScreens = screens;
		if (!string.IsNullOrWhiteSpace(_canvasViewDeviceName))
		{
			canvasScreens = screens
				.Where(screen => string.Equals(screen.DeviceName, _canvasViewDeviceName, StringComparison.OrdinalIgnoreCase))
				.ToArray();
		}
		// The filter matches nothing, for example when the chosen monitor is gone. The view then
		// falls back to all screens and resets the picker to its first entry.
		if (canvasScreens.Count == 0)
		{
			_canvasViewDeviceName = null;
			canvasScreens = screens;
			if (CanvasViewPicker.Items.Count > 0) CanvasViewPicker.SelectedIndex = 0;
		}
		// Still empty only when there are no screens at all; the previous canvas contents are then
		// left in place.
		if (canvasScreens.Count == 0) return;
		var right = canvasScreens.Max(screen => screen.WorkingArea.Right);
		var bottom = canvasScreens.Max(screen => screen.WorkingArea.Bottom);
		// The smallest left and top become the canvas origin, kept in fields so other code can
		// convert positions. Monitors at negative coordinates therefore map to non-negative canvas
		// positions.
		_desktopLeft = canvasScreens.Min(screen => screen.WorkingArea.Left);
		_desktopTop = canvasScreens.Min(screen => screen.WorkingArea.Top);
		var desktopWidth = Math.Max(1, right - _desktopLeft);
		var desktopHeight = Math.Max(1, bottom - _desktopTop);
		// ActualWidth and ActualHeight are 0 before the first layout pass, so fixed fallback sizes
		// keep the scale finite.
		var availableWidth = CanvasViewport.ActualWidth > 0 ? CanvasViewport.ActualWidth : 515;
		var availableHeight = CanvasViewport.ActualHeight > 0 ? CanvasViewport.ActualHeight : 260;
		// The 4 px margin keeps borders from clipping. Example: a 3840 × 1040 desktop in a 519 ×
		// 264 viewport gives min(515/3840 ≈ 0.134, 260/1040 = 0.25) ≈ 0.134, so the width fills
		// and the height is about 139.
		_canvasScale = Math.Min(Math.Max(1, availableWidth - 4) / desktopWidth,
			Math.Max(1, availableHeight - 4) / desktopHeight);
		MonitorCanvas.Width = desktopWidth * _canvasScale;
		MonitorCanvas.Height = desktopHeight * _canvasScale;
		MonitorCanvas.Children.Clear();
		foreach (var screen in canvasScreens)
		{
			var area = screen.WorkingArea;
			// Monitor backgrounds are not hit-testable and sit at Z 0, so drags go to the slot
			// thumbs drawn above them.
			var background = new Border
			{
				Width = area.Width * _canvasScale,
				Height = area.Height * _canvasScale,
				Background = new SolidColorBrush(Color.FromArgb(90, 23, 32, 45)),
				BorderBrush = new SolidColorBrush(Color.FromRgb(91, 112, 137)),
				BorderThickness = new Thickness(1),
				CornerRadius = new CornerRadius(3),
				IsHitTestVisible = false,
				Child = new TextBlock
				{
					Text = $"  {MonitorLabel(screen.DeviceName)}  ·  {area.Width} × {area.Height}",
					Foreground = (Brush)FindResource("MutedTextBrush"), FontSize = 10, Margin = new Thickness(4),
					VerticalAlignment = VerticalAlignment.Top
				}
			};
			Canvas.SetLeft(background, (area.Left - _desktopLeft) * _canvasScale);
			Canvas.SetTop(background, (area.Top - _desktopTop) * _canvasScale);
			Panel.SetZIndex(background, 0);
			MonitorCanvas.Children.Add(background);
		}

		// The primary selection decides which tile is raised. The full selection set decides
		// highlight colour and border width.
		var selectedSlot = (PriorityList.SelectedItem as PriorityItem)?.Slot;
		var selectedSlots = PriorityList.SelectedItems.OfType<PriorityItem>()
			.Select(item => item.Slot).ToHashSet();
		foreach (var slot in _slots)
		{
			// With live screens the slot's monitor is resolved by MonitorScreenResolver. The
			// override screens are synthetic, so the slot's stored device name is used directly.
			// Slots on monitors that are not shown are skipped.
			var resolvedName = _canvasScreenOverride == null
				? MonitorScreenResolver.FindForSlot(slot)?.DeviceName
				: slot.MonitorDeviceName;
			var canvasScreen = canvasScreens
				.FirstOrDefault(screen => string.Equals(screen.DeviceName, resolvedName, StringComparison.OrdinalIgnoreCase));
			if (canvasScreen == null) continue;
			var monitor = canvasScreen.WorkingArea;
			// Rank is 1-based. A slot missing from _priority gets IndexOf -1 and so rank 0.
			var rank = _priority.IndexOf(slot.Slot) + 1;

			// Math.Max(1, …) keeps very small slots at least one pixel in size. Tag carries the
			// slot number for hit-testing elsewhere.
			var element = new Grid
			{
				Width = Math.Max(1, slot.Width * _canvasScale), Height = Math.Max(1, slot.Height * _canvasScale),
				Tag = slot.Slot, ClipToBounds = true,
				ToolTip = $"Space {slot.Slot} · Priority {rank} · {MonitorLabel(slot.MonitorDeviceName)} · {slot.Width} × {slot.Height} px"
			};
			element.Children.Add(new Border
			{
				Background = new SolidColorBrush(selectedSlots.Contains(slot.Slot)
					? Color.FromRgb(42, 78, 49) : Color.FromRgb(28, 48, 39)),
				BorderBrush = selectedSlots.Contains(slot.Slot) ? (Brush)FindResource("AccentBrush")
					: new SolidColorBrush(Color.FromRgb(77, 112, 87)), BorderThickness = new Thickness(selectedSlots.Contains(slot.Slot) ? 2 : 1),
				Child = new TextBlock
				{
					Text = $"Space {slot.Slot} · #{rank}\n{slot.Width} × {slot.Height}",
					Foreground = Brushes.White, FontSize = 11, TextAlignment = TextAlignment.Center, VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap,
					IsHitTestVisible = false
				}, IsHitTestVisible = false, CornerRadius = new CornerRadius(7)
			});
			// The almost invisible move thumb fills the whole tile, so a drag starting anywhere
			// moves the slot. The move and resize thumbs share SlotDrag_Started and are told apart
			// by their handlers and Tag.
			var move = new Thumb { Cursor = Cursors.SizeAll, Background = Brushes.Transparent, Opacity = 0.01, Tag = slot.Slot };
			move.DragStarted += SlotDrag_Started;
			move.DragDelta += SlotMove_DragDelta; move.DragCompleted += SlotMove_DragCompleted;
			element.Children.Add(move);
			// The resize handle sits in the bottom-right corner at Z 3, above the full-size move
			// thumb, so it takes precedence there.
			var resize = new Thumb
			{
				Width = 14, Height = 14, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom,
				Cursor = Cursors.SizeNWSE, Background = (Brush)FindResource("AccentBrush"), BorderBrush = Brushes.White, BorderThickness = new Thickness(1),
				Tag = slot.Slot
			};
			resize.DragDelta += SlotResize_DragDelta; resize.DragStarted += SlotDrag_Started; resize.DragCompleted += SlotResize_DragCompleted;
			Panel.SetZIndex(resize, 3);
			element.Children.Add(resize);
			// Adjacent controls are shown only when this slot is the one and only selected slot.
			AddAdjacentControls(element, slot, selectedSlots.Count == 1 && selectedSlots.Contains(slot.Slot));

			// Slot X and Y are relative to their monitor's working area. The monitor offset is
			// added and the desktop origin subtracted before scaling.
			Canvas.SetLeft(element, (monitor.Left + slot.X - _desktopLeft) * _canvasScale);
			Canvas.SetTop(element, (monitor.Top + slot.Y - _desktopTop) * _canvasScale);
			// The selected tile is drawn on top at 1000. The others are at 100 + rank, so rank 8
			// (108) draws above rank 1 (101) where tiles overlap.
			Panel.SetZIndex(element, slot.Slot == selectedSlot ? 1000 : 100 + rank);
			MonitorCanvas.Children.Add(element);
		}
	}

	/// <summary>
	/// Replaces the screens, slots and priorities with fixed preview data: two 1920 × 1280 screens
	/// side by side, named after the first two real devices or placeholders. Each screen gets a 2 ×
	/// 2 grid of 960 × 640 slots numbered row by row. For example, slot 6 is on the right screen at
	/// row 0, column 1, that is X 960, Y 0. The override stays set, so later renders keep using
	/// these screens.
	/// </summary>
	internal void ConfigureWebsiteScreenshotPreview()
	{
		var displayDevices = System.Windows.Forms.Screen.AllScreens.Select(screen => screen.DeviceName).Take(2).ToArray();
		var leftScreen = displayDevices.ElementAtOrDefault(0) ?? "PREVIEW-SCREEN-1";
		var rightScreen = displayDevices.ElementAtOrDefault(1) ?? "PREVIEW-SCREEN-2";
		_canvasScreenOverride = [
			new CanvasScreen(leftScreen, new Rectangle(0, 0, 1920, 1280)),
			new CanvasScreen(rightScreen, new Rectangle(1920, 0, 1920, 1280))
		];
		_slots.Clear();
		foreach (var screen in new[] { leftScreen, rightScreen })
		{
			for (var row = 0; row < 2; row++)
			{
				for (var column = 0; column < 2; column++)
				{
					_slots.Add(new TilingSlot(_slots.Count + 1, column * 960, row * 640, 960, 640, screen, "", ""));
				}
			}
		}
		_priority.Clear();
		_priority.AddRange(Enumerable.Range(1, 8));
		Render();
	}

	private void ShowTilingPage_Click(object sender, RoutedEventArgs e) =>
		ShowWorkspacePage(TilingPage, TableTilingNavButton);

	private void ShowRngPage_Click(object sender, RoutedEventArgs e) =>
		ShowWorkspacePage(RngPage, RngNavButton);

	/// <summary>
	/// Opening the support page runs a non-forced check, which reuses a cached successful result
	/// when there is one.
	/// </summary>
	private async void ShowSupportPage_Click(object sender, RoutedEventArgs e)
	{
		ShowWorkspacePage(SupportPage, SupportNavButton);
		await RefreshApplicationUpdateStatusAsync(false);
	}

	/// <summary>
	/// Shows only the requested page among the five known pages and highlights its navigation
	/// button. Any target other than the home page stops partner playback, even if the home page
	/// was not showing.
	/// </summary>
	private void ShowWorkspacePage(FrameworkElement page, Button navigationButton)
	{
		foreach (var entry in new (FrameworkElement Page, Button Navigation)[] { (HomePage, HomeNavButton), (TilingPage, TableTilingNavButton), (RngPage, RngNavButton), (ToolsPage, ToolsNavButton), (SupportPage, SupportNavButton) })
		{
			entry.Page.Visibility = ReferenceEquals(entry.Page, page) ? Visibility.Visible : Visibility.Collapsed;
			entry.Navigation.Background = ReferenceEquals(entry.Navigation, navigationButton)
				? new SolidColorBrush(Color.FromRgb(32, 42, 60)) : Brushes.Transparent;
		}
		if (!ReferenceEquals(page, HomePage)) StopPartnerPlayback();
	}

	/// <summary>
	/// When the tag is a string, it is handed to ExternalLinks.TryOpen. If there is no string tag
	/// or opening fails, an information message is shown, with the download wording chosen only for
	/// the tag "Download".
	/// </summary>
	private void ExternalLink_Click(object sender, RoutedEventArgs e)
	{
		if (sender is Button { Tag: string url } && ExternalLinks.TryOpen(url)) return;
		var message = sender is Button { Tag: "Download" }
			? "The download page could not be opened. Please visit product-site.example/download."
			: "The link could not be opened. Please visit product-site.example/support.";
		MessageBox.Show(message, "Poker Tiling Manager", MessageBoxButton.OK, MessageBoxImage.Information);
	}

	private async void CheckForUpdates_Click(object sender, RoutedEventArgs e) =>
		await RefreshApplicationUpdateStatusAsync(true);

	/// <summary>
	/// Design review mode only fills in fixed text. Otherwise the check is skipped while the window
	/// is closed or a check is running. A non-forced call with a cached result just redisplays that
	/// result.
	/// </summary>
	private async Task RefreshApplicationUpdateStatusAsync(bool force)
	{
		if (App.IsDesignReview)
		{
			LatestVersionText.Visibility = Visibility.Collapsed;
			UpdateStatusText.Text = "Local design review — not a published release.";
			UpdateCheckDetailText.Text = "Review edits use a separate layout copy. The website download is unchanged.";
			InstallUpdateButton.Content = "Preview update flow";
			InstallUpdateButton.IsEnabled = true;
			return;
		}
		if (_closed || _updateCheckInProgress) return;
		if (!force && _lastSuccessfulUpdateCheck != null)
		{
			ApplyApplicationUpdateResult(_lastSuccessfulUpdateCheck);
			return;
		}

		_updateCheckInProgress = true;
		CheckForUpdatesButton.IsEnabled = false;
		UpdateStatusText.Foreground = (Brush)FindResource("MutedTextBrush");
		UpdateStatusText.Text = "Checking for updates…";
		UpdateCheckDetailText.Text = string.Empty;
		try
		{
			// The shared cancellation token lets closing the window end a pending check. _closed
			// is checked afterward because the window may have closed while awaiting.
			var result = await _applicationUpdateService.CheckAsync(_updateCheckCancellation.Token);
			if (_closed) return;
			// An Unavailable result never replaces a cached success. The cached result stays on
			// screen with a note, or an error appears when nothing is cached.
			if (result.State == ApplicationUpdateState.Unavailable)
			{
				if (_lastSuccessfulUpdateCheck == null)
				{
					LatestVersionText.Visibility = Visibility.Collapsed;
					UpdateStatusText.Text = "Couldn’t check for updates. Check your connection and try again.";
					return;
				}

				ApplyApplicationUpdateResult(_lastSuccessfulUpdateCheck);
				UpdateCheckDetailText.Text = "The latest check could not be refreshed. The previous result is still shown.";
				return;
			}

			_lastSuccessfulUpdateCheck = result;
			ApplyApplicationUpdateResult(result);
		}
		finally
		{
			// This runs on every exit path, so the in-progress flag is always cleared. The button
			// is not touched once the window has closed.
			_updateCheckInProgress = false;
			if (!_closed) CheckForUpdatesButton.IsEnabled = true;
		}
	}

	private void ApplyApplicationUpdateResult(ApplicationUpdateResult result)
	{
		LatestVersionText.Text = "Latest version: " + result.LatestVersion;
		LatestVersionText.Visibility = Visibility.Visible;
		UpdateStatusText.Foreground = (Brush)FindResource("AccentBrush");
		UpdateStatusText.Text = result.State == ApplicationUpdateState.UpdateAvailable
			? "A newer version is available: " + result.LatestVersion + "."
			: "Application up to date.";
		UpdateCheckDetailText.Text = result.State == ApplicationUpdateState.UpdateAvailable
			? "Install update downloads and verifies the official package, then asks before restarting. The previous version is kept."
			: string.Empty;
		// Install is enabled only when a newer version exists and the result carries a package.
		InstallUpdateButton.IsEnabled = result.State == ApplicationUpdateState.UpdateAvailable && result.Package != null;
	}

	private void RollRng_Click(object sender, RoutedEventArgs e) => RollRng();

	private void RollRng()
	{
		RngNumberText.Text = RandomNumberService.Roll().ToString(CultureInfo.InvariantCulture);
		RngLastRollText.Text = $"Rolled at {DateTimeOffset.Now:HH:mm:ss}";
	}

	private void RngAutoRefreshPicker_SelectionChanged(object sender, SelectionChangedEventArgs e)
	{
		// The timer is stopped first, so any selection change, including switching to off, cancels
		// the previous interval.
		_rngRefreshTimer.Stop();
		// Auto-refresh is treated as off when the item has no tag, the tag is not an integer, or
		// RefreshInterval rejects the number of seconds.
		if (RngAutoRefreshPicker.SelectedItem is not ComboBoxItem { Tag: { } tag } item ||
			!int.TryParse(tag.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var seconds) ||
			RandomNumberService.RefreshInterval(seconds) is not { } interval)
		{
			RngRefreshStatusText.Text = "Automatic refresh is off.";
			return;
		}
		_rngRefreshTimer.Interval = interval;
		// "—" means nothing has been rolled yet, so the first number appears at once instead of
		// after a full interval.
		if (RngNumberText.Text == "—") RollRng();
		_rngRefreshTimer.Start();
		RngRefreshStatusText.Text = $"A new number will be rolled every {seconds} second{(seconds == 1 ? "" : "s")}.";
	}

	/// <summary>
	/// Ignored while settings are loading. The clipboard watcher is stopped or started according to
	/// the normalized mode on _playerNameClipboard, not the raw tag. The choice is saved even when
	/// starting fails.
	/// </summary>
	private async void PlayerLookupModePicker_SelectionChanged(
		object sender, SelectionChangedEventArgs e)
	{
		if (_loading ||
			PlayerLookupModePicker.SelectedItem is not ComboBoxItem { Tag: string tag } ||
			!Enum.TryParse<PlayerLookupMode>(tag, out var mode)) return;

		ApplyPlayerLookupMode(mode);
		if (_playerNameClipboard.Mode == PlayerLookupMode.Disabled)
		{
			_playerNameClipboard.Stop();
		}
		else if (!App.IsDesignReview && !_playerNameClipboard.Start())
		{
			SetPlayerLookupStatus("Player lookup could not start. Restart Poker Tiling Manager.");
		}
		await SaveAsync(silent: true);
	}

	private void ApplyPlayerLookupMode(PlayerLookupMode mode)
	{
		// Normalizing first makes the watcher, the picker selection and the status text all
		// reflect the same effective mode.
		mode = PlayerLookupModes.Normalize(mode);
		_playerNameClipboard.Mode = mode;
		PlayerLookupModePicker.SelectedItem = PlayerLookupModePicker.Items
			.OfType<ComboBoxItem>()
			.FirstOrDefault(item => string.Equals(item.Tag?.ToString(), mode.ToString(), StringComparison.Ordinal));
		var message = mode switch
		{
			PlayerLookupMode.Disabled => "Player-name Ctrl+click actions are disabled.",
			PlayerLookupMode.SharkScopeSearch =>
				"Hold Ctrl and click a supported player name to copy it and open its SharkScope search.",
			_ => "Hold Ctrl and click a supported player name to copy it to your clipboard."
		};
		SetPlayerLookupStatus(message);
	}

	/// <summary>
	/// The same message goes to both status labels so they stay in sync.
	/// </summary>
	private void SetPlayerLookupStatus(string message)
	{
		PlayerCopyStatusText.Text = message;
		PlayerLookupModeStatusText.Text = message;
	}

	/// <summary>
	/// The state is given the current table count and time, and the elapsed time is displayed. The
	/// ticking timer runs only while the state reports running. The IsEnabled check avoids
	/// restarting a timer that is already active.
	/// </summary>
	private void UpdateSessionTimer()
	{
		var now = DateTimeOffset.Now;
		_dailySessionTimerState.ObserveTables(_engine.CurrentTables.Count, now);
		SessionTimerText.Text = RandomNumberService.FormatElapsed(_dailySessionTimerState.ElapsedAt(now));
		if (_dailySessionTimerState.IsRunning)
		{
			if (!_sessionTimer.IsEnabled) _sessionTimer.Start();
		}
		else
		{
			_sessionTimer.Stop();
		}
	}

	private void HandleTablesChanged()
	{
		UpdateDetectedTableCount();
		UpdateSessionTimer();
	}

	/// <summary>
	/// Selecting the third auto-refresh entry goes through its selection handler, which may start
	/// the refresh timer, before a number is rolled.
	/// </summary>
	internal void ConfigureWebsiteRngScreenshotPreview()
	{
		ShowWorkspacePage(RngPage, RngNavButton);
		RngAutoRefreshPicker.SelectedIndex = 2;
		RollRng();
		UpdateSessionTimer();
	}

	/// <summary>
	/// Skips events raised while loading, while this handler is already switching, or when the
	/// current layout is re-selected. If a manual change is not allowed, repopulating the picker
	/// reverts the visible selection.
	/// </summary>
	private async void LayoutPicker_SelectionChanged(object sender, SelectionChangedEventArgs e)
	{
		if (_loading || _layoutPickerLoading ||
			LayoutPicker.SelectedItem is not LayoutItem selected ||
			string.Equals(selected.Id, _activeLayoutId, StringComparison.OrdinalIgnoreCase)) return;

		if (!AllowManualLayoutChange())
		{
			PopulateLayoutPicker();
			return;
		}

		// _layoutPickerLoading blocks nested selection events during the switch. The first save
		// stores the outgoing layout before _activeLayoutId changes; the second stores the new
		// active id.
		_layoutPickerLoading = true;
		try
		{
			await SaveAsync(silent: true);
			_activeLayoutId = selected.Id;
			LoadLayoutIntoEditor(ActiveLayout);
			Render();
			ConfigureWorkflowEngine();
			await SaveAsync(silent: true);
			UpdateToggleState();
		}
		finally
		{
			_layoutPickerLoading = false;
		}
	}

	private async void SaveLayout_Click(object sender, RoutedEventArgs e)
	{
		// The name is checked against the other layouts. On failure, the validator's message is
		// shown and nothing changes.
		if (!TilingLayoutProfiles.TryValidateName(LayoutNameBox.Text, _layouts, _activeLayoutId,
				out var validatedName, out var message))
		{
			MessageBox.Show(message, "Poker Tiling Manager", MessageBoxButton.OK, MessageBoxImage.Information);
			return;
		}

		// The active layout is replaced by a snapshot of the editor state under the validated
		// name, then the picker is refreshed so it shows the new name.
		ReplaceActiveLayout(CaptureActiveLayout() with { Name = validatedName });
		PopulateLayoutPicker();
		await SaveAsync(silent: true);
		// The success text is held back when a settings warning exists, so the warning stays
		// visible.
		if (_settingsWarning == null) StatusText.Text = "Saved layout “" + validatedName + "”.";
	}

	private async void NewLayout_Click(object sender, RoutedEventArgs e)
	{
		// Saving first keeps unsaved edits from being lost when the editor switches to the new
		// layout.
		await SaveAsync(silent: true);
		var name = TilingLayoutProfiles.NextNewLayoutName(_layouts);
		// The "N" format gives a 32-digit hex id without hyphens.
		var id = Guid.NewGuid().ToString("N");
		var monitor = SelectedMonitor()?.DeviceName ?? string.Empty;
		// A new layout uses the selected monitor, or an empty name when none is selected, with a 2
		// × 2 grid.
		_layouts.Add(new TilingLayout(id, name, monitor, 2, 2, null, null, ""));
		_activeLayoutId = id;
		PopulateLayoutPicker();
		LoadLayoutIntoEditor(ActiveLayout);
		Render();
		ConfigureWorkflowEngine();
		await SaveAsync(silent: true);
		UpdateToggleState();
		// The name box is focused with its text selected, so typing immediately renames the new
		// layout.
		LayoutNameBox.Focus();
		LayoutNameBox.SelectAll();
	}

	private async void DeleteLayout_Click(object sender, RoutedEventArgs e)
	{
		// The last remaining layout can never be deleted.
		if (_layouts.Count <= 1) return;
		var layout = ActiveLayout;
		var confirmation = MessageBox.Show("Delete the saved layout “" + layout.Name + "”? You can undo this during this session or restore a backup.",
			"Delete layout", MessageBoxButton.YesNo, MessageBoxImage.Warning);
		if (confirmation != MessageBoxResult.Yes) return;

		// Removal matches ids case-insensitively, and the first remaining layout becomes active.
		_layouts.RemoveAll(item => string.Equals(item.Id, layout.Id, StringComparison.OrdinalIgnoreCase));
		_activeLayoutId = _layouts[0].Id;
		PopulateLayoutPicker();
		LoadLayoutIntoEditor(ActiveLayout);
		Render();
		ConfigureWorkflowEngine();
		await SaveAsync(silent: true);
		UpdateToggleState();
	}
}
