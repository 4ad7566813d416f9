/*
 * Exercises capture end to end on a live display with ffmpeg. Each test builds fresh settings
 * through TestEnv, starts a CaptureService, ReplayBuffer or ScreenshotService, and lets it record
 * in real time with Task.Delay. It then checks what landed on disk by probing the file or reading
 * its bytes. States the service reaches on its own are observed by polling through WaitForAsync,
 * and lengths are checked as ranges of seconds rather than exact values.
 */
using System.Net;
using System.Net.Sockets;
using Telsavia.Core.Capture;
using Telsavia.Core.Editing;

namespace Telsavia.Core.Tests;

/// <summary>Records the Xvfb display that .ci/run starts; one class, so the tests that change DISPLAY run alone.</summary>
public class CaptureTests
{
    /// <summary>
    /// Checks the condition every 100 ms, up to seconds × 10 times, and returns at once if it
    /// already holds. The final check after the loop lets a condition that came true during the
    /// last delay still count, so seconds = 5 waits about 5 s at most.
    /// </summary>
    private static async Task<bool> WaitForAsync(Func<bool> condition, int seconds)
    {
        for (int i = 0; i < seconds * 10 && !condition(); i++) await Task.Delay(100);
        return condition();
    }

    [Fact]
    public async Task SavingTheLastSecondsGivesAClipOfThatLengthWithTheMomentInIt()
    {
        var settings = TestEnv.Settings();
        var statuses = new List<ServiceStatus>();
        var saved = new List<ClipResult>();
        await using var service = new CaptureService(settings);
        service.StatusChanged += statuses.Add;
        service.ClipSaved += saved.Add;
        await service.StartAsync();
        // Five seconds of recording, so the buffer holds more than the 3 s asked for below.
        await Task.Delay(5000);
        Highlights.Add("bookmark", 1f);
        await Task.Delay(1000);

        // The clip hotkey pressed twice: each save is a file of its own, announced once.
        var clips = await Task.WhenAll(service.SaveClipAsync(3), service.SaveClipAsync(3));
        var clip = clips[0];

        Assert.NotNull(clip);
        Assert.Equal(clips.Select(c => c!.Path).Order(), saved.Select(c => c.Path).Order());
        // Exactly two files in the game folder: the two concurrent saves wrote separate files
        // rather than one overwriting the other.
        Assert.Equal(2, Directory.GetFiles(Path.GetDirectoryName(clip.Path)!).Length);
        Assert.Equal(Path.Combine(settings.ClipDirectory, "Desktop"), Path.GetDirectoryName(clip.Path));
        // The game name comes first, then a timestamp whose year begins with "20".
        Assert.StartsWith("Desktop 20", Path.GetFileName(clip.Path));
        var probe = await TestEnv.ProbeAsync(clip.Path);
        // Three seconds asked; 2.5 to 4.5 s are accepted.
        Assert.InRange(probe.Duration, 2.5, 4.5);
        // The first status raised after StartAsync must be Recording.
        Assert.Equal(ServiceStatus.Recording, statuses.First());
        // Marked a second before the save, so about 2 s into a 3 s clip, where the Studio reads it back.
        var proxy = new ProxyCache(TestEnv.NewFolder()).Get(clip.Path)!;
        // The proxy is built in the background, so Ready is polled for up to 30 s before its
        // moments are read.
        Assert.True(await WaitForAsync(() => proxy.Ready, 30));
        var moment = Assert.Single(proxy.Info.Moments);
        Assert.Equal("bookmark", moment.Kind);
        Assert.InRange(moment.At, 1.5, 2.5);
    }

    [Fact]
    public async Task WhileWaitingForAGameNoFootageOlderThanTheBufferIsSaved()
    {
        var settings = TestEnv.Settings();
        // A 2 s buffer, so the 4 s wait below is longer than anything the buffer may keep.
        settings.BufferSeconds = 2;
        await using var service = new CaptureService(settings);
        await service.StartAsync();
        Assert.True(await WaitForAsync(() => service.Status == ServiceStatus.Recording, 5));
        await Task.Delay(3000);

        // Changed on the live settings object after start; the test relies on the service noticing
        // and, with no game in front, moving to WaitingForGame.
        settings.RecordOnlyInGames = true;
        Assert.True(await WaitForAsync(() => service.Status == ServiceStatus.WaitingForGame, 5));
        await Task.Delay(4000);

        // By now all footage is older than the 2 s buffer, so the save gives null instead of a
        // clip from before the wait.
        Assert.Null(await service.SaveClipAsync(null));
    }

    [Fact]
    public async Task ASpanAcrossARestartIsSavedAsTwoClips()
    {
        var settings = TestEnv.Settings();
        ClipResult? earlier = null;
        Action<ClipResult> onEarlier = clip => earlier = clip;
        // EarlierPartSaved is static, so the handler is removed in finally to keep it from hearing
        // saves made by other tests.
        ReplayBuffer.EarlierPartSaved += onEarlier;
        try
        {
            await using var buffer = new ReplayBuffer(settings);
            buffer.Start();
            await Task.Delay(4500);
            // Stopping and restarting splits the buffer in two, about 4.5 s on each side.
            await buffer.StopAsync();
            buffer.Start();
            await Task.Delay(4500);

            // Thirty seconds is more than the roughly 9 s recorded. The returned clip is the part
            // after the restart, and the part before it comes through EarlierPartSaved as a
            // separate file.
            var newer = await buffer.SaveAsync(30, "Desktop");

            Assert.NotNull(newer);
            Assert.NotNull(earlier);
            Assert.NotEqual(earlier.Path, newer.Path);
            Assert.True(File.Exists(earlier.Path));
            // Together the two parts cover about 9 s; 4 to 12 s are accepted.
            Assert.InRange(earlier.Duration.TotalSeconds + newer.Duration.TotalSeconds, 4, 12);

            // The stream replay goes to its own file: no earlier part lands in the library.
            var inLibrary = Directory.GetFiles(settings.ClipDirectory, "*", SearchOption.AllDirectories).Length;
            var replay = await buffer.SaveAsync(30, "Replay", destination: Path.Combine(TestEnv.NewFolder(), "replay.mp4"));
            Assert.True(File.Exists(replay!.Path));
            Assert.Equal(inLibrary, Directory.GetFiles(settings.ClipDirectory, "*", SearchOption.AllDirectories).Length);
        }
        finally { ReplayBuffer.EarlierPartSaved -= onEarlier; }
    }

    [Fact]
    public async Task AScreenshotIsAPngInTheGamesFolder()
    {
        var settings = TestEnv.Settings();
        // The screenshot goes into a folder named after the game passed in.
        var path = await ScreenshotService.CaptureAsync(settings, "Wardogs");
        Assert.Equal(Path.Combine(settings.ClipDirectory, "Wardogs"), Path.GetDirectoryName(path));
        // The first four bytes of a PNG signature: 0x89, then "PNG".
        Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, File.ReadAllBytes(path)[..4]);
    }

    [Fact]
    public async Task TooLittleFreeSpacePausesAndGivesNoClip()
    {
        var settings = TestEnv.Settings();
        // No disk has a billion gigabytes free, so the free-space check always fails and the
        // service pauses.
        settings.MinFreeSpaceGb = 1e9;
        await using var service = new CaptureService(settings);
        await service.StartAsync();

        Assert.True(await WaitForAsync(() => service.Status == ServiceStatus.Paused, 5));
        Assert.Null(await service.SaveClipAsync(null));
    }

    [Fact]
    public async Task AMissingDisplayEndsInReconnectingOrErrorWithTheReason()
    {
        var display = Environment.GetEnvironmentVariable("DISPLAY");
        // A display number with no X server, so capture cannot open it. DISPLAY is process-wide,
        // hence the restore in finally.
        Environment.SetEnvironmentVariable("DISPLAY", ":97");
        try
        {
            await using var service = new CaptureService(TestEnv.Settings());
            await service.StartAsync();
            // The first wait accepts either state and checks that a reason was recorded; the
            // second then requires the service to have given up with Error.
            Assert.True(await WaitForAsync(() => service.Status is ServiceStatus.Reconnecting or ServiceStatus.Error, 10));
            Assert.False(string.IsNullOrWhiteSpace(service.LastError));
            Assert.True(await WaitForAsync(() => service.Status == ServiceStatus.Error, 10));
        }
        finally { Environment.SetEnvironmentVariable("DISPLAY", display); }
    }

    [Fact]
    public async Task StreamingSendsTheScreenToTheIngest()
    {
        var folder = TestEnv.NewFolder();
        // Port 0 makes the system pick a free port. The listener is stopped straight away so that
        // ffmpeg can bind the same port for its RTMP server.
        var port = new TcpListener(IPAddress.Loopback, 0);
        port.Start();
        var url = $"rtmp://127.0.0.1:{((IPEndPoint)port.LocalEndpoint).Port}/live/test";
        port.Stop();
        var received = Path.Combine(folder, "received.flv");
        // ffmpeg listens as the RTMP ingest and copies whatever arrives into an FLV file. It runs
        // until the stream closes or 60 s pass, and the one-second delay below gives it time to
        // start listening.
        var ingest = FfmpegLocator.RunAsync($"-y -listen 1 -i {url} -c copy \"{received}\"", TimeSpan.FromSeconds(60), CancellationToken.None);
        await Task.Delay(1000);
        await using var service = new CaptureService(TestEnv.Settings());

        service.StartStreaming(url);
        await Task.Delay(4000);
        Assert.True(service.Streaming);
        await service.StopStreamingAsync();
        Assert.False(service.Streaming);

        // The ingest ends once StopStreamingAsync closes the stream, so awaiting it means
        // received.flv is complete before it is probed.
        await ingest;
        var probe = await TestEnv.ProbeAsync(received);
        Assert.True(probe.HasVideo);
        Assert.True(probe.Duration > 1);
    }
}
