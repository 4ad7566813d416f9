using System.Diagnostics;
using System.Globalization;
using Telsavia.Core.Config;

namespace Telsavia.Core.Capture;

public sealed record ClipResult(string Path, TimeSpan Duration, string GameName, long SizeBytes);

/// <summary>
/// The replay buffer: ffmpeg records the screen without pause into two-second segments in a
/// buffer folder, pruned to BufferSeconds. Each start of the recorder is a run of its own; a clip
/// joins the newest segments (no re-encode), and a span across a restart is saved as two clips.
/// </summary>
public sealed class ReplayBuffer : IAsyncDisposable
{
    private const double SegmentSeconds = 2;
    private sealed record Segment(int Run, string Path, DateTime StartUtc, DateTime EndUtc);

    /// <summary>The earlier part of a clip whose span crossed a restart of the recorder.</summary>
    public static event Action<ClipResult>? EarlierPartSaved;

    private readonly TelsaviaSettings _settings;
    private readonly string _folder = Path.Combine(Path.GetTempPath(), $"lenscap-buffer-{Environment.ProcessId}-{Guid.NewGuid().ToString("N")[..8]}");
    private readonly Dictionary<int, DateTime> _runStarts = new();
    private readonly Queue<string> _stderr = new();
    // A clip's name is only taken once ffmpeg writes the file, so saves name and write one at a time.
    private readonly SemaphoreSlim _saving = new(1, 1);
    private Process? _recorder;
    private int _run;

    public ReplayBuffer(TelsaviaSettings settings) => _settings = settings;

    public bool IsRunning => _recorder is { HasExited: false };
    public DateTime StartedUtc { get; private set; }

    /// <summary>The recorder's last words, for a reason when it died.</summary>
    public string LastOutput
    {
        get { lock (_stderr) return string.Join(" ", _stderr); }
    }

    /// <summary>The screen as ffmpeg input: gdigrab on Windows, x11grab on $DISPLAY elsewhere.</summary>
    public static string ScreenInput(int fps) => OperatingSystem.IsWindows()
        ? $"-f gdigrab -framerate {fps} -i desktop"
        : $"-f x11grab -framerate {fps} -i {Environment.GetEnvironmentVariable("DISPLAY") ?? ":0"}";

    /// <summary>ClipDirectory/&lt;Game&gt;/&lt;Game&gt; yyyy-MM-dd HH-mm-ss&lt;suffix&gt;&lt;ext&gt;, numbered when taken.</summary>
    public static string NewClipPath(TelsaviaSettings settings, string game, string suffix, string extension, DateTime? at = null)
    {
        var safe = string.Concat(game.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c)).Trim();
        var folder = Path.Combine(settings.ClipDirectory, safe);
        Directory.CreateDirectory(folder);
        var name = $"{safe} {at ?? DateTime.Now:yyyy-MM-dd HH-mm-ss}{suffix}";
        var path = Path.Combine(folder, name + extension);
        for (int i = 2; File.Exists(path); i++) path = Path.Combine(folder, $"{name} ({i}){extension}");
        return path;
    }

    public void Start()
    {
        Directory.CreateDirectory(_folder);
        _run++;
        lock (_stderr) _stderr.Clear();
        var prefix = Path.Combine(_folder, $"r{_run:D3}");
        // A keyframe every second lets a clip start within a second of the asked length. Only errors
        // are printed, so the last lines are the reason when it dies.
        _recorder = FfmpegLocator.Start($"-y -nostats -v error {ScreenInput(30)} -c:v libx264 -preset ultrafast -tune zerolatency -pix_fmt yuv420p -g 30 " +
            $"-f segment -segment_time {SegmentSeconds} -reset_timestamps 1 -segment_list_type csv -segment_list \"{prefix}.csv\" \"{prefix}-%06d.ts\"");
        StartedUtc = DateTime.UtcNow;
        lock (_runStarts) _runStarts[_run] = StartedUtc;
        _recorder.ErrorDataReceived += (_, e) =>
        {
            if (string.IsNullOrWhiteSpace(e.Data)) return;
            lock (_stderr)
            {
                _stderr.Enqueue(e.Data.Trim());
                while (_stderr.Count > 3) _stderr.Dequeue();
            }
        };
        _recorder.BeginErrorReadLine();
        _recorder.BeginOutputReadLine();
    }

    public async Task StopAsync()
    {
        var recorder = _recorder;
        _recorder = null;
        if (recorder is not null) await FfmpegLocator.StopAsync(recorder);
    }

    /// <summary>The finished segments, oldest first, from each run's segment list.</summary>
    private List<Segment> Segments()
    {
        var segments = new List<Segment>();
        KeyValuePair<int, DateTime>[] runs;
        lock (_runStarts) runs = _runStarts.ToArray();
        foreach (var (run, started) in runs)
        {
            var list = Path.Combine(_folder, $"r{run:D3}.csv");
            if (!File.Exists(list)) continue;
            using var reader = new StreamReader(new FileStream(list, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete));
            while (reader.ReadLine() is { } line)
            {
                var parts = line.Split(',');
                if (parts.Length < 3) continue;
                var path = Path.Combine(_folder, parts[0]);
                if (!File.Exists(path)) continue;
                double start = double.Parse(parts[1], CultureInfo.InvariantCulture), end = double.Parse(parts[2], CultureInfo.InvariantCulture);
                segments.Add(new Segment(run, path, started.AddSeconds(start), started.AddSeconds(end)));
            }
        }
        return segments.OrderBy(s => s.EndUtc).ToList();
    }

    /// <summary>Deletes segments that have left the buffer's span.</summary>
    public void Prune()
    {
        var cutoff = DateTime.UtcNow.AddSeconds(-_settings.BufferSeconds);
        foreach (var segment in Segments().Where(s => s.EndUtc < cutoff))
            try { File.Delete(segment.Path); } catch (IOException) { }
    }

    /// <summary>
    /// Joins the newest segments covering the seconds into a clip in the game's folder (or at
    /// destination); null when the buffer holds nothing yet.
    /// </summary>
    public async Task<ClipResult?> SaveAsync(int seconds, string game, string suffix = "", string? destination = null)
    {
        // The segment being written is not in the list yet; waiting for it brings the clip up to
        // the moment it was asked for.
        var asked = DateTime.UtcNow;
        for (int i = 0; i < 20 && IsRunning && !Segments().Any(s => s.EndUtc >= asked.AddSeconds(-0.5)); i++)
            await Task.Delay(200);

        var segments = Segments();
        if (segments.Count == 0) return null;
        var picked = new List<Segment>();
        double covered = 0;
        for (int i = segments.Count - 1; i >= 0 && covered < seconds; i--)
        {
            picked.Insert(0, segments[i]);
            covered += (segments[i].EndUtc - segments[i].StartUtc).TotalSeconds;
        }
        var parts = picked.GroupBy(s => s.Run).OrderBy(g => g.Key).Select(g => g.ToList()).ToList();
        // Only the oldest part starts past the asked span, so only it is cut.
        double cut = Math.Max(0, covered - seconds);
        await _saving.WaitAsync();
        try
        {
            // A destination is a temporary file outside the library: there only the newest part is kept.
            for (int i = 0; destination is null && i < parts.Count - 1; i++)
            {
                var earlier = await JoinAsync(parts[i], i == 0 ? cut : 0, NewClipPath(_settings, game, suffix, ".mp4", parts[i][^1].EndUtc.ToLocalTime()), game);
                EarlierPartSaved?.Invoke(earlier);
            }
            return await JoinAsync(parts[^1], parts.Count == 1 ? cut : 0, destination ?? NewClipPath(_settings, game, suffix, ".mp4"), game);
        }
        finally
        {
            _saving.Release();
        }
    }

    private async Task<ClipResult> JoinAsync(List<Segment> part, double cut, string output, string game)
    {
        var list = Path.Combine(_folder, $"join-{Guid.NewGuid():N}.txt");
        var meta = Path.ChangeExtension(list, ".meta");
        await File.WriteAllLinesAsync(list, part.Select(s => $"file '{s.Path.Replace("'", "'\\''")}'"));
        var startUtc = part[0].StartUtc.AddSeconds(cut);
        var moments = Highlights.Between(startUtc, part[^1].EndUtc);
        var chapters = "";
        if (moments.Count > 0)
        {
            await File.WriteAllTextAsync(meta, Highlights.ChapterMetadata(moments.Select(m => ((m.AtUtc - startUtc).TotalSeconds, m.Kind)).ToList()));
            chapters = $"-i \"{meta}\" -map_metadata 1 -map_chapters 1";
        }
        try
        {
            await FfmpegLocator.RunAsync($"-y -f concat -safe 0 -ss {FfmpegLocator.Seconds(cut)} -i \"{list}\" {chapters} -map 0 -c copy -movflags +faststart \"{output}\"",
                TimeSpan.FromMinutes(5), CancellationToken.None);
        }
        finally
        {
            File.Delete(list);
            File.Delete(meta);
        }
        var probe = await FfmpegLocator.ProbeAsync(output);
        return new ClipResult(output, TimeSpan.FromSeconds(probe.Duration), game, new FileInfo(output).Length);
    }

    public async ValueTask DisposeAsync()
    {
        await StopAsync();
        try { Directory.Delete(_folder, recursive: true); } catch (DirectoryNotFoundException) { }
    }
}
