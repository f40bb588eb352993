/*
 * Collects an email and password, signs in through the licensing client and, on success, saves the
 * session, updates the remembered login, then raises `Authenticated` with the session. Remembered
 * credentials are loaded into the form during construction. The `_loadingRememberedLogin` flag
 * keeps the uncheck handler from clearing them during that load. `_signingIn` stops the button and
 * the Enter key from starting overlapping requests. Closing this window while it is the
 * application's main window exits the application.
 */
using PokerTilingManager.Services;
using System.Windows;
using System.Windows.Controls;

namespace PokerTilingManager.App;

public partial class LoginWindow : Window
{
    private readonly LicensingClient _client;
    private readonly SecureSessionStore _store;
    private readonly RememberedLoginStore _rememberedLogin;
    private bool _signingIn;
    /// <summary>
    /// True only while the constructor fills in remembered values. It is cleared at the end of the
    /// constructor, so checkbox changes made during loading are not treated as the user opting out.
    /// </summary>
    private bool _loadingRememberedLogin = true;

    public event EventHandler<LicensingSession>? Authenticated;

    /// <summary>
    /// The public constructor supplies a new `RememberedLoginStore`. The internal overload lets a
    /// different store be passed in.
    /// </summary>
    public LoginWindow(LicensingClient client, SecureSessionStore store)
        : this(client, store, new RememberedLoginStore())
    {
    }

    internal LoginWindow(LicensingClient client, SecureSessionStore store, RememberedLoginStore rememberedLogin)
    {
        InitializeComponent();
        _client = client;
        _store = store;
        _rememberedLogin = rememberedLogin;
        // The Buy button is usable only when the client has a purchase address.
        BuyButton.IsEnabled = client.PurchaseUri is not null;
        ConfigurationText.Text = client.IsConfigured
            ? ""
            : "Seller setup: connect the licence-service address before customer release.";
        ConfigurationText.Visibility = client.IsConfigured ? Visibility.Collapsed : Visibility.Visible;

        var remembered = _rememberedLogin.Load();
        if (remembered is not null)
        {
            EmailBox.Text = remembered.Email;
            PasswordBox.Password = remembered.Password;
            RememberLoginCheckBox.IsChecked = true;
        }
        _loadingRememberedLogin = false;
    }

    private async void SignIn_Click(object sender, RoutedEventArgs e) => await SignInAsync();

    private async void PasswordBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key == System.Windows.Input.Key.Enter) await SignInAsync();
    }

    private async Task SignInAsync()
    {
        // Disabling the button does not block the Enter key path, so this flag is what prevents a
        // second request while one is pending.
        if (_signingIn) return;
        ErrorText.Visibility = Visibility.Collapsed;
        if (string.IsNullOrWhiteSpace(EmailBox.Text) || string.IsNullOrWhiteSpace(PasswordBox.Password))
        {
            ShowError("Enter your email address and password.");
            return;
        }

        // The email is trimmed, but the password is used exactly as typed.
        var email = EmailBox.Text.Trim();
        var password = PasswordBox.Password;
        _signingIn = true;
        SignInButton.IsEnabled = false;
        SignInButton.Content = "Checking your licence…";
        SignInResult result;
        // The finally block resets the busy flag and restores the button whether the call returns
        // or throws.
        try { result = await _client.SignInAsync(email, password); }
        finally
        {
            _signingIn = false;
            SignInButton.IsEnabled = true;
            SignInButton.Content = "Sign in to Poker Tiling Manager";
        }

        // A reported success without a session is still treated as failure. A null error text
        // falls back to a generic message.
        if (!result.Success || result.Session is null)
        {
            ShowError(result.Error ?? "Sign-in failed.");
            return;
        }

        // Both saves are attempted before the user is told anything. If either fails, only an
        // information message appears and sign-in still completes.
        var sessionSaved = await _store.TrySaveAsync(result.Session);
        var loginRemembered = _rememberedLogin.ApplySuccessfulSignIn(
            result,
            RememberLoginCheckBox.IsChecked == true,
            password);
        if (!sessionSaved || !loginRemembered)
            MessageBox.Show(
                "You are signed in, but Windows could not save your sign-in details. You may need to enter them again next time.",
                "Poker Tiling Manager",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        // Raised only after both saves, and after any warning box has been dismissed.
        Authenticated?.Invoke(this, result.Session);
    }

    private void RememberLogin_Unchecked(object sender, RoutedEventArgs e)
    {
        if (_loadingRememberedLogin) return;
        // If clearing fails, the box is re-checked so the form keeps matching the details that are
        // still saved.
        if (_rememberedLogin.Clear()) return;
        RememberLoginCheckBox.IsChecked = true;
        ShowError("Windows could not remove the saved details. Please try unchecking this option again.");
    }

    private void ShowError(string message)
    {
        ErrorText.Text = message;
        ErrorText.Visibility = Visibility.Visible;
    }

    private void Buy_Click(object sender, RoutedEventArgs e) => _client.OpenPurchasePage();

    private void ExternalLink_Click(object sender, RoutedEventArgs e)
    {
        // The button's Tag carries the address. A sender that is not a button with a string Tag,
        // or a failed open, falls through to the message.
        if (sender is Button { Tag: string url } && ExternalLinks.TryOpen(url)) return;
        MessageBox.Show(
            "The link could not be opened. Please visit helpdesk.example/support.",
            "Poker Tiling Manager",
            MessageBoxButton.OK,
            MessageBoxImage.Information);
    }

    protected override void OnClosed(EventArgs e)
    {
        base.OnClosed(e);
        // Closing exits the application only when this window is the main window. Otherwise it
        // just closes.
        if (Application.Current.MainWindow == this)
            ((App)Application.Current).ExitApplication();
    }
}
