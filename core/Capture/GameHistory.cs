namespace Telsavia.Core.Capture;

/// <summary>The application in front: a game when its window fills its monitor.</summary>
public sealed record ForegroundApp(bool IsGame, string ExecutablePath, string DisplayName);

/// <summary>Which game was in front when, so a clip or screenshot can be filed under it.</summary>
public sealed class GameHistory
{
    private readonly List<(DateTime At, string Game)> _seen = new();

    public void Record(string game)
    {
        lock (_seen)
        {
            _seen.Add((DateTime.UtcNow, game));
            _seen.RemoveAll(s => s.At < DateTime.UtcNow.AddHours(-2));
        }
    }

    /// <summary>The last game seen within the span, else the fallback.</summary>
    public string Resolve(TimeSpan within, string fallback)
    {
        var since = DateTime.UtcNow - within;
        lock (_seen) return _seen.LastOrDefault(s => s.At >= since).Game ?? fallback;
    }
}
