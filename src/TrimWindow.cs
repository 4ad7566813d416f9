/*
 * Loads one clip into the player and keeps a selection (_start to _end) and a playhead, all in
 * seconds, drawn on a timeline canvas and summed up in two labels. Nothing responds until
 * OnMediaOpened has a duration, sets _ready and starts the 60 ms polling timer. Buttons, keys and
 * timeline drags all go through Seek, SetIn and SetOut, which clamp the values and then redraw.
 * Saving releases the player, hands the range to ClipTrimmer.TrimAsync for a new file beside the
 * original, and can delete the original; the caller reads SavedPath, OriginalDeleted and
 * DialogResult.
 */
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Telsavia.Core.Clips;

namespace Telsavia.App;

/// <summary>Trim a recording without leaving the app. Quick, and good for clipping a crash
/// out before posting the rest.</summary>
public partial class TrimWindow : Window
{
    /// <summary>
    /// Step for the nudge buttons and plain arrow keys; Shift with an arrow moves 1 second instead.
    /// </summary>
    private const double NudgeSeconds = 5;

    private readonly ClipInfo _clip;
    private readonly DispatcherTimer _ticker;

    private double _duration;
    private double _start;
    private double _end;
    private double _playhead;
    /// <summary>
    /// Stays false until the media reports a duration, and most handlers return early until then.
    /// </summary>
    private bool _ready;
    private bool _playing;
    private bool _draggingPlayhead;
    private bool _previewingSelection;

    /// <summary>True when the original was deleted after saving (the user chose so).</summary>
    public bool OriginalDeleted { get; private set; }

    /// <summary>The path of the new file, which lands in the same folder as the one it came from.</summary>
    public string? SavedPath { get; private set; }

    public TrimWindow(ClipInfo clip)
    {
        InitializeComponent();
        _clip = clip;
        Title = $"Trim — {clip.FileName}";

        _ticker = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(60) };
        _ticker.Tick += (_, _) => OnTick();

        Player.Source = new Uri(clip.Path);
        // Play followed at once by Pause gets the media loading while leaving it paused;
        // OnMediaOpened does the rest of the setup.
        Player.Play();
        Player.Pause();

        // The preview (tunnelling) event reaches the window before the focused control, so the
        // shortcuts work wherever focus is.
        PreviewKeyDown += OnWindowKeyDown;
    }

    private void OnMediaOpened(object sender, RoutedEventArgs e)
    {
        // Without a known duration nothing is set and _ready stays false, so the window does
        // nothing.
        if (!Player.NaturalDuration.HasTimeSpan) return;
        _duration = Player.NaturalDuration.TimeSpan.TotalSeconds;
        _end = _duration;
        // The default selection is the last 10 seconds: a 300 s clip gives 290 to 300, and a 6 s
        // clip gives 0 to 6.
        _start = Math.Max(0, _duration - 10);
        _playhead = _start;
        Player.Position = TimeSpan.FromSeconds(_playhead);

        _ready = true;
        RedrawTimeline();
        UpdateLabels();
        _ticker.Start();
    }

    private void OnMediaEnded(object sender, RoutedEventArgs e) => Pause();

    private void OnTick()
    {
        if (!_ready || !_playing) return;
        // The playhead follows the player only while playing; when paused it holds whatever Seek
        // last set.
        _playhead = Player.Position.TotalSeconds;

        // Preview should stop at the end of the selection, not the end of the file.
        if (_previewingSelection && _playhead >= _end)
        {
            // Pause clears _previewingSelection. The playhead is then put back on _end, because
            // polling every 60 ms can pass it by up to one tick.
            Pause();
            _playhead = _end;
            Player.Position = TimeSpan.FromSeconds(_playhead);
        }

        RedrawPlayhead();
        UpdateLabels();
    }

    private void OnTogglePlay(object sender, RoutedEventArgs e)
    {
        if (!_ready) return;
        // Plain play runs from the current position and does not stop at _end.
        if (_playing) Pause(); else Play(previewSelection: false);
    }

    private void OnPreviewSelection(object sender, RoutedEventArgs e)
    {
        if (!_ready) return;
        // The preview always restarts from the selection start, wherever the playhead was.
        Seek(_start);
        Play(previewSelection: true);
    }

    private void Play(bool previewSelection)
    {
        _previewingSelection = previewSelection;
        Player.Play();
        _playing = true;
        PlayButton.Content = "❚❚";
    }

    private void Pause()
    {
        Player.Pause();
        _playing = false;
        _previewingSelection = false;
        PlayButton.Content = "▶";
    }

    private void Seek(double seconds)
    {
        // Out-of-range targets are pinned to the file: nudging back 5 s from 3 s lands on 0.
        _playhead = Math.Clamp(seconds, 0, _duration);
        Player.Position = TimeSpan.FromSeconds(_playhead);
        RedrawPlayhead();
        UpdateLabels();
    }

    private void OnNudgeBack(object sender, RoutedEventArgs e) => Seek(_playhead - NudgeSeconds);
    private void OnNudgeForward(object sender, RoutedEventArgs e) => Seek(_playhead + NudgeSeconds);

    private void OnWindowKeyDown(object sender, KeyEventArgs e)
    {
        if (!_ready) return;

        // Space, I, O and the arrows, wherever focus happens to be. Banging these over and
        // over to find a cut point is the whole job, so it should not need the mouse.
        switch (e.Key)
        {
            case Key.Space: OnTogglePlay(sender, e); break;
            case Key.I: SetIn(); break;
            case Key.O: SetOut(); break;
            // The check is for Shift alone, so Ctrl+Shift+Left still moves 5 seconds.
            case Key.Left: Seek(_playhead - (Keyboard.Modifiers == ModifierKeys.Shift ? 1 : NudgeSeconds)); break;
            case Key.Right: Seek(_playhead + (Keyboard.Modifiers == ModifierKeys.Shift ? 1 : NudgeSeconds)); break;
            case Key.Home: Seek(0); break;
            case Key.End: Seek(_duration); break;
            // Other keys return before Handled is set, so they keep their usual behaviour.
            default: return;
        }
        // Marking the key handled keeps a focused button from also acting on Space.
        e.Handled = true;
    }

    private void OnSetIn(object sender, RoutedEventArgs e) => SetIn();
    private void OnSetOut(object sender, RoutedEventArgs e) => SetOut();

    private void SetIn()
    {
        // Keeps the start at least 0.5 s before the end: with _end at 20 and the playhead at 19.8,
        // the start becomes 19.5.
        _start = Math.Max(0, Math.Min(_playhead, _end - 0.5));
        RedrawTimeline();
        UpdateLabels();
    }

    private void SetOut()
    {
        // Mirrors SetIn: with _start at 10 and the playhead at 9, the end becomes 10.5, capped at
        // the duration.
        _end = Math.Min(_duration, Math.Max(_playhead, _start + 0.5));
        RedrawTimeline();
        UpdateLabels();
    }

    private void OnQuickRange(object sender, RoutedEventArgs e)
    {
        if (!_ready || sender is not Button button) return;
        // Buttons whose Tag is not a number are ignored.
        if (!double.TryParse(button.Tag?.ToString(), out double seconds)) return;

        // A Tag of 0 means the whole recording, anything else is the tail of it.
        if (seconds <= 0)
        {
            _start = 0;
            _end = _duration;
        }
        else
        {
            _end = _duration;
            // A range longer than the clip starts at 0: a Tag of 30 on a 20 s clip selects all of
            // it.
            _start = Math.Max(0, _duration - seconds);
        }

        Seek(_start);
        // Seek only moves the playhead marker, so the selection band needs its own redraw.
        RedrawTimeline();
        UpdateLabels();
    }

    private void OnTimelineResized(object sender, SizeChangedEventArgs e) => RedrawTimeline();

    private void OnTimelineClick(object sender, MouseButtonEventArgs e)
    {
        if (!_ready) return;
        _draggingPlayhead = true;
        // Capturing the mouse keeps move and release events coming while the pointer drags outside
        // the timeline.
        Timeline.CaptureMouse();
        SeekToMouse(e.GetPosition(Timeline).X);
    }

    private void OnTimelineMove(object sender, MouseEventArgs e)
    {
        if (!_draggingPlayhead) return;
        SeekToMouse(e.GetPosition(Timeline).X);
    }

    private void OnTimelineRelease(object sender, MouseButtonEventArgs e)
    {
        _draggingPlayhead = false;
        Timeline.ReleaseMouseCapture();
    }

    private void SeekToMouse(double x)
    {
        if (Timeline.ActualWidth <= 0) return;
        // Maps the pointer to time: x = 150 on a 600 px timeline of a 200 s clip seeks to 50 s.
        Seek(Math.Clamp(x / Timeline.ActualWidth, 0, 1) * _duration);
    }

    private void RedrawTimeline()
    {
        // Skips drawing before layout has a width, and avoids dividing by a zero duration.
        if (!_ready || Timeline.ActualWidth <= 0 || _duration <= 0) return;

        double width = Timeline.ActualWidth;
        double left = (_start / _duration) * width;
        double right = (_end / _duration) * width;

        // The band stays at least 1 px wide, even for a very short selection.
        SelectionBand.Width = Math.Max(1, right - left);
        Canvas.SetLeft(SelectionBand, left);
        Canvas.SetLeft(SelectionEdgeStart, left);
        // The end marker sits 2 px inside the band's right edge but never left of the start: with
        // left 100 and right 101 it is drawn at 100.
        Canvas.SetLeft(SelectionEdgeEnd, Math.Max(left, right - 2));

        RedrawPlayhead();
    }

    private void RedrawPlayhead()
    {
        if (!_ready || Timeline.ActualWidth <= 0 || _duration <= 0) return;
        Canvas.SetLeft(Playhead, (_playhead / _duration) * Timeline.ActualWidth);
    }

    private void UpdateLabels()
    {
        TimeText.Text = $"{Format(_playhead)} / {Format(_duration)}";

        // Trimming only ever removes bytes, so scale the original by how much of it is left
        // rather than guessing at the new encoder's output.
        double keep = _end - _start;
        // With 400 MB, 300 s and 30 s kept, the estimate is 40 MB; the 0.1 floor avoids dividing
        // by zero.
        double keptMb = (_clip.SizeBytes / 1024.0 / 1024.0) * (keep / Math.Max(0.1, _duration));
        SelectionText.Text = $"Keeping {Format(_start)} to {Format(_end)}  •  {keep:F1}s  •  about {keptMb:F0}MB " +
                             $"(from {_clip.SizeDisplay})";
    }

    private static string Format(double seconds)
    {
        var span = TimeSpan.FromSeconds(Math.Max(0, seconds));
        // Uses tenths of a second and adds hours only past an hour, so 75.25 s shows as 1:15.2.
        return seconds >= 3600 ? span.ToString(@"h\:mm\:ss\.f") : span.ToString(@"m\:ss\.f");
    }

    // --- Save ---

    private async void OnSave(object sender, RoutedEventArgs e)
    {
        if (!_ready)
            return;

        // Trimming the whole thing only reproduces it, unless the original is deleted afterwards.
        bool wholeFile = _start <= 0.05 && _end >= _duration - 0.05;
        if (wholeFile && DeleteOriginal.IsChecked != true)
        {
            MessageBox.Show("Nothing is trimmed off, so this would just duplicate the clip. Mark a start and end first.",
                            "LensCap", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        string output = BuildOutputPath();

        IsEnabled = false;
        // The window is disabled so nothing can change the range or start a second save while the
        // trim runs.
        Cursor = Cursors.Wait;

        _ticker.Stop();
        Player.Stop();
        Player.Source = null; // release the file so it can be deleted

        try
        {
            // Uses Precise mode only when its box is ticked and Fast mode otherwise.
            var mode = PreciseMode.IsChecked == true ? TrimMode.Precise : TrimMode.Fast;
            await ClipTrimmer.TrimAsync(_clip.Path, TimeSpan.FromSeconds(_start), TimeSpan.FromSeconds(_end), output, mode);
            // Set only after the trim finishes; if it throws, SavedPath stays null.
            SavedPath = output;

            if (DeleteOriginal.IsChecked == true)
            {
                await Task.Delay(300); // let the file handle release
                OriginalDeleted = App.Library.Delete(_clip);
                // A failed delete only warns; the window still closes with a true result, because
                // the trimmed file exists.
                if (!OriginalDeleted)
                {
                    MessageBox.Show("The trimmed clip was saved, but the original could not be deleted. " +
                                    "It may still be open in another player.",
                                    "LensCap", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }

            DialogResult = true;
            Close();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Could not save", MessageBoxButton.OK, MessageBoxImage.Warning);
            // After a failure the window accepts input again, so the user can change settings and
            // retry.
            IsEnabled = true;
            Cursor = null;
        }
    }

    /// <summary>Beside the original, with a "(trimmed)" suffix and a number when that name is taken.</summary>
    private string BuildOutputPath()
    {
        // The clip path is assumed to include a folder, which the null-forgiving operator relies
        // on.
        string folder = Path.GetDirectoryName(_clip.Path)!;
        string name = Path.GetFileNameWithoutExtension(_clip.Path);

        // Re-trimming a trim should not keep stacking suffixes.
        if (name.EndsWith(" (trimmed)", StringComparison.OrdinalIgnoreCase))
            name = name[..^" (trimmed)".Length];

        string candidate = Path.Combine(folder, $"{name} (trimmed).mp4");
        // Counts up from 2 until a free name turns up, e.g. "Match (trimmed 2).mp4"; the output
        // always gets .mp4, whatever the source extension.
        for (int i = 2; File.Exists(candidate); i++)
            candidate = Path.Combine(folder, $"{name} (trimmed {i}).mp4");

        return candidate;
    }

    private void OnCancel(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    protected override void OnClosed(EventArgs e)
    {
        _ticker.Stop();
        Player.Stop();
        // Clearing Source releases the player's hold on the file however the window closes.
        Player.Source = null;
        base.OnClosed(e);
    }
}
