using Microsoft.AspNetCore.Builder;
using Telsavia.Stubs.ClipServer;

namespace Telsavia.Core.Tests;

/// <summary>The clip server stand-in on a free loopback port, with its data in a folder of its own.</summary>
internal sealed class ClipServerHost : IAsyncDisposable
{
    private readonly WebApplication _app;

    private ClipServerHost(WebApplication app, string data)
    {
        _app = app;
        Data = data;
    }

    public string Url => _app.Urls.First();
    public string Data { get; }

    public static async Task<ClipServerHost> StartAsync(params string[] settings)
    {
        var data = TestEnv.NewFolder();
        var app = ClipServerApp.Build(new[] { "--urls", "http://127.0.0.1:0", "--Data", data }.Concat(settings).ToArray());
        await app.StartAsync();
        return new ClipServerHost(app, data);
    }

    public async ValueTask DisposeAsync() => await _app.DisposeAsync();
}
