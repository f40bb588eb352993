/*
 * Part of the main window class. It hosts an embedded partner stream page in a WebView2 control
 * that is initialised once and locked down, and sends any outside link only to a short list of
 * approved channels, which open externally. It also handles layout editing: undo and redo through
 * the edit history, duplicating a layout or a section, adding a same-size neighbouring space,
 * restoring a saved backup, and confirming a change of monitor. Most edits follow one sequence:
 * change _slots/_priority or _layouts, re-render, then persist through ApplyConfigurationAsync or
 * SaveAsync. Flags such as _closed, _loading and _historyReady stop handlers from acting after the
 * window closes or while settings load.
 */
using System.IO;

using System.Windows;

using System.Windows.Automation;

using System.Windows.Controls;

using System.Windows.Controls.Primitives;

using System.Windows.Input;

using System.Windows.Media;

using System.Windows.Shapes;

using PokerTilingManager.Models;

using PokerTilingManager.Services;



namespace PokerTilingManager.App;



public partial class MainWindow : Window {

    /// <summary>
    /// The single browser initialisation task, so every visit to Home awaits the same task and no
    /// second WebView2 environment is created; if it faulted, each later await rethrows and shows
    /// the fallback again.
    /// </summary>
    private Task? _homeBrowserInitialization;
    /// <summary>
    /// Gates the undo and redo buttons, Ctrl+Z/Ctrl+Y and grid-preference saves; while false, none
    /// of these do anything.
    /// </summary>
    private bool _historyReady;
    private bool _automaticLayoutsEnabled;
    private bool _automaticFrozen;
    private bool _workflowBusy;
    private bool _tableHotkeysEnabled;
    private TableHotkeys? _tableHotkeys;
    private long _lastWorkflowTick;
    private IReadOnlyList<PokerTable>? _reviewSampleTables;
    private bool _updateInstalling;
    private LicensingSession _session;
    private readonly LicensingClient _licensingClient;
    private readonly SecureSessionStore _sessionStore;
    private readonly SettingsStore _settingsStore;
    private readonly IApplicationUpdateService _applicationUpdateService;
    private readonly TableTilingEngine _engine;
    private readonly PlayerNameClipboardService _playerNameClipboard;
    private bool _loading;
    private bool _layoutPickerLoading;
    private bool _slotEditorLoading;
    private bool _signedOut;
    private string? _settingsWarning;
    private string? _layoutMonitorWarning;
    private int _desktopLeft;
    private int _desktopTop;
    private IReadOnlyList<CanvasScreen>? _canvasScreenOverride;
    private string? _canvasViewDeviceName;
    private bool _updateCheckInProgress;
    private bool _closed;
    private bool _wasMainWindowWhenClosing;
    private bool _licenceCheckInProgress;
    private bool _tutorialOpen;
    private bool _startupTutorialChecked;
    private ApplicationUpdateResult? _lastSuccessfulUpdateCheck;

    /// <summary>
    /// Scheme, host, port and path of this value define the only page NavigationStarting lets load
    /// inside the embedded browser; design review mode points it at a local server.
    /// </summary>
    private static Uri PartnerHomeUri => new(
        App.IsDesignReview ? "http://localhost:3010/partners/app" : "https://partners-host.example/partners/app");

    /// <summary>
    /// The Home page is shown first because ShowPartnerHomeAsync returns early unless HomePage is
    /// visible.
    /// </summary>
    private async void ShowHomePage_Click(object sender, RoutedEventArgs e) {
        ShowWorkspacePage(HomePage, HomeNavButton);
        await ShowPartnerHomeAsync();
    }

    private async Task ShowPartnerHomeAsync() {
        if (_closed || HomePage.Visibility != Visibility.Visible) {
            return;
        }

        try {
            if (_homeBrowserInitialization is null) {
                _homeBrowserInitialization = InitializePartnerBrowserAsync();
            }

            await _homeBrowserInitialization;
            // Checked again after the await, since the window may have closed or the user may have
            // left Home while initialisation ran; navigating then would load a hidden page.
            if (_closed || HomePage.Visibility != Visibility.Visible) {
                return;
            }

            PartnerHomeBrowser.Visibility = Visibility.Visible;
            PartnerHomeBrowser.CoreWebView2.Navigate(PartnerHomeUri.AbsoluteUri);
        } catch (Exception) {
            if (_closed) {
                return;
            }

            PartnerHomeBrowser.Visibility = Visibility.Collapsed;
            PartnerHomeFallback.Visibility = Visibility.Visible;
            PartnerHomeMessage.Text =
                "The stream player is unavailable. Your poker tools and support are unaffected; "
                + "partner channel links remain available below.";
        }
    }

    private async Task InitializePartnerBrowserAsync() {
        // Review and normal runs keep separate browser profile folders under LocalApplicationData.
        var dataDirectory = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "PokerTilingManager",
            App.IsDesignReview ? "ReviewStreamBrowser" : "StreamBrowser");
        var environment =
            await Microsoft.Web.WebView2.Core.CoreWebView2Environment.CreateAsync(
                userDataFolder: dataDirectory);
        await PartnerHomeBrowser.EnsureCoreWebView2Async(environment);
        // If the window closed while the core was being created, no settings or handlers are
        // attached.
        if (_closed) {
            return;
        }

        var webView = PartnerHomeBrowser.CoreWebView2;
        // DevTools is a local debugging aid, never a user privilege.
        webView.Settings.AreDevToolsEnabled = App.IsDesignReview;
        // Context menus, status bar, web messages, autofill and password saving are all switched
        // off, so the page gets no menu, no message channel into the app and no stored form data.
        webView.Settings.AreDefaultContextMenusEnabled = false;
        webView.Settings.IsStatusBarEnabled = false;
        webView.Settings.IsWebMessageEnabled = false;
        webView.Settings.IsGeneralAutofillEnabled = false;
        webView.Settings.IsPasswordAutosaveEnabled = false;
        // Every permission request is denied and every download is cancelled.
        webView.PermissionRequested += (_, args) =>
            args.State = Microsoft.Web.WebView2.Core.CoreWebView2PermissionState.Deny;
        webView.DownloadStarting += (_, args) => args.Cancel = true;
        // Pop-ups never become new windows: marking them handled suppresses the default window,
        // and the target goes through the same approval filter as outgoing links.
        webView.NewWindowRequested += (_, args) => {
            args.Handled = true;
            OpenApprovedPartner(args.Uri);
        };
        webView.NavigationStarting += (_, args) => {
            if (args.Uri == "about:blank") {
                return; // internal blanking page
            }

            // Only an exact match stays embedded. AbsolutePath excludes the query, so
            // "/partners/app?x=1" is accepted, while "/partners/app/" with a trailing slash,
            // another port, or any user info is cancelled.
            if (Uri.TryCreate(args.Uri, UriKind.Absolute, out var target) &&
                target.Scheme == PartnerHomeUri.Scheme &&
                target.Host == PartnerHomeUri.Host &&
                target.Port == PartnerHomeUri.Port &&
                target.AbsolutePath == "/partners/app" &&
                string.IsNullOrEmpty(target.UserInfo)) {
                return; // the app's own partner page
            }

            // Deny first, then open only approved external destinations. A denied
            // destination never becomes an embedded page.
            args.Cancel = true;
            OpenApprovedPartner(args.Uri);
        };
        webView.NavigationCompleted += (_, args) => {
            // Completion of the blanking page, and of a navigation cancelled above, is ignored so
            // that stopping playback or opening a link never shows the failure fallback.
            if (_closed || webView.Source == "about:blank" || args.WebErrorStatus == Microsoft.Web.WebView2.Core.CoreWebView2WebErrorStatus.OperationCanceled) {
                return;
            }

            // A page counts as loaded only if navigation succeeded with a status from 200 to 299;
            // a 404 or 500 collapses the browser and shows the fallback text.
            var loaded = args.IsSuccess && args.HttpStatusCode is >= 200 and < 300;
            PartnerHomeFallback.Visibility = loaded ? Visibility.Collapsed : Visibility.Visible;
            PartnerHomeBrowser.Visibility = loaded ? Visibility.Visible : Visibility.Collapsed;
            if (!loaded) {
                PartnerHomeMessage.Text =
                    "Partner streams could not be loaded. All three channel links are still "
                    + "available; layouts and support continue normally.";
            }
        };
    }

    /// <summary>
    /// Accepts only https on the single allowed host, with no user info and the default port 443.
    /// Anything else, including null or a relative string, is silently dropped.
    /// </summary>
    private static void OpenApprovedPartner(string? value) {
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri) ||
            uri.Scheme != Uri.UriSchemeHttps ||
            uri.Host != "www.twitch.tv" ||
            !string.IsNullOrEmpty(uri.UserInfo) ||
            !uri.IsDefaultPort) {
            return;
        }

        // The path is trimmed of slashes and lowercased, so "/PartnerStreamOne/" becomes
        // "partnerstreamone" and opens, while "/partnerstreamone/videos" becomes
        // "partnerstreamone/videos" and is dropped; only the channel name, not the URL, is passed
        // on.
        var channel = uri.AbsolutePath.Trim('/').ToLowerInvariant();
        if (channel is "partnerstreamone" or "partnerstreamtwo" or "partnerstreamthree") {
            ExternalLinks.TryOpen(channel);
        }
    }

    private void StopPartnerPlayback() {
        // Playback stops by navigating to the blank page; nothing happens if the core has not been
        // created yet or the page is already blank.
        if (PartnerHomeBrowser.CoreWebView2 is { Source: not "about:blank" } webView) {
            webView.Navigate("about:blank");
        }
    }

    /// <summary>
    /// Reads the Tag of the selected grid-size item: "10" and "50" map to those steps, and anything
    /// else, including no selection, gives 20.
    /// </summary>
    private int GridStep => (GridSizePicker.SelectedItem as ComboBoxItem)?.Tag?.ToString() switch {
        "10" => 10, "50" => 50, _ => 20
    };


    /// <summary>
    /// The editor's current state is written into _layouts first, so the snapshot includes edits
    /// not yet stored in the list.
    /// </summary>
    private LayoutSnapshot CaptureLayoutSnapshot() {
        ReplaceActiveLayout(CaptureActiveLayout());
        return new LayoutSnapshot(_activeLayoutId, _layouts).Copy();
    }

    private void UpdateHistoryButtons() {
        // Each button is enabled only when history is ready and the history can move in that
        // direction.
        UndoLayoutButton.IsEnabled = _historyReady && _editHistory.CanUndo;
        RedoLayoutButton.IsEnabled = _historyReady && _editHistory.CanRedo;
    }

    private async void UndoLayout_Click(object sender, RoutedEventArgs e) {
        await ApplyHistoryAsync(_editHistory.Undo());
    }

    private async void RedoLayout_Click(object sender, RoutedEventArgs e) {
        await ApplyHistoryAsync(_editHistory.Redo());
    }

    private async Task ApplyHistoryAsync(LayoutSnapshot? snapshot) {
        // A null snapshot means there is nothing left to undo or redo, so nothing changes.
        if (snapshot is null) {
            return;
        }

        LoadSnapshot(snapshot);
        // Saved with recordHistory false so that applying an undo or redo is not itself recorded
        // as a new history step.
        await SaveAsync(recordHistory: false);
        UpdateToggleState();
    }

    private void LoadSnapshot(LayoutSnapshot snapshot) {
        // The list is cleared and refilled rather than replaced; then the picker, editor, canvas,
        // monitor warning and workflow engine are refreshed in that order from the restored state.
        _layouts.Clear();
        _layouts.AddRange(snapshot.Copy().Layouts);
        _activeLayoutId = snapshot.ActiveId;
        PopulateLayoutPicker();
        LoadLayoutIntoEditor(ActiveLayout);
        Render();
        RefreshLayoutMonitorWarning();
        ConfigureWorkflowEngine();
    }

    private async void LayoutShortcut_KeyDown(object sender, KeyEventArgs e) {
        // Ignored while a text box has focus, so Ctrl+Z there still undoes text. The modifiers
        // must be exactly Control, so Ctrl+Shift+Z does nothing here.
        if (TilingPage.Visibility != Visibility.Visible || Keyboard.FocusedElement is TextBoxBase ||
            Keyboard.Modifiers != ModifierKeys.Control || !_historyReady) {
            return;
        }

        if (e.Key == Key.Z) {
            e.Handled = true;
            await ApplyHistoryAsync(_editHistory.Undo());
        } else if (e.Key == Key.Y) {
            e.Handled = true;
            await ApplyHistoryAsync(_editHistory.Redo());
        }
    }

    private async void GridPreference_Changed(object sender, RoutedEventArgs e) {
        // Changes raised while settings are being loaded into the controls are not saved.
        if (_loading || !_historyReady) {
            return;
        }

        await SaveAsync(recordHistory: true);
    }

    private bool ConfirmMonitorChange(TilingSlot slot, string targetName) {
        // If the slot stays on the same monitor, no question is asked and the move is allowed.
        if (!LayoutEditing.ChangesMonitor(slot, targetName, MonitorScreenResolver.IdentityFor(targetName))) {
            return true;
        }

        // The dialog defaults to No, so pressing Enter keeps the section on its current screen.
        return MessageBox.Show(
            this,
            $"Move section {slot.Slot} from {MonitorLabel(slot.MonitorDeviceName)} to {MonitorLabel(targetName)}? "
                + "Its position and size may be adjusted to fit. Your previous layout can be restored or undone.",
            "Change section screen",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning,
            MessageBoxResult.No) == MessageBoxResult.Yes;
    }

    private async void DuplicateLayout_Click(object sender, RoutedEventArgs e) {
        // Editor state is stored into the current layout before duplicating, so the copy includes
        // unsaved edits; the copy becomes active and its name is selected for immediate renaming.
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
        LayoutNameBox.Focus();
        LayoutNameBox.SelectAll();
    }

    private async void DuplicateSection_Click(object sender, RoutedEventArgs e) {
        if (PriorityList.SelectedItems.Count != 1) {
            StatusText.Text = "Select one section to duplicate.";
            return;
        }

        // A layout holds at most 36 sections.
        if (_slots.Count >= 36) {
            StatusText.Text = "This layout already has 36 sections.";
            return;
        }

        // Exactly one selected item is guaranteed above, so First finds the matching slot.
        var source = _slots.First(s => s.Slot == ((PriorityItem)PriorityList.SelectedItem).Slot);
        var screen = MonitorScreenResolver.FindForSlot(source);
        if (screen is null || !TableTilingEngine.CanPlaceSlot(source, screen)) {
            StatusText.Text = "Reconnect the section's screen and check its size before duplicating it.";
            return;
        }

        // The copy is offset 20 px right and down but clamped to the working area. With width 1920
        // and a 600 px section at X 1310, X becomes min(1330, 1320) = 1320, keeping its right edge
        // at the screen edge.
        var copy = source with {
            Slot = _slots.Count + 1,
            X = Math.Min(source.X + 20, screen.WorkingArea.Width - source.Width),
            Y = Math.Min(source.Y + 20, screen.WorkingArea.Height - source.Height)
        };
        _slots.Add(copy);
        // The new section gets the next number and goes to the end of the priority order.
        _priority.Add(copy.Slot);
        Render(copy.Slot);
        await ApplyConfigurationAsync();
    }

    private async void RestoreLayouts_Click(object sender, RoutedEventArgs e) {
        var backups = await _settingsStore.ListBackupsAsync();
        if (backups.Count == 0) {
            // With no backups, the store's last error is shown if there is one, otherwise a
            // default explanation.
            MessageBox.Show(this, _settingsStore.LastError ?? "No readable layout backups yet. Backups are created automatically before saved layouts change.",
                "Restore layouts");
            return;
        }

        var picker = new ListBox {
            ItemsSource = backups,
            SelectedIndex = 0,
            Height = 230,
            Margin = new Thickness(0, 14, 0, 14)
        };
        var confirm = new Button {
            Content = "Restore selected backup",
            Style = (Style)FindResource("PrimaryButton")
        };
        var cancel = new Button {
            Content = "Cancel",
            IsCancel = true,
            Style = (Style)FindResource("SubtleButton"),
            Margin = new Thickness(0, 8, 0, 0)
        };
        var panel = new StackPanel { Margin = new Thickness(22) };
        panel.Children.Add(new TextBlock {
            Text = "Restore all layouts from a previous save",
            FontSize = 20,
            FontWeight = FontWeights.Bold,
            TextWrapping = TextWrapping.Wrap
        });
        panel.Children.Add(new TextBlock {
            Text = "Up to 50 dated backups are kept on this PC. Restoring replaces the saved layout collection and pauses tiling. Your current layouts are backed up first. Login and billing are not affected.",
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 10, 0, 0)
        });
        panel.Children.Add(picker);
        panel.Children.Add(confirm);
        panel.Children.Add(cancel);
        var dialog = new Window {
            Title = "Restore layouts",
            Owner = this,
            Content = panel,
            Width = 540,
            SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ResizeMode = ResizeMode.NoResize,
            Background = (Brush)FindResource("PanelBrush"),
            Foreground = Brushes.White
        };
        // The confirm button closes the dialog only when a backup is selected; Cancel closes it
        // with no result through IsCancel.
        confirm.Click += (_, _) => {
            if (picker.SelectedItem is not null) {
                dialog.DialogResult = true;
            }
        };
        // Restores only when the dialog returned true and the selection is a backup entry.
        if (dialog.ShowDialog() != true || picker.SelectedItem is not SettingsStore.BackupEntry chosen) {
            return;
        }

        await RestoreBackupAsync(chosen);
    }

    private void AddAdjacentControls(Grid container, TilingSlot slot, bool selected) {
        // One "+" button is added per AdjacentSide value. Left and Right sit at that edge, centred
        // vertically; Above and Below sit at that edge, centred horizontally. All are hidden
        // unless the section is selected.
        foreach (var side in Enum.GetValues<AdjacentSide>()) {
            var button = new Button {
                Content = "+",
                Width = 23,
                Height = 23,
                Padding = new Thickness(0),
                FontSize = 17,
                Style = (Style)FindResource("PrimaryButton"),
                Tag = new AdjacentAction(slot.Slot, side),
                HorizontalAlignment = side switch {
                    AdjacentSide.Left => HorizontalAlignment.Left,
                    AdjacentSide.Right => HorizontalAlignment.Right,
                    _ => HorizontalAlignment.Center
                },
                VerticalAlignment = side switch {
                    AdjacentSide.Above => VerticalAlignment.Top,
                    AdjacentSide.Below => VerticalAlignment.Bottom,
                    _ => VerticalAlignment.Center
                },
                Visibility = selected ? Visibility.Visible : Visibility.Collapsed,
                ToolTip = $"Add same-size space {side.ToString().ToLowerInvariant()} · {slot.Width} × {slot.Height} px"
            };
            AutomationProperties.SetName(button, $"Add space {side.ToString().ToLowerInvariant()} of space {slot.Slot}");
            button.Click += AddAdjacent_Click;
            // Z-index 4 keeps the buttons above the section's other content.
            Panel.SetZIndex(button, 4);
            container.Children.Add(button);
        }
    }

    private async void AddAdjacent_Click(object sender, RoutedEventArgs e) {
        // Marked handled so the click does not bubble further up the visual tree.
        e.Handled = true;
        if (sender is Button { Tag: AdjacentAction action }) {
            await AddAdjacentAsync(action.Slot, action.Side);
        }
    }

    private async Task AddAdjacentAsync(int id, AdjacentSide side) {
        // An unknown slot number returns silently.
        var source = _slots.FirstOrDefault(s => s.Slot == id);
        if (source is null) {
            return;
        }

        var screen = MonitorScreenResolver.FindForSlot(source);
        if (screen is null || !TableTilingEngine.CanPlaceSlot(source, screen)) {
            StatusText.Text = "Reconnect this space's screen and check its size before adding a neighbour.";
            return;
        }

        // LayoutPresets decides whether a same-size space fits on that side within the working
        // area; on failure its note explains why and nothing is added.
        if (!LayoutPresets.TryAdjacent(source, side, _slots.Count + 1,
                screen.WorkingArea.Width, screen.WorkingArea.Height, out var created, out var note)) {
            StatusText.Text = note;
            return;
        }

        _slots.Add(created);
        _priority.Add(created.Slot);
        Render(created.Slot);
        await ApplyConfigurationAsync();
        // The success message is written only when _settingsWarning is null; otherwise the status
        // text stays as the save left it.
        if (_settingsWarning is null) {
            StatusText.Text = $"Added space {created.Slot} {side.ToString().ToLowerInvariant()} of space {id}, at exactly {created.Width} × {created.Height} px. Undo is available.";
        }
    }
}
