/*
 * Lists the windows a scanner reports, lets the user mark an eligible unrecognised window as a
 * manual table or drop a manual one, and opens a redacted compatibility report for the selected
 * window. Each add, remove, refresh or sample toggle calls RefreshWindows, which re-reads the
 * list, restores the previous selection by handle, rebuilds the summary counts and recomputes the
 * button states through UpdateSelectionActions. In design review mode the live scan can be swapped
 * for three synthetic entries, and manual changes are blocked. The report path reads the
 * executable off the UI thread and checks whether the window closed or a report is already
 * loading.
 */
using System;
using System.Net.Http;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Web.WebView2.Core;
using WinFormsApplication = System.Windows.Forms.Application;
using WinFormsScreen = System.Windows.Forms.Screen;
using PokerTilingManager.Models;
using PokerTilingManager.Services;
using Forms = System.Windows.Forms;

namespace PokerTilingManager.App;

public partial class DetectionWindow : Window
{
    private readonly PokerTableScanner _scanner;
    /// <summary>
    /// Optional placement reader passed to the scanner on every inspection; the public constructor
    /// passes null, and the internal one lets a caller supply its own.
    /// </summary>
    private readonly Func<nint, PokerTableScanner.PlacementSnapshot>? _readPlacement;
    private IReadOnlyList<PokerTableScanner.DetectionWindow> _windows = Array.Empty<PokerTableScanner.DetectionWindow>();
    /// <summary>
    /// Set while a report is being built, so the Report button stays disabled and a second click is
    /// ignored.
    /// </summary>
    private bool _loadingReport;
    /// <summary>
    /// Set by the Closed handler so the async report path stops touching controls once the window
    /// has closed.
    /// </summary>
    private bool _closed;
    /// <summary>
    /// Can only become true in design review mode; when true, RefreshWindows shows SampleWindows
    /// instead of a live scan.
    /// </summary>
    private bool _showExamples;

    public DetectionWindow(PokerTableScanner scanner)
        : this(scanner, null)
    {
    }

    internal DetectionWindow(PokerTableScanner scanner, Func<nint, PokerTableScanner.PlacementSnapshot>? readPlacement)
    {
        InitializeComponent();
        _scanner = scanner;
        _readPlacement = readPlacement;
        // The notice and the sample toggle share one visibility and are shown only in design
        // review mode.
        PreviewNotice.Visibility = ExamplesButton.Visibility = App.IsDesignReview ? Visibility.Visible : Visibility.Collapsed;
        // Run before any list is loaded so every action button starts in its no-selection state.
        UpdateSelectionActions();
        // The first scan waits until the window has loaded instead of running in the constructor.
        Loaded += (_, _) => RefreshWindows();
        Closed += (_, _) => _closed = true;
    }

    private void RefreshWindows()
    {
        // The handle is captured before ItemsSource is replaced because the new list holds new
        // items and the old selection would otherwise be lost.
        var selectedHandle = (WindowsList.SelectedItem as PokerTableScanner.DetectionWindow)?.Handle;
        _windows = _showExamples ? SampleWindows() : _scanner.InspectWindows(_readPlacement);
        WindowsList.ItemsSource = _windows;
        // The window with the same handle is reselected; if none matches, live mode leaves nothing
        // selected, while sample mode falls back to the first of the three samples.
        WindowsList.SelectedItem =
            _windows.FirstOrDefault(window => window.Handle == selectedHandle)
            ?? (_showExamples ? _windows.FirstOrDefault() : null);
        // These counts can overlap: review does not exclude Unknown, so an unknown-site window
        // that can be added manually would be counted both as unknown and as awaiting
        // confirmation.
        var automatic = _windows.Count(window => window.Automatic);
        var manual = _windows.Count(window => window.Manual && !window.Automatic);
        var unknown = _windows.Count(window => window.Site == PokerSite.Unknown);
        // Excluded means a known site that is neither recognised nor eligible for manual addition.
        var diagnostic = _windows.Count(window => window.Site != PokerSite.Unknown && !window.Automatic && !window.Manual && !window.CanAddManual);
        var review = _windows.Count(window => window.CanAddManual && !window.Automatic && !window.Manual);
        SummaryText.Text = $"{_windows.Count} windows · {automatic} automatic · {manual} manual · {diagnostic} excluded · {unknown} unknown · {review} awaiting confirmation";
        StatusText.Text = _showExamples
            ? "Sample data only. These are not live Windows clients or evidence of compatibility."
            : _windows.Count == 0
                ? "No visible supported clients or possible regional variants found. Open a playing table, then refresh."
                : "Select a window to preview a redacted compatibility report. Nothing is sent automatically.";
        UpdateSelectionActions();
    }

    private void WindowsList_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        UpdateSelectionActions();
    }

    private void UpdateSelectionActions()
    {
        var selected = WindowsList.SelectedItem as PokerTableScanner.DetectionWindow;
        // Add needs an eligible window that is neither automatic nor manual; Add_Click repeats
        // these checks before acting.
        AddButton.IsEnabled = !App.IsDesignReview && selected?.CanAddManual == true && selected.Automatic == false && selected.Manual == false;
        RemoveButton.IsEnabled = !App.IsDesignReview && selected?.Manual == true;
        // Report only needs a selection and no report in progress, so it stays usable in design
        // review mode and for samples.
        ReportButton.IsEnabled = !_loadingReport && selected is not null;
        AddButton.ToolTip = App.IsDesignReview
            ? "Manual changes are disabled in the offline preview."
            : "Select an eligible, unrecognised playing table. Lobbies, utilities and unknown variants cannot be added.";
        RemoveButton.ToolTip = App.IsDesignReview
            ? "Manual changes are disabled in the offline preview."
            : "Select a manually included window to remove its manual selection.";
    }

    private void Refresh_Click(object sender, RoutedEventArgs e)
    {
        RefreshWindows();
    }

    private void Examples_Click(object sender, RoutedEventArgs e)
    {
        // Does nothing outside design review mode, even if the button is invoked.
        if (!App.IsDesignReview) return;
        _showExamples = !_showExamples;
        ExamplesButton.Content = _showExamples ? "Show live windows" : "Show sample diagnostics";
        RefreshWindows();
    }

    /// <summary>
    /// Builds three fixed entries with distinct negative handles, so the handle-based reselection
    /// in RefreshWindows works on them like live windows.
    /// </summary>
    private static PokerTableScanner.DetectionWindow[] SampleWindows()
    {
        return new[]
        {
            new PokerTableScanner.DetectionWindow(new IntPtr(-1), "Example Spring Tournament - Table 4", "SkyPoker", "Unknown", PokerSite.Unknown, false, false, "Client not verified. Automatic and manual placement are unavailable.")
            {
                IdentityDetail = "Possible Sky Poker client | Unverified (diagnostic only)",
                PlacementDetail = "Not eligible for automatic placement."
            },
            new PokerTableScanner.DetectionWindow(new IntPtr(-2), "GG Poker Lobby", "GGnet", "ApolloRuntimeContentWindow", PokerSite.GGPoker, false, false, PokerTableScanner.DetectionReason("GG Poker Lobby", "GGnet", "ApolloRuntimeContentWindow"))
            {
                IdentityDetail = "GGPoker | Canonical process alias",
                PlacementDetail = "Not eligible for automatic placement."
            },
            new PokerTableScanner.DetectionWindow(new IntPtr(-3), "PLO Example - $0.10/$0.20", "GGnet", "ApolloRuntimeContentWindow", PokerSite.GGPoker, true, false, PokerTableScanner.DetectionReason("PLO Example - $0.10/$0.20", "GGnet", "ApolloRuntimeContentWindow"))
            {
                IdentityDetail = "GGPoker | Canonical process alias",
                PlacementDetail = PokerTableScanner.BuildPlacementDetail(diagnosticOnly: true, classifierEligible: true, new PokerTableScanner.PlacementSnapshot(true, false, 5))
            }
        };
    }

    private void Add_Click(object sender, RoutedEventArgs e)
    {
        if (App.IsDesignReview)
        {
            StatusText.Text = "Offline preview is read-only. Manual selections cannot be added.";
            return;
        }
        if (WindowsList.SelectedItem is not PokerTableScanner.DetectionWindow selected)
        {
            StatusText.Text = "Select a window first.";
            return;
        }

        if (selected.Automatic || selected.Manual)
        {
            StatusText.Text = "This window is already recognised.";
            return;
        }

        if (!selected.CanAddManual)
        {
            StatusText.Text = $"This window is diagnostic-only and cannot be added. {selected.Reason}";
            return;
        }

        // No is the default result, so only an explicit Yes continues; closing the box also
        // cancels.
        if (System.Windows.MessageBox.Show(
                this,
                "Confirm this is a playing table, NOT a lobby, cashier or utility window. PTM will move it into your layout when tiling is enabled.\n\n" + selected.Title,
                "Confirm table",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning,
                MessageBoxResult.No) != MessageBoxResult.Yes)
        {
            return;
        }

        // The status is set after RefreshWindows because RefreshWindows overwrites StatusText; the
        // list is refreshed whether or not the add succeeded.
        var added = _scanner.AddManualTable(selected);
        RefreshWindows();
        StatusText.Text = added
            ? "Added for this window only. Enable tiling to place it."
            : "Could not add this window. It may be ineligible, changed or closed, or Windows may be blocking access. Refresh and review its detection details; both apps should run at the same permission level.";
    }

    private void Remove_Click(object sender, RoutedEventArgs e)
    {
        if (App.IsDesignReview)
        {
            StatusText.Text = "Offline preview is read-only. Manual selections cannot be removed.";
            return;
        }
        if (WindowsList.SelectedItem is not PokerTableScanner.DetectionWindow selected || !selected.Manual)
        {
            StatusText.Text = "Select a manually included window first.";
            return;
        }

        // As in Add_Click, the refresh comes first so its status text is replaced by the removal
        // message.
        _scanner.RemoveManualTable(selected.Handle);
        RefreshWindows();
        StatusText.Text = "Manual selection removed. Automatically recognised tables remain eligible.";
    }

    private async void Report_Click(object sender, RoutedEventArgs e)
    {
        // A click while a report is loading, or with nothing selected, returns at once.
        if (_loadingReport || WindowsList.SelectedItem is not PokerTableScanner.DetectionWindow selected)
        {
            return;
        }

        _loadingReport = true;
        UpdateSelectionActions();
        try
        {
            // Captured before the await so that toggling samples during the background read cannot
            // change how this report is labelled.
            var isSample = _showExamples;
            // Samples skip the executable read, so executable stays null and the report is built
            // without a version.
            var executable = isSample ? null : await Task.Run(() => PokerTableScanner.ReadDiagnosticExecutable(selected));
            // If the window closed during the background read, no report dialog is opened.
            if (_closed)
            {
                return;
            }

            var report = PokerTableScanner.BuildCompatibilityReport(selected, executable?.Version, executable);
            if (isSample)
            {
                report = "SYNTHETIC REVIEW EXAMPLE — not a live playing table.\n\n" + report;
            }

            var reportWindow = new CompatibilityReportWindow(report)
            {
                Owner = this
            };
            var copied = reportWindow.ShowDialog() == true;
            // Only a true dialog result changes the status; any other result keeps the current
            // text.
            StatusText.Text = copied ? "Report copied. You can paste it into a support message." : StatusText.Text;
        }
        finally
        {
            _loadingReport = false;
            // The flag is always reset, but controls are only updated if the window is still open.
            if (!_closed)
            {
                UpdateSelectionActions();
            }
        }
    }
}
