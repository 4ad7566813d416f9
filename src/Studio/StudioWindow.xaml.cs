using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Telsavia.Core.Clips;
using Telsavia.Core.Editing;

namespace Telsavia.App.Studio;

/// <summary>
/// The Studio: a media bin, the monitor (StudioPreview) and the timeline on one project, a panel
/// for the selected item's values, undo, and export to mp4.
/// </summary>
public partial class StudioWindow : Window
{
    private readonly EditProject _project = EditProject.CreateDefault();
    private readonly ProxyCache _proxies = new();
    private readonly FrameCache _frames;
    private readonly TimelineControl _timeline = new();
    private readonly StudioPreview _preview = new();
    private readonly ObservableCollection<BinEntry> _bin = new();
    private readonly Stack<string> _undo = new(), _redo = new();
    private string? _pendingUndo;
    private bool _loadingPanel, _panelCheckpointed;
    private Point _binDown;
    private CancellationTokenSource? _export;

    public StudioWindow(List<ClipInfo> clips)
    {
        InitializeComponent();
        _frames = new FrameCache(_proxies);
        foreach (var clip in clips) _bin.Add(BinEntry.ForFile(clip.Path));
        Bin.ItemsSource = _bin;

        _timeline.Project = _preview.Project = _project;
        _timeline.Proxies = _preview.Proxies = _proxies;
        _timeline.Frames = _preview.Frames = _frames;
        PreviewHost.Child = _preview;
        TimelineHost.Content = _timeline;

        _timeline.Scrubbed += t => _preview.Show(t);
        _timeline.SelectionChanged += item =>
        {
            _preview.Selected = item;
            _preview.InvalidateVisual();
            LoadPanel(item);
        };
        _preview.Picked += item => _timeline.Select(item);
        _timeline.Changed += () => _preview.InvalidateVisual();
        _preview.Edited += () => { _timeline.InvalidateVisual(); LoadPanel(_preview.Selected); };
        // A drag on the timeline is one undo step from its start to its commit; a drag on the
        // monitor has no commit, so its start is the step.
        _timeline.EditStarted += () => _pendingUndo = Snapshot();
        _timeline.EditCommitted += () =>
        {
            if (_pendingUndo is not null && _pendingUndo != Snapshot()) PushUndo(_pendingUndo);
            _pendingUndo = null;
        };
        _preview.EditStarted += Checkpoint;
        _timeline.MediaDropped += async (path, at, lane) => await AddMediaAsync(path, at, lane is null ? 0 : _project.Tracks.IndexOf(lane));
        _timeline.ContextRequested += ShowContextMenu;
        _timeline.ViewChanged += UpdateScroll;
        // Proxies report from background threads; the views redraw on the UI thread.
        _proxies.Updated += _ => Dispatcher.InvokeAsync(() => { _timeline.InvalidateVisual(); _preview.InvalidateVisual(); });

        Drop += OnFilesDropped;
        PreviewKeyDown += OnKeyDown;
        Closed += (_, _) => _export?.Cancel();
        Loaded += (_, _) => UpdateScroll();
    }

    // --- Members the UI preview drives ---

    public EditProject ProjectForPreview => _project;

    public async Task AddForPreviewAsync(string path, double at, int track = 0) => await AddMediaAsync(path, at, track, undoable: false);

    /// <summary>True once the source's proxy is done, whether it succeeded or failed.</summary>
    public bool ProxyReady(string source) => _proxies.Get(source) is { Ready: true } or { Error: not null };

    public void SelectFirstWhere(Func<EditItem, bool> predicate) => _timeline.Select(_project.AllItems.FirstOrDefault(predicate));

    public void ShowPreviewAt(double seconds)
    {
        _timeline.Playhead = seconds;
        _preview.Show(seconds);
    }

    // --- Media ---

    private async Task AddMediaAsync(string path, double at, int track, bool undoable = true)
    {
        if (undoable) Checkpoint();
        try
        {
            await _project.AddMediaAsync(path, at, track);
            _proxies.Get(path);
            if (_bin.All(b => !string.Equals(b.Path, path, StringComparison.OrdinalIgnoreCase))) _bin.Add(BinEntry.ForFile(path));
            StatusText.Text = "";
        }
        catch (Exception ex) { StatusText.Text = $"Could not add {Path.GetFileName(path)}: {ex.Message}"; }
        _timeline.Relayout();
        _preview.InvalidateVisual();
        UpdateScroll();
    }

    private void OnImport(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog { Multiselect = true, Filter = "Media|*.mp4;*.mkv;*.mov;*.webm;*.mp3;*.wav;*.m4a;*.aac;*.ogg;*.flac;*.png;*.jpg;*.jpeg|All files|*.*" };
        if (dialog.ShowDialog(this) != true) return;
        foreach (var file in dialog.FileNames) AddToBin(file);
    }

    private void AddToBin(string path)
    {
        if (_bin.Any(b => string.Equals(b.Path, path, StringComparison.OrdinalIgnoreCase))) return;
        _bin.Add(BinEntry.ForFile(path));
        _proxies.Get(path);
    }

    /// <summary>Files dropped anywhere but the timeline land in the bin.</summary>
    private void OnFilesDropped(object sender, DragEventArgs e)
    {
        if (e.Handled || e.Data.GetData(DataFormats.FileDrop) is not string[] files) return;
        foreach (var file in files) AddToBin(file);
    }

    private void OnBinMouseDown(object sender, MouseButtonEventArgs e) => _binDown = e.GetPosition(Bin);

    private void OnBinMouseMove(object sender, MouseEventArgs e)
    {
        if (e.LeftButton != MouseButtonState.Pressed || Bin.SelectedItem is not BinEntry entry) return;
        var moved = e.GetPosition(Bin) - _binDown;
        if (Math.Abs(moved.X) < SystemParameters.MinimumHorizontalDragDistance && Math.Abs(moved.Y) < SystemParameters.MinimumVerticalDragDistance) return;
        DragDrop.DoDragDrop(Bin, new DataObject(TimelineControl.MediaFormat, entry.Path), DragDropEffects.Copy);
    }

    // --- Undo ---

    private string Snapshot() => JsonSerializer.Serialize(_project.Tracks);

    private void PushUndo(string snapshot)
    {
        _undo.Push(snapshot);
        _redo.Clear();
    }

    private void Checkpoint() => PushUndo(Snapshot());

    private void Restore(Stack<string> from, Stack<string> to)
    {
        if (from.Count == 0) return;
        to.Push(Snapshot());
        _project.Tracks = JsonSerializer.Deserialize<List<EditTrack>>(from.Pop())!;
        _timeline.Select(null);
        _timeline.Relayout();
        _preview.InvalidateVisual();
    }

    private void OnUndo(object sender, RoutedEventArgs e) => Restore(_undo, _redo);
    private void OnRedo(object sender, RoutedEventArgs e) => Restore(_redo, _undo);

    private void OnKeyDown(object sender, KeyEventArgs e)
    {
        if (e.OriginalSource is TextBox) return;
        if (Keyboard.Modifiers == ModifierKeys.Control && e.Key == Key.Z) Restore(_undo, _redo);
        else if (Keyboard.Modifiers == ModifierKeys.Control && e.Key == Key.Y) Restore(_redo, _undo);
        else if (e.Key == Key.Delete && _timeline.Selected is { } item) Delete(item);
        else return;
        e.Handled = true;
    }

    // --- Context menu ---

    private IEnumerable<EditItem> Group(EditItem item)
        => item.LinkId is null ? new[] { item } : _project.AllItems.Where(i => i.LinkId == item.LinkId).ToList();

    private void ShowContextMenu(EditItem? item, EditTrack? lane)
    {
        var menu = new ContextMenu();
        void Add(string header, bool enabled, Action action)
        {
            var entry = new MenuItem { Header = header, IsEnabled = enabled };
            entry.Click += (_, _) => action();
            menu.Items.Add(entry);
        }
        Add("Delete", item is not null, () => Delete(item!));
        Add("Split at playhead", item is not null && item.Covers(_timeline.Playhead) && item.Start < _timeline.Playhead, () => Split(item!, _timeline.Playhead));
        Add("Add text here", lane?.Kind == TrackKind.Video, () => AddText(lane!));
        menu.PlacementTarget = _timeline;
        menu.IsOpen = true;
    }

    private void Delete(EditItem item)
    {
        Checkpoint();
        foreach (var part in Group(item)) _project.TrackOf(part)?.Items.Remove(part);
        _timeline.Select(null);
        Redraw();
    }

    /// <summary>Cuts the item and its linked partners in two at a timeline time.</summary>
    private void Split(EditItem item, double at)
    {
        Checkpoint();
        var link = item.LinkId is null ? null : Guid.NewGuid().ToString("N");
        foreach (var left in Group(item).Where(i => i.Covers(at) && i.Start < at).ToList())
        {
            var right = left.Clone();
            right.Start = at;
            right.Duration = left.End - at;
            right.In = left.SourceTimeAt(at);
            right.FadeIn = 0;
            right.LinkId = link;
            left.Duration = at - left.Start;
            left.FadeOut = 0;
            _project.TrackOf(left)!.Items.Add(right);
        }
        Redraw();
    }

    private void AddText(EditTrack lane)
    {
        Checkpoint();
        var text = new EditItem { Kind = ItemKind.Text, Text = "Your text", Start = _timeline.Playhead, Duration = 5, Y = 0.85 };
        lane.Items.Add(text);
        _timeline.Select(text);
        Redraw();
    }

    private void Redraw()
    {
        _timeline.Relayout();
        _preview.InvalidateVisual();
        UpdateScroll();
    }

    // --- View ---

    private void OnZoom(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_timeline is not null) _timeline.PixelsPerSecond = e.NewValue;
    }

    private void OnTimelineScroll(object sender, System.Windows.Controls.Primitives.ScrollEventArgs e) => _timeline.Offset = e.NewValue;

    private void UpdateScroll()
    {
        TimelineScroll.ViewportSize = _timeline.ViewSeconds;
        TimelineScroll.Maximum = Math.Max(0, _project.Duration + 10 - _timeline.ViewSeconds);
        TimelineScroll.Value = _timeline.Offset;
        if (Math.Abs(ZoomSlider.Value - _timeline.PixelsPerSecond) > 0.01) ZoomSlider.Value = _timeline.PixelsPerSecond;
    }

    // --- Panel ---

    private void LoadPanel(EditItem? item)
    {
        _loadingPanel = true;
        _panelCheckpointed = false;
        Panel.IsEnabled = item is not null;
        if (item is not null)
        {
            CaptionBox.Text = item.Text;
            ColorBox.Text = item.Color;
            BackgroundBox.Text = item.Background;
            BoldBox.IsChecked = item.Bold;
            OpacitySlider.Value = item.Opacity;
            FadeInBox.Text = item.FadeIn.ToString("0.##", CultureInfo.CurrentCulture);
            FadeOutBox.Text = item.FadeOut.ToString("0.##", CultureInfo.CurrentCulture);
            VolumeSlider.Value = item.Volume;
            SpeedBox.Text = item.Speed.ToString("0.##", CultureInfo.CurrentCulture);
            FillBox.IsChecked = item.Fill;
            FocusXSlider.Value = item.FocusX;
            FocusYSlider.Value = item.FocusY;
            ZoomItemSlider.Value = item.Zoom;
        }
        _loadingPanel = false;
    }

    private static double Number(TextBox box, double fallback, double min)
        => double.TryParse(box.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out var value) && value >= min ? value : fallback;

    /// <summary>Writes the panel into the selected item; the first change per selection is an undo step.</summary>
    private void OnPanelChanged(object sender, RoutedEventArgs e)
    {
        if (_loadingPanel || _timeline?.Selected is not { } item) return;
        if (!_panelCheckpointed) Checkpoint();
        _panelCheckpointed = true;
        item.Text = CaptionBox.Text;
        item.Color = ColorBox.Text.Trim();
        item.Background = BackgroundBox.Text.Trim();
        item.Bold = BoldBox.IsChecked == true;
        item.Opacity = OpacitySlider.Value;
        item.FadeIn = Number(FadeInBox, item.FadeIn, 0);
        item.FadeOut = Number(FadeOutBox, item.FadeOut, 0);
        // A video item's sound is its linked items on the audio lanes: a moved slider sets them all.
        if (Math.Abs(VolumeSlider.Value - item.Volume) > 0.0001)
            foreach (var part in _project.TrackOf(item)?.Kind == TrackKind.Video ? Group(item) : new[] { item }) part.Volume = VolumeSlider.Value;
        item.Fill = FillBox.IsChecked == true;
        item.FocusX = FocusXSlider.Value;
        item.FocusY = FocusYSlider.Value;
        item.Zoom = ZoomItemSlider.Value;
        double speed = Number(SpeedBox, item.Speed, 0.1);
        if (Math.Abs(speed - item.Speed) > 0.0001)
            // A new speed keeps the same stretch of the source, so the block grows or shrinks.
            foreach (var part in Group(item).Where(i => i.Kind == ItemKind.Video))
            {
                part.Duration = (part.Out - part.In) / speed;
                part.Speed = speed;
            }
        Redraw();
    }

    // --- Export ---

    private async void OnExport(object sender, RoutedEventArgs e)
    {
        if (_export is not null)
        {
            _export.Cancel();
            return;
        }
        if (_project.Duration <= 0)
        {
            StatusText.Text = "Put something on the timeline first.";
            return;
        }
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Filter = "MP4 video|*.mp4",
            FileName = $"Studio {DateTime.Now:yyyy-MM-dd HH-mm-ss}.mp4",
            InitialDirectory = Path.Combine(App.Settings.ClipDirectory, "Studio"),
        };
        Directory.CreateDirectory(dialog.InitialDirectory);
        if (dialog.ShowDialog(this) != true) return;

        var texts = new Dictionary<EditItem, string>();
        _export = new CancellationTokenSource();
        ExportButton.Content = "CANCEL";
        ExportProgress.Value = 0;
        ExportProgress.Visibility = Visibility.Visible;
        StatusText.Text = "Exporting...";
        try
        {
            // Captions are drawn by the same code as the monitor, at the export's size.
            foreach (var item in _project.Tracks.Where(t => t.Kind == TrackKind.Video && !t.Muted).SelectMany(t => t.Items).Where(i => i.Kind == ItemKind.Text))
            {
                texts[item] = Path.Combine(Path.GetTempPath(), $"lenscap-text-{Guid.NewGuid():N}.png");
                StudioPreview.RenderTextPng(item, _project.Width, _project.Height, texts[item]);
            }
            await StudioExport.ExportAsync(_project, dialog.FileName, texts, new Progress<double>(p => ExportProgress.Value = p), _export.Token);
            StatusText.Text = $"Exported to {dialog.FileName}";
            ((App)Application.Current).WriteLog($"Studio export: {dialog.FileName}");
        }
        catch (OperationCanceledException) { StatusText.Text = "Export cancelled."; }
        catch (Exception ex) { StatusText.Text = "Export failed: " + ex.Message; }
        finally
        {
            foreach (var png in texts.Values) try { File.Delete(png); } catch (IOException) { }
            _export = null;
            ExportButton.Content = "EXPORT";
            ExportProgress.Visibility = Visibility.Collapsed;
        }
    }
}
