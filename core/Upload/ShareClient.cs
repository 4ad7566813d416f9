using System.Net;
using System.Net.Http.Json;

namespace Telsavia.Core.Upload;

/// <summary>What the account may share: the encoder fits a clip to these. 0 means no limit.</summary>
public sealed record ShareLimits(long MaxBytes, int MaxSeconds)
{
    public string Summary => $"{(MaxBytes > 0 ? Clips.ClipInfo.FormatSize(MaxBytes) : "any size")}, {(MaxSeconds > 0 ? $"{MaxSeconds}s" : "any length")} per clip";
}

public sealed record ShareAccount(string Username, ShareLimits Limits);

public sealed record UploadResult(string Id, string ShareUrl);

public sealed record UploadProgress(double Percent, long BytesSent, long TotalBytes);

/// <summary>An upload of this account as the clip server lists it.</summary>
public sealed record RemoteUpload(string Id, string Game, string Title, string FileName, string ShareUrl, long SizeBytes, DateTime CreatedUtc);

/// <summary>The clip server's share API, with the account's API key.</summary>
public sealed class ShareClient : IDisposable
{
    private readonly HttpClient _http;

    public ShareClient(string serverUrl, string? apiKey)
    {
        _http = new HttpClient { BaseAddress = new Uri(serverUrl.TrimEnd('/') + "/"), Timeout = TimeSpan.FromMinutes(30) };
        if (!string.IsNullOrWhiteSpace(apiKey)) _http.DefaultRequestHeaders.Add("X-Api-Key", apiKey);
    }

    /// <summary>The signed-in account, or null without a key or when the server no longer knows it.</summary>
    public async Task<ShareAccount?> GetAccountAsync()
    {
        if (!_http.DefaultRequestHeaders.Contains("X-Api-Key")) return null;
        using var response = await _http.GetAsync("api/account");
        if (response.StatusCode == HttpStatusCode.Unauthorized) return null;
        await AccountClient.EnsureSuccessAsync(response);
        return await response.Content.ReadFromJsonAsync<ShareAccount>();
    }

    public async Task<UploadResult> UploadAsync(string path, string game, string title, IProgress<UploadProgress> progress)
    {
        await using var file = File.OpenRead(path);
        using var content = new ProgressContent(file, progress);
        var query = $"api/clips?game={Uri.EscapeDataString(game)}&title={Uri.EscapeDataString(title)}&fileName={Uri.EscapeDataString(Path.GetFileName(path))}";
        using var response = await _http.PostAsync(query, content);
        await AccountClient.EnsureSuccessAsync(response);
        return (await response.Content.ReadFromJsonAsync<UploadResult>())!;
    }

    public async Task<List<RemoteUpload>> ListUploadsAsync()
    {
        using var response = await _http.GetAsync("api/clips");
        await AccountClient.EnsureSuccessAsync(response);
        return await response.Content.ReadFromJsonAsync<List<RemoteUpload>>() ?? new();
    }

    public async Task DownloadAsync(string url, string destination)
    {
        using var response = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
        await AccountClient.EnsureSuccessAsync(response);
        var temp = destination + ".part";
        await using (var output = File.Create(temp))
            await response.Content.CopyToAsync(output);
        File.Move(temp, destination, overwrite: true);
    }

    public void Dispose() => _http.Dispose();

    /// <summary>Sends the file in chunks and reports each one as it goes out.</summary>
    private sealed class ProgressContent(Stream source, IProgress<UploadProgress> progress) : HttpContent
    {
        protected override async Task SerializeToStreamAsync(Stream stream, TransportContext? context)
        {
            var buffer = new byte[256 * 1024];
            long sent = 0, total = source.Length;
            int read;
            while ((read = await source.ReadAsync(buffer)) > 0)
            {
                await stream.WriteAsync(buffer.AsMemory(0, read));
                sent += read;
                progress.Report(new UploadProgress(total == 0 ? 100 : sent * 100.0 / total, sent, total));
            }
        }

        protected override bool TryComputeLength(out long length)
        {
            length = source.Length;
            return true;
        }
    }
}
