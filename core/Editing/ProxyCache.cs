using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Telsavia.Core.Capture;
using Telsavia.Core.Config;

namespace Telsavia.Core.Editing;

/// <summary>A marked moment of a source (a chapter the capture wrote), in source seconds.</summary>
public sealed record Moment(double At, string Kind);

public sealed class MediaInfo
{
    public int Width { get; set; }
    public int Height { get; set; }
    public double Duration { get; set; }
    public List<Moment> Moments { get; set; } = new();
}

/// <summary>
/// What the Studio draws a source from, made in the background: small frames for the monitor and
/// the timeline, peaks per audio stream (50 bins a second, 0..255) and the source's info.
/// </summary>
public sealed class ProxyMedia
{
    public const double FramesPerSecond = 5;
    public const int PeaksPerSecond = 50;
    private readonly Dictionary<int, byte[]> _peaks = new();

    internal ProxyMedia(string source, string folder)
    {
        Source = source;
        Folder = folder;
    }

    public string Source { get; }
    public string Folder { get; }
    public bool Ready { get; private set; }
    public string? Error { get; private set; }
    /// <summary>0..1 while the proxy is being made.</summary>
    public double Progress { get; private set; }
    public MediaInfo Info { get; private set; } = new();

    public static bool IsImageFile(string path) => Path.GetExtension(path).ToLowerInvariant() is ".png" or ".jpg" or ".jpeg" or ".bmp" or ".gif" or ".webp";

    public byte[] PeaksFor(int audioTrack)
    {
        lock (_peaks) return _peaks.TryGetValue(audioTrack, out var peaks) ? peaks : Array.Empty<byte>();
    }

    /// <summary>The proxy frame nearest to a source time, or null before it exists.</summary>
    public string? FramePath(double sourceTime)
    {
        // ffmpeg's fps filter makes one frame per started step, rounded; the last stands for the end.
        int last = (int)Math.Round(Info.Duration * FramesPerSecond, MidpointRounding.AwayFromZero) - 1;
        var path = Path.Combine(Folder, $"f{Math.Clamp((int)Math.Round(sourceTime * FramesPerSecond), 0, Math.Max(0, last)) + 1:D6}.jpg");
        return File.Exists(path) ? path : null;
    }

    internal async Task BuildAsync(Action<ProxyMedia> updated)
    {
        try
        {
            var probe = await FfmpegLocator.ProbeAsync(Source);
            Info = new MediaInfo
            {
                Width = probe.Width, Height = probe.Height, Duration = probe.Duration,
                // The capture's untitled lead-in chapter is no moment.
                Moments = probe.Chapters.Where(c => c.Title != "").Select(c => new Moment(c.At, c.Title)).ToList(),
            };
            updated(this);
            if (IsImageFile(Source)) { Finish(updated); return; }

            var done = Path.Combine(Folder, "done");
            Directory.CreateDirectory(Folder);
            bool cached = File.Exists(done);
            double audioShare = probe.HasVideo ? 0.2 : 1;
            if (probe.HasVideo && !cached)
                await FfmpegLocator.RunAsync($"-y -i \"{Source}\" -vf fps={FfmpegLocator.Seconds(FramesPerSecond)},scale=-2:270 -q:v 6 \"{Path.Combine(Folder, "f%06d.jpg")}\"",
                    TimeSpan.FromHours(1), CancellationToken.None, line => Track(line, 0, 1 - audioShare, updated));
            for (int stream = 0; stream < probe.AudioStreams; stream++)
            {
                var peaksFile = Path.Combine(Folder, $"peaks{stream}.bin");
                if (!cached) await MakePeaksAsync(stream, peaksFile);
                var peaks = await File.ReadAllBytesAsync(peaksFile);
                lock (_peaks) _peaks[stream] = peaks;
                Progress = 1 - audioShare + audioShare * (stream + 1) / probe.AudioStreams;
                updated(this);
            }
            await File.WriteAllTextAsync(done, "");
            Finish(updated);
        }
        catch (Exception ex)
        {
            Error = ex.Message;
            updated(this);
        }
    }

    private void Finish(Action<ProxyMedia> updated)
    {
        Progress = 1;
        Ready = true;
        updated(this);
    }

    /// <summary>Reads ffmpeg's "time=" progress into this part's share of Progress.</summary>
    private void Track(string line, double from, double share, Action<ProxyMedia> updated)
    {
        int at = line.IndexOf("time=", StringComparison.Ordinal);
        if (at < 0 || Info.Duration <= 0 || !TimeSpan.TryParse(line.AsSpan(at + 5, Math.Min(11, line.Length - at - 5)), CultureInfo.InvariantCulture, out var time)) return;
        Progress = from + share * Math.Clamp(time.TotalSeconds / Info.Duration, 0, 1);
        updated(this);
    }

    /// <summary>Peak level of each 1/50 s of one audio stream, decoded as mono 8 kHz samples.</summary>
    private async Task MakePeaksAsync(int stream, string peaksFile)
    {
        var raw = Path.Combine(Folder, $"audio{stream}.raw");
        await FfmpegLocator.RunAsync($"-y -i \"{Source}\" -map 0:a:{stream} -ac 1 -ar 8000 -f s16le \"{raw}\"", TimeSpan.FromHours(1), CancellationToken.None);
        var samples = await File.ReadAllBytesAsync(raw);
        const int perBin = 8000 / PeaksPerSecond * 2;
        var peaks = new byte[(samples.Length + perBin - 1) / perBin];
        for (int bin = 0; bin < peaks.Length; bin++)
        {
            int max = 0;
            for (int i = bin * perBin; i + 1 < Math.Min(samples.Length, (bin + 1) * perBin); i += 2)
                max = Math.Max(max, Math.Abs((int)BitConverter.ToInt16(samples, i)));
            peaks[bin] = (byte)Math.Min(255, max * 255 / 32767);
        }
        await File.WriteAllBytesAsync(peaksFile, peaks);
        File.Delete(raw);
    }
}

/// <summary>One proxy per source, made on first use, in a cache folder under LocalApplicationData/Telsavia.</summary>
public sealed class ProxyCache
{
    private readonly Dictionary<string, ProxyMedia> _proxies = new(StringComparer.OrdinalIgnoreCase);
    private readonly string _folder;

    public ProxyCache(string? folder = null) => _folder = folder ?? Path.Combine(TelsaviaSettings.ConfigDirectory, "proxies");

    /// <summary>Raised from a background thread as a proxy makes progress, becomes ready or fails.</summary>
    public event Action<ProxyMedia>? Updated;

    public ProxyMedia? Get(string? source)
    {
        if (source is null) return null;
        lock (_proxies)
        {
            if (_proxies.TryGetValue(source, out var known)) return known;
            // A changed file gets a fresh proxy: the key includes its last write time.
            var stamp = File.Exists(source) ? File.GetLastWriteTimeUtc(source).Ticks : 0;
            var key = Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes($"{Path.GetFullPath(source)}|{stamp}")))[..20];
            var proxy = new ProxyMedia(source, Path.Combine(_folder, key));
            _proxies[source] = proxy;
            _ = Task.Run(() => proxy.BuildAsync(p => Updated?.Invoke(p)));
            return proxy;
        }
    }
}
