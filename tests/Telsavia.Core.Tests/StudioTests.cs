/*
 * Checks the editing model and export pipeline against real media made with ffmpeg through
 * TestEnv: an EditItem's timing and zoom rules, where AddMediaAsync places each kind of media,
 * background proxy generation in ProxyCache, and a full StudioExport run. The export test builds a
 * project with a capture, a sped-up overlay, a filled picture and a text item. It then cancels one
 * export midway and checks the finished one's size, length, audio, chapters, picture brightness
 * and loudness by reading ffmpeg's printed output through Value.
 */
using Telsavia.Core.Capture;
using Telsavia.Core.Editing;

namespace Telsavia.Core.Tests;

public class StudioTests
{
    [Fact]
    public void ItemRulesFollowSpeedAndThePushIn()
    {
        // Worked numbers: End = Start + Duration = 14; Out = In + Duration × Speed = 2 + 4 × 2 =
        // 10; at time 12 the source time is 2 + (12 − 10) × 2 = 6.
        var item = new EditItem { Start = 10, Duration = 4, In = 2, Speed = 2, Zoom = 1.5 };

        Assert.Equal(14, item.End);
        Assert.Equal(10, item.Out);
        Assert.True(item.Covers(10));
        // The range is end-exclusive, so the item no longer covers time 14.
        Assert.False(item.Covers(14));
        Assert.Equal(6, item.SourceTimeAt(12));
        Assert.Equal(1, item.ZoomAt(9));
        // The push-in runs across the item's span: at 12, halfway through, zoom is 1 + 0.5 × (1.5
        // − 1) = 1.25. Before the start it stays 1, and after the end it holds at 1.5.
        Assert.Equal(1.25, item.ZoomAt(12), 6);
        Assert.Equal(1.5, item.ZoomAt(20));
    }

    [Fact]
    public async Task AddingMediaPutsEachKindOnItsTracks()
    {
        var folder = TestEnv.NewFolder();
        var project = EditProject.CreateDefault();
        Assert.Equal(TrackKind.Video, project.Tracks[1].Kind);
        Assert.Equal(TrackKind.Audio, project.Tracks[4].Kind);

        var pair = await project.AddMediaAsync(await TestEnv.VideoAsync(Path.Combine(folder, "v.mp4"), 2), 3, track: 1);
        var picture = await project.AddMediaAsync(await TestEnv.PictureAsync(Path.Combine(folder, "p.png")), 0, track: 4);
        // Music with cover art is a sound, not a video.
        var song = Path.Combine(folder, "song.mp3");
        // Builds an mp3 whose png stream is flagged as attached_pic, so it carries a picture
        // stream without being a video.
        await FfmpegLocator.RunAsync($"-y -f lavfi -i sine=duration=2 -i \"{Path.Combine(folder, "p.png")}\" -map 0 -map 1 -c:v png -disposition:v attached_pic \"{song}\"",
            TimeSpan.FromMinutes(1), CancellationToken.None);
        var sound = Assert.Single(await project.AddMediaAsync(song, 0, track: 4));

        Assert.Equal(2, pair.Count);
        Assert.Same(project.Tracks[1], project.TrackOf(pair[0]));
        Assert.Equal(TrackKind.Audio, project.TrackOf(pair[1])!.Kind);
        Assert.NotNull(pair[0].LinkId);
        Assert.Equal(pair[0].LinkId, pair[1].LinkId);
        // Allows a small margin around the 2 s length of the generated clip.
        Assert.InRange(pair[0].SourceDuration, 1.9, 2.2);
        Assert.Equal(ItemKind.Image, Assert.Single(picture).Kind);
        Assert.Equal(TrackKind.Video, project.TrackOf(picture[0])!.Kind);
        Assert.Same(project.Tracks[4], project.TrackOf(sound));
    }

    [Fact]
    public async Task AProxyBecomesReadyWithInfoAndPeaks_AndAMissingFileFails()
    {
        var folder = TestEnv.NewFolder();
        var proxies = new ProxyCache(Path.Combine(folder, "proxies"));
        var video = await TestEnv.VideoAsync(Path.Combine(folder, "v.mp4"), 2);

        var proxy = proxies.Get(video)!;
        var missing = proxies.Get(Path.Combine(folder, "missing.mp4"))!;
        // Polls every 100 ms for up to about 30 s, until the proxy is ready and the missing file
        // has reported its error.
        for (int i = 0; i < 300 && !(proxy.Ready && missing.Error is not null); i++) await Task.Delay(100);

        Assert.True(proxy.Ready);
        Assert.Equal(1, proxy.Progress);
        Assert.Equal((320, 240), (proxy.Info.Width, proxy.Info.Height));
        Assert.InRange(proxy.PeaksFor(0).Length, 95, 105);
        Assert.Contains(proxy.PeaksFor(0), level => level > 20);
        Assert.NotNull(proxy.FramePath(1));
        // Asks for a frame 0.05 s before the end, so the last frame is checked as well as one
        // inside the clip.
        Assert.NotNull(proxy.FramePath(proxy.Info.Duration - 0.05));
        Assert.False(missing.Ready);
        Assert.NotNull(missing.Error);
    }

    [Fact]
    public async Task AnExportOfClipsAPictureAndTextHasTheProjectsSizeAndLength()
    {
        var folder = TestEnv.NewFolder();
        var project = new EditProject { Width = 640, Height = 360, Tracks = EditProject.CreateDefault().Tracks };
        // A capture with a moment: its chapter must not come along into the export.
        var capture = Path.Combine(folder, "a.mp4");
        // The chapter file's timebase is 1/1000, so the chapter runs from 0 to 1 s.
        File.WriteAllText(capture + ".txt", ";FFMETADATA1\n[CHAPTER]\nTIMEBASE=1/1000\nSTART=0\nEND=1000\ntitle=bookmark\n");
        await FfmpegLocator.RunAsync($"-i \"{await TestEnv.VideoAsync(Path.Combine(folder, "raw.mp4"), 3)}\" -i \"{capture}.txt\" -map 0 -map_chapters 1 -c copy \"{capture}\"",
            TimeSpan.FromMinutes(1), CancellationToken.None);
        await project.AddMediaAsync(capture, 0);
        var overlay = await project.AddMediaAsync(await TestEnv.VideoAsync(Path.Combine(folder, "b.mp4"), 3, size: "640x480"), 1.5, track: 1);
        foreach (var part in overlay) (part.Speed, part.Duration) = (2, 1.5);
        overlay[0].Scale = 0.4;
        overlay[0].Zoom = 1.3;
        overlay[0].FadeIn = 0.5;
        var picture = (await project.AddMediaAsync(await TestEnv.PictureAsync(Path.Combine(folder, "p.png")), 3, track: 2))[0];
        picture.Fill = true;
        picture.Duration = 1;
        var text = new EditItem { Kind = ItemKind.Text, Text = "Last one standing", Start = 0.5, Duration = 2, Opacity = 0.8 };
        project.Tracks[0].Items.Add(text);
        var png = await TestEnv.PictureAsync(Path.Combine(folder, "text.png"));
        var output = Path.Combine(folder, "export.mp4");

        var texts = new Dictionary<EditItem, string> { [text] = png };
        using (var cancel = new CancellationTokenSource())
        {
            var cancelled = StudioExport.ExportAsync(project, output, texts, null, cancel.Token);
            while (!File.Exists(output) && !cancelled.IsCompleted) await Task.Delay(10);
            cancel.Cancel();
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => cancelled);
            // A cancelled export must not leave a partial file behind.
            Assert.False(File.Exists(output));
        }

        await StudioExport.ExportAsync(project, output, texts, null, CancellationToken.None);

        var probe = await TestEnv.ProbeAsync(output);
        Assert.Equal((640, 360), (probe.Width, probe.Height));
        Assert.InRange(probe.Duration, 3.9, 4.2);
        Assert.Equal(1, probe.AudioStreams);
        Assert.Empty(probe.Chapters);
        // At 3.5 s only the picture is on: the frame is not black, and the clips' sound is heard.
        var stats = new List<string>();
        // Takes one frame at 3.5 s, when only the picture is showing.
        await FfmpegLocator.RunAsync($"-ss 3.5 -i \"{output}\" -frames:v 1 -vf signalstats,metadata=print:key=lavfi.signalstats.YAVG -f null -",
            TimeSpan.FromMinutes(1), CancellationToken.None, line => { lock (stats) stats.Add(line); });
        Assert.True(Value(stats, "YAVG=") > 40);
        await FfmpegLocator.RunAsync($"-i \"{output}\" -af volumedetect -f null -", TimeSpan.FromMinutes(1), CancellationToken.None, line => { lock (stats) stats.Add(line); });
        Assert.True(Value(stats, "max_volume:") > -40);
    }

    /// <summary>
    /// Returns the number after key on the last matching line. Because stats collects lines from
    /// both ffmpeg runs, the last match is from the most recent run. The number is parsed with the
    /// invariant culture, and a trailing "dB" is removed first.
    /// </summary>
    private static double Value(List<string> lines, string key)
    {
        var line = lines.Last(l => l.Contains(key));
        return double.Parse(line[(line.IndexOf(key) + key.Length)..].Replace("dB", "").Trim(), System.Globalization.CultureInfo.InvariantCulture);
    }
}
