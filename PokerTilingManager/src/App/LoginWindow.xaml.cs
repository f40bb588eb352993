/*
 * Collects an email and password, signs in through the licensing client, saves the returned
 * session and optionally the credentials, then raises Authenticated with the session. Remembered
 * credentials are filled in by the constructor, with a flag that keeps the uncheck handler from
 * acting during that load. A second flag stops the button and the Enter key from starting
 * overlapping sign-ins. Closing this window exits the application when it is the main window.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Net.Http;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using PokerTilingManager.Services;

namespace PokerTilingManager.App;

public partial class LoginWindow : Window
{
    private readonly LicensingClient _client;
    private readonly SecureSessionStore _store;
    private readonly RememberedLoginStore _rememberedLogin;
    private bool _signingIn;
    /// <summary>
    /// Starts true so RememberLogin_Unchecked ignores changes made while the constructor fills in
    /// the form; the constructor clears it at the end.
    /// </summary>
    private bool _loadingRememberedLogin = true;

    public event EventHandler<LicensingSession>? Authenticated;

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
        // Buy stays disabled when the client has no purchase address.
        BuyButton.IsEnabled = client.PurchaseUri is not null;
        ConfigurationText.Text = client.IsConfigured
            ? ""
            : "Seller setup: connect the licence-service address before customer release.";
        ConfigurationText.Visibility = client.IsConfigured ? Visibility.Collapsed : Visibility.Visible;
        var rememberedCredentials = _rememberedLogin.Load();
        if (rememberedCredentials is not null)
        {
            EmailBox.Text = rememberedCredentials.Email;
            PasswordBox.Password = rememberedCredentials.Password;
            RememberLoginCheckBox.IsChecked = true;
        }

        _loadingRememberedLogin = false;
    }

    private async void SignIn_Click(object sender, RoutedEventArgs e)
    {
        await SignInAsync();
    }

    private async void PasswordBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            await SignInAsync();
        }
    }

    private async Task SignInAsync()
    {
        // Stops a second sign-in, for example from Enter, while one is already running.
        if (_signingIn)
        {
            return;
        }

        ErrorText.Visibility = Visibility.Collapsed;
        if (string.IsNullOrWhiteSpace(EmailBox.Text) || string.IsNullOrWhiteSpace(PasswordBox.Password))
        {
            ShowError("Enter your email address and password.");
            return;
        }

        // Only the email is trimmed; the password is sent exactly as typed.
        var email = EmailBox.Text.Trim();
        var password = PasswordBox.Password;
        _signingIn = true;
        SignInButton.IsEnabled = false;
        SignInButton.Content = "Checking your licence…";
        SignInResult result;
        // The finally block re-enables the button and restores its text even if the client call
        // throws.
        try
        {
            result = await _client.SignInAsync(email, password);
        }
        finally
        {
            _signingIn = false;
            SignInButton.IsEnabled = true;
            SignInButton.Content = "Sign in to Poker Tiling Manager";
        }

        // A success result without a session is treated as a failure.
        if (!result.Success || result.Session is null)
        {
            ShowError(result.Error ?? "Sign-in failed.");
            return;
        }

        // A failed save does not block sign-in: the user is told, and Authenticated still fires.
        var saved = await _store.TrySaveAsync(result.Session);
        // Given the checkbox state and password, so the store decides whether to keep or drop
        // saved credentials; a false return is reported like a failed session save.
        var rememberedLogin = _rememberedLogin.ApplySuccessfulSignIn(
            result,
            RememberLoginCheckBox.IsChecked == true,
            password);
        if (!saved || !rememberedLogin)
        {
            MessageBox.Show(
                "You are signed in, but Windows could not save your sign-in details. You may need to enter them again next time.",
                "Poker Tiling Manager",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }

        Authenticated?.Invoke(this, result.Session);
    }

    private void RememberLogin_Unchecked(object sender, RoutedEventArgs e)
    {
        if (_loadingRememberedLogin)
        {
            return;
        }

        // If clearing fails, the box is re-checked so the form still matches what is stored.
        if (!_rememberedLogin.Clear())
        {
            RememberLoginCheckBox.IsChecked = true;
            ShowError("Windows could not remove the saved details. Please try unchecking this option again.");
        }
    }

    private void ShowError(string message)
    {
        ErrorText.Text = message;
        ErrorText.Visibility = Visibility.Visible;
    }

    private void Buy_Click(object sender, RoutedEventArgs e)
    {
        _client.OpenPurchasePage();
    }

    private void ExternalLink_Click(object sender, RoutedEventArgs e)
    {
        // The address comes from the button's Tag; a missing Tag or a failed open falls through to
        // the message.
        if (sender is Button { Tag: string address } && ExternalLinks.TryOpen(address))
        {
            return;
        }

        MessageBox.Show(
            "The link could not be opened. Please visit helpdesk.example/support.",
            "Poker Tiling Manager",
            MessageBoxButton.OK,
            MessageBoxImage.Information);
    }

    protected override void OnClosed(EventArgs e)
    {
        base.OnClosed(e);
        // Only the main window ends the application when closed; any other login window closes
        // without exiting.
        if (Application.Current.MainWindow == this)
        {
            ((App)Application.Current).ExitApplication();
        }
    }
}
