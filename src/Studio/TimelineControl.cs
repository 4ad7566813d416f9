/*
 * Draws an editing timeline for an EditProject and turns mouse, wheel and drag-and-drop input into
 * edits on its tracks and items. All geometry rests on two view values, pixels per second and a
 * left-edge time offset, which X and T use to convert between seconds and control x. Lanes stack
 * in Project.Tracks order below the ruler and are recomputed on every call. A drag snapshots the
 * grabbed item's linked group on mouse-down, rebuilds every change from that snapshot on each
 * move, and finishes on mouse-up. Edits are announced through EditStarted, Changed and
 * EditCommitted, and drops are announced through MediaDropped with a snapped time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Telsavia.Core.Editing;

namespace Telsavia.App.Studio;

/// <summary>
/// The NLE timeline - deep violet lanes, pink tick ruler, kind-colored blocks with rounded corners,
/// and a pink playhead flag. Track headers carry a V/A badge and a mute toggle. Video lanes draw real
/// thumbnails; audio lanes draw mirrored peak waveforms with fade wedges; image items tile their still.
/// Items move between lanes of the same kind and snap within 9 px to other items, zero and the
/// playhead (hold Alt to free-position). Trims are bounded by the source's length.
/// </summary>
internal sealed class TimelineControl : FrameworkElement
{
    /// <summary>
    /// Width of the header column on the left; with Offset at 0, timeline time zero sits at x =
    /// 138.
    /// </summary>
    public const double HeaderWidth = 138;
    public const double RulerHeight = 28;
    /// <summary>
    /// EdgeGrab is the pixel band at each block edge that starts a trim, offered only on blocks
    /// wider than 3 × 7 = 21 px; SnapPixels is converted into seconds by dividing by the zoom.
    /// </summary>
    private const double VideoHeight = 64, AudioHeight = 48, EdgeGrab = 7, SnapPixels = 9;

    /// <summary>
    /// Builds a frozen solid brush, opaque unless an alpha is given, so the static brushes can be
    /// shared by every instance.
    /// </summary>
    private static Brush Solid(byte r, byte g, byte b, byte a = 255) { var c = new SolidColorBrush(Color.FromArgb(a, r, g, b)); c.Freeze(); return c; }
    private static readonly Brush Ground = Solid(11, 7, 20), LaneA = Solid(19, 12, 34), LaneB = Solid(22, 14, 40), HeaderFill = Solid(27, 18, 48);
    private static readonly Brush RulerFill = Solid(16, 10, 28), Text = Solid(239, 232, 251), Muted = Solid(158, 143, 190), Dim = Solid(111, 99, 145);
    private static readonly Pen Grid = new(Solid(43, 32, 68), 1), Tick = new(Solid(58, 43, 92), 1);
    private static readonly Brush Pink = Solid(0xFF, 0x2E, 0x9A);
    private static readonly Pen PlayheadPen = new(Pink, 1.5), SelectedPen = new(Solid(0x22, 0xE6, 0xE6), 2);
    private static readonly Pen LinkedPen = new(Solid(0x22, 0xE6, 0xE6), 1) { DashStyle = DashStyles.Dash }, SnapPen = new(Solid(0x22, 0xE6, 0xE6), 1) { DashStyle = DashStyles.Dash };
    private static readonly Brush VideoFill = Solid(0x3A, 0x26, 0x6E), AudioFill = Solid(0x14, 0x3D, 0x36), ImageFill = Solid(0x5C, 0x33, 0x14), TextFill = Solid(0x5A, 0x4A, 0x10);
    private static readonly Pen VideoEdge = new(Solid(0x8B, 0x39, 0xFF), 1), AudioEdge = new(Solid(0x3D, 0xDC, 0x97), 1), ImageEdge = new(Solid(0xFF, 0x7A, 0x2F), 1), TextEdge = new(Solid(0xFF, 0xC8, 0x57), 1);
    private static readonly Brush WaveFill = Solid(0x3D, 0xDC, 0x97, 176), LabelShade = Solid(0, 0, 0, 153), ProgressFill = Solid(0x22, 0xE6, 0xE6);
    private static readonly Brush DropFill = Solid(0x22, 0xE6, 0xE6, 34);
    private static readonly Pen FadePen = new(Solid(0xFF, 0xFF, 0xFF, 170), 1);
    private static readonly Typeface Ui = new("Segoe UI"), UiBold = new(new FontFamily("Segoe UI"), FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal);
    private static readonly Typeface Mono = new("Cascadia Mono, Consolas"), Icons = new("Segoe MDL2 Assets");
    /// <summary>
    /// Freezes the shared pens, whose brushes come from Solid and are already frozen.
    /// </summary>
    static TimelineControl() { foreach (Pen p in new[] { Grid, Tick, PlayheadPen, SelectedPen, LinkedPen, SnapPen, VideoEdge, AudioEdge, ImageEdge, TextEdge, FadePen }) p.Freeze(); }

    public EditProject? Project { get; set; }
    public ProxyCache? Proxies { get; set; }
    public FrameCache? Frames { get; set; }
    /// <summary>
    /// _pps is the zoom, _offset is the time in seconds at the header's right edge, and _playhead
    /// is in seconds.
    /// </summary>
    private double _pps = 40, _offset, _playhead;
    private Mode _mode;
    /// <summary>
    /// Pointer position and scroll offset at mouse-down; OnMouseMove measures the drag against both
    /// of them.
    /// </summary>
    private Point _down;
    private double _downOffset;
    /// <summary>
    /// Time of the snap guide line for the current drag step, or null when that step did not snap.
    /// </summary>
    private double? _snapAt;
    /// <summary>
    /// State of each item in the dragged group at mouse-down; every move is recomputed from these
    /// values so steps never accumulate, and SnapTime skips these items. The first entry is the
    /// anchor used for snapping and lane changes.
    /// </summary>
    private List<(EditItem Item, double Start, double In, double Duration)> _orig = new();
    /// <summary>
    /// The zoom is clamped to 1.5–800 px/s, and each set raises ViewChanged.
    /// </summary>
    public double PixelsPerSecond { get => _pps; set { _pps = Math.Clamp(value, 1.5, 800); ViewChanged?.Invoke(); InvalidateVisual(); } }
    /// <summary>
    /// Scrolling never goes before time zero.
    /// </summary>
    public double Offset { get => _offset; set { _offset = Math.Max(0, value); ViewChanged?.Invoke(); InvalidateVisual(); } }
    public double Playhead { get => _playhead; set { _playhead = Math.Max(0, value); InvalidateVisual(); } }
    public EditItem? Selected { get; private set; }
    /// <summary>
    /// Visible lane time, e.g. width 938 at 40 px/s gives (938 − 138) / 40 = 20 s; the 0.1 floor
    /// keeps it positive when the control is narrower than the header.
    /// </summary>
    public double ViewSeconds => Math.Max(0.1, (ActualWidth - HeaderWidth) / _pps);

    /// <summary>
    /// During an edit, EditStarted comes before the first change, Changed follows each step and
    /// EditCommitted ends it.
    /// </summary>
    public event Action? EditStarted, Changed, EditCommitted, ViewChanged;
    public event Action<EditItem?>? SelectionChanged;
    public event Action<double>? Scrubbed;
    /// <summary>
    /// Carries the dropped path, the drop time in seconds and the lane under the pointer.
    /// </summary>
    public event Action<string, double, EditTrack>? MediaDropped;
    /// <summary>A right-click: the item (if any) and the lane under the cursor.</summary>
    public event Action<EditItem?, EditTrack?>? ContextRequested;

    public TimelineControl()
    {
        // AllowDrop enables the drag-and-drop overrides, and Focusable lets a click take keyboard
        // focus.
        AllowDrop = true;
        Focusable = true;
        ClipToBounds = true;
    }

    /// <summary>
    /// Does nothing when the item is already selected, so SelectionChanged fires only on a real
    /// change.
    /// </summary>
    public void Select(EditItem? item)
    {
        if (Selected == item) return;
        Selected = item;
        SelectionChanged?.Invoke(item);
        InvalidateVisual();
    }

    /// <summary>
    /// Seconds to x and back; e.g. with offset 10 and 40 px/s, X(12) = 138 + 2 × 40 = 218, and
    /// T(218) = 12.
    /// </summary>
    private double X(double t) => HeaderWidth + (t - _offset) * _pps;
    private double T(double x) => _offset + (x - HeaderWidth) / _pps;
    /// <summary>
    /// Video lanes are 64 px tall and every other kind is 48 px.
    /// </summary>
    private static double HeightOf(EditTrack t) => t.Kind == TrackKind.Video ? VideoHeight : AudioHeight;

    /// <summary>
    /// Yields each track with its top y and height, starting below the ruler; a video track and
    /// then an audio track give (28, 64) and (92, 48).
    /// </summary>
    private IEnumerable<(EditTrack Track, double Y, double H)> Lanes()
    {
        if (Project == null) yield break;
        double y = RulerHeight;
        foreach (var t in Project.Tracks)
        {
            double h = HeightOf(t);
            yield return (t, y, h);
            y += h;
        }
    }

    /// <summary>
    /// The cast to a nullable tuple makes FirstOrDefault return null for y over the ruler or below
    /// the last lane; the top edge counts and the bottom edge does not.
    /// </summary>
    private (EditTrack Track, double Y, double H)? LaneAt(double y)
        => Lanes().Cast<(EditTrack Track, double Y, double H)?>().FirstOrDefault(l => y >= l!.Value.Y && y < l.Value.Y + l.Value.H);

    /// <summary>
    /// The height is the ruler plus all lanes plus 24 px of spare room, e.g. 28 + 64 + 48 + 24 =
    /// 164; an unbounded width falls back to 800.
    /// </summary>
    protected override Size MeasureOverride(Size available)
    {
        double height = RulerHeight + (Project?.Tracks.Sum(HeightOf) ?? 0) + 24;
        return new Size(double.IsInfinity(available.Width) ? 800 : available.Width, height);
    }

    /// <summary>
    /// Call after the track list changes so the measured height follows the lanes.
    /// </summary>
    public void Relayout() { InvalidateMeasure(); InvalidateVisual(); }

    // --- Rendering --------------------------------------------------------------
    private IEnumerable<EditItem> Group(EditItem item)
        => item.LinkId != null && Project != null
            ? Project.AllItems.Where(i => i.LinkId == item.LinkId)
            : new[] { item };

    /// <summary>
    /// Paints back to front: ground, lane stripes, clipped item blocks, ruler and headers over
    /// them, then the snap and drop guides and the playhead on top.
    /// </summary>
    protected override void OnRender(DrawingContext dc)
    {
        double w = ActualWidth, h = ActualHeight;
        dc.DrawRectangle(Ground, null, new Rect(0, 0, w, h));
        if (Project == null) return;
        // Scale factor that every FormattedText below needs.
        double dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;

        int lane = 0;
        foreach (var (track, laneY, laneH) in Lanes())
        {
            // Lane backgrounds alternate between two shades.
            dc.DrawRectangle(lane++ % 2 == 0 ? LaneA : LaneB, null, new Rect(HeaderWidth, laneY, Math.Max(0, w - HeaderWidth), laneH));
            dc.DrawLine(Grid, new Point(0, laneY + laneH - 0.5), new Point(w, laneY + laneH - 0.5));
            // Tints the lane a drag is hovering over.
            if (_dropTrack == track) dc.DrawRectangle(DropFill, null, new Rect(HeaderWidth, laneY, Math.Max(0, w - HeaderWidth), laneH));
        }

        // The clip stops blocks scrolled left from painting into the header column.
        dc.PushClip(new RectangleGeometry(new Rect(HeaderWidth, 0, Math.Max(0, w - HeaderWidth), h)));
        // The stable OrderBy puts the selected item last, so its outline lands over any block it
        // overlaps.
        foreach (var (track, laneY, laneH) in Lanes())
            foreach (var item in track.Items.OrderBy(i => i == Selected ? 1 : 0))
                DrawItem(dc, track, item, laneY, laneH, dpi);
        dc.Pop();

        DrawRuler(dc, w, dpi);
        DrawHeaders(dc, dpi);

        // Guides are drawn only when they fall right of the header.
        if (_snapAt is double ss && X(ss) >= HeaderWidth)
            dc.DrawLine(SnapPen, new Point(X(ss), RulerHeight), new Point(X(ss), h));
        if (_dropTime is double ds && X(ds) >= HeaderWidth)
            dc.DrawLine(SnapPen, new Point(X(ds), RulerHeight), new Point(X(ds), h));
        double px = X(_playhead);
        // The playhead is drawn only inside the lane area, with a 12 px wide triangle flag at its
        // top.
        if (px >= HeaderWidth && px <= w)
        {
            dc.DrawLine(PlayheadPen, new Point(px, 4), new Point(px, h));
            var geo = new StreamGeometry();
            using (var c = geo.Open()) { c.BeginFigure(new Point(px - 6, 4), true, true); c.LineTo(new Point(px + 6, 4), true, false); c.LineTo(new Point(px, 13), true, false); }
            geo.Freeze();
            dc.DrawGeometry(Pink, null, geo);
        }
    }

    /// <summary>
    /// The major step is the first entry at least 90 px wide, or 3600 s; at 40 px/s, 1 s is 40 px
    /// and 2 s is 80 px, so 5 s (200 px) wins, with minor ticks every 1 s.
    /// </summary>
    private void DrawRuler(DrawingContext dc, double w, double dpi)
    {
        dc.DrawRectangle(RulerFill, null, new Rect(0, 0, w, RulerHeight));
        dc.DrawLine(Grid, new Point(0, RulerHeight - 0.5), new Point(w, RulerHeight - 0.5));
        double[] steps = { 0.1, 0.25, 0.5, 1, 2, 5, 10, 15, 30, 60, 120, 300, 600, 1800 };
        double major = steps.FirstOrDefault(s => s * _pps >= 90, 3600);
        double minor = major / 5;
        // Starts at the minor tick at or before the offset and counts i from time zero, so every
        // fifth tick lands on a multiple of the major step.
        for (long i = (long)Math.Floor(_offset / minor); X(i * minor) < w; i++)
        {
            // Rounding removes float drift such as 3 × 0.1 coming out slightly above 0.3.
            double t = Math.Round(i * minor, 6), x = X(t);
            if (x < HeaderWidth) continue;
            bool maj = i % 5 == 0;
            dc.DrawLine(Tick, new Point(x, maj ? 10 : 18), new Point(x, RulerHeight));
            if (maj)
            {
                // Tenths of a second are shown once major steps drop below one second.
                var label = new FormattedText(Clock(t, major < 1), System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                    Mono, 10.5, Dim, dpi);
                dc.DrawText(label, new Point(x + 4, 4));
            }
        }
    }

    /// <summary>
    /// For each lane, draws a kind badge, the track name and a mute icon whose glyph and colour
    /// follow the muted state.
    /// </summary>
    private void DrawHeaders(DrawingContext dc, double dpi)
    {
        dc.DrawRectangle(HeaderFill, null, new Rect(0, 0, HeaderWidth, ActualHeight));
        dc.DrawLine(Grid, new Point(HeaderWidth - 0.5, 0), new Point(HeaderWidth - 0.5, ActualHeight));
        var head = new FormattedText("TRACKS", System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
            UiBold, 10.5, Dim, dpi);
        dc.DrawText(head, new Point(12, 8));

        foreach (var (track, laneY, laneH) in Lanes())
        {
            dc.DrawLine(Grid, new Point(0, laneY + laneH - 0.5), new Point(HeaderWidth, laneY + laneH - 0.5));
            string badge = track.Kind == TrackKind.Video ? "V" : "A";
            var badgeText = new FormattedText(badge, System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                UiBold, 11, track.Kind == TrackKind.Video ? VideoEdge.Brush : AudioEdge.Brush, dpi);
            dc.DrawText(badgeText, new Point(12, laneY + laneH / 2 - 8));
            // The name is user text, so it uses the UI culture and is trimmed to one line with an
            // ellipsis.
            var name = new FormattedText(track.Name, System.Globalization.CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
                Ui, 12, track.Muted ? Dim : Text, dpi) { MaxTextWidth = HeaderWidth - 60, Trimming = TextTrimming.CharacterEllipsis, MaxLineCount = 1 };
            dc.DrawText(name, new Point(RulerHeight, laneY + laneH / 2 - 9));
            var mute = new FormattedText(track.Kind == TrackKind.Video ? (track.Muted ? "\uED1A" : "\uE890") : (track.Muted ? "\uE74F" : "\uE767"),
                System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight, Icons, 14, track.Muted ? Pink : Muted, dpi);
            // The icon sits at x 110, inside the hit box that ToggleRect gives.
            dc.DrawText(mute, new Point(110, laneY + laneH / 2 - 8));
        }
    }

    /// <summary>
    /// The 28 × 26 mute hit box spans x 104–132 and is centred on the lane; OnMouseLeftButtonDown
    /// tests clicks against it.
    /// </summary>
    private static Rect ToggleRect(double y, double th) => new(HeaderWidth - 34, y + th / 2 - 13, 28, 26);

    private void DrawItem(DrawingContext dc, EditTrack track, EditItem item, double laneY, double laneH, double dpi)
    {
        // Blocks entirely left of the header or right of the control are skipped; a visible block
        // is at least 2 px wide and inset 3 px top and bottom.
        double x0 = X(item.Start), x1 = X(item.End);
        if (x1 < HeaderWidth || x0 > ActualWidth) return;
        var r = new Rect(x0, laneY + 3, Math.Max(2, x1 - x0), laneH - 6);
        // Image and text items have their own colours; any other item takes its lane's colour.
        var (fill, edge) = item.Kind switch
        {
            ItemKind.Image => (ImageFill, ImageEdge),
            ItemKind.Text => (TextFill, TextEdge),
            _ => track.Kind == TrackKind.Audio ? (AudioFill, AudioEdge) : (VideoFill, VideoEdge),
        };
        dc.DrawRoundedRectangle(fill, edge, r, 4, 4);
        // Clips thumbnails, waves and labels to the rounded block until the Pop below.
        dc.PushClip(new RectangleGeometry(r, 4, 4));
        // Can be null, so every use below checks it.
        var media = Proxies?.Get(item.Source);

        if (item.Kind == ItemKind.Video && track.Kind == TrackKind.Video && item.Source != null && Frames != null)
        {
            // Thumbnail cells are 16:9 at block height and are laid on a grid anchored at the
            // block's left edge; the start is snapped down to that grid so that most cells hidden
            // behind the header are skipped.
            double cellH = r.Height, cellW = cellH * 16 / 9;
            double startX = Math.Max(r.X, HeaderWidth - cellW);
            startX = r.X + Math.Floor((startX - r.X) / cellW) * cellW;
            for (double cx = startX; cx < Math.Min(r.Right, ActualWidth); cx += cellW)
            {
                // Each cell shows the source frame at the timeline time of its centre, clamped to
                // the trimmed range with 0.01 s taken off Out.
                double src = item.SourceTimeAt(T(cx + cellW / 2));
                var img = Frames.Thumb(item.Source, Math.Clamp(src, item.In, item.Out - 0.01), (int)Math.Ceiling(cellH));
                if (img != null) dc.DrawImage(img, new Rect(cx, r.Y, cellW, cellH));
            }
        }
        else if (item.Kind == ItemKind.Video && track.Kind == TrackKind.Audio && media != null && media.PeaksFor(item.AudioTrack).Length > 0)
            DrawWave(dc, item, media.PeaksFor(item.AudioTrack), r, track.Volume);
        else if (item.Kind == ItemKind.Image && item.Source != null)
        {
            // The still is tiled at its own aspect ratio with 6 px gaps; Max(1) guards a zero
            // pixel height.
            var still = Frames?.Still(item.Source);
            if (still != null)
            {
                double w = r.Height * still.PixelWidth / Math.Max(1, still.PixelHeight);
                for (double x = r.X; x < r.Right && x < ActualWidth; x += w + 6)
                    if (x + w > HeaderWidth) dc.DrawImage(still, new Rect(x, r.Y, w, r.Height));
            }
        }

        // Audio fade wedges.
        if (track.Kind == TrackKind.Audio)
        {
            // Fades are drawn as diagonal lines whose width is their seconds times the zoom, e.g.
            // a 0.5 s fade at 40 px/s spans 20 px.
            if (item.FadeIn > 0)
                dc.DrawLine(FadePen, new Point(r.X, r.Bottom), new Point(r.X + item.FadeIn * _pps, r.Y));
            if (item.FadeOut > 0)
                dc.DrawLine(FadePen, new Point(r.Right - item.FadeOut * _pps, r.Y), new Point(r.Right, r.Bottom));
        }

        // Label (+ link glyph) with dark shade, then the source's moment markers.
        var text = new FormattedText((item.LinkId != null ? "\u2009" : "") + item.Label, System.Globalization.CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
            Ui, 11, Text, dpi) { MaxTextWidth = Math.Max(1, r.Width - 12), MaxLineCount = 1, Trimming = TextTrimming.CharacterEllipsis };
        // The label starts 5 px inside the visible part of the block, so it stays readable when
        // the block is partly scrolled under the header.
        double xt = Math.Max(r.X, HeaderWidth) + 5;
        // The shade covers the text plus padding and 14 px for the link glyph, limited to the
        // visible block width.
        dc.DrawRectangle(LabelShade, null, new Rect(xt - 3, r.Y + 2, Math.Min(text.Width + 6 + (item.LinkId != null ? 14 : 0), Math.Max(0, r.Right - xt)), 16));
        if (item.LinkId != null)
        {
            dc.DrawText(new FormattedText("\uE71B", System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight, Icons, 10, Muted, dpi),
                new Point(xt, r.Y + 4));
            xt += 14;
        }
        dc.DrawText(text, new Point(xt, r.Y + 2));
        // Markers appear on video items, only on video lanes or on unlinked items.
        if (item.Kind == ItemKind.Video && media?.Info.Moments is { Count: > 0 } moments && (track.Kind == TrackKind.Video || item.LinkId == null))
            foreach (var m in moments)
            {
                // Moments outside the trimmed In–Out range are skipped.
                if (m.At < item.In || m.At > item.Out) continue;
                // Source time maps to timeline time as Start + (At − In) / Speed; e.g. Start 10,
                // In 4, At 8 and Speed 2 give 12.
                double mx = X(item.Start + (m.At - item.In) / Math.Max(0.01, item.Speed));
                var mc = m.Kind == "bookmark" ? Pink : m.Kind == "shout" ? SelectedPen.Brush : TextEdge.Brush;
                var flag = new StreamGeometry();
                using (var c = flag.Open()) { c.BeginFigure(new Point(mx, r.Bottom - 13), true, true); c.LineTo(new Point(mx + 5, r.Bottom - 8), true, false); c.LineTo(new Point(mx, r.Bottom - 3), true, false); c.LineTo(new Point(mx - 5, r.Bottom - 8), true, false); }
                flag.Freeze();
                dc.DrawGeometry(mc, null, flag);
            }

        // While media is still preparing without an error, a bar along the bottom shows Progress
        // as a fraction of block width.
        if (media is { Ready: false, Error: null })
            dc.DrawRectangle(ProgressFill, null, new Rect(r.X, r.Bottom - 3, r.Width * media.Progress, 3));
        dc.Pop();   // content clipped to the rounded bounds

        // The outlines are drawn after the Pop, so the clip does not cut them; linked partners of
        // the selection get a dashed outline.
        if (item == Selected)
            dc.DrawRoundedRectangle(null, SelectedPen, r, 4, 4);
        else if (Selected != null && item.LinkId != null && item.LinkId == Selected.LinkId)
            dc.DrawRoundedRectangle(null, LinkedPen, r, 4, 4);
    }

    /// <summary>
    /// Builds one closed shape: the top edge is sampled every 2 px across the visible block, then
    /// mirrored below the midline in reverse order.
    /// </summary>
    private void DrawWave(DrawingContext dc, EditItem item, byte[] peaks, Rect r, double trackVolume)
    {
        // The midline sits 6 px low to clear the label; gain is item volume times track volume
        // capped at 1.6, and each height is capped at half, so loud peaks flatten.
        double mid = r.Y + r.Height / 2 + 6, half = (r.Height - 16) / 2, vol = Math.Min(1.6, item.Volume * trackVolume);
        double x0 = Math.Max(r.X, HeaderWidth), x1 = Math.Min(r.Right, ActualWidth);
        if (x1 <= x0) return;
        var upper = new StreamGeometry();
        using (var c = upper.Open())
        {
            bool first = true;
            const double step = 2;
            var pts = new List<Point>();
            for (double x = x0; x <= x1; x += step)
            {
                // Each x maps to source time and then to a peak bin; bins outside the array count
                // as silence.
                int bin = (int)(item.SourceTimeAt(T(x)) * ProxyMedia.PeaksPerSecond);
                double level = bin >= 0 && bin < peaks.Length ? peaks[bin] / 255.0 : 0;
                pts.Add(new Point(x, mid - Math.Min(half, level * half * vol)));
            }
            foreach (var p in pts)
            {
                if (first) { c.BeginFigure(p, true, true); first = false; }
                else c.LineTo(p, false, false);
            }
            for (int i = pts.Count - 1; i >= 0; i--) c.LineTo(new Point(pts[i].X, mid + (mid - pts[i].Y)), false, false);
        }
        upper.Freeze();
        dc.DrawGeometry(WaveFill, null, upper);
    }

    /// <summary>
    /// Hours appear only from one hour up; e.g. 75.5 s with tenths gives "1:15.5".
    /// </summary>
    private static string Clock(double t, bool tenths)
    {
        var span = TimeSpan.FromSeconds(Math.Max(0, t));
        return tenths ? (span.TotalHours >= 1 ? span.ToString(@"h\:mm\:ss\.f") : span.ToString(@"m\:ss\.f"))
                      : (span.TotalHours >= 1 ? span.ToString(@"h\:mm\:ss") : span.ToString(@"m\:ss"));
    }

    // --- Input ---------------------------------------------------------------
    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        // Takes keyboard focus so Alt and Ctrl reach Keyboard.Modifiers.
        Focus();
        if (Project == null) return;
        var p = e.GetPosition(this);
        _down = p;
        _downOffset = _offset;

        // In the header, only a click inside a lane's mute box does anything, and it is raised as
        // a complete edit with all three edit events.
        if (p.X < HeaderWidth)
        {
            if (LaneAt(p.Y) is var (track, ty, th) && ToggleRect(ty, th).Contains(p))
            {
                EditStarted?.Invoke();
                track.Muted = !track.Muted;
                Changed?.Invoke();
                EditCommitted?.Invoke();
                InvalidateVisual();
            }
            return;
        }
        // A click on the ruler or below the last lane scrubs.
        if (p.Y < RulerHeight || LaneAt(p.Y) is not var (lane, _, _)) { StartScrub(p); e.Handled = true; return; }

        // The hit test allows 2 px of slack on each side and prefers the selected item where
        // blocks overlap.
        EditItem? hit = lane.Items.Where(i => X(i.Start) - 2 <= p.X && p.X <= X(i.End) + 2).OrderByDescending(i => i == Selected).FirstOrDefault();
        // Empty lane space clears the selection and scrubs.
        if (hit == null) { Select(null); StartScrub(p); e.Handled = true; return; }

        Select(hit);
        double wPx = X(hit.End) - X(hit.Start);
        // On a 100 px block, a press 5 px from the start trims the start; a block of 21 px or less
        // always moves.
        _mode = wPx > EdgeGrab * 3 && p.X - X(hit.Start) <= EdgeGrab ? Mode.TrimStart
            : wPx > EdgeGrab * 3 && X(hit.End) - p.X <= EdgeGrab ? Mode.TrimEnd
            : Mode.Move;
        // Snapshots the whole linked group, so its members move and trim together.
        _orig = Group(hit).Select(i => (i, i.Start, i.In, i.Duration)).ToList();
        EditStarted?.Invoke();
        // Capture keeps moves and the button-up coming while the pointer is outside the control.
        CaptureMouse();
        e.Handled = true;
    }

    /// <summary>
    /// Scrub mode lasts until the button is released; each position sets the playhead and raises
    /// Scrubbed.
    /// </summary>
    private void StartScrub(Point p)
    {
        _mode = Mode.Scrub;
        CaptureMouse();
        Playhead = Math.Max(0, T(p.X));
        Scrubbed?.Invoke(_playhead);
    }

    /// <summary>
    /// Unlike the left button, this hit test has no slack; ContextRequested fires even when the
    /// item or the lane is null.
    /// </summary>
    protected override void OnMouseRightButtonDown(MouseButtonEventArgs e)
    {
        var p = e.GetPosition(this);
        var lane = LaneAt(p.Y);
        var item = lane?.Track.Items.FirstOrDefault(i => X(i.Start) <= p.X && p.X <= X(i.End));
        if (item != null) Select(item);
        ContextRequested?.Invoke(item, lane?.Track);
        e.Handled = true;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        var p = e.GetPosition(this);
        if (_mode == Mode.None)
        {
            Cursor = HoverCursor(p);
            return;
        }
        if (_mode == Mode.Scrub)
        {
            Playhead = Math.Max(0, T(p.X));
            Scrubbed?.Invoke(_playhead);
            AutoScroll(p.X);
            return;
        }
        // Uses the first snapshot entry as the reference for snapping and bounds.
        var (anchor, oStart, oIn, oDur) = _orig[0];
        // The view may have scrolled since the grab, so that scroll counts toward the move too.
        double delta = (p.X - _down.X) / _pps + _offset - _downOffset;
        _snapAt = null;
        switch (_mode)
        {
            case Mode.Move:
            {
                // Start times never go below zero for any group member.
                double groupMin = _orig.Min(o => o.Start);
                delta = Math.Max(delta, -groupMin);
                // Both edges of the anchor are tried and the nearer snap wins; e.g. a start 0.05 s
                // from a target beats an end 0.1 s from the playhead.
                double? snapped = SnapTime(oStart + delta), snappedEnd = SnapTime(oStart + delta + oDur);
                if (snapped is { } s0 && (snappedEnd == null || Math.Abs(s0 - (oStart + delta)) <= Math.Abs(snappedEnd.Value - (oStart + delta + oDur))))
                { delta = s0 - oStart; _snapAt = s0; }
                else if (snappedEnd is { } s1) { delta = s1 - oDur - oStart; _snapAt = s1; }
                // Clamped again because snapping the end can pull the start below zero.
                delta = Math.Max(delta, -groupMin);
                foreach (var (it, s, _, _) in _orig) it.Start = s + delta;
                // Only the anchor changes lane, only into a different lane of the same kind; its
                // linked partners stay where they are.
                if (LaneAt(p.Y) is var (lane, _, _) && Project!.TrackOf(anchor) is { } current
                    && lane != current && lane.Kind == current.Kind)
                {
                    current.Items.Remove(anchor);
                    lane.Items.Add(anchor);
                }
                break;
            }
            case Mode.TrimStart:
            {
                // lo keeps the start at zero or later, and for video it also keeps every member's
                // In from going negative; e.g. Start 3, In 1 and Speed 1 give lo = −1.
                double lo = -oStart;
                if (anchor.Kind == ItemKind.Video) lo = Math.Max(lo, _orig.Max(o => -o.In / Math.Max(0.01, o.Item.Speed)));
                // The upper bound keeps at least 0.1 s of duration.
                delta = Math.Clamp(delta, lo, oDur - 0.1);
                if (SnapTime(oStart + delta) is { } sn) { delta = Math.Clamp(sn - oStart, lo, oDur - 0.1); _snapAt = oStart + delta; }
                foreach (var (it, s, inn, dur) in _orig)
                {
                    // Start and Duration move in opposite directions, so End stays put; for video,
                    // In follows by delta × Speed.
                    it.Start = s + delta;
                    it.Duration = dur - delta;
                    if (it.Kind == ItemKind.Video) it.In = inn + delta * it.Speed;
                }
                break;
            }
            default: // TrimEnd
            {
                // hi is the unused source left after Out; e.g. SourceDuration 20, In 5, Speed 1
                // and Duration 10 allow 5 more seconds.
                double hi = double.MaxValue;
                foreach (var o in _orig.Where(o => o.Item.Kind == ItemKind.Video && o.Item.SourceDuration > 0))
                    hi = Math.Min(hi, (o.Item.SourceDuration - o.In) / Math.Max(0.01, o.Item.Speed) - o.Duration);
                delta = Math.Clamp(delta, 0.1 - oDur, hi);
                if (SnapTime(oStart + oDur + delta) is { } sn) { delta = Math.Clamp(sn - oStart - oDur, 0.1 - oDur, hi); _snapAt = oStart + oDur + delta; }
                foreach (var (it, _, _, dur) in _orig) it.Duration = dur + delta;
                break;
            }
        }
        // Drag steps auto-scroll near either edge and raise Changed each time.
        AutoScroll(p.X);
        Changed?.Invoke();
        InvalidateVisual();
    }

    /// <summary>
    /// Shows a resize cursor on the trim bands of wide blocks, a hand elsewhere on a block, and
    /// null for the default cursor.
    /// </summary>
    private Cursor? HoverCursor(Point p)
    {
        if (p.X < HeaderWidth || p.Y < RulerHeight || LaneAt(p.Y) is not var (track, _, _)) return null;
        foreach (var i in track.Items)
        {
            double a = X(i.Start), b = X(i.End);
            if (p.X < a - 2 || p.X > b + 2) continue;
            return b - a > EdgeGrab * 3 && (p.X - a <= EdgeGrab || b - p.X <= EdgeGrab) ? Cursors.SizeWE : Cursors.Hand;
        }
        return null;
    }

    /// <summary>±9px edge magnetism against other items, zero and the playhead (Alt frees). In seconds.</summary>
    private double? SnapTime(double t)
    {
        // Holding Alt turns snapping off.
        if (Project == null || Keyboard.Modifiers.HasFlag(ModifierKeys.Alt)) return null;
        // Dragged items are excluded so they never snap to themselves.
        var moving = _orig.Select(o => o.Item).ToHashSet();
        // The tolerance starts at 9 px in seconds (0.225 s at 40 px/s) and shrinks to each closer
        // hit, so the nearest candidate wins.
        double tol = SnapPixels / _pps;
        double? best = null;
        foreach (var e in Project.AllItems.Where(i => !moving.Contains(i)).SelectMany(i => new[] { i.Start, i.End }).Append(0).Append(_playhead))
            if (Math.Abs(e - t) is var d && d < tol) { tol = d; best = e; }
        return best;
    }

    private void AutoScroll(double x)
    {
        // Scrolls by 12 px for each call while the pointer is within 30 px of the right edge or 20
        // px of the header.
        if (x > ActualWidth - 30) Offset += 12 / _pps;
        else if (x < HeaderWidth + 20 && _offset > 0) Offset -= 12 / _pps;
    }

    protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
    {
        var mode = _mode;
        _mode = Mode.None;
        _snapAt = null;
        ReleaseMouseCapture();
        if (mode is Mode.Move or Mode.TrimStart or Mode.TrimEnd)
        {
            // A drag counts as moved when any member's start or duration changed by more than
            // 1e-6, or when TrackOf finds no track for the first member.
            bool moved = _orig.Any(o => Math.Abs(o.Item.Start - o.Start) > 0.000001 || Math.Abs(o.Item.Duration - o.Duration) > 0.000001)
                         || Project?.TrackOf(_orig[0].Item) == null;
            // EditCommitted fires for every drag, and Changed fires again when nothing moved.
            EditCommitted?.Invoke();
            if (!moved) Changed?.Invoke();
            // Nothing is being dragged any more, so a later drop snaps to these items too.
            _orig.Clear();
        }
        InvalidateVisual();
    }

    protected override void OnMouseWheel(MouseWheelEventArgs e)
    {
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
        {
            // Ctrl zooms by 1.25 or 0.8 about the pointer; e.g. x 338 at 40 px/s and offset 0 is 5
            // s, and at 50 px/s the new offset is 5 − 200/50 = 1.
            double anchor = Math.Max(HeaderWidth, e.GetPosition(this).X), anchorT = T(anchor);
            _pps = Math.Clamp(_pps * (e.Delta > 0 ? 1.25 : 0.8), 1.5, 800);
            _offset = Math.Max(0, anchorT - (anchor - HeaderWidth) / _pps);
            ViewChanged?.Invoke();
            InvalidateVisual();
            e.Handled = true;
        }
        else if (!Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
        {
            // A 120-unit wheel notch scrolls 90 px; Shift input is left unhandled.
            Offset -= e.Delta / 120.0 * 90 / _pps;
            e.Handled = true;
        }
    }

    /// <summary>
    /// Data format whose payload is a single path string.
    /// </summary>
    public const string MediaFormat = "telsavia-studio-media";   // a library path

    /// <summary>
    /// Hover state during a drag, drawn by OnRender and cleared on leave or drop.
    /// </summary>
    private EditTrack? _dropTrack;
    private double? _dropTime;

    protected override void OnDragOver(DragEventArgs e)
    {
        // Drags that carry neither format are refused.
        if (!e.Data.GetDataPresent(MediaFormat) && !e.Data.GetDataPresent(DataFormats.FileDrop))
        { e.Effects = DragDropEffects.None; e.Handled = true; return; }
        var p = e.GetPosition(this);
        _dropTrack = LaneAt(p.Y)?.Track;
        // A pointer over the header counts as the header edge.
        _dropTime = Math.Max(0, T(Math.Max(HeaderWidth, p.X)));
        if (SnapTime(_dropTime.Value) is { } s) _dropTime = s;   // drops butt onto what they land beside
        e.Effects = DragDropEffects.Copy;
        e.Handled = true;
        InvalidateVisual();
    }

    protected override void OnDragLeave(DragEventArgs e) { _dropTrack = null; _dropTime = null; InvalidateVisual(); }

    protected override void OnDrop(DragEventArgs e)
    {
        var p = e.GetPosition(this);
        var lane = LaneAt(p.Y)?.Track;
        // Reuses the snapped hover time when there is one.
        double at = _dropTime ?? Math.Max(0, T(p.X));
        _dropTrack = null;
        _dropTime = null;
        InvalidateVisual();

        // A single library path takes precedence over a file list.
        string? single = e.Data.GetData(MediaFormat) as string;
        string[] paths = single != null ? new[] { single }
            : (e.Data.GetData(DataFormats.FileDrop) as string[]) ?? Array.Empty<string>();
        // Every path is reported with the same time and lane.
        foreach (string path in paths)
            MediaDropped?.Invoke(path, at, lane!);
        e.Handled = true;
    }

    /// <summary>
    /// None is idle, Scrub drives the playhead, and the other three edit the _orig group.
    /// </summary>
    private enum Mode { None, Scrub, Move, TrimStart, TrimEnd }
}
