using System.Windows;
using Telsavia.Core.Upload;

namespace Telsavia.App;

/// <summary>Who is signed in, what the account may share, and signing out.</summary>
public partial class AccountDetailsWindow : Window
{
    public AccountDetailsWindow()
    {
        InitializeComponent();
        NameText.Text = App.Settings.ShareUsername ?? "Signed in";
        ServerText.Text = $"Signed in to {App.Settings.ShareServerUrl}";
        Loaded += async (_, _) => await ShowLimitsAsync();
    }

    private async Task ShowLimitsAsync()
    {
        try
        {
            using var client = new ShareClient(App.Settings.ShareServerUrl, App.Settings.ShareApiKey);
            var account = await client.GetAccountAsync();
            LimitsText.Text = account is null ? "The server no longer knows this sign-in. Sign out and sign in again." : account.Limits.Summary;
        }
        catch (Exception ex) { LimitsText.Text = "Could not reach the server: " + ex.Message; }
    }

    private async void OnSignOut(object sender, RoutedEventArgs e)
    {
        App.Settings.ShareApiKey = null;
        App.Settings.ShareUsername = null;
        App.Settings.Save();
        // The next account on this machine must not see this one's cloud clips.
        await App.Library.ForgetRemoteOnlyAsync();
        Close();
    }
}
