using Telsavia.Core.Editing;

namespace Telsavia.Core.Tests;

public class StudioTests
{
    [Fact]
    public void ItemRulesFollowSpeedAndThePushIn()
    {
        var item = new EditItem { Start = 10, Duration = 4, In = 2, Speed = 2, Zoom = 1.5 };

        Assert.Equal(14, item.End);
        Assert.Equal(10, item.Out);
        Assert.True(item.Covers(10));
        Assert.False(item.Covers(14));
        Assert.Equal(6, item.SourceTimeAt(12));
        Assert.Equal(1, item.ZoomAt(9));
        Assert.Equal(1.25, item.ZoomAt(12), 6);
        Assert.Equal(1.5, item.ZoomAt(20));
        Assert.Equal(ItemKind.Clip, ItemKind.Video);
        Assert.Equal(ItemKind.Title, ItemKind.Text);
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

        Assert.Equal(2, pair.Count);
        Assert.Same(project.Tracks[1], project.TrackOf(pair[0]));
        Assert.Equal(TrackKind.Audio, project.TrackOf(pair[1])!.Kind);
        Assert.NotNull(pair[0].LinkId);
        Assert.Equal(pair[0].LinkId, pair[1].LinkId);
        Assert.InRange(pair[0].SourceDuration, 1.9, 2.2);
        Assert.Equal(ItemKind.Image, Assert.Single(picture).Kind);
        Assert.Equal(TrackKind.Video, project.TrackOf(picture[0])!.Kind);
    }

    [Fact]
    public async Task AProxyBecomesReadyWithInfoAndPeaks_AndAMissingFileFails()
    {
        var folder = TestEnv.NewFolder();
        var proxies = new ProxyCache(Path.Combine(folder, "proxies"));
        var video = await TestEnv.VideoAsync(Path.Combine(folder, "v.mp4"), 2);

        var proxy = proxies.Get(video)!;
        var missing = proxies.Get(Path.Combine(folder, "missing.mp4"))!;
        for (int i = 0; i < 300 && !(proxy.Ready && missing.Error is not null); i++) await Task.Delay(100);

        Assert.True(proxy.Ready);
        Assert.Equal(1, proxy.Progress);
        Assert.Equal((320, 240), (proxy.Info.Width, proxy.Info.Height));
        Assert.InRange(proxy.PeaksFor(0).Length, 95, 105);
        Assert.Contains(proxy.PeaksFor(0), level => level > 20);
        Assert.NotNull(proxy.FramePath(1));
        Assert.False(missing.Ready);
        Assert.NotNull(missing.Error);
    }

    [Fact]
    public async Task AnExportOfClipsAPictureAndTextHasTheProjectsSizeAndLength()
    {
        var folder = TestEnv.NewFolder();
        var project = new EditProject { Width = 640, Height = 360, Tracks = EditProject.CreateDefault().Tracks };
        await project.AddMediaAsync(await TestEnv.VideoAsync(Path.Combine(folder, "a.mp4"), 3), 0);
        var overlay = await project.AddMediaAsync(await TestEnv.VideoAsync(Path.Combine(folder, "b.mp4"), 3, size: "640x480"), 1.5, track: 1);
        foreach (var part in overlay) (part.Speed, part.Duration) = (2, 1.5);
        overlay[0].Scale = 0.4;
        overlay[0].Zoom = 1.3;
        overlay[0].FadeIn = 0.5;
        var picture = (await project.AddMediaAsync(await TestEnv.PictureAsync(Path.Combine(folder, "p.png")), 3, track: 2))[0];
        picture.Fill = true;
        picture.Duration = 1;
        var text = new EditItem { Kind = ItemKind.Title, Text = "Last one standing", Start = 0.5, Duration = 2, Opacity = 0.8 };
        project.Tracks[0].Items.Add(text);
        var png = await TestEnv.PictureAsync(Path.Combine(folder, "text.png"));
        var output = Path.Combine(folder, "export.mp4");

        await StudioExport.ExportAsync(project, output, new Dictionary<EditItem, string> { [text] = png }, null, CancellationToken.None);

        var probe = await TestEnv.ProbeAsync(output);
        Assert.Equal((640, 360), (probe.Width, probe.Height));
        Assert.InRange(probe.Duration, 3.9, 4.2);
        Assert.Equal(1, probe.AudioStreams);
    }
}
