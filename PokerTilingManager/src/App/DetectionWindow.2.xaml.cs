/*
 * Shows the poker windows the scanner currently finds and lets the user manually include a
 * selected window after confirming it, undo a manual inclusion, or copy a report of the list.
 * Every action that changes inclusion asks the scanner for a fresh inspection, and the result
 * replaces `_windows`. That snapshot is shared by the list and the copy action.
 */
using PokerTilingManager.Services;
using System.Windows;
using System.Windows.Controls;

namespace PokerTilingManager.App;

public partial class DetectionWindow : Window
{
    private readonly PokerTableScanner _scanner;
    /// <summary>
    /// Starts empty so a copy before the first scan reports an empty list. Afterwards it is the
    /// list's item source and the report's input, so the copied report matches what was last shown,
    /// not a new scan.
    /// </summary>
    private IReadOnlyList<PokerTableScanner.DetectionWindow> _windows = [];

    public DetectionWindow(PokerTableScanner scanner)
    {
        InitializeComponent();
        _scanner = scanner;
        // The first scan runs once the window has loaded. The Refresh button repeats it on demand.
        Loaded += (_, _) => RefreshWindows();
    }

    private void RefreshWindows()
    {
        _windows = _scanner.InspectWindows();
        WindowsList.ItemsSource = _windows;
        StatusText.Text = _windows.Count == 0
            ? "No visible supported poker windows found. Open a playing table, then refresh."
            : $"{_windows.Count} supported-app windows. Titles stay local; the copied report excludes them.";
    }

    private void Refresh_Click(object sender, RoutedEventArgs e) => RefreshWindows();

    private void Add_Click(object sender, RoutedEventArgs e)
    {
        if (WindowsList.SelectedItem is not PokerTableScanner.DetectionWindow window)
        {
            StatusText.Text = "Select a window first.";
            return;
        }
        // Windows already recognised, automatically or manually, are rejected before the
        // confirmation prompt is shown.
        if (window.Automatic || window.Manual) { StatusText.Text = "This window is already recognised."; return; }
        const string confirmation =
            "Confirm this is a playing table, NOT a lobby, cashier or utility window. PTM will move it into your layout when tiling is enabled.\n\n";
        // No is the default result, and any answer other than Yes returns without adding the
        // window.
        if (MessageBox.Show(
                this,
                confirmation + window.Title,
                "Confirm table",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning,
                MessageBoxResult.No) != MessageBoxResult.Yes) return;
        var added = _scanner.AddManualTable(window);
        // The list is refreshed before the result message is set, because `RefreshWindows`
        // overwrites `StatusText` with its own count message.
        RefreshWindows();
        StatusText.Text = added
            ? "Added for this window only. Enable tiling to place it."
            : "Could not add this window. It may have changed or closed, or Windows may be blocking access. Check both apps run at the same permission level, then refresh.";
    }

    private void Remove_Click(object sender, RoutedEventArgs e)
    {
        // The property pattern matches only a selected item whose Manual flag is true. Items
        // recognised only automatically fall into the prompt below.
        if (WindowsList.SelectedItem is not PokerTableScanner.DetectionWindow { Manual: true } window)
        {
            StatusText.Text = "Select a manually included window first."; return;
        }
        // Refreshing also resets the status text, so the removal message is written afterwards.
        _scanner.RemoveManualTable(window.Handle); RefreshWindows();
        StatusText.Text = "Manual selection removed. Automatically recognised tables remain eligible.";
    }

    private void Copy_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            Clipboard.SetText(PokerTableScanner.SafeReport(_windows));
            StatusText.Text = "Safe report copied. No titles, player names or window identifiers included.";
        }
        catch (System.Runtime.InteropServices.ExternalException)
        {
            StatusText.Text = "Clipboard busy. Please try again.";
        }
    }
}
