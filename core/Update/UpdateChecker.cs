using System.Net.Http.Json;
using System.Reflection;
using System.Security.Cryptography;
using Telsavia.Core.Clips;
using Telsavia.Core.Config;

namespace Telsavia.Core.Update;

/// <summary>A newer release, as the update manifest describes it.</summary>
public sealed record UpdateInfo(Version Version, Uri InstallerUrl, long SizeBytes, string Sha256, string Notes)
{
    public string SizeDisplay => ClipInfo.FormatSize(SizeBytes);
}

/// <summary>Reads the update manifest ({"version", "url", "size", "sha256", "notes"}) and downloads installers.</summary>
public sealed class UpdateChecker : IDisposable
{
    private sealed record Manifest(string Version, string Url, long Size, string Sha256, string? Notes);

    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromMinutes(10) };
    private readonly Uri _manifestUrl;

    public UpdateChecker(string manifestUrl) => _manifestUrl = new Uri(manifestUrl);

    /// <summary>The running app's own assembly version.</summary>
    public static Version CurrentVersion => Assembly.GetEntryAssembly()?.GetName().Version ?? new Version(0, 0);

    public static string DownloadDirectory => Path.Combine(TelsaviaSettings.ConfigDirectory, "updates");

    /// <summary>The release the manifest names when it is newer than this one, else null.</summary>
    public async Task<UpdateInfo?> CheckAsync()
    {
        var manifest = await _http.GetFromJsonAsync<Manifest>(_manifestUrl)
            ?? throw new InvalidDataException("The update manifest is empty.");
        var version = Version.Parse(manifest.Version);
        if (version <= CurrentVersion) return null;
        // A relative installer URL is read against the manifest's own address.
        return new UpdateInfo(version, new Uri(_manifestUrl, manifest.Url), manifest.Size, manifest.Sha256, manifest.Notes ?? "");
    }

    /// <summary>Saves the installer in the downloads folder; a file whose SHA-256 differs from the manifest's is deleted and refused.</summary>
    public async Task<string> DownloadAsync(UpdateInfo update, IProgress<double>? progress = null, CancellationToken cancellationToken = default)
    {
        Directory.CreateDirectory(DownloadDirectory);
        var path = Path.Combine(DownloadDirectory, Path.GetFileName(update.InstallerUrl.LocalPath));
        using (var response = await _http.GetAsync(update.InstallerUrl, HttpCompletionOption.ResponseHeadersRead, cancellationToken))
        {
            response.EnsureSuccessStatusCode();
            await using var input = await response.Content.ReadAsStreamAsync(cancellationToken);
            await using var output = File.Create(path);
            var buffer = new byte[128 * 1024];
            long done = 0;
            int read;
            while ((read = await input.ReadAsync(buffer, cancellationToken)) > 0)
            {
                await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                done += read;
                progress?.Report(update.SizeBytes > 0 ? Math.Min(1, done / (double)update.SizeBytes) : 0);
            }
        }
        string hash;
        await using (var file = File.OpenRead(path))
            hash = Convert.ToHexString(await SHA256.HashDataAsync(file, cancellationToken));
        if (!hash.Equals(update.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            File.Delete(path);
            throw new InvalidDataException("The downloaded update does not match its published checksum, so it was deleted. Try again later.");
        }
        return path;
    }

    /// <summary>Removes installers left from earlier updates.</summary>
    public static void CleanupDownloads()
    {
        if (!Directory.Exists(DownloadDirectory)) return;
        foreach (var file in Directory.GetFiles(DownloadDirectory))
            try { File.Delete(file); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    public void Dispose() => _http.Dispose();
}
