/*
 * Handles part of the main window's layout editing: the new-layout dialog's monitor summary,
 * preview refresh and name check, small predicate holders for matching screens, arranging selected
 * sections by a chosen pattern, and Ctrl+Alt table hotkeys. Arranging and hotkeys both end in
 * awaited async calls, so both handlers are async void event handlers.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using PokerTilingManager.Models;
using PokerTilingManager.Services;

namespace PokerTilingManager.App;

public partial class MainWindow : Window {
    private sealed partial class PresetDialogState {
        internal string DescribeMonitor(System.Windows.Forms.Screen s) {
            // Counts this monitor's proposed spaces and lists their distinct sizes; for example,
            // two 800×600 spaces and one 1024×768 space give "3 spaces · 800 × 600 px / 1024 × 768
            // px".
            return $"{MainWindow.MonitorLabel(s.DeviceName)}: {proposed.Count(t => t.MonitorDeviceName == s.DeviceName)} spaces · "
                + string.Join(" / ", proposed.Where(t => t.MonitorDeviceName == s.DeviceName).Select(t => $"{t.Width} × {t.Height} px").Distinct());
        }

        internal void OnPriorityChanged(object sender, SelectionChangedEventArgs e) => RebuildPreview();

        internal void OnArrangementChanged(object sender, SelectionChangedEventArgs e) => RebuildPreview();

        /// <summary>
        /// The dialog only closes with success once the name is non-blank and unused; each failure
        /// leaves it open and shows the reason in the summary.
        /// </summary>
        internal void Save_Click(object sender, RoutedEventArgs e) {
            if (string.IsNullOrWhiteSpace(name.Text)) {
                summary.Text = "Enter a name for this new layout.";
                name.Focus();
                return;
            }
            // The delegate is created once and cached, but it reads name.Text on each call, so
            // later clicks still check the current text.
            if (Owner._layouts.Any(LayoutFilter ??= IsDuplicateLayoutName)) {
                summary.Text = "That layout name already exists. Choose a different name; existing layouts will not be replaced.";
                return;
            }
            dialog.DialogResult = true;
        }

        /// <summary>
        /// Trims the input and ignores case, so " evening " counts as a duplicate of "Evening".
        /// </summary>
        internal bool IsDuplicateLayoutName(TilingLayout l) => string.Equals(l.Name, name.Text.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    private sealed class MonitorFilter {
        public string? device;

        /// <summary>
        /// A null device matches every screen, giving an all-screens filter.
        /// </summary>
        internal bool MatchesDevice(System.Windows.Forms.Screen s) => device == null || s.DeviceName == device;
    }

    private sealed class SlotMonitorFilter {
        public TilingSlot slot;

        internal bool MatchesSlotMonitor(System.Windows.Forms.Screen s) => s.DeviceName == slot.MonitorDeviceName;
    }

    private async void ArrangeSpaces_Click(object sender, RoutedEventArgs e) {
        var ids = PriorityList.SelectedItems.OfType<PriorityItem>().Select(i => i.Id).ToHashSet();
        var selected = _slots.Where(s => ids.Contains(s.Id)).ToList();
        var pattern = (ArrangementPicker.SelectedItem as ComboBoxItem)?.Tag?.ToString();
        // The picked item's Tag must name a SectionArrangement member; otherwise the click does
        // nothing.
        if (!Enum.TryParse<SectionArrangement>(pattern, out var arrangement)) return;
        if (!LayoutEditing.TryArrange(selected, arrangement, out var arranged, out var error)) { StatusText.Text = error; return; }
        // Every arranged section is checked before any is stored, so either all changes apply or
        // none do.
        if (arranged.Any(s => !GridOverlayWindow.FitsContinuously(s))) { StatusText.Text = "Selected sections must fit a connected screen before arranging. No sections were changed."; return; }
        // Replaces each slot at its existing position by Id, keeping priority order unchanged.
        foreach (var slot in arranged) _slots[_slots.FindIndex(s => s.Id == slot.Id)] = slot;
        Render();
        await ApplyConfigurationAsync();
    }

    private async void OnPreviewKeyDown(object s, KeyEventArgs e) {
        if (!_tableHotkeysEnabled || Keyboard.Modifiers != (ModifierKeys.Control | ModifierKeys.Alt)) return;
        // While Alt is held, WPF reports Key.System and puts the real key in SystemKey.
        var key = KeyInterop.VirtualKeyFromKey(e.Key == Key.System ? e.SystemKey : e.Key);
        var binding = _tableHotkeyBindings.FirstOrDefault(b => b.VirtualKey == key);
        // Held-down keys repeat; only the first press runs the hotkey.
        if (binding is null || e.IsRepeat) return;
        e.Handled = true;
        // Passes 0 as the handle when no table is picked.
        await RunTableHotkeyAsync(binding, (PinTablePicker.SelectedItem as TableChoice)?.Handle ?? 0);
    }
}
