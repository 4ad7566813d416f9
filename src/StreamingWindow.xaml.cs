using System.IO;
using System.Windows;

namespace Telsavia.App;

/// <summary>Streaming mode: go live to the ingest URL, and replay the last seconds of the buffer.</summary>
public partial class StreamingWindow : Window
{
    private const int ReplaySeconds = 15;
    private string? _replayFile;

    private static App CurrentApp => (App)Application.Current;

    public StreamingWindow()
    {
        InitializeComponent();
        IngestBox.Text = App.Settings.StreamIngestUrl;
        WatchBox.Text = App.Settings.StreamWatchUrl;
        App.Service.StreamFailed += OnStreamFailed;
        Closed += (_, _) =>
        {
            App.Service.StreamFailed -= OnStreamFailed;
            Replay.Close();
            DeleteReplay();
        };
        ShowState();
    }

    /// <summary>The public watch link while live, else null.</summary>
    public string? LiveLink => App.Service.Streaming && !string.IsNullOrWhiteSpace(App.Settings.StreamWatchUrl) ? App.Settings.StreamWatchUrl : null;

    private void ShowState()
    {
        bool live = App.Service.Streaming;
        StateText.Text = live ? "● LIVE" : "Offline";
        LiveButton.Content = live ? "STOP" : "GO LIVE";
        IngestBox.IsEnabled = WatchBox.IsEnabled = !live;
    }

    private async void OnGoLive(object sender, RoutedEventArgs e)
    {
        if (App.Service.Streaming)
        {
            await App.Service.StopStreamingAsync();
            StatusText.Text = "Stream stopped.";
            ShowState();
            return;
        }
        App.Settings.StreamIngestUrl = IngestBox.Text.Trim();
        App.Settings.StreamWatchUrl = WatchBox.Text.Trim();
        App.Settings.Save();
        if (string.IsNullOrWhiteSpace(App.Settings.StreamIngestUrl))
        {
            StatusText.Text = "Enter the ingest URL your streaming service gave you.";
            return;
        }
        try
        {
            App.Service.StartStreaming(App.Settings.StreamIngestUrl);
            StatusText.Text = LiveLink is { } link ? $"Live. Viewers watch at {link}" : "Live.";
        }
        catch (Exception ex)
        {
            CurrentApp.Notify("Could not go live", ex.Message);
            StatusText.Text = "Could not go live: " + ex.Message;
        }
        ShowState();
    }

    private void OnStreamFailed(string reason) => Dispatcher.Invoke(() =>
    {
        CurrentApp.Notify("Stream stopped", string.IsNullOrWhiteSpace(reason) ? "The stream ended unexpectedly." : reason);
        StatusText.Text = "The stream ended: " + reason;
        ShowState();
    });

    private async void OnReplay(object sender, RoutedEventArgs e) => await PlayReplayAsync();

    /// <summary>Plays the last seconds of the replay buffer in the window (the replay hotkey).</summary>
    public async Task PlayReplayAsync()
    {
        StatusText.Text = "Fetching the replay...";
        try
        {
            var replay = await App.Service.SaveReplayAsync(ReplaySeconds);
            if (replay is null)
            {
                StatusText.Text = "Nothing in the replay buffer yet.";
                return;
            }
            Replay.Close();
            DeleteReplay();
            _replayFile = replay.Path;
            ReplayHint.Visibility = Visibility.Collapsed;
            Replay.Source = new Uri(replay.Path);
            Replay.Play();
            StatusText.Text = $"Replaying the last {replay.Duration.TotalSeconds:F0}s.";
        }
        catch (Exception ex) { StatusText.Text = "Replay failed: " + ex.Message; }
    }

    private void DeleteReplay()
    {
        if (_replayFile is null) return;
        try { File.Delete(_replayFile); } catch (IOException) { }
        _replayFile = null;
    }

    private void OnRecordingMode(object sender, RoutedEventArgs e)
    {
        CurrentApp.ShowLibrary();
        Close();
    }
}
