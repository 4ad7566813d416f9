using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Telsavia.App;

/// <summary>
/// Renders the app's windows to PNG, without ever showing them on screen.
///
/// Rendering a window into a bitmap gives the same process, same resources, same code the
/// user runs, just not composited against whatever else is on their desktop.
/// </summary>
internal static class UiPreview
{
    public static async Task RenderAllAsync(string folder)
    {
        Directory.CreateDirectory(folder);

        // Windows are rendered one after another, and each is closed before the next is created.
        var main = new MainWindow();
        await ShowOffscreenAsync(main);
        main.ShowPreview(SampleClips());
        await SettleAsync();
        Save(main, Path.Combine(folder, "recording.png"));
        main.Close();

        var streaming = new StreamingWindow { Width = 1640, Height = 920 };
        await ShowOffscreenAsync(streaming);
        await SettleAsync();
        Save(streaming, Path.Combine(folder, "streaming.png"));
        streaming.Close();

        // The Studio needs real footage to have anything to show, so it is rendered from
        // the first two clips of the user's own library rather than a synthetic thumbnail.
        var real = new Telsavia.Core.Clips.ClipLibrary(App.Settings).Scan().Where(c => !c.IsImage).ToList();
        // With fewer than two non-image clips in the library, the Studio screenshot is skipped and
        // no file is written for it.
        if (real.Count >= 2)
        {
            var studio = new Studio.StudioWindow(real) { Width = 1560, Height = 940 };
            await ShowOffscreenAsync(studio);

            // A second audio track and a PiP overlay, so both are in the same screenshot as
            // everything else.
            string tone = Path.Combine(Path.GetTempPath(), "telsavia-preview-music.wav");
            // This writes a 40-second 220Hz sine at reduced volume to a temp WAV through ffmpeg's
            // lavfi source. -y overwrites the file from any earlier run.
            await Telsavia.Core.Capture.FfmpegLocator.RunAsync(
                @$"-y -f lavfi -i ""sine=frequency=220:duration=40"" -af volume=0.4 ""{tone}""",
                TimeSpan.FromMinutes(1), CancellationToken.None);

            // The second clip starts at 8s on track 1 and the tone at 2s on track 4. The tone must
            // exist before it is added.
            await studio.AddForPreviewAsync(real[0].Path, 0);
            await studio.AddForPreviewAsync(real[1].Path, 8, track: 1);
            await studio.AddForPreviewAsync(tone, 2, track: 4);

            var project = studio.ProjectForPreview;

            string overlaySource = real[1].Path;

            // Shorter than the 40s tone behind it.
            foreach (var item in project.AllItems.Where(i => i.Source == overlaySource))
                item.Duration = 20;

            // Both the video and the audio item of the second clip share its source, so the PiP
            // settings are applied only to the one on a video track.
            var overlay = project.AllItems.First(i => i.Source == overlaySource && project.TrackOf(i).Kind == Telsavia.Core.Editing.TrackKind.Video);
            overlay.Scale = 0.33;
            overlay.X = 0.805;
            overlay.Y = 0.205;

            // A label, on the primary track, so every kind of item is in the one screenshot.
            project.Tracks[0].Items.Add(new Telsavia.Core.Editing.EditItem
            {
                Kind = Telsavia.Core.Editing.ItemKind.Text,
                Text = "Last one standing",
                Start = 4,
                Duration = 14,
                Y = 0.86,
            });

            // Preview proxies are still being made in the background at this point, so wait
            // for them rather than capture a placeholder.
            for (int wait = 0; wait < 240 &&
                 project.AllItems.Select(i => i.Source).OfType<string>().Distinct().Any(s => !studio.ProxyReady(s)); wait++)
                await Task.Delay(500);

            // The overlay is selected and the preview is put at 12s, where the clip, the PiP and
            // the title all overlap.
            studio.SelectFirstWhere(item => ReferenceEquals(item, overlay));
            studio.ShowPreviewAt(12);
            await Task.Delay(800);

            await SettleAsync();
            Save(studio, Path.Combine(folder, "studio.png"));
            studio.Close();
        }

        var settings = new SettingsWindow();
        await ShowOffscreenAsync(settings);
        await SettleAsync();
        Save(settings, Path.Combine(folder, "settings.png"));
        settings.Close();
    }

    /// <summary>Shows a window far off screen, without activating it or adding it to the taskbar.</summary>
    private static async Task ShowOffscreenAsync(Window window)
    {
        window.WindowStartupLocation = WindowStartupLocation.Manual;
        // -32000 keeps the window off any monitor while it still gets a real layout and render.
        window.Left = -32000;
        window.Top = -32000;
        window.ShowActivated = false;
        window.ShowInTaskbar = false;
        window.Show();
        await SettleAsync();
    }

    private static async Task SettleAsync()
    {
        for (int i = 0; i < 3; i++)
        {
            // The dispatcher is yielded to at idle priority three times, with short delays, so
            // layout, bindings and deferred rendering finish before capture.
            await Application.Current.Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
            await Task.Delay(150);
        }
    }

    /// <summary>
    /// Draws the window's background and then its content through a VisualBrush into a
    /// bitmap at the content's own DPI, and writes that out as a PNG.
    /// </summary>
    private static void Save(Window window, string path)
    {
        // The window Content is rendered rather than the window itself, so the chrome is left out.
        // The background is painted first because Content may be transparent over it.
        var target = (FrameworkElement)window.Content;
        var dpi = VisualTreeHelper.GetDpi(target);

        // Pixel size is the layout size times the DPI scale. At 150%, 1000 DIPs become 1500 px.
        var bitmap = new RenderTargetBitmap(
            (int)(target.ActualWidth * dpi.DpiScaleX),
            (int)(target.ActualHeight * dpi.DpiScaleY),
            96 * dpi.DpiScaleX, 96 * dpi.DpiScaleY, PixelFormats.Pbgra32);

        var visual = new DrawingVisual();
        using (var context = visual.RenderOpen())
        {
            context.DrawRectangle(window.Background, null,
                new Rect(0, 0, target.ActualWidth, target.ActualHeight));
            context.DrawRectangle(new VisualBrush(target), null,
                new Rect(0, 0, target.ActualWidth, target.ActualHeight));
        }

        bitmap.Render(visual);

        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using var stream = File.Create(path);
        encoder.Save(stream);
    }

    private static List<Telsavia.Core.Clips.ClipInfo> SampleClips()
    {
        // Thumbnails already cached on disk are reused, if there are any.
        string cache = Telsavia.Core.Clips.ClipLibrary.ThumbnailDirectory;
        // At most 12 cached thumbnails are used, and they are cycled over the rows by index. With
        // none, ThumbnailPath is null.
        string[] thumbs = Directory.Exists(cache) ? Directory.GetFiles(cache, "*.jpg").Take(12).ToArray() : Array.Empty<string>();

        var now = DateTime.Now;
        var rows = new (string name, string game, int minutesAgo, double seconds, long megabytes, bool shared)[]
        {
            ("Wardogs 2026-09-27 21-14-02", "Wardogs", 5, 300, 412, true),
            ("Wardogs 2026-09-27 19-40-11 (crash)", "Wardogs", 90, 292, 398, false),
            ("Wardogs 2026-09-27 18-02-45 trimmed", "Wardogs", 200, 48, 66, false),
            ("Hollowcross 2026-09-26 22-10-09", "Hollowcross", 1400, 300, 405, false),
            ("Wardogs 2026-09-26 21-33-50", "Wardogs", 1500, 151, 207, false),
            ("Stream highlight", "Just Chatting", 3000, 30, 41, true),
            ("Wardogs 2026-09-25 23-01-18", "Wardogs", 2900, 300, 411, false),
            ("Hollowcross 2026-09-25 20-44-02", "Hollowcross", 3100, 97, 132, true),
        };

        return rows.Select((r, i) => new Telsavia.Core.Clips.ClipInfo
        {
            Path = $@"C:\Example\{r.name}.mp4",
            FileName = r.name,
            Game = r.game,
            Created = now.AddMinutes(-r.minutesAgo),
            SizeBytes = r.megabytes * 1024 * 1024,
            Duration = TimeSpan.FromSeconds(r.seconds),
            ThumbnailPath = thumbs.Length > 0 ? thumbs[i % thumbs.Length] : null,
            ShareUrl = r.shared ? "https://clips.example/k7Qe" : null,
        }).ToList();
    }
}
