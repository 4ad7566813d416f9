using System.Net.Http.Json;

namespace Telsavia.Core.Integrations;

public sealed record GameArt(string Name, string? IconUrl);

/// <summary>Asks the clip server for a game's real name and icon by its executable; answers are kept per exe.</summary>
public sealed class GameArtClient(string serverUrl, string? apiKey)
{
    private readonly HttpClient _http = CreateClient(serverUrl, apiKey);
    private readonly Dictionary<string, GameArt?> _cache = new(StringComparer.OrdinalIgnoreCase);

    private static HttpClient CreateClient(string serverUrl, string? apiKey)
    {
        var http = new HttpClient { BaseAddress = new Uri(serverUrl.TrimEnd('/') + "/"), Timeout = TimeSpan.FromSeconds(10) };
        if (!string.IsNullOrWhiteSpace(apiKey)) http.DefaultRequestHeaders.Add("X-Api-Key", apiKey);
        return http;
    }

    /// <summary>Null when the server does not know the game or cannot be reached (the latter is asked again later).</summary>
    public async Task<GameArt?> LookupAsync(string exePath, string displayName)
    {
        var exe = Path.GetFileName(exePath);
        if (_cache.TryGetValue(exe, out var known)) return known;
        try
        {
            using var response = await _http.GetAsync($"api/games/lookup?exe={Uri.EscapeDataString(exe)}&name={Uri.EscapeDataString(displayName)}");
            GameArt? art = response.StatusCode == System.Net.HttpStatusCode.NotFound ? null
                : await response.EnsureSuccessStatusCode().Content.ReadFromJsonAsync<GameArt>();
            _cache[exe] = art;
            return art;
        }
        // An answer that is not the server's JSON (a proxy's or portal's page) is no art either.
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException or InvalidOperationException) { return null; }
    }
}
