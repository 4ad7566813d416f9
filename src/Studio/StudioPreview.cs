/*
 * Draws the single frame of an EditProject that falls under Time, and lets the user move and
 * resize the selected item on it with the mouse. OnRender letterboxes the control, fits a frame
 * rectangle to the project's aspect, and draws each visible video-track item bottom to top with
 * its fades, zoom and crop, then outlines the selection. Item positions are fractions of the
 * frame: X and Y place the centre, Scale sizes the box, and FontSize sets a caption's type
 * relative to frame height. A press hit-tests the topmost item, raises Picked when it differs from
 * Selected, then Begin snapshots Selected's values; moves edit Selected and raise Edited, and
 * release ends the drag. Caption layout lives in static methods, so RenderTextPng draws with the
 * same code as the canvas.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Telsavia.Core.Editing;

namespace Telsavia.App.Studio;

/// <summary>
/// Composites the timeline on the canvas — one frame now, any time while scrubbing. Not video playback: only
/// the frame under the playhead is ever drawn, so layers, zooms, fades and selection handles all mean
/// the same thing here as in the export.
/// </summary>
sealed class StudioPreview : FrameworkElement
{
    /// <summary>
    /// None means hover mode; Begin sets Move or Resize, and button-up returns to None.
    /// </summary>
    enum Drag { None, Move, Resize }

    /// <summary>
    /// Frozen in the static constructor, so these shared instances cannot be changed once the type
    /// is set up.
    /// </summary>
    static readonly Brush Letterbox = new SolidColorBrush(Color.FromRgb(7, 5, 13));
    static readonly Pen SelectionPen = new(new SolidColorBrush(Color.FromRgb(34, 230, 230)), 1.5);
    static readonly Brush HandleBrush = new SolidColorBrush(Color.FromRgb(34, 230, 230));
    static readonly Brush PendingBrush = new SolidColorBrush(Color.FromArgb(204, 27, 18, 48));
    static readonly Typeface Ui = new("Segoe UI");

    Drag _drag;
    /// <summary>
    /// Snapshot taken in Begin; move and resize offsets are measured from it, so repeated mouse
    /// moves do not compound.
    /// </summary>
    Point _dragFrom;
    double _fromX, _fromY, _fromScale;

    public EditProject? Project { get; set; }
    public FrameCache? Frames { get; set; }
    public ProxyCache? Proxies { get; set; }
    public double Time { get; private set; }
    public EditItem? Selected { get; set; }

    public event Action? EditStarted;
    public event Action? Edited;
    public event Action<EditItem>? Picked;

    static StudioPreview()
    {
        foreach (Freezable f in new Freezable[] { SelectionPen, HandleBrush, PendingBrush, Letterbox }) f.Freeze();
    }

    public StudioPreview()
    {
        ClipToBounds = true;
        Focusable = false;
    }

    /// <summary>
    /// Only records the time and invalidates; drawing happens when WPF next calls OnRender.
    /// </summary>
    public void Show(double time)
    {
        Time = time;
        InvalidateVisual();
    }

    /// <summary>
    /// E.g. a 1000x500 control with a 1920x1080 project gives w=1000, h=562.5, too tall, so h=500,
    /// w≈888.9, centred at x≈55.6. Math.Max keeps a zero project height from dividing by zero.
    /// </summary>
    Rect FrameRect()
    {
        if (Project is null || ActualWidth <= 0 || ActualHeight <= 0) return Rect.Empty;
        double aspect = (double)Project.Width / Math.Max(1, Project.Height);
        double w = ActualWidth, h = w / aspect;
        if (h > ActualHeight) { h = ActualHeight; w = h * aspect; }
        return new Rect((ActualWidth - w) / 2, (ActualHeight - h) / 2, w, h);
    }

    /// <summary>
    /// Tracks are reversed so the last listed track draws first and the first track ends up on top;
    /// within a track, later starts draw over earlier ones.
    /// </summary>
    IEnumerable<EditItem> Layers()
    {
        if (Project is null) yield break;
        foreach (var track in Project.Tracks.Where(t => t.Kind == TrackKind.Video && !t.Muted).Reverse())
            foreach (var item in track.Items.Where(i => i.Covers(Time)).OrderBy(i => i.Start)) yield return item;
    }

    protected override void OnRender(DrawingContext dc)
    {
        dc.DrawRectangle(Letterbox, null, new Rect(0, 0, ActualWidth, ActualHeight));
        Rect frame = FrameRect();
        if (frame.IsEmpty) return;

        dc.DrawRectangle(Brushes.Black, null, frame);
        // The clip cuts items that extend past the frame; the selection is drawn after Pop so its
        // outline is not clipped.
        dc.PushClip(new RectangleGeometry(frame));
        foreach (var item in Layers()) DrawItem(dc, item, frame);
        dc.Pop();

        // Muted or non-covering selections are skipped, matching the hit test used for the handle.
        if (Selected is { } sel && sel.Covers(Time) && Layers().Contains(sel) && Bounds(sel, frame) is { } b)
        {
            dc.DrawRectangle(null, SelectionPen, b);
            // The handle is 10x10 centred on the bottom-right corner; the mouse code grabs it
            // within a larger 18x18 square.
            dc.DrawRectangle(HandleBrush, null, new Rect(b.Right - 5, b.Bottom - 5, 10, 10));
        }
    }

    /// <summary>Fades applied on top of the item's own opacity, at this moment.</summary>
    double OpacityAt(EditItem item)
    {
        // E.g. Opacity 0.8, FadeIn 1 and x=0.25 give 0.2; with Duration 5, FadeOut 1 and x=4.5,
        // the remaining 0.5 halves it. Fades of 0.01 or less are ignored, and overlapping fades
        // multiply.
        double o = item.Opacity, x = Time - item.Start;
        if (item.FadeIn > 0.01 && x < item.FadeIn) o *= Math.Max(0, x / item.FadeIn);
        if (item.FadeOut > 0.01 && item.Duration - x < item.FadeOut) o *= Math.Max(0, (item.Duration - x) / item.FadeOut);
        return o;
    }

    void DrawPicture(DrawingContext dc, ImageSource bmp, EditItem item, Rect frame)
    {
        if (Layout(item, frame) is not (var target, var drawn)) return;
        dc.PushClip(new RectangleGeometry(target));
        dc.DrawImage(bmp, drawn);
        dc.Pop();
    }

    void DrawItem(DrawingContext dc, EditItem item, Rect frame)
    {
        // Near-transparent items are skipped; opacity is pushed only when needed, and the Pop
        // below uses the same test.
        double opacity = OpacityAt(item);
        if (opacity <= 0.001) return;
        if (opacity < 0.999) dc.PushOpacity(opacity);

        switch (item.Kind)
        {
            case ItemKind.Video when item.Source is { } clip:
                // Without a cached frame, a placeholder shows proxy progress or the proxy's error.
                if (Frames?.Frame(clip, item.SourceTimeAt(Time)) is { } bmp && Bounds(item, frame) is not null)
                    DrawPicture(dc, bmp, item, frame);
                else if (Bounds(item, frame) is { } box)
                {
                    // No proxy frame yet — say so plainly.
                    dc.DrawRectangle(PendingBrush, null, box);
                    var proxy = Proxies?.Get(clip);
                    // Progress is a fraction, so 0.42 shows as "42%"; with no proxy cache it reads
                    // 0%.
                    string note = proxy?.Error is null ? $"Preparing preview {(proxy?.Progress ?? 0) * 100:F0}%" : "Could not read this clip";
                    DrawCentred(dc, note, box, 13, Brushes.White);
                }
                break;
            // An image whose still is not cached draws nothing.
            case ItemKind.Image when item.Source is not null && Frames?.Still(item.Source) is { } still:
                DrawPicture(dc, still, item, frame);
                break;
            case ItemKind.Text:
                DrawText(dc, item, frame, VisualTreeHelper.GetDpi(this).PixelsPerDip);
                break;
        }

        if (opacity < 0.999) dc.Pop();
    }

    /// <summary>Where the item sits on screen right now: where it is and how big it is.</summary>
    public Rect? Bounds(EditItem item, Rect frame) => item.Kind == ItemKind.Text
        ? TextBounds(item, frame, VisualTreeHelper.GetDpi(this).PixelsPerDip)
        : Layout(item, frame) is (var target, _) ? target : null;

    /// <returns>The shape being cut, and the picture being cut to it.</returns>
    (Rect Target, Rect Drawn)? Layout(EditItem item, Rect frame)
    {
        // Aspect comes from the proxy's info or the still's pixel size, falling back to 16:9 or
        // square; captions and other kinds get 0 and yield null.
        double aspect = item.Kind switch
        {
            ItemKind.Video when Proxies?.Get(item.Source) is { Info: { } i } && i.Width > 0 && i.Height > 0 => (double)i.Width / i.Height,
            ItemKind.Image when item.Source is not null && Frames?.Still(item.Source) is { PixelHeight: > 0 } s => (double)s.PixelWidth / s.PixelHeight,
            ItemKind.Video => 16.0 / 9,
            ItemKind.Image => 1,
            _ => 0
        };
        if (aspect == 0) return null;

        // E.g. an 800x450 frame at the origin with Scale 0.5 and X=Y=0.5 gives a 400x225 box at
        // (200, 112.5).
        double bw = frame.Width * item.Scale, bh = frame.Height * item.Scale;
        var target = new Rect(frame.X + item.X * frame.Width - bw / 2, frame.Y + item.Y * frame.Height - bh / 2, bw, bh);

        // Fill covers the whole shape and cuts the overflow away; Fit keeps the picture whole and cuts to the picture itself.
        Rect drawn;
        // For a square picture in that 400x225 box, Fill draws 400x400; FocusY 0.5 shifts it up by
        // half the 175 overflow, 87.5.
        if (item.Fill)
        {
            (double w, double h) = aspect > bw / bh ? (bh * aspect, bh) : (bw, bw / aspect);
            drawn = new Rect(target.X - (w - bw) * item.FocusX, target.Y - (h - bh) * item.FocusY, w, h);
        }
        else
        {
            (double w, double h) = aspect > bw / bh ? (bw, bw / aspect) : (bh * aspect, bh);
            drawn = new Rect(target.X + (bw - w) / 2, target.Y + (bh - h) / 2, w, h);
            // Fit shrinks the target to the picture, so the clip and Bounds match what is visible.
            target = drawn;
        }

        // The push-in belongs to the picture, so it never moves the shape it is cut to.
        double zoom = item.ZoomAt(Time);
        // The zoom grows the picture about its focus point: zoom 1.2 on a 400-wide picture with
        // FocusX 0.5 widens it to 480 and moves it left by 40.
        if (Math.Abs(zoom - 1) < 0.001) return (target, drawn);
        var pushed = new Rect(drawn.X - (zoom - 1) * drawn.Width * item.FocusX, drawn.Y - (zoom - 1) * drawn.Height * item.FocusY, drawn.Width * zoom, drawn.Height * zoom);
        return (target, pushed);
    }

    /// <summary>The caption's text at this frame's size. Measured and drawn from the same object, so the shape it is laid out in is the one it is drawn in.</summary>
    static FormattedText Format(EditItem item, Rect frame, double pixelsPerDip)
    {
        // E.g. FontSize 0.05 on a 450-high frame gives 22.5; empty text becomes a space so it
        // still measures one line; lines wrap at 90% of the frame width.
        double size = Math.Max(4, item.FontSize * frame.Height);
        Brush colour = BrushFrom(item.Color, Brushes.White)!;
        return new FormattedText(
            string.IsNullOrEmpty(item.Text) ? " " : item.Text,
            System.Globalization.CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
            new Typeface(new FontFamily("Segoe UI"), FontStyles.Normal, item.Bold ? FontWeights.Bold : FontWeights.SemiBold, FontStretches.Normal),
            size, colour, pixelsPerDip)
        { MaxTextWidth = Math.Max(10, frame.Width * .9), TextAlignment = TextAlignment.Center };
    }

    /// <summary>Where a caption's own box is, in the same sense as a picture's: one rectangle from one measurement.</summary>
    static Rect TextBounds(EditItem item, Rect frame, double pixelsPerDip)
    {
        var text = Format(item, frame, pixelsPerDip);
        // Padding is 18% of the text height plus 2 on every side.
        double pad = text.Height * .18 + 2;
        double w = text.WidthIncludingTrailingWhitespace + pad * 2, h = text.Height + pad * 2;
        double cx = frame.X + item.X * frame.Width, cy = frame.Y + item.Y * frame.Height;
        return new Rect(cx - w / 2, cy - h / 2, w, h);
    }

    /// <summary>The caption's own effect — the monitor and the export both call this, so what is laid out is the shape of what is drawn.</summary>
    public static void DrawText(DrawingContext dc, EditItem item, Rect frame, double pixelsPerDip)
    {
        var text = Format(item, frame, pixelsPerDip);
        double pad = text.Height * .18 + 2;
        var plate = TextBounds(item, frame, pixelsPerDip);
        double h = text.Height + pad * 2;
        if (!string.IsNullOrEmpty(item.Background))
        {
            double corner = h * .18;
            dc.DrawRoundedRectangle(BrushFrom(item.Background, null), null, plate, corner, corner);
        }
        // Centre alignment centres each line inside MaxTextWidth, so the text origin is placed
        // half that width left of the plate's centre.
        double x = plate.X + plate.Width / 2 - text.MaxTextWidth / 2, y = plate.Y + (h - text.Height) / 2;
        dc.DrawText(text, new Point(x, y));
    }

    /// <summary>Renders the caption the export will use, at one size, for the Text actions' shape-size matching.</summary>
    public static void RenderTextPng(EditItem item, int width, int height, string path)
    {
        // The frame equals the bitmap and pixelsPerDip is 1 at 96 dpi, so one unit is one pixel;
        // areas outside the plate and glyphs stay transparent.
        var visual = new DrawingVisual();
        using (var dc = visual.RenderOpen())
            DrawText(dc, item, new Rect(0, 0, width, height), 1);
        var bitmap = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using var file = File.Create(path);
        encoder.Save(file);
    }

    static Brush? BrushFrom(string hex, Brush? fallback)
    {
        // Blank or unparsable colours return the fallback; parsed brushes are frozen.
        if (string.IsNullOrWhiteSpace(hex)) return fallback;
        try { var b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex)!); b.Freeze(); return b; }
        catch (FormatException) { return fallback; }
    }

    void DrawCentred(DrawingContext dc, string text, Rect box, double size, Brush brush)
    {
        var layout = new FormattedText(text, System.Globalization.CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
            Ui, size, brush, VisualTreeHelper.GetDpi(this).PixelsPerDip);
        dc.DrawText(layout, new Point(box.X + (box.Width - layout.Width) / 2, box.Y + (box.Height - layout.Height) / 2));
    }

    protected override void OnMouseLeftButtonDown(System.Windows.Input.MouseButtonEventArgs e)
    {
        // Nothing is pickable until the frame has a size and a project exists.
        Rect frame = FrameRect();
        if (frame.IsEmpty) return;
        Point p = e.GetPosition(this);

        // A grab on the selection's handle, drawn only while it is a visible layer, resizes the
        // selection rather than choosing a new one.
        if (Selected is { } sel && sel.Covers(Time) && Layers().Contains(sel) && Bounds(sel, frame) is { } b)
            if (new Rect(b.Right - 9, b.Bottom - 9, 18, 18).Contains(p)) { Begin(Drag.Resize, p); e.Handled = true; return; }

        // Reversing Layers gives topmost-first order, so the visible item wins.
        EditItem? hit = Layers().Reverse().FirstOrDefault(i => Bounds(i, frame) is { } r && r.Contains(p));
        if (hit is null) return;
        if (hit != Selected) Picked?.Invoke(hit);
        // Begin acts on Selected as it stands after Picked's handlers run, and does nothing if it
        // is still null.
        Begin(Drag.Move, p);
        e.Handled = true;
    }

    void Begin(Drag mode, Point p)
    {
        if (Selected is null) return;
        _drag = mode;
        _dragFrom = p;
        _fromX = Selected.X;
        _fromY = Selected.Y;
        _fromScale = Selected.Scale;
        // EditStarted fires before any value changes; the capture keeps moves coming when the
        // pointer leaves the control.
        EditStarted?.Invoke();
        CaptureMouse();
    }

    protected override void OnMouseMove(System.Windows.Input.MouseEventArgs e)
    {
        Rect frame = FrameRect();
        if (Selected is null || frame.IsEmpty) { Cursor = null; return; }
        Point p = e.GetPosition(this);

        if (_drag == Drag.None)
        {
            // The cursor shows diagonal over the handle, move over the item's box, and default
            // elsewhere.
            Cursor = Bounds(Selected, frame) is { } b && Selected.Covers(Time) && Layers().Contains(Selected)
                ? new Rect(b.Right - 9, b.Bottom - 9, 18, 18).Contains(p) ? System.Windows.Input.Cursors.SizeNWSE
                    : b.Contains(p) ? System.Windows.Input.Cursors.SizeAll : null
                : null;
            return;
        }

        // Offsets since the drag start, as fractions of the frame.
        double dx = (p.X - _dragFrom.X) / frame.Width, dy = (p.Y - _dragFrom.Y) / frame.Height;
        if (_drag == Drag.Move)
        {
            // The centre may sit up to half a frame outside, then snaps to guides.
            Selected.X = Snap(Math.Clamp(_fromX + dx, -0.5, 1.5));
            Selected.Y = Snap(Math.Clamp(_fromY + dy, -0.5, 1.5));
        }
        else if (Selected.Kind == ItemKind.Text)
        {
            // Captions have no picture to enlarge; the handle sets the size of the type instead.
            Selected.FontSize = Math.Clamp(Selected.FontSize * (1 + dy * 2), .015, .4);
            // Resetting the start makes each caption resize step relative to the previous move
            // rather than the snapshot.
            _dragFrom = p;
        }
        else
        {
            // E.g. an 80 px drag right on an 800-wide frame adds 0.2; the larger of dx and dy
            // drives it, kept within 0.05–3.
            double scale = Math.Clamp(_fromScale + Math.Max(dx, dy) * 2, .05, 3);
            // Values within 0.02 of 1 snap to exactly 1.
            Selected.Scale = Math.Abs(scale - 1) < .02 ? 1 : scale;
        }
        Edited?.Invoke();
        InvalidateVisual();
    }

    static double Snap(double v)
    {
        // Snaps to the centre or the thirds when within 0.012 of one.
        foreach (double guide in new[] { .5, 1.0 / 3, 2.0 / 3 })
            if (Math.Abs(v - guide) < .012) return guide;
        return v;
    }

    protected override void OnMouseLeftButtonUp(System.Windows.Input.MouseButtonEventArgs e)
    {
        // Ending a drag raises no event; only capture and mode are reset.
        if (_drag == Drag.None) return;
        _drag = Drag.None;
        ReleaseMouseCapture();
    }
}
