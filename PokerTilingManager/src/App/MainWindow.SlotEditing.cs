/*
 * Handles interactive editing of the tiling sections (slots) shown on a scaled canvas of the
 * desktop: dragging blocks to move or resize them, typing exact values, switching a section's
 * screen, adding and removing sections, and reordering their priority. Canvas coordinates are
 * desktop pixels multiplied by _canvasScale and offset by _desktopLeft/_desktopTop, while each
 * slot's X and Y are relative to its screen's working area. Handlers replace records in _slots and
 * _priority with `with` copies, redraw through Render, then call ApplyConfigurationAsync, which
 * reconfigures the engine before SaveAsync persists every layout. The _loading and
 * _slotEditorLoading flags stop programmatic control updates from being treated as user edits.
 */
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using Microsoft.Win32;
using PokerTilingManager.Models;
using PokerTilingManager.Services;
using Forms = System.Windows.Forms;
using MessageBox = System.Windows.MessageBox;

namespace PokerTilingManager.App;

public partial class MainWindow : Window
{
	/// <summary>
	/// Moves only the visual block while dragging; slot data changes in DragCompleted. Math.Max(0,
	/// ...) keeps the clamp's upper bound from dropping below zero when a block is wider or taller
	/// than the canvas, since Math.Clamp rejects a maximum smaller than its minimum.
	/// </summary>
	private void SlotMove_DragDelta(object sender, DragDeltaEventArgs e)
	{
		if (sender is not Thumb { Parent: Grid block }) return;
		double left = Math.Clamp(Canvas.GetLeft(block) + e.HorizontalChange, 0, Math.Max(0, MonitorCanvas.Width - block.Width));
		double top = Math.Clamp(Canvas.GetTop(block) + e.VerticalChange, 0, Math.Max(0, MonitorCanvas.Height - block.Height));
		Canvas.SetLeft(block, left); Canvas.SetTop(block, top);
	}

	private async void SlotMove_DragCompleted(object sender, DragCompletedEventArgs e)
	{
		// A cancelled drag redraws from _slots, which puts the block back where the stored slot
		// says it is.
		if (e.Canceled)
		{
			Render();
			return;
		}

		// A near-zero move is treated as a click: redraw and return without saving or recording
		// history.
		if (Math.Abs(e.HorizontalChange) < 0.01 && Math.Abs(e.VerticalChange) < 0.01)
		{
			Render();
			return;
		}

		if (sender is not Thumb { Parent: Grid block, Tag: int slotNumber }) return;
		int index = _slots.FindIndex(slot => slot.Slot == slotNumber); if (index < 0) return;
		TilingSlot existing = _slots[index];
		// Converts the canvas position back to desktop pixels; with _canvasScale 0.1 and a canvas
		// left of 192, this adds 1920 to _desktopLeft.
		int desktopX = _desktopLeft + (int)Math.Round(Canvas.GetLeft(block) / _canvasScale);
		int desktopY = _desktopTop + (int)Math.Round(Canvas.GetTop(block) / _canvasScale);
		// The target screen is picked from the section's centre, so a block dragged mostly onto
		// another screen lands there.
		int pointerX = desktopX + existing.Width / 2;
		int pointerY = desktopY + existing.Height / 2;
		Forms.Screen? monitor = MonitorAtPoint(pointerX, pointerY) ?? MonitorScreenResolver.FindForSlot(existing);
		if (monitor is null) return;
		// If the user declines the screen change, Render snaps the block back to its stored
		// position.
		if (!ConfirmMonitorChange(existing, monitor.DeviceName)) { Render(slotNumber); return; }
		var workingArea = monitor.WorkingArea;
		TablePixelSize constrained = ConstrainTableSize(existing.Width, existing.Height, workingArea.Width, workingArea.Height);
		// X and Y become relative to the new working area and are clamped so the constrained size
		// fits; for example a desktopX of 2000 on a working area starting at 1920 gives X = 80.
		_slots[index] = existing with { MonitorDeviceName = monitor.DeviceName, MonitorIdentity = MonitorScreenResolver.IdentityFor(monitor.DeviceName), X = Math.Clamp(desktopX - workingArea.Left, 0, workingArea.Width - constrained.Width), Y = Math.Clamp(desktopY - workingArea.Top, 0, workingArea.Height - constrained.Height), Width = constrained.Width, Height = constrained.Height };
		// Snapping runs after clamping and uses the same bounds, so a snapped section still stays
		// inside the working area.
		if (SnapGridCheck.IsChecked == true)
			_slots[index] = _slots[index] with
			{
				X = LayoutEditing.Snap(_slots[index].X, GridStep, 0, workingArea.Width - constrained.Width),
				Y = LayoutEditing.Snap(_slots[index].Y, GridStep, 0, workingArea.Height - constrained.Height)
			};
		Render(slotNumber);
		await ApplyConfigurationAsync();
	}

	private void SlotResize_DragDelta(object sender, DragDeltaEventArgs e)
	{
		if (sender is not Thumb { Parent: Grid block, Tag: int slotNumber }) return;
		var slot = _slots.FirstOrDefault(item => item.Slot == slotNumber);
		Forms.Screen? monitor = slot is null ? null : MonitorScreenResolver.FindForSlot(slot);
		if (slot is null || monitor is null) return;
		// Limits are computed from the slot's stored X/Y, so the block cannot grow past its
		// screen's right or bottom edge; values are in canvas units.
		double maxWidth = Math.Max(1, (monitor.WorkingArea.Width - slot.X) * _canvasScale);
		double maxHeight = Math.Max(1, (monitor.WorkingArea.Height - slot.Y) * _canvasScale);
		// The minimum is one desktop pixel in canvas units but at least 1, then capped at the
		// maximum so Math.Clamp never sees min above max.
		double minWidth = Math.Min(maxWidth, Math.Max(1, 1 * _canvasScale));
		double minHeight = Math.Min(maxHeight, Math.Max(1, 1 * _canvasScale));
		block.Width = Math.Clamp(block.Width + e.HorizontalChange, minWidth, maxWidth);
		block.Height = Math.Clamp(block.Height + e.VerticalChange, minHeight, maxHeight);
	}

	private async void SlotResize_DragCompleted(object sender, DragCompletedEventArgs e)
	{
		if (e.Canceled)
		{
			Render();
			return;
		}

		if (Math.Abs(e.HorizontalChange) < 0.01 && Math.Abs(e.VerticalChange) < 0.01)
		{
			Render();
			return;
		}

		if (sender is not Thumb { Parent: Grid block, Tag: int slotNumber }) return;
		int index = _slots.FindIndex(slot => slot.Slot == slotNumber); if (index < 0) return;
		var existing = _slots[index];
		var monitor = MonitorScreenResolver.FindForSlot(existing);
		if (monitor is null) return;
		var workingArea = monitor.WorkingArea;
		// Converts the block's canvas size back to pixels; the allowed size is the room between
		// the slot's origin and the working area's edges, so the origin stays fixed.
		TablePixelSize constrained = ConstrainTableSize(
			(int)Math.Round(block.Width / _canvasScale),
			(int)Math.Round(block.Height / _canvasScale),
			workingArea.Width - existing.X,
			workingArea.Height - existing.Y);
		// Snapped sizes keep a floor of 1, and Math.Max guards a slot whose origin already sits at
		// the edge.
		if (SnapGridCheck.IsChecked == true)
			constrained = new TablePixelSize(
				LayoutEditing.Snap(constrained.Width, GridStep, 1, Math.Max(1, workingArea.Width - existing.X)),
				LayoutEditing.Snap(constrained.Height, GridStep, 1, Math.Max(1, workingArea.Height - existing.Y)));
		// X and Y are clamped again against the final size so the section remains inside the
		// working area.
		_slots[index] = existing with { X = Math.Clamp(existing.X, 0, workingArea.Width - constrained.Width), Y = Math.Clamp(existing.Y, 0, workingArea.Height - constrained.Height), Width = constrained.Width, Height = constrained.Height };
		Render(slotNumber);
		await ApplyConfigurationAsync();
	}

	private async void Toggle_Click(object sender, RoutedEventArgs e)
	{
		// Flips tiling on or off and records the change in history; UpdateToggleState runs after
		// saving so the status reflects any save warning.
		_engine.SetEnabled(!_engine.IsEnabled);
		await SaveAsync(recordHistory: true);
		UpdateToggleState();
	}

	/// <summary>
	/// Status text precedence: a settings save warning wins, then a layout monitor warning,
	/// otherwise the on/off message.
	/// </summary>
	private void UpdateToggleState()
	{
		ToggleButton.Content = _engine.IsEnabled ? "Pause tiling" : "Start tiling";
		// Design review mode relabels the button and forces it enabled regardless of other state.
		if (App.IsDesignReview)
		{
			ToggleButton.Content = _engine.IsEnabled ? "Pause preview" : "Preview tiling";
			ToggleButton.IsEnabled = true;
		}
		string selectedLayout = _layouts.Count == 0 ? "current layout" : $"“{ActiveLayout.Name}”";
		StatusText.Text = _engine.IsEnabled
			? $"Tiling is active with {selectedLayout}. New supported poker tables use the first available section."
			: $"Tiling is off. {selectedLayout} is selected and your poker windows will not be moved.";
		if (_settingsWarning is not null)
			StatusText.Text = _settingsWarning;
		else if (_layoutMonitorWarning is not null)
			StatusText.Text = _layoutMonitorWarning;
	}

	private async void MonitorPicker_SelectionChanged(object sender, SelectionChangedEventArgs e)
	{
		// Ignored while loading so filling the picker does not trigger a save.
		if (_loading || MonitorPicker.SelectedItem is null) return;
		RenderCanvas(); await SaveAsync();
	}

	private void CanvasViewPicker_SelectionChanged(object sender, SelectionChangedEventArgs e)
	{
		// The chosen view device is remembered even during loading, but the canvas is redrawn only
		// once loading is done.
		if (CanvasViewPicker.SelectedItem is not CanvasViewItem item) return;
		_canvasViewDeviceName = item.DeviceName;
		if (!_loading)
			RenderCanvas();
	}

	/// <summary>
	/// Skipped while PopulateSlotEditor is filling the controls, avoiding a feedback loop.
	/// </summary>
	private void PriorityList_SelectionChanged(object sender, SelectionChangedEventArgs e)
	{
		if (_slotEditorLoading)
			return;
		if (PriorityList.SelectedItem is PriorityItem item)
			PopulateSlotEditor(item.Slot);
		UpdateSelectionSummary();
		RenderCanvas();
	}

	private void PopulateSlotEditor(int slotNumber)
	{
		var slot = _slots.FirstOrDefault(item => item.Slot == slotNumber);
		if (slot is null)
			return;
		// The flag makes SlotMonitorPicker_SelectionChanged and PriorityList_SelectionChanged
		// ignore these programmatic changes. If no monitor item matches, the picker selection
		// becomes null. Numbers use invariant culture to match how TryReadSlot parses them.
		_slotEditorLoading = true;
		SlotMonitorPicker.SelectedItem = SlotMonitorPicker.Items.OfType<MonitorItem>()
			.FirstOrDefault(item => string.Equals(item.DeviceName, slot.MonitorDeviceName, StringComparison.OrdinalIgnoreCase));
		SlotXBox.Text = slot.X.ToString(CultureInfo.InvariantCulture);
		SlotYBox.Text = slot.Y.ToString(CultureInfo.InvariantCulture);
		SlotWidthBox.Text = slot.Width.ToString(CultureInfo.InvariantCulture);
		SlotHeightBox.Text = slot.Height.ToString(CultureInfo.InvariantCulture);
		_slotEditorLoading = false;
	}

	private async void SlotMonitorPicker_SelectionChanged(object sender, SelectionChangedEventArgs e)
	{
		if (_slotEditorLoading || PriorityList.SelectedItem is not PriorityItem item || SlotMonitorPicker.SelectedItem is not MonitorItem monitorItem)
			return;
		var monitor = MonitorFor(monitorItem.DeviceName);
		int index = _slots.FindIndex(slot => slot.Slot == item.Slot);
		if (monitor is null || index < 0)
			return;
		var existing = _slots[index];
		// On decline, repopulating resets the picker to the slot's stored screen.
		if (!ConfirmMonitorChange(existing, monitor.DeviceName))
		{
			PopulateSlotEditor(existing.Slot);
			return;
		}
		// Normalization keeps X and Y relative to the working area and clamps them and the size to
		// the new screen.
		_slots[index] = NormalizeSlotForMonitor(existing with { MonitorDeviceName = monitor.DeviceName }, monitor);
		Render(item.Slot);
		await ApplyConfigurationAsync();
	}

	private async void ApplySlot_Click(object sender, RoutedEventArgs e)
	{
		if (PriorityList.SelectedItem is not PriorityItem item || !TryReadSlot(out var parsed))
		{
			MessageBox.Show("Enter valid positive whole-number pixel values for X, Y, width and height.", "Poker Tiling Manager");
			return;
		}
		// Without a picker selection the slot's current screen is used.
		string monitorDevice = (SlotMonitorPicker.SelectedItem as MonitorItem)?.DeviceName ?? _slots.First(slot => slot.Slot == item.Slot).MonitorDeviceName;
		var monitor = MonitorFor(monitorDevice);
		if (monitor is null)
			return;
		// The parsed slot takes the selected slot number; normalization clamps negative X or Y to
		// 0 and fills the screen identity.
		parsed = NormalizeSlotForMonitor(parsed with { Slot = item.Slot, MonitorDeviceName = monitor.DeviceName }, monitor);
		_slots[_slots.FindIndex(slot => slot.Slot == item.Slot)] = parsed;
		Render(item.Slot);
		await ApplyConfigurationAsync();
	}

	/// <summary>
	/// The &amp;&amp; chain stops at the first failure; width and height must be at least 1, while
	/// X and Y accept any integer. The slot number and strings are placeholders the caller
	/// replaces. The out value is assigned even when parsing fails.
	/// </summary>
	private bool TryReadSlot(out TilingSlot slot)
	{
		int x = 0, y = 0, width = 0, height = 0;
		bool parsed = int.TryParse(SlotXBox.Text, out x) && int.TryParse(SlotYBox.Text, out y) &&
		              int.TryParse(SlotWidthBox.Text, out width) && width >= 1 &&
		              int.TryParse(SlotHeightBox.Text, out height) && height >= 1;
		slot = new TilingSlot(0, x, y, width, height, "", "", "");
		return parsed;
	}

	private async void AddSection_Click(object sender, RoutedEventArgs e)
	{
		var monitor = SelectedMonitor();
		// At most 36 sections are allowed.
		if (monitor is null || _slots.Count >= 36)
			return;
		int width = 960;
		int height = 720;
		TablePixelSize constrained = ConstrainTableSize(width, height, monitor.WorkingArea.Width, monitor.WorkingArea.Height);
		width = constrained.Width;
		height = constrained.Height;
		// Prefers a non-overlapping spot; otherwise falls back to a diagonal cascade.
		var position = FindFreePosition(monitor, width, height) ?? CascadingPosition(monitor, width, height);
		// Numbering the new slot Count + 1 relies on slots being numbered 1..N in list order,
		// which RenumberSlots maintains after removals. The new slot is appended last in priority.
		_slots.Add(new TilingSlot(_slots.Count + 1, position.X, position.Y, width, height, monitor.DeviceName, MonitorScreenResolver.IdentityFor(monitor.DeviceName), ""));
		_priority.Add(_slots.Count);
		Render(_slots.Count);
		await ApplyConfigurationAsync();
	}

	private async void RemoveSection_Click(object sender, RoutedEventArgs e)
	{
		// At least one section always remains.
		if (PriorityList.SelectedItem is not PriorityItem item || _slots.Count <= 1)
			return;
		_slots.RemoveAll(slot => slot.Slot == item.Slot);
		RenumberSlots();
		// After renumbering, priority is reset to plain 1..N order, so any custom order is
		// discarded.
		_priority.Clear();
		_priority.AddRange(Enumerable.Range(1, _slots.Count));
		Render();
		await ApplyConfigurationAsync();
	}

	private async void MoveUp_Click(object sender, RoutedEventArgs e) => await MovePriorityAsync(-1);

	private async void MoveDown_Click(object sender, RoutedEventArgs e) => await MovePriorityAsync(1);

	private async Task MovePriorityAsync(int direction)
	{
		// Assumes the list's selected index matches the position in _priority; swapping with the
		// neighbour moves the selected slot one step, and Render keeps it selected.
		int first = PriorityList.SelectedIndex;
		int second = first + direction;
		if (first < 0 || second < 0 || second >= _priority.Count)
			return;
		(_priority[first], _priority[second]) = (_priority[second], _priority[first]);
		int selectedSlot = _priority[second];
		Render(selectedSlot);
		await ApplyConfigurationAsync();
	}

	private async Task ApplyConfigurationAsync()
	{
		// The engine is reconfigured before saving so tiling uses the new layout even if the save
		// reports an error.
		ConfigureWorkflowEngine();
		await SaveAsync(recordHistory: true);
	}

	private async Task SaveAsync(bool recordHistory = true, bool silent = false)
	{
		// With no layouts there is nothing to capture or save.
		if (_layouts.Count == 0)
			return;
		EnsureSpaceIds();
		bool hadSettingsWarning = _settingsWarning is not null;
		// The editor state is captured into the active layout and written back into _layouts
		// before saving; history is recorded only once history tracking is ready.
		var activeLayout = CaptureActiveLayout();
		ReplaceActiveLayout(activeLayout);
		if (_historyReady && recordHistory)
			_editHistory.Record(CaptureLayoutSnapshot());
		UpdateHistoryButtons();
		RefreshLayoutMonitorWarning();
		// Lists are copied before the await, so edits made while the save runs do not change what
		// is written.
		var layoutSnapshots = _layouts.ToList();
		await _settingsStore.SaveAsync(new TilingSettings(
			_engine.IsEnabled,
			activeLayout.MonitorDeviceName,
			activeLayout.Rows,
			activeLayout.Columns,
			new List<int>(activeLayout.EffectivePriority),
			new List<TilingSlot>(activeLayout.EffectiveSlots),
			_activeLayoutId,
			layoutSnapshots,
			PlayerLookupModes.Normalize(_playerNameClipboard.Mode),
			SnapGridCheck.IsChecked == true,
			GridStep,
			_automaticLayoutsEnabled,
			new List<AutomaticLayoutRule>(_automaticRules),
			_tableHotkeysEnabled,
			new List<TableHotkeyBinding>(_tableHotkeyBindings)));
		// If an earlier save failed and this one succeeded, UpdateToggleState replaces the stale
		// warning with the normal status.
		_settingsWarning = _settingsStore.LastError;
		if (_settingsWarning is not null)
			StatusText.Text = _settingsWarning;
		else if (hadSettingsWarning)
			UpdateToggleState();
	}

	/// <summary>
	/// Order: the picker's selection, then the primary screen when no layout or saved device name
	/// exists, otherwise the saved name and identity resolved against the current screens.
	/// </summary>
	private Forms.Screen? SelectedMonitor() => MonitorPicker.SelectedItem is MonitorItem item
		? MonitorFor(item.DeviceName)
		: _layouts.Count == 0 || string.IsNullOrWhiteSpace(ActiveLayout.MonitorDeviceName)
			? Forms.Screen.PrimaryScreen
			: MonitorFor(MonitorScreenResolver.ResolveName(ActiveLayout.MonitorDeviceName, ActiveLayout.MonitorIdentity, MonitorScreenResolver.Snapshot()));

	/// <summary>
	/// Keeps valid, unique entries in their order, then appends missing slot numbers; source [3, 3,
	/// 5, 1] with count 4 gives [3, 1, 2, 4].
	/// </summary>
	private static List<int> NormalizePriority(IReadOnlyList<int> source, int count)
	{
		var result = source.Where(slot => slot >= 1 && slot <= count).Distinct().ToList();
		result.AddRange(Enumerable.Range(1, count).Where(slot => !source.Contains(slot)));
		return result;
	}

	private void RenumberSlots()
	{
		for (int index = 0; index < _slots.Count; index++)
			_slots[index] = _slots[index] with { Slot = index + 1 };
	}

	private static TablePixelSize ConstrainTableSize(int requestedWidth, int requestedHeight, int maximumWidth, int maximumHeight) =>
		TableSizeLimits.Constrain(requestedWidth, requestedHeight, maximumWidth, maximumHeight);

	/// <summary>
	/// Without a monitor only a minimum size of 1 is enforced; otherwise the size is constrained to
	/// the working area and Math.Max(0, ...) keeps the clamp bounds valid.
	/// </summary>
	private static TilingSlot NormalizeSlotForMonitor(TilingSlot slot, Forms.Screen? monitor)
	{
		if (monitor is null)
			return slot with { Width = Math.Max(1, slot.Width), Height = Math.Max(1, slot.Height) };
		var workingArea = monitor.WorkingArea;
		TablePixelSize constrained = ConstrainTableSize(slot.Width, slot.Height, workingArea.Width, workingArea.Height);
		return slot with
		{
			MonitorDeviceName = monitor.DeviceName,
			MonitorIdentity = MonitorScreenResolver.IdentityFor(monitor.DeviceName),
			X = Math.Clamp(slot.X, 0, Math.Max(0, workingArea.Width - constrained.Width)),
			Y = Math.Clamp(slot.Y, 0, Math.Max(0, workingArea.Height - constrained.Height)),
			Width = constrained.Width,
			Height = constrained.Height
		};
	}

	private static Forms.Screen? MonitorFor(string deviceName) => MonitorScreenResolver.FindExact(deviceName);

	private void RefreshLayoutMonitorWarning()
	{
		string[] missing = MonitorScreenResolver.MissingDeviceNames(_slots);
		// A missing screen is reported ahead of a section that no longer fits; null means neither
		// applies.
		_layoutMonitorWarning = missing.Length > 0
			? "A screen used by this saved layout is not currently available. The layout has been left unchanged and tables will wait for that screen instead of moving elsewhere."
			: _slots.Any(slot => !TableTilingEngine.CanPlaceSlot(slot, MonitorScreenResolver.FindForSlot(slot)))
				? "A saved section does not fit its screen's current resolution. Its size and position have been preserved; restore the screen resolution or edit that section to resume placement."
				: null;
	}

	/// <summary>
	/// Uses the screen whose working area contains the point, else the one with the nearest centre
	/// by squared distance; null only when no screens exist.
	/// </summary>
	private static Forms.Screen? MonitorAtPoint(int x, int y)
	{
		var screens = Forms.Screen.AllScreens;
		return screens.FirstOrDefault(screen => screen.WorkingArea.Contains(x, y)) ?? screens
			.OrderBy(screen => Math.Pow(screen.WorkingArea.Left + screen.WorkingArea.Width / 2 - x, 2) + Math.Pow(screen.WorkingArea.Top + screen.WorkingArea.Height / 2 - y, 2))
			.FirstOrDefault();
	}

	private static string MonitorLabel(string deviceName) => MonitorScreenResolver.Label(deviceName);

	/// <summary>
	/// Strict comparisons mean sections that only share an edge do not overlap: a at X 0 with width
	/// 100 and b at X 100 do not collide.
	/// </summary>
	private static bool Overlaps(TilingSlot a, TilingSlot b) => a.X < b.X + b.Width && a.X + a.Width > b.X && a.Y < b.Y + b.Height && a.Y + a.Height > b.Y;
	/// <summary>
	/// Scans row by row on a 20-pixel grid from the top-left, checking only sections on the same
	/// screen by case-insensitive name. Returns null if nothing fits, including when the section is
	/// larger than the working area.
	/// </summary>
	private (int X, int Y)? FindFreePosition(Forms.Screen monitor, int width, int height)
	{
		for (int y = 0; y <= monitor.WorkingArea.Height - height; y += 20)
		for (int x = 0; x <= monitor.WorkingArea.Width - width; x += 20)
		{
			var test = new TilingSlot(0, x, y, width, height, monitor.DeviceName, "", "");
			if (_slots.Where(slot => string.Equals(slot.MonitorDeviceName, monitor.DeviceName, StringComparison.OrdinalIgnoreCase)).All(slot => !Overlaps(slot, test)))
				return (x, y);
		}
		return null;
	}

	/// <summary>
	/// Steps 32 pixels diagonally for each section already on that screen and wraps by the modulo;
	/// for a 1920x1040 area and a 960x720 section the modulo is 352, so the fourth section goes to
	/// (96, 96) and the twelfth wraps back to (0, 0).
	/// </summary>
	private (int X, int Y) CascadingPosition(Forms.Screen monitor, int width, int height)
	{
		int count = _slots.Count(slot => string.Equals(slot.MonitorDeviceName, monitor.DeviceName, StringComparison.OrdinalIgnoreCase));
		int modulo = Math.Max(32, Math.Min(monitor.WorkingArea.Width - width + 32, monitor.WorkingArea.Height - height + 32));
		int offset = count * 32 % modulo;
		return (Math.Clamp(offset, 0, monitor.WorkingArea.Width - width), Math.Clamp(offset, 0, monitor.WorkingArea.Height - height));
	}
}
