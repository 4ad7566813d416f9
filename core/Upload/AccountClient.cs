using System.Net.Http.Json;
using System.Text.Json;

namespace Telsavia.Core.Upload;

public sealed record AccountResult(string ApiKey, string Username, bool EmailVerified, string? Message);

/// <summary>Creates an account or signs in on the clip server; both give the API key that ShareClient sends.</summary>
public sealed class AccountClient : IDisposable
{
    private readonly HttpClient _http;

    public AccountClient(string baseUrl)
    {
        _http = new HttpClient { BaseAddress = new Uri(baseUrl.TrimEnd('/') + "/"), Timeout = TimeSpan.FromSeconds(30) };
    }

    public Task<AccountResult> RegisterAsync(string username, string password, string email)
        => PostAsync("api/account/register", new { username, password, email });

    public Task<AccountResult> LoginAsync(string username, string password)
        => PostAsync("api/account/login", new { username, password });

    private async Task<AccountResult> PostAsync(string path, object body)
    {
        using var response = await _http.PostAsJsonAsync(path, body);
        await EnsureSuccessAsync(response);
        return (await response.Content.ReadFromJsonAsync<AccountResult>())!;
    }

    /// <summary>The server's own message (a JSON "message") becomes the exception's text, for the user to read.</summary>
    internal static async Task EnsureSuccessAsync(HttpResponseMessage response)
    {
        if (response.IsSuccessStatusCode) return;
        var text = await response.Content.ReadAsStringAsync();
        string? message = null;
        try
        {
            using var doc = JsonDocument.Parse(text);
            if (doc.RootElement.TryGetProperty("message", out var value)) message = value.GetString();
        }
        catch (JsonException) { }
        throw new HttpRequestException(message ?? $"The server answered {(int)response.StatusCode} {response.ReasonPhrase}.", null, response.StatusCode);
    }

    public void Dispose() => _http.Dispose();
}
