using System.Text.Json.Nodes;
using Telsavia.Core.Integrations;
using Telsavia.Core.Update;
using Telsavia.Stubs.DiscordStub;

namespace Telsavia.Core.Tests;

public class IntegrationTests
{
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
        await using (var same = await UpdateServerAsync(current))
        {
            using var checker = new UpdateChecker($"{same.Url}/updates/manifest.json");
            Assert.Null(await checker.CheckAsync());
        }
        await using var newer = await UpdateServerAsync(new Version(current.Major, current.Minor + 1, 0));
        using var newerChecker = new UpdateChecker($"{newer.Url}/updates/manifest.json");

        var update = await newerChecker.CheckAsync();

        Assert.NotNull(update);
        Assert.Equal(current.Minor + 1, update.Version.Minor);
        var installer = await newerChecker.DownloadAsync(update);
        Assert.Equal("installer bytes", File.ReadAllText(installer));
        UpdateChecker.CleanupDownloads();
        Assert.False(File.Exists(installer));
    }

    [Fact]
    public async Task ADownloadWhoseHashDiffersIsRefusedAndRemoved()
    {
        await using var server = await UpdateServerAsync(new Version(99, 0));
        using var checker = new UpdateChecker($"{server.Url}/updates/manifest.json");
        var update = (await checker.CheckAsync())! with { Sha256 = new string('0', 64) };

        await Assert.ThrowsAsync<InvalidDataException>(() => checker.DownloadAsync(update));
        Assert.Empty(Directory.GetFiles(UpdateChecker.DownloadDirectory));
    }

    [Fact]
    public async Task APresenceReachesDiscordWithTheDetailsAndButtons()
    {
        var folder = TestEnv.NewFolder();
        Environment.SetEnvironmentVariable("XDG_RUNTIME_DIR", folder);
        await using var discord = new DiscordIpcStub(Path.Combine(folder, "discord-ipc-0"));
        var received = new TaskCompletionSource<JsonNode?>();
        discord.ActivityReceived += activity => { if (activity is not null) received.TrySetResult(activity); };
        using var presence = new DiscordPresence("100000000000000001");

        await presence.SetAsync(new PresenceStatus("Clipping Wardogs", "with LensCap", DateTime.UtcNow,
            new[] { ("Get LensCap", "https://downloads.example") }, "Wardogs with LensCap", "Wardogs", "https://clips.example/art/wardogs.png"));

        var activity = (await received.Task.WaitAsync(TimeSpan.FromSeconds(15)))!;
        Assert.Equal("Clipping Wardogs", activity["details"]!.GetValue<string>());
        Assert.Equal("with LensCap", activity["state"]!.GetValue<string>());
        Assert.Equal("Get LensCap", activity["buttons"]![0]!["label"]!.GetValue<string>());
    }

    [Fact]
    public async Task AKnownExeHasItsNameAndIcon_AndAnUnknownOneNone()
    {
        await using var server = await ClipServerHost.StartAsync();
        var art = new GameArtClient(server.Url, null);

        var known = await art.LookupAsync("/games/wardogs/WARDOGS.EXE", "WARDOGS");

        Assert.Equal("Wardogs", known?.Name);
        Assert.Equal("https://clips.example/art/wardogs.png", known?.IconUrl);
        Assert.Null(await art.LookupAsync("/games/unknown.exe", "unknown"));
    }
}
