/*
 * Shows a fixed eight-step tutorial, one step at a time. Steps holds each page's text, and
 * StepIndex marks the current page. RenderStep copies that page into the view and updates the
 * counter, progress bar and buttons. Next_Click and Back_Click change the index and re-render.
 * Next on the last page sets Completed before closing, while Skip closes without setting it, so a
 * caller can tell finishing from skipping.
 */
using System.Windows;

namespace PokerTilingManager.App;

/// <summary>
/// Instructions separate numbered items with blank lines ("\n\n"), which RenderStep shows
/// unchanged.
/// </summary>
internal sealed record TutorialStep(string Title, string Intro, string Instructions, string Tip);

public partial class TutorialWindow : Window {
    /// <summary>
    /// Static and shared by every window instance; list order is page order, and its count drives
    /// the counter, progress bar and Finish label.
    /// </summary>
    internal static IReadOnlyList<TutorialStep> Steps { get; } = Array.AsReadOnly<TutorialStep>([
        new("Welcome — make room for your game", "This short guide shows you how to build a layout and use the main features.", "1. Layouts is where you arrange your table destinations.\n\n2. RNG & Session contains your random number generator, timer and player-lookup options.\n\n3. Support has updates, help and this tutorial.", "This guide does not change settings or move tables. Skip now or replay it later from Support → Tutorial."),
        new("Create and name a layout", "A layout is a saved collection of sections — one destination for each poker table.", "1. On Layouts, click New layout.\n\n2. Enter a descriptive Layout name, such as ‘Evening — 8 tables’, then click Save name.\n\n3. Select a card under Your layouts to switch layouts. Hide layouts gives your canvas more room.", "Delete layout removes the selected layout after confirmation. Keep at least one layout. Creating a new layout does not delete your others."),
        new("Choose screens and add sections", "The canvas shows your connected monitors and the sections you have created.", "1. Choose a monitor under Add to screen, then click Add space for each table destination.\n\n2. Use the view dropdown above the canvas to focus on one screen or choose All screens. This changes the editor view, not which screens can receive tables.\n\n3. Select a section and use its Screen dropdown to move it to another monitor.", "Select a section in the preview or Table priority list. Remove selected space deletes that section, not a saved layout."),
        new("Position and resize your tables", "Use your mouse for quick placement, or enter exact pixel values.", "1. Drag a section in the canvas to move it. Drag its resize handle to change its width and height.\n\n2. For precision, select the section and enter X, Y, Width and Height. Click Apply position & size.\n\n3. Position and size changes save automatically. Undo and Redo let you step back and forward; Restore layouts recovers a backup.", "Width and height are independent, and sections may overlap. Keep sections within their intended screen; poker clients can impose minimum table sizes."),
        new("Set priority and start tiling", "Priority decides which destination receives each newly detected table.", "1. Select a section in Table priority. Use Up or Down to change its order. Priority 1 receives the first detected table.\n\n2. Open a playing table in a supported poker client, then click Start tiling.\n\n3. Check the placement before opening more tables. Click Pause tiling to stop moving tables.", "Main and tournament lobbies are not playing tables. Turning tiling off stops automatic placement; it does not close your poker tables."),
        new("RNG and your session timer", "Open RNG & Session for the built-in session tools.", "1. Click Roll to generate a random number from 1 to 100.\n\n2. Choose a 1, 2 or 5 second automatic refresh interval, or leave automatic refresh off to roll manually.\n\n3. The session timer starts when the first supported table is detected after opening the app. It resets when you close and reopen Poker Tiling Manager.", "The timer measures elapsed session time, not individual hands. Closing a table does not pause the timer."),
        new("Copy a name or search SharkScope", "Choose your Player lookup mode on RNG & Session. Ordinary clicks are ignored.", "Disabled: no name copying or browser searches.\n\nCopy names: hold Ctrl and click a visible player name to copy it.\n\nSharkscope search: Ctrl+click copies the name and opens the matching player page in your default browser.", "Available on PokerStars, PartyPoker, ACR/WPN, 888poker and iPoker, not GGPoker or CoinPoker. iPoker requires compatible local tournament history. Unclear or covered names can be skipped; SharkScope access is separate."),
        new("You’re ready — help is always nearby", "Start with one table and check your layout before a full session.", "1. Support shows your installed version, checks for updates and links to the latest download.\n\n2. Choose Tutorial whenever you want to read these instructions again.\n\n3. Open Discord support for questions or compatibility reports. Instagram and X links keep you up to date with product news.", "Click Finish to return to the app. Your layouts and settings are unchanged by this tutorial.")
    ]);
    /// <summary>
    /// Stays between 0 and Steps.Count - 1, because only Next_Click and Back_Click change it and
    /// both guard the ends.
    /// </summary>
    internal int StepIndex { get; private set; }
    /// <summary>
    /// Stays false when the window is closed by Skip or the title bar, so it records only a
    /// finished tutorial.
    /// </summary>
    internal bool Completed { get; private set; }
    public TutorialWindow() {
        InitializeComponent();
        // The limits never drop below 420 × 540. A work area 1040 high gives MaxHeight 1040, but
        // one 400 high still gives 420.
        MaxHeight = Math.Max(420, SystemParameters.WorkArea.Height);
        MaxWidth = Math.Max(540, SystemParameters.WorkArea.Width);
        // StepIndex starts at 0, so the window opens on the first step.
        RenderStep();
    }
    private void RenderStep() {
        var step = Steps[StepIndex];
        // The counter is one-based, so index 0 shows "1 of 8".
        StepCounter.Text = $"{StepIndex + 1} of {Steps.Count}";
        // With Maximum equal to the step count and Value at index + 1, the bar is full only on the
        // last step.
        StepProgress.Maximum = Steps.Count;
        StepProgress.Value = StepIndex + 1;
        StepTitle.Text = step.Title; StepIntro.Text = step.Intro; StepInstructions.Text = step.Instructions; StepTip.Text = step.Tip;
        TutorialBackButton.IsEnabled = StepIndex > 0;
        // The label changes at the same index where Next_Click closes instead of advancing.
        TutorialNextButton.Content = StepIndex == Steps.Count - 1 ? "Finish" : "Next";
        // Without this reset, a step would open at the scroll position left by the previous one.
        StepScroll.ScrollToTop();
    }
    private void Next_Click(object sender, RoutedEventArgs e) {
        // On the last step, Next finishes the tutorial, so the index never goes past the end.
        if (StepIndex == Steps.Count - 1) { Completed = true; Close(); return; }
        StepIndex++; RenderStep();
    }
    private void Back_Click(object sender, RoutedEventArgs e) {
        // The Back button is already disabled on the first step, and this guard also keeps the
        // index from going below 0.
        if (StepIndex > 0) { StepIndex--; RenderStep(); }
    }
    /// <summary>
    /// Closes without setting Completed.
    /// </summary>
    private void Skip_Click(object sender, RoutedEventArgs e) => Close();
}
