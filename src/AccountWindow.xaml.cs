/*
 * Collects a username, a password and, when creating an account, an email, sends them to the
 * sharing server, and stores the returned API key, username and server address in the app
 * settings. One flag chooses between the create-account and sign-in forms. ApplyMode redraws the
 * labels and shows or hides the email row, password hint and forgot link to match, and
 * OnToggleMode flips the flag. OnGo checks the input locally and locks the form with SetBusy while
 * the request runs. On success it sets Succeeded and NeedsVerification and closes the window; on
 * failure it shows the error and unlocks the form for another try.
 */
using System;
using System.Windows;
using System.Windows.Input;
using Telsavia.Core;
using Telsavia.Core.Upload;

namespace Telsavia.App;

/// <summary>
/// Optional account creation for the sharing account.
///
/// The same window serves both directions: created fresh this is a
/// registration, started with startOnSignIn this is a sign-in.
/// </summary>
public partial class AccountWindow : Window
{
    /// <summary>
    /// Set while a request is in flight. OnGo and OnToggleMode return early on it, so a second
    /// click cannot start a parallel request or switch forms mid-request.
    /// </summary>
    private bool _busy;
    private bool _registering = true;

    /// <param name="startOnSignIn">false (the default) shows the
    /// create-account form, true shows sign in.</param>
    public AccountWindow(bool startOnSignIn = false)
    {
        InitializeComponent();
        // The constructor argument is inverted into the mode flag, and ApplyMode must follow so
        // the labels match the chosen mode before the window first shows.
        _registering = !startOnSignIn;
        ApplyMode();
        Loaded += (_, _) => UserBox.Focus();
    }

    public bool Succeeded { get; private set; }

    /// <summary>True when the account was created but still needs email
    /// confirmation, so the caller can explain what is blocked in the
    /// meantime.</summary>
    public bool NeedsVerification { get; private set; }

    private void OnToggleMode(object sender, MouseButtonEventArgs e)
    {
        if (_busy) return;
        _registering = !_registering;
        ApplyMode();
    }

    private void ApplyMode()
    {
        HeadingText.Text = _registering ? "Create your account" : "Sign in";
        SubText.Text = _registering
            ? "Only needed to share clips. Recording works without one."
            : "Signing in restores clips you have already uploaded.";

        EmailRow.Visibility    = _registering ? Visibility.Visible : Visibility.Collapsed;
        PassHint.Visibility    = _registering ? Visibility.Visible : Visibility.Collapsed;

        GoButton.Content        = _registering ? "CREATE ACCOUNT" : "SIGN IN";
        SwitchPrompt.Text       = _registering ? "Already have an account?" : "Need an account?";
        SwitchLink.Text         = _registering ? "Sign in" : "Create one";

        ForgotLink.Visibility  = _registering
            ? Visibility.Collapsed : Visibility.Visible;
        // Hides the previous mode's message so an old error does not linger after switching.
        StatusText.Visibility  = Visibility.Collapsed;
    }

    private void OnForgotPassword(object sender, MouseButtonEventArgs e)
    {
        // An empty or whitespace setting falls back to the built-in default server. TrimEnd below
        // avoids a double slash, so "x/" becomes "x/forgot".
        var baseUrl = string.IsNullOrWhiteSpace(App.Settings.ShareServerUrl)
            ? "https://clips.example" : App.Settings.ShareServerUrl;
        try
        {
            // UseShellExecute lets the shell open the URL in the default browser rather than
            // treating it as a program to run.
            System.Diagnostics.Process.Start(
                new System.Diagnostics.ProcessStartInfo($"{baseUrl.TrimEnd('/')}/forgot")
                { UseShellExecute = true });
            Status("Opened the reset page in your browser.");
        }
        catch (Exception ex)
        {
            Fail("Could not open the browser: " + ex.Message);
        }
    }

    private async void OnGo(object sender, RoutedEventArgs e)
    {
        if (_busy) return;

        var username = UserBox.Text.Trim();
        // Username and email are trimmed but the password is taken as typed, so leading or
        // trailing spaces count toward its eight characters.
        var password = PassBox.Password;
        var email = EmailBox.Text.Trim();

        if (string.IsNullOrWhiteSpace(username))
        {
            Fail("Pick a username.");
            UserBox.Focus();
            return;
        }
        if (_registering && (email.Length < 5 || !email.Contains('@') || !email.Contains('.')))
        {
            Fail("That does not look like an email address.");
            EmailBox.Focus();
            return;
        }
        if (password.Length < 8)
        {
            Fail("Passwords need at least 8 characters.");
            PassBox.Focus();
            return;
        }

        SetBusy(true);
        Status(_registering ? "Creating your account..." : "Signing in...");
        try
        {
            var baseUrl = string.IsNullOrWhiteSpace(App.Settings.ShareServerUrl)
                ? "https://clips.example" : App.Settings.ShareServerUrl;
            using var client = new AccountClient(baseUrl);

            // Both paths end the same way, with an API key we keep.
            var result = _registering
                ? await client.RegisterAsync(username, password, email)
                : await client.LoginAsync(username, password);

            // The server address is saved only after the call succeeds, so a failed attempt leaves
            // the settings untouched, even when the default was used.
            App.Settings.ShareServerUrl = baseUrl;

            App.Settings.ShareApiKey = result.ApiKey;
            App.Settings.ShareUsername = result.Username;
            App.Settings.Save();
            Succeeded = true;

            // The message box blocks before Close, so the user reads it while this window is still
            // open. A server-supplied message replaces the built-in text.
            NeedsVerification = !result.EmailVerified;
            if (NeedsVerification)
                MessageBox.Show(
                    result.Message ?? "Account created. Check your email for the confirmation link, then you can share clips.",
                    "Almost there",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);

            DialogResult = true;
            Close();
        }
        catch (Exception ex)
        {
            Fail(ex.Message);
            // The form is unlocked only on failure; on success the window closes while still
            // marked busy.
            SetBusy(false);
        }
    }

    private void SetBusy(bool busy)
    {
        _busy = busy;
        GoButton.IsEnabled = !busy;
        UserBox.IsEnabled = !busy;
        EmailBox.IsEnabled = !busy;
        PassBox.IsEnabled = !busy;
        // A null cursor drops the local override so the normal inherited cursor returns.
        Cursor = busy ? Cursors.Wait : null;
    }

    private void Fail(string message) => Status(message, false);

    // ok: true success, false danger, null muted
    private void Status(string message, bool? ok = null)
    {
        StatusText.Text = message;
        StatusText.Visibility = Visibility.Visible;
        // The brush is looked up by resource key, and FindResource throws if that key is not
        // defined.
        StatusText.Foreground = (System.Windows.Media.Brush)FindResource(
            ok == true ? "Success" : ok == false ? "Danger" : "Muted");
    }
}
