/*
 * Tests sharing against ClipServerHost. AccountClient registers and signs in,
 * ShareEncoder.PrepareAsync fits a clip or screenshot to ShareLimits, ShareClient uploads, and
 * ClipLibrary restores and downloads the account's uploads. Limits come from the host's settings
 * or are built directly. Prepared files are checked to be temporary copies that Cleanup removes
 * while the source stays.
 */
using System.Net.Http;
using Telsavia.Core.Capture;
using Telsavia.Core.Clips;
using Telsavia.Core.Upload;

namespace Telsavia.Core.Tests;

public class SharingTests
{
    /// <summary>
    /// Registers with a fixed password and an address derived from the name, returning the API key
    /// that ShareClient needs.
    /// </summary>
    private static async Task<string> SignUpAsync(ClipServerHost server, string name)
    {
        using var accounts = new AccountClient(server.Url);
        return (await accounts.RegisterAsync(name, "correct horse", $"{name}@example.org")).ApiKey;
    }

    [Fact]
    public async Task RegisterThenLoginGivesAKey_AndTheServersRefusalIsTheMessage()
    {
        await using var server = await ClipServerHost.StartAsync();
        using var accounts = new AccountClient(server.Url);

        var registered = await accounts.RegisterAsync("kite", "correct horse", "kite@example.org");
        var signedIn = await accounts.LoginAsync("kite", "correct horse");

        Assert.Equal(registered.ApiKey, signedIn.ApiKey);
        Assert.Equal("kite", signedIn.Username);
        // The server's refusal text becomes the HttpRequestException message word for word.
        Assert.Equal("Wrong username or password.", (await Assert.ThrowsAsync<HttpRequestException>(() => accounts.LoginAsync("kite", "wrong password"))).Message);
        // "KITE" is refused as taken after "kite", so usernames compare without regard to case.
        Assert.Equal("That username is taken.", (await Assert.ThrowsAsync<HttpRequestException>(() => accounts.RegisterAsync("KITE", "other password", "k@example.org"))).Message);
    }

    [Fact]
    public async Task AClipOverTheSizeLimitIsReencodedUnderItAndTheLinkServesIt()
    {
        var clip = await TestEnv.VideoAsync(Path.Combine(TestEnv.NewFolder(), "big.mp4"), 4, size: "1280x720");
        // MaxBytes is half the clip's size, so it is over the limit for certain. MaxSeconds of 10
        // exceeds its 4 s, so only size forces the re-encode.
        await using var server = await ClipServerHost.StartAsync("--MaxBytes", (new FileInfo(clip).Length / 2).ToString(), "--MaxSeconds", "10");
        using var client = new ShareClient(server.Url, await SignUpAsync(server, "lark"));
        var limits = (await client.GetAccountAsync())!.Limits;
        // The limits the encoder gets are read back from the account, not the numbers passed to
        // the server.
        Assert.True(new FileInfo(clip).Length > limits.MaxBytes);

        var prepared = await ShareEncoder.PrepareAsync(clip, TestEnv.Settings(), new Progress<string>(), CancellationToken.None, limits);
        var reports = new List<UploadProgress>();
        var result = await client.UploadAsync(prepared.Path, "Wardogs", "big", new SyncProgress<UploadProgress>(reports.Add));

        Assert.True(prepared.IsTemporary);
        Assert.InRange(prepared.UploadBytes, 1, limits.MaxBytes);
        // The last report must be 100%; SyncProgress ensures it arrived before UploadAsync
        // returned.
        Assert.Equal(100, reports[^1].Percent);
        using var http = new HttpClient();
        // The share link serves exactly the uploaded bytes, fetched before Cleanup deletes them.
        Assert.Equal(File.ReadAllBytes(prepared.Path), await http.GetByteArrayAsync(result.ShareUrl));
        prepared.Cleanup();
        Assert.False(File.Exists(prepared.Path));
        Assert.True(File.Exists(clip));
    }

    [Fact]
    public async Task AClipOverTheLengthLimitIsTooLong_AndOneThatFitsIsSentAsItIs()
    {
        var clip = await TestEnv.VideoAsync(Path.Combine(TestEnv.NewFolder(), "long.mp4"), 6, sound: false);
        // A 6 s clip against a 3 s limit is refused outright rather than cut.
        await Assert.ThrowsAsync<ClipTooLongException>(() =>
            ShareEncoder.PrepareAsync(clip, TestEnv.Settings(), new Progress<string>(), CancellationToken.None, new ShareLimits(100_000_000, 3)));

        // Within both limits, the original path comes back and is not marked temporary, so Cleanup
        // must leave it in place.
        var fits = await ShareEncoder.PrepareAsync(clip, TestEnv.Settings(), new Progress<string>(), CancellationToken.None, new ShareLimits(100_000_000, 60));
        Assert.False(fits.IsTemporary);
        Assert.Equal(clip, fits.Path);
        fits.Cleanup();
        Assert.True(File.Exists(clip));
    }

    [Fact]
    public async Task AScreenshotOverTheSizeLimitIsSharedAsASmallerPicture()
    {
        var shot = Path.Combine(TestEnv.NewFolder(), "Desktop", "shot.png");
        Directory.CreateDirectory(Path.GetDirectoryName(shot)!);
        // Noise does not compress, so the PNG is large.
        await FfmpegLocator.RunAsync($"-y -f lavfi -i nullsrc=s=640x480,geq=random(1)*255:128:128 -frames:v 1 \"{shot}\"", TimeSpan.FromMinutes(1), CancellationToken.None);
        // A quarter of the PNG's size, so it must shrink to fit.
        var limits = new ShareLimits(new FileInfo(shot).Length / 4, 1);

        var prepared = await ShareEncoder.PrepareAsync(shot, TestEnv.Settings(), new Progress<string>(), CancellationToken.None, limits);

        Assert.True(prepared.IsTemporary);
        Assert.EndsWith(".jpg", prepared.Path);
        // The start-of-image bytes FF D8 FF show the result really is a JPEG.
        Assert.Equal(new byte[] { 0xFF, 0xD8, 0xFF }, File.ReadAllBytes(prepared.Path)[..3]);
        Assert.InRange(prepared.UploadBytes, 1, limits.MaxBytes);
        prepared.Cleanup();
        Assert.False(File.Exists(prepared.Path));
        Assert.True(File.Exists(shot));
    }

    [Fact]
    public async Task TheAccountsUploadsBecomeRemoteOnlyEntriesThatDownload()
    {
        await using var server = await ClipServerHost.StartAsync();
        var clip = await TestEnv.VideoAsync(Path.Combine(TestEnv.NewFolder(), "Hollowcross", "round.mp4"), 2);
        using var client = new ShareClient(server.Url, await SignUpAsync(server, "wren"));
        await client.UploadAsync(clip, "Hollowcross", "round one", new Progress<UploadProgress>());
        await client.UploadAsync(clip, "Hollowcross", "round two", new Progress<UploadProgress>());
        var settings = TestEnv.Settings();
        var library = new ClipLibrary(settings);

        // Two uploads become two remote-only entries, with the upload title as FileName and the
        // game kept.
        Assert.Equal(2, await library.RestoreUploadsAsync(client));
        Assert.All(library.Scan(), c => Assert.True(c.IsRemoteOnly));
        var remote = library.Scan().Single(c => c.FileName == "round one");
        Assert.Equal("Hollowcross", remote.Game);

        await library.DownloadAsync(remote, client);

        // Downloading turns the entry into a local file with the same bytes as the upload.
        Assert.False(remote.IsRemoteOnly);
        Assert.Equal(File.ReadAllBytes(clip), File.ReadAllBytes(remote.Path));
        // The upload already in the library is not added a second time, and the other stays
        // remote-only.
        Assert.Equal(0, await library.RestoreUploadsAsync(client));
        Assert.Single(library.Scan(), c => c.IsRemoteOnly);

        // Signing out takes the account's cloud clips out of the library and its saved index; the downloaded one stays with its link.
        await library.ForgetRemoteOnlyAsync();
        var left = Assert.Single(new ClipLibrary(settings).Scan());
        Assert.Equal(remote.Path, left.Path);
        Assert.Equal(remote.ShareUrl, left.ShareUrl);
    }

    /// <summary>Reports on the caller's thread, so every report is in before the upload returns.</summary>
    private sealed class SyncProgress<T>(Action<T> report) : IProgress<T>
    {
        /// <summary>
        /// Calls the callback directly, on the thread that reports.
        /// </summary>
        public void Report(T value) => report(value);
    }
}
