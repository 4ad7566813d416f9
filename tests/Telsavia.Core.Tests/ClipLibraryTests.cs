/*
 * Tests ClipLibrary and ClipTrimmer on real media made by TestEnv under a fresh ClipDirectory,
 * where the folder holding a file is read as its game. The tests cover scanning, the saved index
 * that carries share links into a new ClipLibrary, deletion and age-based retention, and trimming
 * in both modes. Trims are checked with ffprobe and by reading chapter moments back through
 * ProxyCache.
 */
using Telsavia.Core.Capture;
using Telsavia.Core.Clips;
using Telsavia.Core.Editing;

namespace Telsavia.Core.Tests;

public class ClipLibraryTests
{
    [Fact]
    public async Task ScanListsClipsAndScreenshotsWithGameDurationAndThumbnail()
    {
        var settings = TestEnv.Settings();
        var clip = await TestEnv.VideoAsync(Path.Combine(settings.ClipDirectory, "Wardogs", "Wardogs 2026-01-01 10-00-00.mp4"), 3);
        var shot = await TestEnv.PictureAsync(Path.Combine(settings.ClipDirectory, "Desktop", "Desktop 2026-01-01 10-00-05.png"));
        // A non-media file in the game folder, which Scan must leave out, so two entries are
        // expected.
        File.WriteAllText(Path.Combine(settings.ClipDirectory, "Wardogs", "notes.txt"), "not media");

        var clips = new ClipLibrary(settings).Scan();

        Assert.Equal(2, clips.Count);
        var video = clips.Single(c => c.Path == clip);
        Assert.Equal("Wardogs", video.Game);
        Assert.InRange(video.Duration.TotalSeconds, 2.8, 3.3);
        Assert.True(File.Exists(video.ThumbnailPath));
        // Three seconds shown as minutes and seconds.
        Assert.Equal("0:03", video.DurationDisplay);
        var picture = clips.Single(c => c.Path == shot);
        Assert.True(picture.IsImage);
        Assert.Equal("Desktop", picture.Game);
    }

    [Fact]
    public async Task RememberedLinksSurviveIntoANewLibrary()
    {
        var settings = TestEnv.Settings();
        var path = await TestEnv.VideoAsync(Path.Combine(settings.ClipDirectory, "Hollowcross", "a.mp4"), 1, sound: false);
        var library = new ClipLibrary(settings);
        var clip = library.FromFile(path);
        clip.ShareUrl = "http://127.0.0.1/c/abc";
        library.Remember(clip);
        // The index is written to disk, so a second ClipLibrary built from the same settings reads
        // the link back during Scan.
        await library.SaveIndexAsync();

        Assert.Equal("http://127.0.0.1/c/abc", new ClipLibrary(settings).Scan().Single().ShareUrl);
    }

    [Fact]
    public async Task DeleteAndRetentionRemoveOnlyWhatTheyShould()
    {
        var settings = TestEnv.Settings();
        var keep = await TestEnv.VideoAsync(Path.Combine(settings.ClipDirectory, "G", "keep.mp4"), 1, sound: false);
        var old = await TestEnv.VideoAsync(Path.Combine(settings.ClipDirectory, "G", "old.mp4"), 1, sound: false);
        var gone = await TestEnv.VideoAsync(Path.Combine(settings.ClipDirectory, "G", "gone.mp4"), 1, sound: false);
        // Ten days old: past the 7-day retention set below, while the other clips are new.
        File.SetLastWriteTime(old, DateTime.Now.AddDays(-10));
        var library = new ClipLibrary(settings);

        Assert.True(library.Delete(library.FromFile(gone)));
        Assert.False(File.Exists(gone));
        // With RetentionDays still at its default, retention removes nothing.
        Assert.Equal(0, library.ApplyRetention());

        settings.RetentionDays = 7;
        // Only old.mp4 is more than 7 days old, so exactly one file goes.
        Assert.Equal(1, library.ApplyRetention());
        Assert.False(File.Exists(old));
        Assert.True(File.Exists(keep));
    }

    [Theory]
    [InlineData(TrimMode.Fast)]
    [InlineData(TrimMode.Precise)]
    public async Task TrimGivesTheAskedLengthWithTheMomentsInside(TrimMode mode)
    {
        var folder = TestEnv.NewFolder();
        // A capture with moments at 2 s (cut away) and 3.5 s (kept).
        var source = Path.Combine(folder, "source.mp4");
        // ChapterMetadata writes an ffmpeg metadata file. The remux takes streams from the first
        // input and chapters from the second, and -c copy leaves the video untouched.
        File.WriteAllText(source + ".txt", Highlights.ChapterMetadata([(2, "bookmark"), (3.5, "bookmark")]));
        await FfmpegLocator.RunAsync($"-i \"{await TestEnv.VideoAsync(Path.Combine(folder, "raw.mp4"), 6)}\" -i \"{source}.txt\" -map 0 -map_chapters 1 -c copy \"{source}\"",
            TimeSpan.FromMinutes(1), CancellationToken.None);
        var output = Path.Combine(folder, "out.mp4");

        // Cut between keyframes (one a second): Fast keeps the frames from the keyframe before,
        // Precise only the asked 2 s (60 frames).
        await ClipTrimmer.TrimAsync(source, TimeSpan.FromSeconds(2.5), TimeSpan.FromSeconds(4.5), output, mode);

        // Precise must be close to 2 s; Fast may run to 3.1 s, since it starts at the keyframe at
        // 2 s before 2.5.
        Assert.InRange((await TestEnv.ProbeAsync(output)).Duration, 1.9, mode == TrimMode.Precise ? 2.1 : 3.1);
        var frames = await FfmpegLocator.RunProbeAsync($"-v error -select_streams v -count_packets -show_entries stream=nb_read_packets -of csv=p=0 \"{output}\"",
            TimeSpan.FromSeconds(30), CancellationToken.None);
        // At 30 fps, 2 s is 60 frames; Fast may carry up to 91.
        Assert.InRange(int.Parse(frames), 59, mode == TrimMode.Precise ? 61 : 91);
        var proxy = new ProxyCache(Path.Combine(folder, "proxies")).Get(output)!;
        for (int i = 0; i < 300 && !proxy.Ready; i++) await Task.Delay(100);
        // The moment at 3.5 s lies 1.0 s after the 2.5 s cut in both modes, and the one at 2 s is
        // gone.
        Assert.Equal(1.0, Assert.Single(proxy.Info.Moments).At, 0.05);
    }

    [Fact]
    public async Task TrimOfAMissingFileThrowsWithFfmpegsReason()
    {
        var folder = TestEnv.NewFolder();
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            ClipTrimmer.TrimAsync(Path.Combine(folder, "missing.mp4"), TimeSpan.Zero, TimeSpan.FromSeconds(1), Path.Combine(folder, "out.mp4"), TrimMode.Fast));
        // ffmpeg's own error text is carried into the exception message, and no partial output is
        // left behind.
        Assert.Contains("No such file", error.Message);
        Assert.False(File.Exists(Path.Combine(folder, "out.mp4")));
    }
}
