using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Telsavia.Core.Capture;
using Telsavia.Core.Config;
using Telsavia.Core.Upload;

namespace Telsavia.Core.Clips;

/// <summary>
/// The clips and screenshots under ClipDirectory/&lt;Game&gt;/, plus an index in ConfigDirectory that
/// remembers what the files cannot say (share links, uploads that have no local file).
/// </summary>
public sealed class ClipLibrary
{
    private static readonly string[] MediaExtensions = { ".mp4", ".mkv", ".mov", ".webm", ".avi", ".png", ".jpg", ".jpeg" };
    private readonly TelsaviaSettings _settings;
    private readonly Dictionary<string, ClipInfo> _index = new(StringComparer.OrdinalIgnoreCase);

    public ClipLibrary(TelsaviaSettings settings)
    {
        _settings = settings;
        try
        {
            if (File.Exists(IndexPath))
                foreach (var clip in JsonSerializer.Deserialize<List<ClipInfo>>(File.ReadAllText(IndexPath)) ?? new())
                    _index[clip.Path] = clip;
        }
        // A damaged index loses links, not clips; the next save writes a fresh one.
        catch (JsonException) { }
    }

    private static string IndexPath => Path.Combine(TelsaviaSettings.ConfigDirectory, "library.json");
    public static string ThumbnailDirectory => Path.Combine(TelsaviaSettings.ConfigDirectory, "thumbnails");

    /// <summary>Every clip and screenshot on disk, newest first, with the remote-only uploads.</summary>
    public List<ClipInfo> Scan()
    {
        // Start-up retention may remove a file between the listing and its reading: it is left out.
        ClipInfo? Read(string path) { try { return FromFile(path); } catch (FileNotFoundException) { return null; } }
        var clips = Directory.Exists(_settings.ClipDirectory)
            ? Directory.EnumerateFiles(_settings.ClipDirectory, "*", SearchOption.AllDirectories).Where(IsMedia).Select(Read).OfType<ClipInfo>().ToList()
            : new List<ClipInfo>();
        lock (_index) clips.AddRange(_index.Values.Where(c => c.IsRemoteOnly && !File.Exists(c.Path)));
        return clips.OrderByDescending(c => c.Created).ToList();
    }

    private static bool IsMedia(string path) => MediaExtensions.Contains(Path.GetExtension(path).ToLowerInvariant());

    /// <summary>One file as the library shows it: the game is its folder's name.</summary>
    public ClipInfo FromFile(string path)
    {
        var info = new FileInfo(path);
        var clip = new ClipInfo
        {
            Path = info.FullName,
            FileName = Path.GetFileNameWithoutExtension(info.Name),
            Game = info.Directory?.Name ?? "Clip",
            Created = info.CreationTime,
            SizeBytes = info.Length,
        };
        lock (_index)
            if (_index.TryGetValue(clip.Path, out var known)) clip.ShareUrl = known.ShareUrl;
        if (clip.IsImage)
        {
            // A screenshot is its own picture.
            clip.ThumbnailPath = clip.Path;
            return clip;
        }
        try
        {
            clip.Duration = TimeSpan.FromSeconds(FfmpegLocator.ProbeAsync(clip.Path).GetAwaiter().GetResult().Duration);
            clip.ThumbnailPath = Thumbnail(clip);
        }
        // A file still being written or damaged stays listed, without length or picture.
        catch (Exception ex) when (ex is InvalidOperationException or TimeoutException or JsonException or KeyNotFoundException) { }
        return clip;
    }

    private static string ThumbnailPathFor(string clipPath)
        => Path.Combine(ThumbnailDirectory, Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(clipPath.ToLowerInvariant())))[..20] + ".jpg");

    /// <summary>Made once with ffmpeg and reused until the clip changes.</summary>
    private static string Thumbnail(ClipInfo clip)
    {
        var thumb = ThumbnailPathFor(clip.Path);
        if (File.Exists(thumb) && File.GetLastWriteTimeUtc(thumb) >= File.GetLastWriteTimeUtc(clip.Path)) return thumb;
        Directory.CreateDirectory(ThumbnailDirectory);
        var at = Math.Min(1, clip.Duration.TotalSeconds / 2);
        FfmpegLocator.RunAsync($"-y -ss {FfmpegLocator.Seconds(at)} -i \"{clip.Path}\" -frames:v 1 -vf scale=480:-2 -q:v 4 \"{thumb}\"",
            TimeSpan.FromSeconds(30), CancellationToken.None).GetAwaiter().GetResult();
        return thumb;
    }

    public void Remember(ClipInfo clip)
    {
        lock (_index) _index[clip.Path] = clip;
    }

    public async Task SaveIndexAsync()
    {
        string json;
        lock (_index) json = JsonSerializer.Serialize(_index.Values.ToList());
        Directory.CreateDirectory(TelsaviaSettings.ConfigDirectory);
        // A temp file of its own, so that saves at the same time do not move each other's.
        var temp = IndexPath + $".{Guid.NewGuid():N}.tmp";
        await File.WriteAllTextAsync(temp, json);
        File.Move(temp, IndexPath, overwrite: true);
    }

    /// <summary>Removes the file, its thumbnail and its index entry; false when the file cannot be removed (still open).</summary>
    public bool Delete(ClipInfo clip)
    {
        try
        {
            if (File.Exists(clip.Path)) File.Delete(clip.Path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return false; }
        try { File.Delete(ThumbnailPathFor(clip.Path)); } catch (IOException) { }
        lock (_index) _index.Remove(clip.Path);
        return true;
    }

    /// <summary>Removes clips older than RetentionDays (0 keeps everything) and returns how many went.</summary>
    public int ApplyRetention()
    {
        if (_settings.RetentionDays <= 0 || !Directory.Exists(_settings.ClipDirectory)) return 0;
        var cutoff = DateTime.Now.AddDays(-_settings.RetentionDays);
        var removed = Directory.EnumerateFiles(_settings.ClipDirectory, "*", SearchOption.AllDirectories)
            .Where(p => IsMedia(p) && File.GetLastWriteTime(p) < cutoff).ToList()
            .Count(p => Delete(new ClipInfo { Path = Path.GetFullPath(p) }));
        if (removed > 0) SaveIndexAsync().GetAwaiter().GetResult();
        return removed;
    }

    /// <summary>The account's uploads that have no local file become remote-only entries; returns how many are new.</summary>
    public async Task<int> RestoreUploadsAsync(ShareClient client)
    {
        var uploads = await client.ListUploadsAsync();
        int added = 0;
        lock (_index)
        {
            var known = _index.Values.Select(c => c.ShareUrl).ToHashSet();
            foreach (var upload in uploads.Where(u => !known.Contains(u.ShareUrl)))
            {
                var path = Path.Combine(_settings.ClipDirectory, upload.Game, upload.Title + Path.GetExtension(upload.FileName));
                if (File.Exists(path)) continue;
                _index[path] = new ClipInfo
                {
                    Path = path, FileName = upload.Title, Game = upload.Game, Created = upload.CreatedUtc.ToLocalTime(),
                    SizeBytes = upload.SizeBytes, ShareUrl = upload.ShareUrl, IsRemoteOnly = true,
                };
                added++;
            }
        }
        if (added > 0) await SaveIndexAsync();
        return added;
    }

    /// <summary>On sign-out: the account's uploads that have no local file leave the library; local clips keep their links.</summary>
    public async Task ForgetRemoteOnlyAsync()
    {
        lock (_index)
            foreach (var clip in _index.Values.Where(c => c.IsRemoteOnly).ToList())
                _index.Remove(clip.Path);
        await SaveIndexAsync();
    }

    /// <summary>Downloads a remote-only entry into its game's folder, after which it is an ordinary clip.</summary>
    public async Task DownloadAsync(ClipInfo clip, ShareClient client)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(clip.Path)!);
        await client.DownloadAsync(clip.ShareUrl!, clip.Path);
        var local = FromFile(clip.Path);
        clip.IsRemoteOnly = false;
        clip.SizeBytes = local.SizeBytes;
        clip.Duration = local.Duration;
        clip.ThumbnailPath = local.ThumbnailPath;
        Remember(clip);
        await SaveIndexAsync();
    }
}
