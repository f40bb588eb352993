/*
 * Runs the main window's workflow tools: rules that switch layout by table count, capturing open
 * tables as a new layout, pinning tables to spaces, and table hotkeys. A periodic tick passes the
 * current table count to `_automaticSelector` and switches layout when it returns an id and
 * nothing blocks switching. Manual layout changes, captures and hotkey layout changes set
 * `_automaticFrozen` so the rules stop overriding the user. `_workflowBusy` keeps a tick-driven
 * switch and a hotkey action from running at the same time. Every accepted change is persisted
 * through `SaveAsync`.
 */
using PokerTilingManager.Models;
using PokerTilingManager.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace PokerTilingManager.App;

public partial class MainWindow : Window
    {
        /// <summary>
        /// Returns the handle of the window that has the foreground. Only the in-window review key
        /// handler uses it to find the focused table.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll")] private static extern IntPtr GetForegroundWindow();

        /// <summary>
        /// Picks the `PrimaryButton` or `SubtleButton` style resource. The right and bottom margin
        /// spaces buttons placed side by side or stacked.
        /// </summary>
        private Button ToolButton(string label, bool primary)
        {
            return new Button { Content = label, Style = (Style)FindResource(primary ? "PrimaryButton" : "SubtleButton"), Margin = new Thickness(0, 0, 8, 6) };
        }

        /// <summary>
        /// Adds one editable rule row: minimum and maximum text boxes, a layout picker and a Remove
        /// button. Text is not parsed here; `SaveAutoRules_Click` reads the controls later through
        /// `_ruleEditors`.
        /// </summary>
        private void AddRuleEditor(AutomaticLayoutRule rule)
        {
            var row = new WrapPanel { Margin = new Thickness(0, 0, 0, 8) };
            var min = new TextBox { Text = rule.MinimumTables.ToString(), Width = 55, Style = (Style)FindResource("Input") };
            var max = new TextBox { Text = rule.MaximumTables.ToString(), Width = 55, Style = (Style)FindResource("Input") };
            var layout = LayoutChoices(rule.LayoutId);
            row.Children.Add(min); row.Children.Add(new TextBlock { Text = "  to  ", VerticalAlignment = VerticalAlignment.Center }); row.Children.Add(max);
            row.Children.Add(new TextBlock { Text = "  tables →  ", VerticalAlignment = VerticalAlignment.Center }); row.Children.Add(layout);
            var remove = ToolButton("Remove", false);
            remove.Margin = new Thickness(10, 0, 0, 0);
            // `Remove` compares this tuple by its three controls, which are unique to this row, so
            // the Remove button drops exactly this entry.
            var editor = (min, max, layout);
            remove.Click += (_, _) => { _ruleEditors.Remove(editor); AutoRulesPanel.Children.Remove(row); };
            row.Children.Add(remove);
            _ruleEditors.Add(editor);
            AutoRulesPanel.Children.Add(row);
        }

        private void AddAutoRule_Click(object sender, RoutedEventArgs e)
        {
            // Allows at most 36 rule rows. A new rule covers 1 up to the current slot count, with
            // a minimum of 1, and maps it to the active layout; for example, 6 slots gives 1 to 6.
            if (_ruleEditors.Count < 36) AddRuleEditor(new AutomaticLayoutRule(1, Math.Max(1, _slots.Count), _activeLayoutId));
        }

        /// <summary>
        /// Rebuilds the rule list from every row. Any unparsable count or missing layout aborts
        /// with a status message and leaves the saved rules unchanged.
        /// </summary>
        private async void SaveAutoRules_Click(object sender, RoutedEventArgs e)
        {
            var rules = new List<AutomaticLayoutRule>();
            foreach (var editor in _ruleEditors)
            {
                if (!int.TryParse(editor.Minimum.Text, out var minimum) || !int.TryParse(editor.Maximum.Text, out var maximum) || editor.Layout.SelectedItem is not LayoutItem item)
                {
                    AutoRulesStatus.Text = "Enter minimum and maximum table counts and select a saved layout for each range.";
                    return;
                }
                rules.Add(new AutomaticLayoutRule(minimum, maximum, item.Id));
            }
            if (!AutomaticLayoutSelector.Validate(rules, _layouts, out var error)) { AutoRulesStatus.Text = error; return; }
            // Enabling switching with an empty rule list is rejected. Disabling it is allowed with
            // no rules.
            if (AutoLayoutsCheck.IsChecked == true && rules.Count == 0) { AutoRulesStatus.Text = "Add at least one rule before enabling switching."; return; }
            _automaticRules = rules;
            _automaticLayoutsEnabled = AutoLayoutsCheck.IsChecked == true;
            // Saving lifts any freeze and resets the selector, so state observed under the old
            // rules does not carry over.
            _automaticFrozen = false;
            _automaticSelector.Reset();
            await SaveAsync(true);
            UpdateAutomaticStatus();
        }

        private void FreezeAuto_Click(object sender, RoutedEventArgs e)
        {
            // Freezing and resuming both reset the selector, so after resuming it starts observing
            // afresh.
            _automaticFrozen = !_automaticFrozen;
            _automaticSelector.Reset();
            UpdateAutomaticStatus();
        }

        /// <summary>
        /// Messages are checked in this order: off, frozen, waiting on pins, active. Only the first
        /// matching case is shown.
        /// </summary>
        private void UpdateAutomaticStatus() => AutoRulesStatus.Text = !_automaticLayoutsEnabled ? "Automatic switching is off. Save rules to enable it." : _automaticFrozen ? "Switching is frozen for this session. Resume when ready." : _engine.PinCount > 0 ? "Switching is waiting: unpin tables before changing layouts." : "Rules saved. Switching waits while you use PTM, then runs while tiling is active. A manual layout change freezes switching.";

        /// <summary>
        /// Runs at most once per 500 ms. For example, with the last tick at 10,000 it returns at
        /// 10,300 and proceeds at 10,500. The selector is still called while switching is disabled,
        /// with the disabled flag passed in.
        /// </summary>
        private async Task WorkflowTickAsync()
        {
            if (_workflowBusy || _loading || !_historyReady || _closed || _signedOut || Environment.TickCount64 - _lastWorkflowTick < 500) return;
            _lastWorkflowTick = Environment.TickCount64;
            if (ToolsPage.Visibility == Visibility.Visible) RefreshPinPickers();
            // Switching is blocked while PTM itself is the active window, while a mouse button is
            // held, while pins exist or an update installs, and whenever tiling is off.
            var automaticDisabled = !_automaticLayoutsEnabled || _automaticFrozen || !_engine.IsEnabled || _engine.PinCount > 0 || IsActive || !IsEnabled || TableHotkeys.MouseButtonDown || _updateInstalling;
            // Rules that no longer validate against the saved layouts also block switching, for
            // example after a layout they reference was deleted.
            if (!AutomaticLayoutSelector.Validate(_automaticRules, _layouts, out _)) automaticDisabled = true;
            var automaticId = _automaticSelector.Observe(_engine.CurrentTables.Count, _activeLayoutId, _automaticRules, Environment.TickCount64, automaticDisabled);
            // A null result means the selector wants no change on this tick.
            if (automaticId is null) return;
            var candidate = _layouts.FirstOrDefault(l => l.Id == automaticId);
            // Skips the switch if any slot of the chosen layout cannot be placed on the screen
            // resolved for it, for example when its monitor is gone.
            if (candidate is null || candidate.EffectiveSlots.Any(s => !TableTilingEngine.CanPlaceSlot(s, MonitorScreenResolver.FindForSlot(s)))) return;
            // The `finally` block clears the busy flag even if the switch throws.
            _workflowBusy = true; try { await SwitchWorkflowLayoutAsync(automaticId, false); } finally { _workflowBusy = false; }
        }

        private bool AllowManualLayoutChange()
        {
            // With pins present the user must confirm; the dialog defaults to No. Declining leaves
            // the layout and the automatic state untouched.
            if (_engine.PinCount > 0 && MessageBox.Show(this, "Changing layouts releases the current table pins. Continue?", "Pinned tables", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes) return false;
            // Any accepted manual change freezes automatic switching for the session, so the rules
            // do not undo it.
            _automaticFrozen = true;
            _automaticSelector.Reset();
            return true;
        }

        private async Task SwitchWorkflowLayoutAsync(string id, bool manual)
        {
            // Switching to the active layout, to an unknown id, or a manual change the user
            // declines does nothing.
            if (id == _activeLayoutId || !_layouts.Any(l => l.Id == id) || (manual && !AllowManualLayoutChange())) return;
            // The current layout is saved first. If that leaves a settings warning, the switch is
            // abandoned before any state changes.
            await SaveAsync(true); if (_settingsWarning is not null) return;
            // Clearing `_pinPickerSignature` forces the next `RefreshPinPickers` call to rebuild
            // the pickers for the new layout's spaces.
            _activeLayoutId = id; PopulateLayoutPicker(); LoadLayoutIntoEditor(ActiveLayout); Render(); _engine.Configure(SelectedMonitor()?.DeviceName ?? "", _slots, _priority, _activeLayoutId); await SaveAsync(true); UpdateToggleState(); _pinPickerSignature = "";
        }

        private async void CaptureTables_Click(object sender, RoutedEventArgs e)
        {
            // Tiling is paused and saved before reading positions, so the engine does not move
            // tables while they are captured.
            if (_engine.IsEnabled) { _engine.SetEnabled(false); await SaveAsync(true); UpdateToggleState(); }
            _automaticFrozen = true;
            // In design review with sample tables loaded, the prepared capture is used instead of
            // scanning real windows.
            var captured = App.IsDesignReview && _reviewSampleTables is not null ? _reviewCapturedTables : OpenTableLayout.Read(_scanner.Scan());
            var screens = System.Windows.Forms.Screen.AllScreens.Select(s => new CaptureScreen(s.DeviceName, MonitorScreenResolver.IdentityFor(s.DeviceName), s.WorkingArea)).ToArray();
            // On failure tiling stays paused and no dialog opens.
            if (!OpenTableLayout.TryCreate(captured, screens, out var slots, out var error)) { MessageBox.Show(this, error + "\nTiling is now paused so you can arrange your tables.", "Capture open tables"); return; }
            var panel = new StackPanel { Margin = new Thickness(24) };
            panel.Children.Add(new TextBlock { Text = $"Capture {slots.Count} open table(s)", FontSize = 22, FontWeight = FontWeights.SemiBold });
            panel.Children.Add(new TextBlock { Text = "Current positions and sizes will become a NEW layout. Overlaps are preserved. Tiling stays paused; no poker windows will move. Capture again if you rearrange tables after opening this dialog.", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 12, 0, 12) });
            var name = new TextBox { Text = TilingLayoutProfiles.NextNewLayoutName(_layouts), MaxLength = TilingLayoutProfiles.MaximumNameLength, Style = (Style)FindResource("Input") };
            panel.Children.Add(name);
            // One line per monitor, giving its label and how many spaces were captured on it.
            panel.Children.Add(new TextBlock { Text = string.Join('\n', slots.GroupBy(s => s.MonitorDeviceName).Select(g => $"{MonitorLabel(g.Key)}: {g.Count()} spaces")), Margin = new Thickness(0, 12, 0, 12) });
            var feedback = new TextBlock { TextWrapping = TextWrapping.Wrap }; panel.Children.Add(feedback);
            var save = ToolButton("Create captured layout", true); panel.Children.Add(save);
            // `IsCancel` lets Escape or this button close the dialog with a non-true result, which
            // the check below treats as cancel.
            var cancel = ToolButton("Cancel", false); cancel.IsCancel = true; panel.Children.Add(cancel);
            var dialog = new Window { Title = "Capture open tables", Owner = this, Width = 540, SizeToContent = SizeToContent.Height, WindowStartupLocation = WindowStartupLocation.CenterOwner, Background = (System.Windows.Media.Brush)FindResource("PanelBrush"), Foreground = System.Windows.Media.Brushes.White, Content = panel };
            // An invalid name keeps the dialog open and shows the reason. Only a valid name sets
            // `DialogResult` and closes it.
            save.Click += (_, _) => { if (!TilingLayoutProfiles.TryValidateName(name.Text, _layouts, "", out _, out var message)) { feedback.Text = message; return; } dialog.DialogResult = true; };
            if (dialog.ShowDialog() != true) return;
            // Screens are checked again because monitors may change while the dialog is open.
            if (slots.Any(s => !TableTilingEngine.CanPlaceSlot(s, MonitorScreenResolver.FindForSlot(s)))) { StatusText.Text = "Screen setup changed. Capture again; no layout was created."; return; }
            await CreatePresetLayoutAsync(name.Text.Trim(), slots);
            ShowWorkspacePage(TilingPage, TableTilingNavButton);
        }

        /// <summary>
        /// Rebuilds the table and space pickers only when their content changed. It keeps the
        /// previous selections when they still exist and otherwise selects the first item.
        /// </summary>
        private void RefreshPinPickers()
        {
            // The signature joins the layout id, each table's handle, title, assigned slot and pin
            // state, and the slot list. Any difference triggers a rebuild.
            var signature = _activeLayoutId + string.Join("|", _engine.CurrentTables.Select(t => $"{t.WindowHandle}:{t.Title}:{_engine.AssignedSlot(t.WindowHandle)}:{_engine.IsPinned(t.WindowHandle)}")) + string.Join(";", _slots);
            // Skips rebuilding while either drop-down is open, so an open list is not replaced
            // under the user.
            if (signature == _pinPickerSignature || PinTablePicker.IsDropDownOpen || PinSlotPicker.IsDropDownOpen) return;
            _pinPickerSignature = signature;
            var selectedHandle = (PinTablePicker.SelectedItem as TableChoice)?.Handle;
            var tables = _engine.CurrentTables.Select(t => new TableChoice(t.WindowHandle, $"{(_engine.IsPinned(t.WindowHandle) ? "PINNED · " : "")}{t.Site} · {t.Title}")).ToArray();
            PinTablePicker.ItemsSource = tables;
            PinTablePicker.SelectedItem = tables.FirstOrDefault(t => t.Handle == selectedHandle) ?? tables.FirstOrDefault();
            var selected = (PinSlotPicker.SelectedItem as SlotChoice)?.Number;
            var slots = _slots.Select(s => new SlotChoice(s.Slot, $"Space {s.Slot} · {MonitorLabel(s.MonitorDeviceName)}")).ToArray();
            PinSlotPicker.ItemsSource = slots;
            PinSlotPicker.SelectedItem = slots.FirstOrDefault(s => s.Number == selected) ?? slots.FirstOrDefault();
            PinStatus.Text = $"{_engine.PinCount} pinned table(s). Start {(App.IsDesignReview ? "preview " : "")}tiling to assign tables before pinning.";
        }

        /// <summary>
        /// The failure message is written after the refresh, so the refresh's status text cannot
        /// overwrite it.
        /// </summary>
        private void PinTable_Click(object sender, RoutedEventArgs e) { if (PinTablePicker.SelectedItem is not TableChoice table || PinSlotPicker.SelectedItem is not SlotChoice slot) return; var changed = _engine.TogglePin(table.Handle, slot.Number); RefreshPinPickers(); UpdateAutomaticStatus(); if (!changed) PinStatus.Text = "Could not pin: start tiling, check the screen/space, or unpin its existing occupant first."; }
        /// <summary>
        /// The automatic status is updated because pins are what hold automatic switching in its
        /// waiting state.
        /// </summary>
        private void ClearPins_Click(object sender, RoutedEventArgs e) { _engine.ClearPins(); RefreshPinPickers(); UpdateAutomaticStatus(); }

        private async void SaveHotkeys_Click(object sender, RoutedEventArgs e)
        {
            var bindings = new List<TableHotkeyBinding>();
            foreach (var editor in _hotkeyEditors)
            {
                // Layout is null for actions that have no layout picker; those bindings get an
                // empty layout id.
                if (editor.Key.SelectedItem is not KeyChoice key || (editor.Layout is not null && editor.Layout.SelectedItem is not LayoutItem)) { HotkeysStatus.Text = "Choose a key and, for direct switching, a saved layout."; return; }
                bindings.Add(new TableHotkeyBinding(editor.Action, key.Value, (editor.Layout?.SelectedItem as LayoutItem)?.Id ?? ""));
            }
            // `TableHotkeys.Validate` failing is reported as duplicate keys, and no bindings are
            // changed.
            if (!TableHotkeys.Validate(bindings)) { HotkeysStatus.Text = "Each action needs a different shortcut key."; return; }
            _tableHotkeyBindings = bindings;
            _tableHotkeysEnabled = HotkeysCheck.IsChecked == true;
            // Registration runs before saving. If it fails, `RegisterTableHotkeys` turns hotkeys
            // off, so the saved flag reflects that.
            RegisterTableHotkeys();
            await SaveAsync(true);
        }

        /// <summary>
        /// Always clears existing registrations first. Global registration is skipped in design
        /// review, where `ReviewTableHotkey_KeyDown` handles the keys inside the window instead.
        /// </summary>
        private void RegisterTableHotkeys()
        {
            _tableHotkeys?.Clear();
            if (_tableHotkeysEnabled && !App.IsDesignReview && _tableHotkeys is not null && !_tableHotkeys.Register(_tableHotkeyBindings, out var error))
            {
                _tableHotkeysEnabled = false; HotkeysCheck.IsChecked = false; HotkeysStatus.Text = error; return;
            }
            HotkeysStatus.Text = _tableHotkeysEnabled ? (App.IsDesignReview ? "Review shortcuts enabled inside this window only. Real windows will not be touched." : "Global shortcuts enabled. Conflicting keys will never be silently stolen.") : "Hotkeys are off.";
        }

        private async void ReviewTableHotkey_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // For Alt combinations WPF reports `Key.System` and puts the real key in `SystemKey`.
            var key = e.Key == System.Windows.Input.Key.System ? e.SystemKey : e.Key;
            // Each binding's virtual key is converted to a WPF key. When several bindings match,
            // the first one wins.
            var binding = _tableHotkeyBindings.FirstOrDefault(b => System.Windows.Input.KeyInterop.KeyFromVirtualKey(b.VirtualKey) == key);
            if (binding is null) return;
            e.Handled = true;
            await RunTableHotkeyAsync(binding, GetForegroundWindow());
        }

        private async Task RunTableHotkeyAsync(TableHotkeyBinding binding, IntPtr foreground)
        {
            // Ignored while the app is busy or unavailable, while a mouse button is held, or when
            // PTM is focused on a text box, so typing there never fires actions.
            if (_signedOut || _closed || _workflowBusy || _loading || !IsEnabled || _updateInstalling || TableHotkeys.MouseButtonDown || (IsActive && System.Windows.Input.Keyboard.FocusedElement is System.Windows.Controls.Primitives.TextBoxBase)) return;
            _workflowBusy = true;
            try
            {
                if (binding.Action == TableHotkeyAction.ToggleTiling) { _engine.SetEnabled(!_engine.IsEnabled); await SaveAsync(true); UpdateToggleState(); return; }
                if (binding.Action is TableHotkeyAction.NextLayout or TableHotkeyAction.SelectLayout)
                {
                    // Next layout follows list order and wraps around. For example, with 3 layouts
                    // and the active one at index 2 the target is index 0. An active id missing
                    // from the list gives index −1, so the target is the first layout.
                    var target = binding.Action == TableHotkeyAction.SelectLayout ? binding.LayoutId : _layouts[(_layouts.FindIndex(l => l.Id == _activeLayoutId) + 1) % _layouts.Count].Id;
                    // Passing `manual` as true means a confirmed change also freezes automatic
                    // switching.
                    await SwitchWorkflowLayoutAsync(target, true); return;
                }
                var tables = _engine.CurrentTables;
                if (binding.Action == TableHotkeyAction.NextTable)
                {
                    if (tables.Count == 0) return;
                    // If the foreground window is not a tracked table the index is −1, so the
                    // first table receives focus.
                    var index = tables.ToList().FindIndex(t => t.WindowHandle == foreground);
                    if (App.IsDesignReview) HotkeysStatus.Text = "Preview: next recognised table would receive focus. No real window was focused.";
                    else TableHotkeys.TryFocus(tables[(index + 1) % tables.Count].WindowHandle);
                    return;
                }
                // Pin and move actions act only on the foreground window, and only when it is a
                // tracked table.
                if (!tables.Any(t => t.WindowHandle == foreground)) return;
                var slot = _engine.AssignedSlot(foreground);
                // Pinning uses the table's currently assigned slot. An unassigned table is left
                // alone.
                if (binding.Action == TableHotkeyAction.TogglePin && slot is int pinSlot) _engine.TogglePin(foreground, pinSlot);
                if (binding.Action == TableHotkeyAction.NextSlot)
                {
                    var index = slot is int s ? _priority.IndexOf(s) : -1;
                    // Tries slots in priority order starting after the current one and wrapping
                    // around. For example, priority [3,1,2] with current slot 1 tries 2, then 3,
                    // then 1. It stops at the first successful move; an unassigned table tries the
                    // whole list from the start.
                    foreach (var candidate in _priority.Skip(index + 1).Concat(_priority.Take(index + 1))) if (_engine.TryMoveToSlot(foreground, candidate)) break;
                }
                RefreshPinPickers();
            }
            finally { _workflowBusy = false; }
        }

        /// <summary>
        /// Any action not listed here, such as `SelectLayout`, gets the "Switch to layout" label.
        /// </summary>
        private static string HotkeyActionLabel(TableHotkeyAction action) => action switch { TableHotkeyAction.ToggleTiling => "Start / pause tiling", TableHotkeyAction.NextTable => "Focus next table", TableHotkeyAction.NextLayout => "Next saved layout", TableHotkeyAction.NextSlot => "Move table to next space", TableHotkeyAction.TogglePin => "Pin / unpin focused table", _ => "Switch to layout" };
    }
