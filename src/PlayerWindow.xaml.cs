/*
 * Plays a list of clips inside a WPF window, showing videos through the Player element and
 * screenshots through StillView, with previous and next stepping through the list. Load resets the
 * state for each clip. OnMediaOpened then marks the clip ready and starts a 200 ms ticker that
 * mirrors playback into the scrub slider, and seeking and the play toggle ignore input until that
 * flag is set. In fullscreen an idle timer hides the controls while the video plays, and mouse
 * movement or pausing brings them back. Trimming and sharing set LibraryChanged so the caller can
 * reload, and closing saves the settings that hold the chosen volume.
 */
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Telsavia.Core.Clips;

namespace Telsavia.App;

public partial class PlayerWindow
{
    private const double SkipSeconds = 5;

    private readonly List<ClipInfo> _playlist;
    private int _index;
    /// <summary>
    /// Polls the media position five times a second, because MediaElement raises no event when the
    /// position changes.
    /// </summary>
    private readonly DispatcherTimer _ticker = new() { Interval = TimeSpan.FromMilliseconds(200) };
    /// <summary>
    /// Runs once per countdown: HideChromeIfIdle stops it and ShowChrome restarts it.
    /// </summary>
    private readonly DispatcherTimer _idleTimer = new() { Interval = TimeSpan.FromSeconds(2.5) };
    /// <summary>
    /// _ready is set only after the media opens with a known duration. Until then, seeking, the
    /// play toggle and position sync do nothing.
    /// </summary>
    private bool _ready;
    private bool _playing;
    /// <summary>
    /// True while the slider thumb is being dragged, so the ticker does not pull the thumb back to
    /// the playing position.
    /// </summary>
    private bool _scrubbing;
    private bool _fullscreen;
    /// <summary>
    /// Length of the open video in seconds, used as the upper bound for every seek.
    /// </summary>
    private double _duration;
    /// <summary>
    /// Level to restore on unmute. It starts at full volume.
    /// </summary>
    private double _volumeBeforeMute = 1;
    /// <summary>
    /// The window's state, style and resize mode are saved when fullscreen starts and put back when
    /// it ends.
    /// </summary>
    private WindowState _restoreState;
    private WindowStyle _restoreStyle;
    private ResizeMode _restoreResize;

    // True when the clip was trimmed or deleted inside this window, so the
    // library behind it should reload rather than keep showing stale entries.
    public bool LibraryChanged { get; private set; }

    // The currently displayed clip — playback can step through a playlist.
    private ClipInfo Current => _playlist[_index];

    // Opens the player for a game's clip list. It plays the recording itself
    // inside the window instead of handing it to the Windows default app.
    public PlayerWindow(ClipInfo clip, IEnumerable<ClipInfo>? playlist = null)
    {
        InitializeComponent();
        // The list is copied, so removing a deleted clip later leaves the caller's collection
        // untouched. With no playlist, the clip plays on its own.
        _playlist = playlist?.ToList() ?? [clip];
        // FindIndex returns -1 when no entry has the clip's path, and Math.Max turns that into 0,
        // so the first entry plays instead.
        _index = Math.Max(0, _playlist.FindIndex(c => c.Path == clip.Path));

        _ticker.Tick += (_, _) => SyncPosition();

        // Fullscreen is a theatre mode: bare picture, chrome reveals on movement.
        _idleTimer.Tick += (_, _) => HideChromeIfIdle();

        Volume.Value = Math.Clamp(App.Settings.PlayerVolume, 0f, 1f);
        Player.Volume = Volume.Value;

        PreviewKeyDown += OnKeyDown;
        MouseMove += (_, _) => ShowChrome();
        Loaded += (_, _) => Load(_playlist[_index]);
    }

    private void Load(ClipInfo clip)
    {
        // Cleared first so that seek and play input meant for the previous clip is ignored until
        // OnMediaOpened reports the new one.
        _ready = false;
        _duration = 0;
        Title = clip.FileName + " — LensCap";
        TitleText.Text = clip.Game + "  •  " + clip.FileName;
        StatusText.Text = $"{clip.SizeDisplay} • {clip.Created:ddd d MMM, HH:mm}";
        ErrorText.Visibility = Visibility.Collapsed;
        // Example: with three clips at index 2, Previous is enabled and Next is disabled.
        PrevButton.IsEnabled = _index > 0;
        NextButton.IsEnabled = _index < _playlist.Count - 1;
        CopyLinkButton.Visibility = string.IsNullOrWhiteSpace(clip.ShareUrl)
            ? Visibility.Collapsed
            : Visibility.Visible;

        // Screenshots take the still path and never start the ticker, so _ready stays false for
        // them.
        if (clip.IsImage)
        {
            ShowStill(clip);
            return;
        }

        // Video chrome — a still has nothing to trim or scrub.
        StillView.Visibility = Visibility.Collapsed;
        StillView.Source = null;
        TrimButton.Visibility = Visibility.Visible;
        Player.Visibility = Visibility.Visible;
        ScrubRow.Visibility = Visibility.Visible;
        PlayButton.Visibility = Visibility.Visible;
        PausedOverlay.Visibility = Visibility.Collapsed;
        // Assigning Source starts opening the file, and _ready stays false until OnMediaOpened
        // runs.
        Player.Source = new Uri(clip.Path);
        Play();
    }

    private void ShowStill(ClipInfo clip)
    {
        // Stopping and clearing the player releases any video that was open for the previous clip.
        _ticker.Stop();
        Player.Stop();
        Player.Source = null;
        Player.Visibility = Visibility.Collapsed;
        ScrubRow.Visibility = Visibility.Collapsed;
        PlayButton.Visibility = Visibility.Collapsed;
        PausedOverlay.Visibility = Visibility.Collapsed;
        TrimButton.Visibility = Visibility.Collapsed;
        try
        {
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            // OnLoad decodes the whole image during EndInit, so the screenshot file is not kept
            // open.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.UriSource = new Uri(clip.Path);
            bitmap.EndInit();
            bitmap.Freeze();
            StillView.Source = bitmap;
            StillView.Visibility = Visibility.Visible;
            ErrorText.Visibility = Visibility.Collapsed;
        }
        catch (Exception ex)
        {
            // Any failure, such as a missing or unreadable file, is shown in ErrorText instead of
            // being thrown.
            StillView.Visibility = Visibility.Collapsed;
            ErrorText.Text = $"Could not open this screenshot. {ex.Message}";
            ErrorText.Visibility = Visibility.Visible;
        }
    }

    private void OnMediaOpened(object sender, RoutedEventArgs e)
    {
        // Without a known duration the clip never becomes ready, so the slider, the seek keys and
        // the play toggle stay inert.
        if (!Player.NaturalDuration.HasTimeSpan)
            return;
        _duration = Player.NaturalDuration.TimeSpan.TotalSeconds;
        Scrub.Maximum = _duration;
        DurationText.Text = Format(_duration);
        _ready = true;
        _ticker.Start();
    }

    private void OnMediaFailed(object sender, ExceptionRoutedEventArgs e)
    {
        // Resets the controls to a stopped look and hides the paused overlay, since there is
        // nothing to resume. A null exception falls back to a generic message.
        _ticker.Stop();
        _playing = false;
        PlayButton.Content = "▶";
        PausedOverlay.Visibility = Visibility.Collapsed;
        ErrorText.Text = "This clip could not be played.\n\n"
            + (e.ErrorException?.Message ?? "The file may be corrupt or still being written.");
        ErrorText.Visibility = Visibility.Visible;
    }

    // Play through, stepping on to the next clip in the list when there is one.
    private void OnMediaEnded(object sender, RoutedEventArgs e)
    {
        if (_index < _playlist.Count - 1)
        {
            _index++;
            Load(_playlist[_index]);
            return;
        }
        // At the last clip, playback stops and rewinds to the start, and SyncPosition moves the
        // slider back to zero.
        Pause();
        Player.Position = TimeSpan.Zero;
        SyncPosition();
    }

    private void Play()
    {
        Player.Play();
        _playing = true;
        PlayButton.Content = "❚❚";
        PausedOverlay.Visibility = Visibility.Collapsed;
        // The hide countdown starts only in fullscreen, so the controls stay visible in a normal
        // window.
        if (_fullscreen)
            _idleTimer.Start();
    }

    private void Pause()
    {
        Player.Pause();
        _playing = false;
        PlayButton.Content = "▶";
        // The paused overlay appears only for a clip that has opened, so a failed or still-loading
        // clip shows no overlay.
        PausedOverlay.Visibility = _ready ? Visibility.Visible : Visibility.Collapsed;
        // Pausing always brings the controls back, even in fullscreen.
        ShowChrome();
    }

    private void OnTogglePlay(object sender, RoutedEventArgs e)
    {
        if (!_ready)
            return;
        if (_playing)
            Pause();
        else
            Play();
    }

    // Clicking the picture pauses/plays; double-click toggles fullscreen,
    // the way every video player behaves.
    private void OnSurfaceClick(object sender, MouseButtonEventArgs e)
    {
        // The first press of a double-click arrives with ClickCount 1 and toggles play, and the
        // second press, with ClickCount 2, toggles fullscreen.
        if (e.ClickCount == 2)
            OnToggleFullscreen(sender, e);
        else
            OnTogglePlay(sender, e);
    }

    private void OnBack(object sender, RoutedEventArgs e) => Seek(Player.Position.TotalSeconds - SkipSeconds);
    private void OnForward(object sender, RoutedEventArgs e) => Seek(Player.Position.TotalSeconds + SkipSeconds);

    private void Seek(double seconds)
    {
        if (!_ready)
            return;
        // Clamps to the clip. At 3 s, Back asks for -2 s and lands on 0, and a forward skip past
        // the end lands on _duration.
        Player.Position = TimeSpan.FromSeconds(Math.Clamp(seconds, 0, _duration));
        // Updates the slider and the counter at once instead of waiting for the next tick.
        SyncPosition();
    }

    // Moves the slider and counter with playback, but not while dragging.
    private void SyncPosition()
    {
        if (!_ready || _scrubbing)
            return;
        var now = Player.Position.TotalSeconds;
        Scrub.Value = now;
        PositionText.Text = Format(now);
    }

    private void OnScrubStart(object sender, System.Windows.Controls.Primitives.DragStartedEventArgs e) => _scrubbing = true;

    private void OnScrubEnd(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
    {
        _scrubbing = false;
        // The slider's final value becomes the playback position. It cannot exceed the duration,
        // because the slider's maximum was set to it.
        if (_ready)
            Player.Position = TimeSpan.FromSeconds(Scrub.Value);
    }

    private void OnScrubChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // While dragging, the counter previews the slider value, and _scrubbing keeps the ticker
        // from overwriting it.
        if (_scrubbing)
            PositionText.Text = Format(Scrub.Value);
    }

    private void OnPrevious(object sender, RoutedEventArgs e)
    {
        // The guard keeps the index inside the list even if the handler runs at the first entry.
        if (_index <= 0)
            return;
        _index--;
        Load(_playlist[_index]);
    }

    private void OnNext(object sender, RoutedEventArgs e)
    {
        if (_index >= _playlist.Count - 1)
            return;
        _index++;
        Load(_playlist[_index]);
    }

    // Volume drives the element directly and is remembered, so each open of
    // the player starts at the level you last chose.
    private void OnVolumeChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        Player.Volume = Volume.Value;
        // Chooses the icon by level: 0.001 or less counts as muted, below 0.5 is low and anything
        // else is high, so 0.3 shows 🔉.
        MuteIcon.Text = Volume.Value <= 0.001 ? "🔇"
            : Volume.Value < 0.5 ? "🔉" : "🔊";
        // Stored on every change, and OnClosed saves the settings.
        App.Settings.PlayerVolume = (float)Volume.Value;
    }

    private void OnToggleMute(object sender, MouseButtonEventArgs e) => ToggleMute();

    private void ToggleMute()
    {
        // Muting remembers the current level. Unmuting restores it, or full volume if the
        // remembered level was itself near zero.
        if (Volume.Value > 0.001)
        {
            _volumeBeforeMute = Volume.Value;
            Volume.Value = 0;
        }
        else
        {
            Volume.Value = _volumeBeforeMute > 0.001 ? _volumeBeforeMute : 1;
        }
    }

    private void OnToggleFullscreen(object sender, RoutedEventArgs e) => SetFullscreen(!_fullscreen);

    private void SetFullscreen(bool on)
    {
        // A call that asks for the current state does nothing, so the saved restore values are not
        // overwritten while already fullscreen.
        if (on == _fullscreen)
            return;
        _fullscreen = on;
        if (on)
        {
            _restoreState = WindowState;
            _restoreStyle = WindowStyle;
            _restoreResize = ResizeMode;
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            // Passing through Normal makes the borderless window maximise again, so it covers the
            // whole screen even if it was already maximised.
            WindowState = WindowState.Normal;
            WindowState = WindowState.Maximized;
            // Topmost keeps the fullscreen window above other windows.
            Topmost = true;
            if (_playing)
                _idleTimer.Start();
        }
        else
        {
            Topmost = false;
            WindowStyle = _restoreStyle;
            ResizeMode = _restoreResize;
            WindowState = _restoreState;
            _idleTimer.Stop();
            ShowChrome();
        }
        FullscreenButton.Content = on ? "⛶" : "⛶";
    }

    // Any movement brings the chrome back; it fades again after a pause.
    private void ShowChrome()
    {
        Controls.Visibility = Visibility.Visible;
        TitleOverlay.Visibility = Visibility.Visible;
        Cursor = Cursors.Arrow;
        // Stopping and starting restarts the countdown, so the controls hide 2.5 s after the last
        // movement, not after the first.
        if (_fullscreen && _playing)
        {
            _idleTimer.Stop();
            _idleTimer.Start();
        }
    }

    private void HideChromeIfIdle()
    {
        // Stopping first makes each countdown fire only once. The state is checked again because
        // playback may have paused or fullscreen may have ended in the meantime.
        _idleTimer.Stop();
        if (!_fullscreen || !_playing)
            return;
        Controls.Visibility = Visibility.Collapsed;
        TitleOverlay.Visibility = Visibility.Collapsed;
        Cursor = Cursors.None;
    }

    private void OnTrim(object sender, RoutedEventArgs e)
    {
        if (Current.IsImage)
            return;
        // The playing state is captured before Pause clears it, so playback can resume after the
        // dialog.
        var resumePlaying = _playing;
        Pause();
        // Leaving fullscreen first keeps the dialog from opening beneath a topmost window.
        SetFullscreen(false);
        // The position is read before Source is cleared, because clearing it discards the
        // position.
        var position = Player.Position;
        Player.Source = null; // release the file so it can be rewritten
        var trim = new TrimWindow(Current) { Owner = this };
        if (trim.ShowDialog() == true)
        {
            LibraryChanged = true;
            // When the original file is gone, its entry is removed and a neighbour loads. With
            // three clips at index 2, the list drops to two entries and the index becomes 1.
            if (trim.OriginalDeleted)
            {
                _playlist.RemoveAt(_index);
                if (_playlist.Count == 0)
                {
                    // With nothing left to play the window closes, and OnClosed still releases the
                    // player.
                    Close();
                    return;
                }
                _index = Math.Min(_index, _playlist.Count - 1);
                Load(_playlist[_index]);
                return;
            }
        }
        // When the dialog is cancelled or keeps the original, the same path is reopened and the
        // earlier position and play state are restored.
        Player.Source = new Uri(Current.Path);
        Player.Position = position;
        if (resumePlaying)
            Play();
        else
            Pause();
    }

    private async void OnShare(object sender, RoutedEventArgs e)
    {
        StatusText.Text = "Preparing to share...";
        // Progress messages may arrive off the UI thread, so Dispatcher.Invoke runs them on the UI
        // thread before they touch StatusText.
        var share = await App.ShareClipAsync(
            Current,
            message => Dispatcher.Invoke(() => StatusText.Text = message));
        // A non-null result marks the library as changed and shows the copy-link button.
        if (share is not null)
        {
            LibraryChanged = true;
            CopyLinkButton.Visibility = Visibility.Visible;
        }
    }

    private void OnCopyLink(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(Current.ShareUrl))
            return;
        App.CopyToClipboard(Current.ShareUrl);
        StatusText.Text = "Link copied: " + Current.ShareUrl;
    }

    private void OnReveal(object sender, RoutedEventArgs e)
    {
        try
        {
            // Explorer's /select switch opens the folder with the file highlighted, and the path
            // is quoted so that spaces in it survive.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe",
                $"/select,\"{Current.Path}\"") { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            StatusText.Text = "Could not open Explorer: " + ex.Message;
        }
    }

    // Standard player shortcuts: space play/pause, arrows seek and volume,
    // F fullscreen, M mute, Esc leaves fullscreen or exits.
    private void OnKeyDown(object sender, KeyEventArgs e)
    {
        // Hooked to PreviewKeyDown, so these keys are handled before focused controls such as the
        // sliders receive them. Unmatched keys return early without setting e.Handled, so they
        // pass through.
        switch (e.Key)
        {
            case Key.Space or Key.K:
                OnTogglePlay(sender, e);
                break;
            case Key.Left or Key.J:
                Seek(Player.Position.TotalSeconds - SkipSeconds);
                break;
            case Key.Right or Key.L:
                Seek(Player.Position.TotalSeconds + SkipSeconds);
                break;
            case Key.Home:
                Seek(0);
                break;
            case Key.End:
                Seek(_duration);
                break;
            case Key.Up:
                // Up and Down move the Volume slider in steps of 0.05, clamped to the range 0 to
                // 1, instead of setting the player directly.
                Volume.Value = Math.Min(1, Volume.Value + 0.05);
                break;
            case Key.Down:
                Volume.Value = Math.Max(0, Volume.Value - 0.05);
                break;
            case Key.M:
                ToggleMute();
                break;
            case Key.F or Key.F11:
                SetFullscreen(!_fullscreen);
                break;
            case Key.Escape:
                if (_fullscreen)
                    SetFullscreen(false);
                else
                    Close();
                break;
            // Comma and period step one second back or forward.
            case Key.OemComma:
                Seek(Player.Position.TotalSeconds - 1);
                break;
            case Key.OemPeriod:
                Seek(Player.Position.TotalSeconds + 1);
                break;
            default:
                return;
        }
        e.Handled = true;
    }

    private static string Format(double seconds)
    {
        // Negative input shows as 0:00, and hours appear only from one hour on: 75 s gives 1:15
        // and 3725 s gives 1:02:05.
        var span = TimeSpan.FromSeconds(Math.Max(0, seconds));
        return span.TotalHours >= 1 ? span.ToString(@"h\:mm\:ss") : span.ToString(@"m\:ss");
    }

    protected override void OnClosed(EventArgs e)
    {
        // Both timers are stopped so that no tick runs against a closed window.
        _ticker.Stop();
        _idleTimer.Stop();

        // Stop before releasing so the file handle is gone if the window is
        // reopened immediately, e.g. right after a trim writes a new file.
        Player.Stop();
        Player.Source = null;
        // Saving here persists the volume that OnVolumeChanged stored.
        App.Settings.Save();
        base.OnClosed(e);
    }
}
