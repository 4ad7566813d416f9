using System.Diagnostics;
using System.Windows;
using Telsavia.Core.Update;

namespace Telsavia.App;

/// <summary>Offers a newer release: install it now, skip this version, or later.</summary>
public partial class UpdateWindow : Window
{
    private readonly UpdateInfo _update;

    public UpdateWindow(UpdateInfo update)
    {
        InitializeComponent();
        _update = update;
        HeadingText.Text = $"LensCap {update.Version} is available";
        SizeText.Text = $"You have {UpdateChecker.CurrentVersion}. The download is {update.SizeDisplay}.";
        NotesBox.Text = string.IsNullOrWhiteSpace(update.Notes) ? "No release notes." : update.Notes;
    }

    private async void OnInstall(object sender, RoutedEventArgs e)
    {
        InstallButton.IsEnabled = SkipButton.IsEnabled = LaterButton.IsEnabled = false;
        Progress.Visibility = Visibility.Visible;
        StatusText.Text = "Downloading...";
        try
        {
            using var checker = new UpdateChecker(App.Settings.UpdateManifestUrl);
            var installer = await checker.DownloadAsync(_update, new Progress<double>(p => Progress.Value = p));
            StatusText.Text = "Starting the installer...";
            Process.Start(new ProcessStartInfo(installer) { UseShellExecute = true });
            Close();
            ((App)Application.Current).QuitForUpdate();
        }
        catch (Exception ex)
        {
            StatusText.Text = "The update could not be installed: " + ex.Message;
            InstallButton.IsEnabled = SkipButton.IsEnabled = LaterButton.IsEnabled = true;
        }
    }

    private void OnSkip(object sender, RoutedEventArgs e)
    {
        App.Settings.SkippedUpdateVersion = _update.Version.ToString();
        App.Settings.Save();
        Close();
    }

    private void OnLater(object sender, RoutedEventArgs e) => Close();
}
