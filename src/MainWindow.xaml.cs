using System.Collections.ObjectModel;
using System.Windows;
using Telsavia.App.Studio;
using Telsavia.Core.Clips;
using Telsavia.Core.Update;
using Telsavia.Core.Upload;

namespace Telsavia.App;

/// <summary>The library ("Recording mode"): clip cards filtered by game, with their actions.</summary>
public partial class MainWindow : Window
{
    private readonly ObservableCollection<ClipViewModel> _cards = new();
    private List<ClipInfo> _clips = new();
    private string _game = "";

    private static App CurrentApp => (App)Application.Current;

    public MainWindow()
    {
        InitializeComponent();
        ClipList.ItemsSource = _cards;
        CurrentApp.UpdateAvailabilityChanged += OnUpdateAvailability;
        Closed += (_, _) => CurrentApp.UpdateAvailabilityChanged -= OnUpdateAvailability;
        OnUpdateAvailability(CurrentApp.PendingUpdate);
        ShowAccount();
        // The UI preview hands in sample clips through ShowPreview; nothing is scanned there.
        if (!App.PreviewMode) Loaded += async (_, _) => await ReloadAsync();
    }

    public void ShowPreview(List<ClipInfo> clips)
    {
        _clips = clips;
        Rebuild();
    }

    /// <summary>Scans the library again, after the account's uploads are merged in when signed in.</summary>
    private async Task ReloadAsync()
    {
        StatusText.Text = "Loading clips...";
        if (!string.IsNullOrWhiteSpace(App.Settings.ShareApiKey))
        {
            try
            {
                using var client = new ShareClient(App.Settings.ShareServerUrl, App.Settings.ShareApiKey);
                await App.Library.RestoreUploadsAsync(client);
            }
            catch (Exception ex) { CurrentApp.WriteLog($"Could not list your uploads: {ex.Message}"); }
        }
        _clips = await Task.Run(App.Library.Scan);
        Rebuild();
        StatusText.Text = $"{_clips.Count} clip(s) in {App.Settings.ClipDirectory}";
    }

    public async void AddClip(string path)
    {
        var clip = await Task.Run(() => App.Library.FromFile(path));
        _clips.RemoveAll(c => c.Path == clip.Path);
        _clips.Insert(0, clip);
        Rebuild();
    }

    private void Rebuild()
    {
        var chips = new List<GameChip> { new("", "All", _clips.Count) { IsSelected = _game == "" } };
        chips.AddRange(_clips.GroupBy(c => c.Game).OrderByDescending(g => g.Count())
            .Select(g => new GameChip(g.Key, g.Key, g.Count()) { IsSelected = g.Key == _game }));
        GameChips.ItemsSource = chips;
        _cards.Clear();
        foreach (var clip in _clips.Where(c => _game == "" || c.Game == _game)) _cards.Add(new ClipViewModel(clip));
    }

    private void OnGameChip(object sender, RoutedEventArgs e)
    {
        _game = ((GameChip)((FrameworkElement)sender).DataContext).Game;
        Rebuild();
    }

    private static ClipViewModel Card(object sender) => (ClipViewModel)((FrameworkElement)sender).DataContext;

    private void OnPlay(object sender, RoutedEventArgs e)
    {
        var clip = Card(sender).Clip;
        var playlist = _clips.Where(c => c.Game == clip.Game && !c.IsRemoteOnly).OrderBy(c => c.Created);
        var player = new PlayerWindow(clip, playlist) { Owner = this };
        player.Closed += async (_, _) => { if (player.LibraryChanged) await ReloadAsync(); };
        player.Show();
    }

    private async void OnTrim(object sender, RoutedEventArgs e)
    {
        if (new TrimWindow(Card(sender).Clip) { Owner = this }.ShowDialog() == true) await ReloadAsync();
    }

    private async void OnShare(object sender, RoutedEventArgs e)
    {
        var card = Card(sender);
        await App.ShareClipAsync(card.Clip, message => Dispatcher.Invoke(() => StatusText.Text = message));
        card.Refresh();
    }

    private void OnCopyLink(object sender, RoutedEventArgs e)
    {
        var url = Card(sender).Clip.ShareUrl;
        if (string.IsNullOrWhiteSpace(url)) return;
        App.CopyToClipboard(url);
        StatusText.Text = "Link copied: " + url;
    }

    private async void OnDownload(object sender, RoutedEventArgs e)
    {
        var card = Card(sender);
        StatusText.Text = $"Downloading {card.Clip.FileName}...";
        try
        {
            using var client = new ShareClient(App.Settings.ShareServerUrl, App.Settings.ShareApiKey);
            await App.Library.DownloadAsync(card.Clip, client);
            card.Refresh();
            StatusText.Text = $"Downloaded to {card.Clip.Path}";
        }
        catch (Exception ex) { StatusText.Text = "Download failed: " + ex.Message; }
    }

    private async void OnDelete(object sender, RoutedEventArgs e)
    {
        var card = Card(sender);
        if (MessageBox.Show($"Delete {card.Clip.FileName}?", "LensCap", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        if (!App.Library.Delete(card.Clip))
        {
            MessageBox.Show("The clip could not be deleted. It may still be open in another player.", "LensCap", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        await App.Library.SaveIndexAsync();
        _clips.Remove(card.Clip);
        Rebuild();
    }

    private void OnStudio(object sender, RoutedEventArgs e)
    {
        var chosen = _cards.Where(c => c.IsSelected && !c.Clip.IsRemoteOnly).Select(c => c.Clip).ToList();
        if (chosen.Count == 0)
        {
            StatusText.Text = "Tick the clips to open in the Studio first.";
            return;
        }
        new StudioWindow(chosen) { Owner = this }.Show();
    }

    private void OnStreaming(object sender, RoutedEventArgs e)
    {
        CurrentApp.ShowStreaming();
        Close();
    }

    private async void OnAccount(object sender, RoutedEventArgs e)
    {
        Window window = string.IsNullOrWhiteSpace(App.Settings.ShareApiKey) ? new AccountWindow() : new AccountDetailsWindow();
        window.Owner = this;
        window.ShowDialog();
        ShowAccount();
        // Signing in brings the account's uploads into the library.
        await ReloadAsync();
    }

    private void ShowAccount() => AccountButton.Content = string.IsNullOrWhiteSpace(App.Settings.ShareApiKey) ? "Sign in" : App.Settings.ShareUsername ?? "Account";

    private void OnSettings(object sender, RoutedEventArgs e)
    {
        new SettingsWindow { Owner = this }.ShowDialog();
        CurrentApp.RefreshHotkeys();
    }

    private void OnUpdate(object sender, RoutedEventArgs e) => CurrentApp.ShowUpdatePrompt();

    private void OnUpdateAvailability(UpdateInfo? update)
    {
        UpdateButton.Visibility = update is null ? Visibility.Collapsed : Visibility.Visible;
        if (update is not null) UpdateButton.Content = $"Update to {update.Version}";
    }
}
