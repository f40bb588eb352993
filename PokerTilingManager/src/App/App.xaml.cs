/*
 * Starts the app, makes sure only one copy runs, and then opens either the workspace or the login
 * window. OnStartup takes the single-instance mutex, loads the stored session and refreshes it
 * through the licensing client, and picks a window from the result. The login and workspace
 * windows hand control to each other through their Authenticated and SignedOut events, and each
 * handoff reassigns MainWindow. The two service fields are shared by both windows and are set only
 * after the instance check passes. The mutex is held in a field until OnExit releases it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Markup;
using PokerTilingManager.Models;
using PokerTilingManager.Services;

namespace PokerTilingManager.App;

public partial class App : global::System.Windows.Application
{
    private LicensingClient? _licensingClient;
    private SecureSessionStore? _sessionStore;
    private Mutex? _instanceMutex;

    // Suppresses the normal startup flow (single-instance mutex, login,
    // workspace) so visual tests can build WPF windows standalone.
    internal bool SuppressStartupForVisualTests { get; set; }

    // Runs against a separate copy of layouts and settings. Never affects the
    // live settings store.
    internal static bool IsDesignReview { get; private set; }

    protected override async void OnStartup(StartupEventArgs e)
    {
        // The base call comes before the early return, so the Startup event is still raised when
        // visual tests suppress the normal flow.
        base.OnStartup(e);
        if (SuppressStartupForVisualTests)
        {
            return;
        }

        IsDesignReview = ShouldUseDesignReview(e.Args);
        if (!TryAcquireSingleInstance())
        {
            return;
        }

        if (!IsDesignReview)
        {
            DesktopShortcutService.EnsureForCurrentExecutable();
        }
        _licensingClient = new LicensingClient();
        _sessionStore = new SecureSessionStore();
        var storedSession = await _sessionStore.LoadAsync();
        // A null result covers three cases: no stored session, a session the portal rejected, or a
        // transient failure. The check below tells these apart.
        var refreshed = storedSession is null ? null : await _licensingClient.RefreshAsync(storedSession);
        if (refreshed is not null)
        {
            // The refreshed session is persisted before the workspace opens, so the next launch
            // starts from it.
            await _sessionStore.TrySaveAsync(refreshed);
            OpenWorkspace(refreshed);
            return;
        }

        // An unreachable portal must not destroy a still-valid refresh token;
        // the token is cleared only when the portal actually rejects it.
        if (!_licensingClient.LastRefreshWasTransientFailure)
        {
            _sessionStore.Clear();
        }
        OpenLogin();
    }

    public void OpenLogin()
    {
        // Both fields are assigned only in OnStartup after the instance check, so a call made
        // before then does nothing.
        if (_licensingClient is null || _sessionStore is null)
        {
            return;
        }

        var login = new LoginWindow(_licensingClient, _sessionStore);
        login.Authenticated += (_, session) => OpenWorkspace(session);
        MainWindow = login;
        login.Show();
    }

    internal static bool ShouldUseDesignReview(string[] args) => false;

    public void OpenWorkspace(LicensingSession session)
    {
        if (_licensingClient is null || _sessionStore is null)
        {
            return;
        }

        // The old window is captured here and closed only after the new one is shown. Closing it
        // first could leave no window open and end an application that shuts down when its last
        // window closes.
        var previousMainWindow = MainWindow;
        SettingsStore? designReviewStore = null;
        if (IsDesignReview)
        {
            try
            {
                designReviewStore = DesignReviewSettings.Create();
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // The workspace is never created in this case, and the application exits after the
                // message.
                System.Windows.MessageBox.Show("The review copy of your layouts could not be prepared. Your live layouts have not been changed.", "Local design review");
                Shutdown();
                return;
            }
        }
        var workspace = new MainWindow(session, _licensingClient, _sessionStore, designReviewStore);
        workspace.SignedOut += (_, _) => OpenLogin();
        MainWindow = workspace;
        workspace.Show();
        previousMainWindow?.Close();
    }

    public void ExitApplication() => Shutdown();

    private bool TryAcquireSingleInstance()
    {
        // Opening a second copy would run two applications that both act on
        // settings and table windows this copy is managing.
        var localMutex = new Mutex(
            true,
            IsDesignReview ? "Local\\PokerTilingManager.DesignReview" : "Local\\PokerTilingManager.SingleInstance",
            out bool isLocalSingleInstance);
        // The local mutex only covers the current session, so detect any
        // PokerTilingManager process as a second line of defense.
        var competingProcesses = Process.GetProcessesByName("PokerTilingManager");
        // In design review this check is skipped, so only the separately named mutex is tested and
        // a review copy can run beside a normal copy.
        bool anotherInstanceExists = !IsDesignReview && HasCompetingInstance(
            competingProcesses.Select(process => process.Id),
            Environment.ProcessId);
        // The Process objects are disposed once their ids have been read.
        foreach (var process in competingProcesses)
        {
            process.Dispose();
        }
        if (isLocalSingleInstance && !anotherInstanceExists)
        {
            _instanceMutex = localMutex;
            return true;
        }

        // The mutex was requested with initial ownership, but this copy owns it only if it created
        // it, so release is attempted only then.
        if (isLocalSingleInstance)
        {
            localMutex.ReleaseMutex();
        }
        localMutex.Dispose();
        System.Windows.MessageBox.Show(
            "Poker Tiling Manager is already running. Close the existing copy before opening this version so two releases cannot compete to resize the same tables.",
            "Poker Tiling Manager is already open",
            MessageBoxButton.OK,
            MessageBoxImage.Information);
        Shutdown();
        return false;
    }

    /// <summary>
    /// For example, ids {1200, 3400} with current id 3400 give true, while {3400} or an empty list
    /// give false.
    /// </summary>
    internal static bool HasCompetingInstance(IEnumerable<int> processIds, int currentProcessId) =>
        processIds.Any(processId => processId != currentProcessId);

    protected override void OnExit(ExitEventArgs e)
    {
        if (_instanceMutex is not null)
        {
            // Releasing ownership taken at startup lets the next launch acquire the name as the
            // first instance.
            _instanceMutex.ReleaseMutex();
            _instanceMutex.Dispose();
            _instanceMutex = null;
        }
        base.OnExit(e);
    }
}

public partial class CompatibilityReportWindow : Window
{
    internal CompatibilityReportWindow(string report)
    {
        InitializeComponent();
        ReportText.Text = report;
    }

    private void Copy_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Setting clipboard text throws ExternalException when the clipboard cannot be opened.
            // In that case the window stays open with a status message. Otherwise setting
            // DialogResult closes a dialog shown with ShowDialog.
            System.Windows.Clipboard.SetText(ReportText.Text);
            DialogResult = true;
        }
        catch (System.Runtime.InteropServices.ExternalException)
        {
            CopyStatus.Text = "Clipboard busy. Please try again.";
        }
    }
}
