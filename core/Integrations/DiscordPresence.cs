using DiscordRPC;

namespace Telsavia.Core.Integrations;

/// <summary>What Discord shows: details and state lines, elapsed time since, up to two buttons, and the game's art.</summary>
public sealed record PresenceStatus(string Details, string State, DateTime Since, (string Label, string Url)[] Buttons, string? Badge, string? Game, string? GameIcon);

/// <summary>Rich presence through the Discord client's local IPC; problems are logged, never thrown.</summary>
public sealed class DiscordPresence : IDisposable
{
    private readonly DiscordRpcClient _client;
    private PresenceStatus? _last;

    public event Action<string>? Log;

    public DiscordPresence(string appId)
    {
        _client = new DiscordRpcClient(appId);
        _client.OnError += (_, e) => Log?.Invoke($"Discord: {e.Message}");
        _client.OnConnectionFailed += (_, e) => Log?.Invoke($"Discord is not reachable (pipe {e.FailedPipe}).");
        _client.Initialize();
    }

    /// <summary>Shows the status; null clears it. An unchanged status is not sent again.</summary>
    public Task SetAsync(PresenceStatus? status)
    {
        if (status == _last) return Task.CompletedTask;
        _last = status;
        try
        {
            if (status is null)
            {
                _client.ClearPresence();
                return Task.CompletedTask;
            }
            _client.SetPresence(new RichPresence
            {
                Details = status.Details,
                State = status.State,
                Timestamps = new Timestamps(status.Since),
                Buttons = status.Buttons.Select(b => new Button { Label = b.Label, Url = b.Url }).ToArray(),
                Assets = new Assets
                {
                    LargeImageKey = status.GameIcon ?? "lenscap",
                    LargeImageText = status.Game ?? "LensCap",
                    SmallImageKey = status.Badge is null ? null : "lenscap",
                    SmallImageText = status.Badge,
                },
            });
        }
        catch (Exception ex) { Log?.Invoke($"Discord presence was not set: {ex.Message}"); }
        return Task.CompletedTask;
    }

    public void Dispose() => _client.Dispose();
}
