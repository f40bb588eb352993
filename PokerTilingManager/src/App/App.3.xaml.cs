/*
 * Runs the WPF startup: it allows one running copy, reopens a saved licensing session if the
 * service still accepts it, and otherwise shows the login window. OnStartup creates the licensing
 * client and session store once, and every login and workspace window shares them. Those windows
 * swap places through the Authenticated and SignedOut events. The single-instance mutex is held
 * until OnExit.
 */
using System.Windows;
using PokerTilingManager.Services;

namespace PokerTilingManager.App;

public partial class App : Application
{
    private LicensingClient? _licensingClient;
    private SecureSessionStore? _sessionStore;
    private Mutex? _instanceMutex;
    /// <summary>
    /// When set, OnStartup returns before the client and store exist, so OpenLogin and
    /// OpenWorkspace then do nothing.
    /// </summary>
    internal bool SuppressStartupForVisualTests { get; set; }

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        if (SuppressStartupForVisualTests)
            return;

        if (!TryAcquireSingleInstance())
            return;

        DesktopShortcutService.EnsureForCurrentExecutable();

        _licensingClient = new LicensingClient();
        _sessionStore = new SecureSessionStore();

        var storedSession = await _sessionStore.LoadAsync();
        // With no stored session the refresh is skipped and refreshed stays null, so control falls
        // through to the login path.
        var refreshed = storedSession == null ? null : await _licensingClient.RefreshAsync(storedSession);

        if (refreshed != null)
        {
            await _sessionStore.TrySaveAsync(refreshed);
            OpenWorkspace(refreshed);
            return;
        }

        // Only a positively rejected saved session may displace the earlier
        // sign-in. A temporary network or service failure preserves the
        // encrypted session for a later verification attempt.
        if (!_licensingClient.LastRefreshWasTransientFailure)
            _sessionStore.Clear();

        OpenLogin();
    }

    public void OpenLogin()
    {
        if (_licensingClient == null || _sessionStore == null)
            return;

        var login = new LoginWindow(_licensingClient, _sessionStore);
        login.Authenticated += (_, session) => OpenWorkspace(session);
        MainWindow = login;
        login.Show();
    }

    public void OpenWorkspace(LicensingSession session)
    {
        if (_licensingClient == null || _sessionStore == null)
            return;

        var previous = MainWindow;
        var main = new MainWindow(session, _licensingClient, _sessionStore);
        main.SignedOut += (_, _) => OpenLogin();
        MainWindow = main;
        main.Show();
        // The old window closes only after the new one is shown, so a window stays open across the
        // swap.
        previous?.Close();
    }

    public void ExitApplication()
    {
        Shutdown();
    }

    private bool TryAcquireSingleInstance()
    {
        // A session-local mutex prevents two independently started builds
        // from fighting to resize the same table.
        var instance = new Mutex(true, @"Local\PokerTilingManager.SingleInstance", out var firstInstance);

        var processes = System.Diagnostics.Process.GetProcessesByName("PokerTilingManager");
        var hasCompetingInstance = HasCompetingInstance(
            processes.Select(process => process.Id),
            Environment.ProcessId);
        // Dispose must come after HasCompetingInstance, because Select is lazy and the Id reads
        // happen inside its Any call.
        foreach (var process in processes) process.Dispose();
        // Both checks must pass, so a newly created mutex still loses if another process with this
        // name is running.
        if (firstInstance && !hasCompetingInstance)
        {
            _instanceMutex = instance;
            return true;
        }

        // Only a first instance, created with initial ownership, holds the mutex and may release
        // it.
        if (firstInstance) instance.ReleaseMutex();
        instance.Dispose();

        MessageBox.Show(
            "Poker Tiling Manager is already running. Close the existing copy before opening this version so two releases cannot compete to resize the same tables.",
            "Poker Tiling Manager is already open",
            MessageBoxButton.OK,
            MessageBoxImage.Information);

        Shutdown();
        return false;
    }

    internal static bool HasCompetingInstance(IEnumerable<int> processIds, int currentProcessId)
    {
        // Any ID other than the current one counts, so IDs 40 and 52 with current 40 give true.
        return processIds.Any(processId => processId != currentProcessId);
    }

    protected override void OnExit(ExitEventArgs e)
    {
        if (_instanceMutex != null)
        {
            // Frees the ownership taken in TryAcquireSingleInstance so the next launch can acquire
            // the name.
            _instanceMutex.ReleaseMutex();
            _instanceMutex.Dispose();
            _instanceMutex = null;
        }

        base.OnExit(e);
    }
}
