/*
 * Tests the update checker, Discord presence and game art lookup against local servers.
 * ClipServerHost serves the update manifest and the games list from its data folder,
 * DiscordIpcStub takes the presence over a Unix socket, and a throwaway WebApplication plays a
 * captive portal that answers every request. Each server lives only for its test and is disposed
 * with await using.
 */
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Telsavia.Core.Integrations;
using Telsavia.Core.Update;
using Telsavia.Stubs.DiscordStub;

namespace Telsavia.Core.Tests;

public class IntegrationTests
{
    /// <summary>
    /// The version to advertise is passed as a server setting, and the installer the manifest
    /// points to is placed under the data folder's updates directory.
    /// </summary>
    private static async Task<ClipServerHost> UpdateServerAsync(Version version)
    {
        var server = await ClipServerHost.StartAsync("--UpdateVersion", version.ToString());
        Directory.CreateDirectory(Path.Combine(server.Data, "updates"));
        File.WriteAllText(Path.Combine(server.Data, "updates", "LensCapSetup.exe"), "installer bytes");
        return server;
    }

    [Fact]
    public async Task OnlyANewerVersionIsAnUpdate_AndItsInstallerDownloads()
    {
        var current = UpdateChecker.CurrentVersion;
        // The same version and an older one (one major lower, minor 9) must both give no update.
        foreach (var notNewer in new[] { current, new Version(current.Major - 1, 9) })
        {
            await using var server = await UpdateServerAsync(notNewer);
            using var checker = new UpdateChecker($"{server.Url}/updates/manifest.json");
            Assert.Null(await checker.CheckAsync());
        }
        await using var newer = await UpdateServerAsync(new Version(current.Major, current.Minor + 1, 0));
        using var newerChecker = new UpdateChecker($"{newer.Url}/updates/manifest.json");

        var update = await newerChecker.CheckAsync();

        Assert.NotNull(update);
        Assert.Equal(current.Minor + 1, update.Version.Minor);
        var installer = await newerChecker.DownloadAsync(update);
        Assert.Equal("installer bytes", File.ReadAllText(installer));
        // CleanupDownloads removes the downloaded installer from DownloadDirectory.
        UpdateChecker.CleanupDownloads();
        Assert.False(File.Exists(installer));
    }

    [Fact]
    public async Task ADownloadWhoseHashDiffersIsRefusedAndRemoved()
    {
        await using var server = await UpdateServerAsync(new Version(99, 0));
        using var checker = new UpdateChecker($"{server.Url}/updates/manifest.json");
        // Keeps the real manifest but swaps its hash for one that differs from the installer's, so
        // verification must fail.
        var update = (await checker.CheckAsync())! with { Sha256 = new string('0', 64) };

        await Assert.ThrowsAsync<InvalidDataException>(() => checker.DownloadAsync(update));
        // The rejected file is removed, not left in the download directory.
        Assert.Empty(Directory.GetFiles(UpdateChecker.DownloadDirectory));
    }

    [Fact]
    public async Task APresenceReachesDiscordWithTheDetailsAndButtons()
    {
        var folder = TestEnv.NewFolder();
        // The presence is expected to look for the socket under XDG_RUNTIME_DIR, where the stub is
        // bound just below.
        Environment.SetEnvironmentVariable("XDG_RUNTIME_DIR", folder);
        await using var discord = new DiscordIpcStub(Path.Combine(folder, "discord-ipc-0"));
        var received = new TaskCompletionSource<JsonNode?>();
        var cleared = new TaskCompletionSource();
        // The first non-null activity completes received. A null only counts as the clear once an
        // activity has arrived, so an early null is ignored.
        discord.ActivityReceived += activity =>
        {
            if (activity is not null) received.TrySetResult(activity);
            else if (received.Task.IsCompleted) cleared.TrySetResult();
        };
        using var presence = new DiscordPresence("100000000000000001");

        await presence.SetAsync(new PresenceStatus("Clipping Wardogs", "with LensCap", DateTime.UtcNow,
            new[] { ("Get LensCap", "https://downloads.example") }, "Wardogs with LensCap", "Wardogs", "https://clips.example/art/wardogs.png"));

        // WaitAsync throws TimeoutException if nothing arrives within 15 s, failing the test.
        var activity = (await received.Task.WaitAsync(TimeSpan.FromSeconds(15)))!;
        Assert.Equal("Clipping Wardogs", activity["details"]!.GetValue<string>());
        Assert.Equal("with LensCap", activity["state"]!.GetValue<string>());
        Assert.Equal("Get LensCap", activity["buttons"]![0]!["label"]!.GetValue<string>());

        // No game in front, or the setting off: the presence is cleared.
        await presence.SetAsync(null);
        await cleared.Task.WaitAsync(TimeSpan.FromSeconds(15));
    }

    [Fact]
    public async Task AKnownExeHasItsNameAndIcon_AndAnUnknownOneNone()
    {
        await using var server = await ClipServerHost.StartAsync();
        // games.json is written after the server has started; the lookup below relies on it being
        // read per request.
        File.WriteAllText(Path.Combine(server.Data, "games.json"), """[{ "Exe": "wardogs.exe", "Name": "Wardogs", "IconUrl": "https://clips.example/art/wardogs.png" }]""");
        var art = new GameArtClient(server.Url, null);

        // The path's file name is upper case while the list has wardogs.exe, so the match must
        // ignore case.
        var known = await art.LookupAsync("/games/wardogs/WARDOGS.EXE", "WARDOGS");

        Assert.Equal("Wardogs", known?.Name);
        Assert.Equal("https://clips.example/art/wardogs.png", known?.IconUrl);
        Assert.Null(await art.LookupAsync("/games/unknown.exe", "unknown"));

        // A captive portal answers every address with its own page, some in a charset .NET does not know.
        await using var portal = WebApplication.Create(new[] { "--urls", "http://127.0.0.1:0" });
        portal.MapGet("/{**any}", (HttpContext context) =>
        {
            // Every path gets a 200 HTML page. A request for login.exe is labelled with
            // windows-1252, a charset .NET does not know by default.
            context.Response.ContentType = context.Request.Query["exe"] == "login.exe" ? "text/html; charset=windows-1252" : "text/html";
            return context.Response.WriteAsync("<html><body>Sign in to the Wi-Fi</body></html>");
        });
        await portal.StartAsync();
        var behindPortal = new GameArtClient(portal.Urls.First(), null);
        // Both answers, with known and unknown charset alike, must give null rather than throw.
        Assert.Null(await behindPortal.LookupAsync("/games/wardogs/wardogs.exe", "Wardogs"));
        Assert.Null(await behindPortal.LookupAsync("/games/login.exe", "Login"));
    }
}
