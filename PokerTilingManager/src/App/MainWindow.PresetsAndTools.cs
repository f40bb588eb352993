/*
 * Builds a dialog that generates preset table spaces for the connected screens and turns an
 * accepted proposal into a new, separately named layout. It also keeps the editor canvas
 * selection, the sidebar and the slot summary in step, and handles review-mode sample tables and
 * rule tests. Finally, it loads and edits automatic-layout rules and table hotkeys. In the preset
 * path, Presets_Click calls its local Refresh on every choice, which regenerates slots through
 * LayoutPresets.Generate and redraws them with DrawPreview. After the dialog is accepted,
 * placement is checked again before CreatePresetLayoutAsync adds the layout and applies the
 * configuration. In the settings path, LoadWorkflowSettings fills the rule and hotkey state that
 * PopulateWorkflowEditors rebuilds its rows from.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Interop;
using WinForms = System.Windows.Forms;
using PokerTilingManager.Models;
using PokerTilingManager.Services;
using Brushes = System.Windows.Media.Brushes;
using Button = System.Windows.Controls.Button;
using ComboBox = System.Windows.Controls.ComboBox;
using DataGrid = System.Windows.Controls.DataGrid;
using Orientation = System.Windows.Controls.Orientation;
using MediaColor = System.Windows.Media.Color;
using Application = System.Windows.Application;
using Clipboard = System.Windows.Clipboard;
using Wpf = System.Windows.Controls;
using Microsoft.Win32;
using Color = System.Windows.Media.Color;
using Match = System.Text.RegularExpressions.Match;
using Regex = System.Text.RegularExpressions.Regex;
using RadioButton = System.Windows.Controls.RadioButton;
using Path = System.IO.Path;
using Point = System.Windows.Point;
using Size = System.Windows.Size;
using Brush = System.Windows.Media.Brush;
using Visibility = System.Windows.Visibility;
using Rectangle = System.Windows.Shapes.Rectangle;
using FontFamily = System.Windows.Media.FontFamily;
using TextBox = System.Windows.Controls.TextBox;
using MessageBox = System.Windows.MessageBox;
using Panel = System.Windows.Controls.Panel;

namespace PokerTilingManager.App;

public partial class MainWindow : Window
{
    private async void Presets_Click(object sender, RoutedEventArgs e)
    {
        // Screens are ordered left to right, then top to bottom, so the dropdown entries and the
        // preview follow the physical arrangement.
        var screens = WinForms.Screen.AllScreens
            .OrderBy(s => s.WorkingArea.Left)
            .ThenBy(s => s.WorkingArea.Top)
            .ToArray();
        ComboBox scope;
        ComboBox preset;
        TextBox name;
        TextBlock summary;
        Canvas preview;
        // The dialog is declared before it exists because the Create handler closes over it. The
        // handler is wired before the dialog is built, and proposed is likewise replaced by each
        // Refresh rather than fixed here.
        Window? dialog = null;
        Button create;
        List<TilingSlot> proposed = [];
        scope = new ComboBox { Margin = new Thickness(0, 8, 0, 14) };
        // A null device name marks the all-screens entry, which Refresh treats as "use every
        // screen".
        scope.Items.Add(new CanvasViewItem(null, "All connected screens"));
        foreach (var screen in screens) scope.Items.Add(new CanvasViewItem(screen.DeviceName, $"{MonitorLabel(screen.DeviceName)} · {screen.WorkingArea.Width} × {screen.WorkingArea.Height}"));
        scope.SelectedIndex = 0;
        preset = new ComboBox
        {
            ItemsSource = LayoutPresets.Options,
            SelectedIndex = 0,
            Margin = new Thickness(0, 8, 0, 14)
        };
        name = new TextBox { Text = "Screen preset", MaxLength = TilingLayoutProfiles.MaximumNameLength, Style = (Style)FindResource("Input"), Margin = new Thickness(0, 8, 0, 14) };
        summary = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 12, 0, 14),
            Foreground = (Brush)FindResource("MutedTextBrush")
        };
        preview = new Canvas
        {
            Width = 520,
            Height = 210,
            Background = (Brush)FindResource("InputBrush")
        };
        create = new Button { Content = "Create new layout", Style = (Style)FindResource("PrimaryButton") };
        var panel = new StackPanel { Margin = new Thickness(24) };
        panel.Children.Add(new TextBlock { Text = "Start with your screens", FontSize = 24, FontWeight = FontWeights.SemiBold });
        panel.Children.Add(new TextBlock
        {
            Text = "A starting point, not a fixed layout. Every space stays fully editable. Your existing layouts will be kept.",
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 10, 0, 16)
        });
        panel.Children.Add(new TextBlock { Text = "SCREENS" });
        panel.Children.Add(scope);
        panel.Children.Add(new TextBlock { Text = "TABLE DENSITY" });
        panel.Children.Add(preset);
        panel.Children.Add(new TextBlock { Text = "NEW LAYOUT NAME" });
        panel.Children.Add(name);
        panel.Children.Add(new Viewbox { Child = preview, Height = 210, Stretch = System.Windows.Media.Stretch.Uniform });
        panel.Children.Add(summary);
        panel.Children.Add(create);
        panel.Children.Add(new Button { Content = "Cancel", IsCancel = true, Style = (Style)FindResource("SubtleButton"), Margin = new Thickness(0, 8, 0, 0) });
        // The height cap keeps the dialog within the work area on short displays but never lets
        // the cap fall below 400.
        dialog = new Window
        {
            Owner = this,
            Title = "Screen-aware presets",
            Width = 610,
            Height = 790,
            MaxHeight = Math.Max(400, SystemParameters.WorkArea.Height - 40),
            ResizeMode = ResizeMode.CanResize,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Background = (Brush)FindResource("PanelBrush"),
            Foreground = Brushes.White,
            Content = new ScrollViewer
            {
                Content = panel,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
            }
        };
        scope.SelectionChanged += (_, _) => Refresh();
        preset.SelectionChanged += (_, _) => Refresh();
        create.Click += (_, _) =>
        {
            var validName = name.Text.Trim();
            // The length check uses the untrimmed text, so surrounding spaces count toward the
            // limit even though the trimmed name is what gets saved.
            if (string.IsNullOrWhiteSpace(validName) || name.Text.Length > TilingLayoutProfiles.MaximumNameLength)
            {
                MessageBox.Show("Enter a descriptive layout name up to 50 characters.", "Layout name needed", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // Create is already disabled for an empty proposal, but a non-empty one can still
            // overflow a screen, so it is rejected here instead of closing the dialog.
            if (!LayoutPresets.HasScreenUsableSpace(proposed))
            {
                MessageBox.Show("Every new space must fit within its screen's usable area before taskbars. Choose a larger screen or a less dense preset.", "Screen space too small", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            dialog!.DialogResult = true;
            dialog.Close();
        };
        void Refresh()
        {
            // If the selected entry carries a device name, only that screen is used. The
            // null-named first entry, or an out-of-range index, falls through to all screens.
            var scopedScreens = scope.SelectedIndex switch
            {
                { } index when index >= 0 && index < scope.Items.Count && scope.Items[index] is CanvasViewItem { DeviceName: { } device }
                    => screens.Where(screen => screen.DeviceName == device).ToArray(),
                _ => screens
            };
            // The preset is taken by its position in the dropdown, so the order of
            // LayoutPresets.Options has to match the LayoutPreset values.
            proposed = LayoutPresets.Generate((LayoutPreset)preset.SelectedIndex, scopedScreens);
            create.IsEnabled = proposed.Count > 0;
            // An empty result shows the preset's size requirements. A result that exceeds a
            // screen's usable height gets the warning plus those requirements, and only a fitting
            // result gets the normal summary.
            summary.Text = proposed.Count == 0
                ? RequiredTileSpace(LayoutPresets.Metrics((LayoutPreset)preset.SelectedIndex))
                : (LayoutPresets.HasScreenUsableSpace(proposed)
                    ? $"{LayoutPresets.Summary(proposed, scopedScreens)} Name it below — Create does not affect existing layouts or start tiling."
                    : $"This would place a space below the usable height of its screen. Try a larger screen or less dense preset.\n{RequiredTileSpace(LayoutPresets.Metrics((LayoutPreset)preset.SelectedIndex))}");
            // Each scope or preset change overwrites whatever name was typed with the preset's
            // default name, whenever the selected item is a LayoutPreset.
            if (preset.SelectedItem is LayoutPreset selected) name.Text = selected.DefaultName;
            DrawPreview(preview, proposed, scopedScreens);
        }
        Refresh();
        // The screens may change while the dialog is open, so every accepted slot is checked
        // against the screen found for it now. One failure abandons the whole preset.
        if (dialog.ShowDialog() != true) return;
        var stale = proposed.Where(slot => !TableTilingEngine.CanPlaceSlot(slot, MonitorScreenResolver.FindForSlot(slot))).ToArray();
        if (stale.Length > 0)
        {
            StatusText.Text = "The screen setup changed. Open presets again; no layout was changed.";
            return;
        }
        await CreatePresetLayoutAsync(name.Text.Trim(), proposed);
    }

    /// <summary>
    /// The summary only reports the preset's target table size. The 100 × 100 px and 36-space
    /// limits are fixed text here.
    /// </summary>
    private static string RequiredTileSpace(TablePixelSize size) =>
        $"This preset needs each screen to have at least 100 × 100 px of usable area and at most 36 spaces in all; it aims for tables of {size.Width} × {size.Height} px.";

    /// <summary>Draws the screens side by side as they are arranged, scaled into the preview, with the proposed spaces on them.</summary>
    private void DrawPreview(Canvas preview, IReadOnlyList<TilingSlot> slots, IReadOnlyList<WinForms.Screen> screens)
    {
        preview.Children.Clear();
        if (screens.Count == 0) return;
        // The smallest left and top edges become the preview origin, so screens at negative
        // desktop coordinates still start at the canvas corner.
        int left = screens.Min(s => s.WorkingArea.Left), top = screens.Min(s => s.WorkingArea.Top);
        // The smaller of the two ratios keeps the whole arrangement inside 520 × 210. For example,
        // two 1920 × 1040 screens side by side span 3840 × 1040, giving 520/3840 ≈ 0.135 against
        // 210/1040 ≈ 0.202, so 0.135 is used.
        double scale = Math.Min(preview.Width / (screens.Max(s => s.WorkingArea.Right) - left), preview.Height / (screens.Max(s => s.WorkingArea.Bottom) - top));
        void Add(double x, double y, double width, double height, Brush fill, Brush stroke)
        {
            // Tiny spaces are kept at least one pixel wide and tall so they remain visible after
            // scaling.
            var shape = new Rectangle { Width = Math.Max(1, width * scale), Height = Math.Max(1, height * scale), Fill = fill, Stroke = stroke, StrokeThickness = 1 };
            Canvas.SetLeft(shape, x * scale);
            Canvas.SetTop(shape, y * scale);
            preview.Children.Add(shape);
        }
        foreach (var screen in screens)
        {
            var area = screen.WorkingArea;
            Add(area.Left - left, area.Top - top, area.Width, area.Height, (Brush)FindResource("PanelBrush"), Brushes.Gray);
            foreach (var slot in slots.Where(s => s.MonitorDeviceName == screen.DeviceName))
                Add(area.Left - left + slot.X, area.Top - top + slot.Y, slot.Width, slot.Height, (Brush)FindResource("AccentBrush"), Brushes.White);
        }
    }

    private async Task CreatePresetLayoutAsync(string name, List<TilingSlot> slots)
    {
        // An empty list is ignored because the layout's monitor and identity come from the first
        // slot.
        if (slots.Count == 0) return;
        // The active layout is captured and written back before the new one replaces it as active.
        ReplaceActiveLayout(CaptureActiveLayout());
        // Columns and Rows are fixed at 2, and the priority order simply follows the generated
        // slot order.
        var created = new TilingLayout(
            Guid.NewGuid().ToString("N"),
            name,
            slots[0].MonitorDeviceName,
            Columns: 2,
            Rows: 2,
            PriorityOrder: slots.Select(s => s.Slot).ToList(),
            Slots: [.. slots],
            MonitorIdentity: slots[0].MonitorIdentity);
        // The engine is disabled before the switch, which is why the status message reports tiling
        // as paused.
        _engine.SetEnabled(false);
        _layouts.Add(created);
        _activeLayoutId = created.Id;
        _canvasViewDeviceName = null;
        CanvasViewPicker.SelectedIndex = 0;
        PopulateLayoutPicker();
        LoadLayoutIntoEditor(created);
        Render(1);
        await ApplyConfigurationAsync();
        UpdateToggleState();
        // The success message is skipped while a settings warning is showing, so the warning is
        // not overwritten.
        if (_settingsWarning is null)
            StatusText.Text = $"Created {name} with {slots.Count} spaces. Tiling is paused. Your other layouts are unchanged; Undo is available.";
    }

    private void ToggleLayoutSidebar_Click(object sender, RoutedEventArgs e)
    {
        var visible = LayoutSidebar.Visibility != Visibility.Visible;
        LayoutSidebar.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        // Collapsing the column to zero width frees the sidebar's space rather than leaving an
        // empty strip.
        LayoutSidebarColumn.Width = new GridLength(visible ? 230 : 0);
        SidebarToggleButton.Content = visible ? "Hide layouts" : "Show layouts";
    }

    private void CanvasViewport_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Size changes can arrive before these named elements exist, so the canvas is redrawn only
        // once both are present.
        if (MonitorCanvas is not null && CanvasViewPicker is not null) RenderCanvas();
    }

    private void UpdateSelectionSummary()
    {
        if (SelectionTitle is null || SlotPropertiesPanel is null) return;
        var count = PriorityList.SelectedItems.Count;
        // Exact pixel editing is enabled only for a single selection.
        SlotPropertiesPanel.IsEnabled = count == 1;
        // A count of one whose selected item is not a PriorityItem falls through to the plural
        // text.
        SelectionTitle.Text = count switch
        {
            0 => "Select a space",
            1 when PriorityList.SelectedItem is PriorityItem selected => $"Space {selected.Slot}",
            _ => $"{count} spaces selected"
        };
        SelectionHelp.Text = count switch
        {
            0 => "Click any table space on your canvas.",
            1 => "Use + on an edge to add a same-size neighbour. Drag to move, resize its corner, or type exact pixels.",
            _ => "Use Align & distribute below to arrange your selection."
        };
        // With nothing selected, the coordinate boxes are cleared so they don't show a stale
        // space.
        if (count == 0) SlotXBox.Text = SlotYBox.Text = SlotWidthBox.Text = SlotHeightBox.Text = string.Empty;
    }

    private void SlotDrag_Started(object sender, System.Windows.Controls.Primitives.DragStartedEventArgs e)
    {
        // Only thumbs tagged with an int slot number start a selection. Any other sender is
        // ignored.
        if (sender is not System.Windows.Controls.Primitives.Thumb { Tag: int slotNumber }) return;
        var selectedItem = PriorityList.Items.OfType<PriorityItem>().FirstOrDefault(entry => entry.Slot == slotNumber);
        if (selectedItem is null) return;
        // The flag is held around the selection edits and cleared before the editor is populated
        // for the dragged slot.
        _slotEditorLoading = true;
        // Without Ctrl the drag replaces the selection. With Ctrl, the dragged space is added to
        // the current selection.
        if ((Keyboard.Modifiers & ModifierKeys.Control) == 0) PriorityList.SelectedItems.Clear();
        if (!PriorityList.SelectedItems.Contains(selectedItem)) PriorityList.SelectedItems.Add(selectedItem);
        _slotEditorLoading = false;
        PopulateSlotEditor(slotNumber);
        UpdateSelectionSummary();
        foreach (var visual in MonitorCanvas.Children.OfType<Grid>())
        {
            if (visual.Tag is not int id) continue;
            // The first child of each space visual is expected to be its Border. Visuals without
            // one are skipped.
            if (visual.Children[0] is not Border border) continue;
            var selectedVisual = PriorityList.SelectedItems.OfType<PriorityItem>().Any(entry => entry.Slot == id);
            border.BorderBrush = selectedVisual ? (Brush)FindResource("AccentBrush") : new SolidColorBrush(Color.FromRgb(77, 112, 87));
            border.BorderThickness = new Thickness(selectedVisual ? 2 : 1);
            // The edge + buttons are shown only when this space is the single selected one.
            foreach (var button in visual.Children.OfType<Button>()) button.Visibility = selectedVisual && PriorityList.SelectedItems.Count == 1 ? Visibility.Visible : Visibility.Collapsed;
            // Selected spaces are drawn on top at 1000. The rest stack by priority position, so a
            // space later in the priority list sits above earlier ones; a space missing from the
            // list gets 100.
            Panel.SetZIndex(visual, selectedVisual ? 1000 : 100 + _priority.IndexOf(id) + 1);
        }
    }
    private void LoadReviewTables_Click(object sender, RoutedEventArgs e)
    {
        if (!App.IsDesignReview) return;
        // The picker's item text is parsed as the table count, so every entry must be a plain
        // integer.
        var count = int.Parse(((ComboBoxItem)ReviewCountPicker.SelectedItem).Content.ToString()!);
        var screens = WinForms.Screen.AllScreens;
        _reviewCapturedTables = Enumerable.Range(0, count).Select(i =>
        {
            // Tables are dealt round-robin across screens. The row counter places each screen's
            // tables in a 2 × 2 grid of half-size cells, capped at 600 × 450. For example, with
            // two screens, table i = 5 goes to screen 1, row 2, which is the left column and
            // bottom cell.
            var area = screens[i % screens.Length].WorkingArea;
            var width = Math.Min(600, area.Width / 2);
            var height = Math.Min(450, area.Height / 2);
            var row = i / screens.Length;
            // Table ids start at 80000 so each sample gets a distinct number.
            return new CapturedTable(new PokerTable((PokerSite)(2 + i % 3), 80000 + i, $"Sample table {i + 1} — review only", "ptm-sample"), new System.Drawing.Rectangle(area.Left + row % 2 * width, area.Top + row / 2 % 2 * height, width, height));
        }).ToList();
        _reviewSampleTables = [.. _reviewCapturedTables.Select(t => t.Table)];
        // The engine is switched off and then on, leaving it enabled with the sample tables in
        // place.
        _engine.SetEnabled(false);
        _engine.SetEnabled(true);
        UpdateToggleState();
        RefreshPinPickers();
        ReviewWorkflowStatus.Text = $"{count} sample tables loaded. Assignments and pins are simulated. You can capture these into a new review layout.";
    }

    private void ClearReviewTables_Click(object sender, RoutedEventArgs e)
    {
        if (!App.IsDesignReview) return;
        _reviewSampleTables = null;
        _engine.ClearPins();
        // Pins are dropped first. The engine is then left disabled while it refreshes from real
        // tables.
        _engine.SetEnabled(false);
        _engine.RefreshTables();
        UpdateToggleState();
        RefreshPinPickers();
        ReviewWorkflowStatus.Text = "Using read-only detection of real tables again. No real tables will be moved.";
    }

    private async void TestReviewSwitch_Click(object sender, RoutedEventArgs e)
    {
        if (!App.IsDesignReview) return;
        // The first rule whose inclusive minimum–maximum range contains the current table count is
        // chosen.
        var target = _automaticRules.FirstOrDefault(r => _engine.CurrentTables.Count >= r.MinimumTables && _engine.CurrentTables.Count <= r.MaximumTables);
        // The switch needs automatic layouts enabled, a matching rule, no pinned tables and a
        // valid rule set. Otherwise it only explains what is missing.
        if (!_automaticLayoutsEnabled || target is null || _engine.PinCount > 0 || !AutomaticLayoutSelector.Validate(_automaticRules, _layouts, out _))
        {
            ReviewWorkflowStatus.Text = "Enable and save a matching rule, and unpin tables first.";
            return;
        }
        // Single expects exactly one layout with the rule's id.
        var targetLayout = _layouts.Single(l => l.Id == target.LayoutId);
        // A target with any slot that cannot be placed on its current screen is refused, and the
        // active layout is left as it was.
        if (targetLayout.EffectiveSlots.Any(slot => !TableTilingEngine.CanPlaceSlot(slot, MonitorScreenResolver.FindForSlot(slot))))
        {
            ReviewWorkflowStatus.Text = "The target layout needs a missing screen or has a space outside its usable area. It was not applied.";
            return;
        }
        await SwitchWorkflowLayoutAsync(target.LayoutId, false);
        RefreshPinPickers();
        ReviewWorkflowStatus.Text = $"Preview rule selected {ActiveLayout.Name}. The live app also waits for a stable count and for editing/mouse actions to finish.";
    }

    private void EnsureSpaceIds()
    {
        var seen = new HashSet<string>(StringComparer.Ordinal);
        for (var i = 0; i < _slots.Count; i++)
        {
            // Blank ids and repeats of an earlier id get a fresh GUID, so the first occurrence
            // keeps its id. For example, ids a, a, blank become a, new1, new2.
            if (string.IsNullOrWhiteSpace(_slots[i].SpaceId) || !seen.Add(_slots[i].SpaceId!))
            {
                _slots[i] = _slots[i] with { SpaceId = Guid.NewGuid().ToString("N") };
                // The new id is recorded so a later duplicate check sees it too.
                seen.Add(_slots[i].SpaceId!);
            }
        }
    }

    private void ConfigureWorkflowEngine()
    {
        // Ids are made unique before the slots are handed to the engine.
        EnsureSpaceIds();
        // An empty device name is passed when no monitor is selected.
        _engine.Configure(SelectedMonitor()?.DeviceName ?? "", _slots, _priority, _activeLayoutId);
        // The pin picker signature is reset after each configuration.
        _pinPickerSignature = "";
    }

    private void ShowTools_Click(object sender, RoutedEventArgs e)
    {
        // Editors and pin pickers are rebuilt each time the Tools page opens, so they reflect the
        // current state.
        ShowWorkspacePage(ToolsPage, ToolsNavButton);
        PopulateWorkflowEditors();
        RefreshPinPickers();
    }

    private void LoadWorkflowSettings(TilingSettings settings)
    {
        WorkflowReviewPanel.Visibility = App.IsDesignReview ? Visibility.Visible : Visibility.Collapsed;
        _automaticRules = settings.AutomaticLayoutRules ?? [];
        // Automatic layouts count as enabled only when the saved flag is set and the rules
        // validate against the loaded layouts.
        _automaticLayoutsEnabled = settings.AutomaticLayoutsEnabled && AutomaticLayoutSelector.Validate(_automaticRules, _layouts, out _);
        _tableHotkeyBindings = settings.TableHotkeys ?? TableHotkeys.Defaults();
        // Missing hotkeys fall back to the defaults, and hotkeys are enabled only when the saved
        // flag is set and the bindings validate.
        _tableHotkeysEnabled = settings.TableHotkeysEnabled && TableHotkeys.Validate(_tableHotkeyBindings);
        if (!App.IsDesignReview)
        {
            // Real hotkeys are registered against this window's handle, which stays zero until the
            // window's native source exists.
            _tableHotkeys = new TableHotkeys(new WindowInteropHelper(this).Handle);
            _tableHotkeys.Pressed += async (binding, foreground) => await RunTableHotkeyAsync(binding, foreground);
            RegisterTableHotkeys();
        }
        else
        {
            // Review mode listens to keys inside the window instead of registering hotkeys.
            PreviewKeyDown += ReviewTableHotkey_KeyDown;
        }
        PopulateWorkflowEditors();
    }
    /// <summary>
    /// Both panels and their editor lists are cleared and rebuilt from the current rules and
    /// bindings, so each editor entry lines up with its binding by position.
    /// </summary>
    private void PopulateWorkflowEditors()
    {
        AutoLayoutsCheck.IsChecked = _automaticLayoutsEnabled;
        HotkeysCheck.IsChecked = _tableHotkeysEnabled;
        AutoRulesPanel.Children.Clear();
        _ruleEditors.Clear();
        foreach (var rule in _automaticRules) AddRuleEditor(rule);
        HotkeyRowsPanel.Children.Clear();
        _hotkeyEditors.Clear();
        foreach (var binding in _tableHotkeyBindings)
        {
            var row = new WrapPanel { Margin = new Thickness(0, 0, 0, 8) };
            row.Children.Add(new TextBlock { Text = HotkeyActionLabel(binding.Action), Width = 200, VerticalAlignment = VerticalAlignment.Center });
            row.Children.Add(new TextBlock { Text = "Ctrl + Alt +", Width = 95, VerticalAlignment = VerticalAlignment.Center });
            // Key choices are A–Z plus the twelve virtual-key codes starting at 0x70, which are
            // F1–F12. A bound key outside this set leaves the box unselected.
            var keys = Enumerable.Range('A', 26).Concat(Enumerable.Range(0x70, 12)).Select(k => new KeyChoice(k)).ToArray();
            var key = new ComboBox { Width = 90, ItemsSource = keys, SelectedItem = keys.FirstOrDefault(k => k.Value == binding.VirtualKey) };
            row.Children.Add(key);
            ComboBox? layout = null;
            // Only direct-layout shortcuts get a layout chooser. Other actions store null in its
            // place.
            if (binding.Action == TableHotkeyAction.SelectLayout)
            {
                layout = LayoutChoices(binding.LayoutId);
                layout.Margin = new Thickness(10, 0, 0, 0);
                row.Children.Add(layout);
            }
            _hotkeyEditors.Add((binding.Action, key, layout));
            HotkeyRowsPanel.Children.Add(row);
        }
        // The add button appears only while no direct-layout binding exists. It adds one on F1
        // (0x70) for the active layout and rebuilds the editors.
        if (!_tableHotkeyBindings.Any(b => b.Action == TableHotkeyAction.SelectLayout))
        {
            var add = ToolButton("+ Add direct-layout shortcut", false);
            add.Click += (_, _) =>
            {
                _tableHotkeyBindings.Add(new TableHotkeyBinding(TableHotkeyAction.SelectLayout, 0x70, _activeLayoutId));
                PopulateWorkflowEditors();
            };
            HotkeyRowsPanel.Children.Add(add);
        }
        UpdateAutomaticStatus();
    }

    private ComboBox LayoutChoices(string id)
    {
        var layouts = _layouts.Select(l => new LayoutItem(l.Id, l.Name)).ToArray();
        // If no layout has the given id, the box starts with nothing selected.
        return new()
        {
            Width = 260,
            ItemsSource = layouts,
            SelectedItem = layouts.FirstOrDefault(l => l.Id == id)
        };
    }
}
