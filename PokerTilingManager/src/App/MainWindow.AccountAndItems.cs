/*
 * Keeps the licence session current, handles sign-out and exit, arranges selected sections,
 * restores layout backups, and defines small records that lists and pickers display through
 * ToString. RevalidateLicenceAsync refreshes the session and, on failure, stops tiling and ends in
 * SignOut; SignOut_Click first signs out with the licensing service and then uses the same
 * teardown. The flags _signedOut, _closed and _licenceCheckInProgress are shared and stop work
 * once the window closes or a sign-out starts. Arranging and restoring change sections or layouts
 * only after their checks pass.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using PokerTilingManager.Models;
using PokerTilingManager.Services;
using Rectangle = System.Drawing.Rectangle;
namespace PokerTilingManager.App;

public partial class MainWindow : Window
{
    private void UpdateDetectedTableCount()
    {
        // One table reads "1 TABLE DETECTED" and three read "3 TABLES DETECTED". SIMULATED appears
        // only in design review when sample tables are loaded.
        DetectedTablesText.Text =
            $"{_engine.CurrentTables.Count} " +
            $"TABLE{(_engine.CurrentTables.Count == 1 ? "" : "S")} " +
            $"{(App.IsDesignReview && _reviewSampleTables is not null ? "SIMULATED" : "DETECTED")}";
    }
    private async Task RevalidateLicenceAsync()
    {
        // Prevents overlapping refreshes and skips work once the user has signed out or the window
        // has closed.
        if (_licenceCheckInProgress || _signedOut || _closed) return;
        _licenceCheckInProgress = true;
        try
        {
            var renewed = await _licensingClient.RefreshAsync(_session);
            // The window may close, or sign-out may start, while the refresh is awaited.
            if (_closed || _signedOut) return;
            if (renewed is not null)
            {
                _session = renewed;
                // A failed save does not undo the renewal. The session stays in memory for this
                // run.
                if (!await _sessionStore.TrySaveAsync(renewed))
                    StatusText.Text = "Your session renewed, but Windows could not " +
                        "save it. You may need to sign in after restarting.";
                UpdateBillingDisplay();
                return;
            }

            // A null renewal means validation failed. Tiling is stopped before the modal message,
            // so it stays off while the dialog waits.
            _engine.SetEnabled(false);
            // A transport outage must not discard the device session.
            if (!_licensingClient.LastRefreshWasTransientFailure)
                _sessionStore.Clear();
            MessageBox.Show(
                "Your licence could not be validated. Sign in again to continue.",
                "Poker Tiling Manager",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            SignOut();
        }
        finally
        {
            // Runs on every path, including early returns and exceptions, so later checks are not
            // blocked.
            _licenceCheckInProgress = false;
        }
    }
    private void UpdateBillingDisplay()
    {
        // Any status other than "trialing" shows LICENCE ACTIVE.
        LicenceStatusText.Text =
            _session.SubscriptionStatus == "trialing" ? "FREE TRIAL ACTIVE" : "LICENCE ACTIVE";
        LicenceExpiryText.Text = BillingStatusText.Format(
            _session.Billing,
            DateTimeOffset.UtcNow);
        // Hidden whenever the formatter returns empty or whitespace text.
        LicenceExpiryText.Visibility = string.IsNullOrWhiteSpace(LicenceExpiryText.Text)
            ? Visibility.Collapsed
            : Visibility.Visible;
    }

    private async void SignOut_Click(object sender, RoutedEventArgs e)
    {
        if (App.IsDesignReview)
        {
            StatusText.Text = "This offline review is not signed in. Close the review window to finish.";
            return;
        }
        if (_signedOut) return;

        // Set before the await so timer-driven revalidation returns early during the remote
        // sign-out.
        _signedOut = true;
        _licenceTimer.Stop();
        _playerNameClipboard.Stop();
        _engine.SetEnabled(false);

        await _licensingClient.SignOutAsync(_session);
        _sessionStore.Clear();
        // If the window closed during the await, SignOut is skipped, so SignedOut is not raised.
        if (_closed) return;
        SignOut();
    }

    /// <summary>
    /// Shared teardown. It is also reached from a failed revalidation, which does not call the
    /// remote sign-out.
    /// </summary>
    private void SignOut()
    {
        _signedOut = true;
        _tableHotkeys?.Clear();
        _tilingTimer.Stop();
        _licenceTimer.Stop();
        _engine.SetEnabled(false);
        SignedOut?.Invoke(this, EventArgs.Empty);
        Close();
    }

    private void Exit_Click(object sender, RoutedEventArgs e)
    {
        ((App)Application.Current).ExitApplication();
    }

    private sealed record AdjacentAction(int Slot, AdjacentSide Side);

    private sealed record KeyChoice(int Value)
    {
        public override string ToString() => TableHotkeys.KeyLabel(Value);
    }

    private sealed record TableChoice(nint Handle, string Label)
    {
        public override string ToString() => Label;
    }

    private sealed record SlotChoice(int Number, string Label)
    {
        public override string ToString() => Label;
    }

	sealed record CanvasScreen(string DeviceName, Rectangle WorkingArea);

	async void ArrangeSelected_Click(object sender, RoutedEventArgs e)
	{
		// Selected list items become slot numbers. The arranged set follows the order of _slots,
		// not the selection order.
		var selectedIds = PriorityList.SelectedItems.OfType<PriorityItem>().Select(i => i.Slot).ToHashSet();
		var selectedSlots = _slots.Where(s => selectedIds.Contains(s.Slot)).ToList();
		var requested = (ArrangementPicker.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag?.ToString();
		// A picker item whose tag does not name a SectionArrangement does nothing.
		if (!Enum.TryParse<SectionArrangement>(requested, out var arrangement)) return;
		if (!LayoutEditing.TryArrange(selectedSlots, arrangement, out var arranged, out var error))
		{
			StatusText.Text = error;
			return;
		}
		// All-or-nothing: if any arranged section fails to fit its screen, _slots stays untouched.
		if (arranged.Any(s => !TableTilingEngine.CanPlaceSlot(s, MonitorScreenResolver.FindForSlot(s))))
		{
			StatusText.Text = "Selected sections must fit a connected screen before arranging. No sections were changed.";
			return;
		}
		foreach (var slot in arranged)
			_slots[_slots.FindIndex(s => s.Slot == slot.Slot)] = slot;
		Render();
		await ApplyConfigurationAsync();
	}

    private async Task RestoreBackupAsync(SettingsStore.BackupEntry chosen) {
        var backup = await _settingsStore.ReadBackupAsync(chosen);
        if (backup is null) { StatusText.Text = _settingsStore.LastError ?? "Backup unavailable; no layouts changed."; return; }
        // Restored settings enter the app only if persisted without error.
        var (activeId, restoredLayouts) = TilingLayoutProfiles.Normalize(backup);
        // Only layouts and the active id come from the backup. Current lookup, grid,
        // automatic-rule and hotkey settings override the backup's values, and auto-tile is forced
        // off.
        var restored = backup with { Layouts = restoredLayouts, ActiveLayoutId = activeId, AutoTileEnabled = false, PlayerLookupMode = _playerNameClipboard.Mode, SnapToGridEnabled = SnapGridCheck.IsChecked == true, GridSize = GridStep, AutomaticLayoutsEnabled = _automaticLayoutsEnabled, AutomaticLayoutRules = [.. _automaticRules], TableHotkeysEnabled = _tableHotkeysEnabled, TableHotkeys = [.. _tableHotkeyBindings] };
        await _settingsStore.SaveRecoveredAsync(restored);
        // Save failures are reported through LastError. On error nothing is loaded into the
        // window.
        if (_settingsStore.LastError is not null) { StatusText.Text = _settingsStore.LastError; return; }
        _engine.SetEnabled(false);
        LoadSnapshot(new LayoutSnapshot(activeId, restoredLayouts));
        _settingsWarning = null;
        // Records the restored state in edit history so undo can step back from it.
        _editHistory.Record(CaptureLayoutSnapshot());
        UpdateHistoryButtons();
        UpdateToggleState();
        StatusText.Text = "Layouts restored. Tiling is paused; review the screens before enabling it. Undo is available.";
    }

	sealed record MonitorItem(string DeviceName, string Label)
	{
		public override string ToString() => Label;
	}
	sealed record CanvasViewItem(string? DeviceName, string Label)
	{
		public override string ToString() => Label;
	}

	sealed record LayoutItem(string Id, string Name)
	{
		public override string ToString() => Name;
	}

	sealed record PriorityItem(int Slot, int Priority)
	{
		/// <summary>
		/// For example, slot 5 with priority 2 shows "Priority 2: Section 5".
		/// </summary>
		public override string ToString() => $"Priority {Priority}: Section {Slot}";
	}
}
