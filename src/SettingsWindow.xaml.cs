using System.Globalization;
using System.Windows;

namespace Telsavia.App;

/// <summary>Edits App.Settings and saves them; hotkeys are re-registered by the caller afterwards.</summary>
public partial class SettingsWindow : Window
{
    public SettingsWindow()
    {
        InitializeComponent();
        var s = App.Settings;
        ClipDirectoryBox.Text = s.ClipDirectory;
        ClipSecondsBox.Text = s.ClipSeconds.ToString();
        BufferSecondsBox.Text = s.BufferSeconds.ToString();
        MinFreeSpaceBox.Text = s.MinFreeSpaceGb.ToString(CultureInfo.CurrentCulture);
        RetentionBox.Text = s.RetentionDays.ToString();
        ClipHotkeyBox.Text = s.ClipHotkey;
        ScreenshotHotkeyBox.Text = s.ScreenshotHotkey;
        ReplayHotkeyBox.Text = s.ReplayHotkey;
        MarkerHotkeyBox.Text = s.MarkerHotkey;
        ShareServerBox.Text = s.ShareServerUrl;
        IngestBox.Text = s.StreamIngestUrl;
        WatchBox.Text = s.StreamWatchUrl;
        ManifestBox.Text = s.UpdateManifestUrl;
        RecordOnlyInGamesBox.IsChecked = s.RecordOnlyInGames;
        NotifyBox.IsChecked = s.ShowNotificationOnClip;
        SoundBox.IsChecked = s.PlaySoundOnClip;
        CopyLinkBox.IsChecked = s.CopyLinkAfterUpload;
        DiscordBox.IsChecked = s.DiscordPresence;
        StartWithWindowsBox.IsChecked = s.StartWithWindows;
        AutoUpdateBox.IsChecked = s.AutoCheckUpdates;
    }

    private void OnSave(object sender, RoutedEventArgs e)
    {
        if (!int.TryParse(ClipSecondsBox.Text, out var clipSeconds) || clipSeconds < 1
            || !int.TryParse(BufferSecondsBox.Text, out var bufferSeconds) || bufferSeconds < clipSeconds
            || !double.TryParse(MinFreeSpaceBox.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out var minFree) || minFree < 0
            || !int.TryParse(RetentionBox.Text, out var retention) || retention < 0)
        {
            ErrorText.Text = "Clip length, buffer, free space and days must be numbers, and the buffer at least as long as a clip.";
            ErrorText.Visibility = Visibility.Visible;
            return;
        }
        var s = App.Settings;
        var startWithWindows = StartWithWindowsBox.IsChecked == true;
        if (startWithWindows != s.StartWithWindows)
        {
            try { StartupRegistration.Apply(startWithWindows); }
            catch (Exception ex)
            {
                ErrorText.Text = "Could not change the Windows startup entry: " + ex.Message;
                ErrorText.Visibility = Visibility.Visible;
                return;
            }
        }
        s.ClipDirectory = ClipDirectoryBox.Text.Trim();
        s.ClipSeconds = clipSeconds;
        s.BufferSeconds = bufferSeconds;
        s.MinFreeSpaceGb = minFree;
        s.RetentionDays = retention;
        s.ClipHotkey = ClipHotkeyBox.Text.Trim();
        s.ScreenshotHotkey = ScreenshotHotkeyBox.Text.Trim();
        s.ReplayHotkey = ReplayHotkeyBox.Text.Trim();
        s.MarkerHotkey = MarkerHotkeyBox.Text.Trim();
        s.ShareServerUrl = ShareServerBox.Text.Trim();
        s.StreamIngestUrl = IngestBox.Text.Trim();
        s.StreamWatchUrl = WatchBox.Text.Trim();
        s.UpdateManifestUrl = ManifestBox.Text.Trim();
        s.RecordOnlyInGames = RecordOnlyInGamesBox.IsChecked == true;
        s.ShowNotificationOnClip = NotifyBox.IsChecked == true;
        s.PlaySoundOnClip = SoundBox.IsChecked == true;
        s.CopyLinkAfterUpload = CopyLinkBox.IsChecked == true;
        s.DiscordPresence = DiscordBox.IsChecked == true;
        s.StartWithWindows = startWithWindows;
        s.AutoCheckUpdates = AutoUpdateBox.IsChecked == true;
        s.Save();
        DialogResult = true;
    }

    private void OnCheckUpdates(object sender, RoutedEventArgs e) => _ = ((App)Application.Current).CheckForUpdatesAsync(userInitiated: true);
}
