using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace Telsavia.Core.Capture;

/// <summary>What ffprobe tells of a media file.</summary>
public sealed record MediaProbe(double Duration, int Width, int Height, bool HasVideo, int AudioStreams, IReadOnlyList<(double At, string Title)> Chapters);

/// <summary>
/// Finds ffmpeg and ffprobe (beside LensCap, else on PATH) and runs them. Every ffmpeg and ffprobe
/// call of the program goes through here.
/// </summary>
public static class FfmpegLocator
{
    public static string FfmpegPath => Find("ffmpeg");
    public static string FfprobePath => Find("ffprobe");

    private static string Find(string tool)
    {
        var exe = OperatingSystem.IsWindows() ? tool + ".exe" : tool;
        var beside = Path.Combine(AppContext.BaseDirectory, exe);
        if (File.Exists(beside)) return beside;
        foreach (var dir in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
        {
            var candidate = Path.Combine(dir, exe);
            if (File.Exists(candidate)) return candidate;
        }
        throw new FileNotFoundException($"{exe} was not found beside LensCap or on PATH.");
    }

    /// <summary>Seconds in the invariant form ffmpeg reads, whatever the user's culture.</summary>
    public static string Seconds(double seconds) => seconds.ToString("0.###", CultureInfo.InvariantCulture);

    /// <summary>Runs ffmpeg and returns its standard output; throws with the tail of stderr on failure.</summary>
    public static Task<string> RunAsync(string arguments, TimeSpan timeout, CancellationToken cancellationToken, Action<string>? onStderrLine = null)
        => RunToolAsync(FfmpegPath, arguments, timeout, cancellationToken, onStderrLine);

    public static Task<string> RunProbeAsync(string arguments, TimeSpan timeout, CancellationToken cancellationToken)
        => RunToolAsync(FfprobePath, arguments, timeout, cancellationToken, null);

    /// <summary>Starts a long-running ffmpeg (recorder, stream) with stdin open so it can be asked to stop with "q".</summary>
    public static Process Start(string arguments)
    {
        var process = new Process { StartInfo = StartInfo(FfmpegPath, arguments), EnableRaisingEvents = true };
        process.StartInfo.RedirectStandardInput = true;
        process.Start();
        return process;
    }

    /// <summary>Asks a started ffmpeg to finish its output and quit ("q"); kills it when it does not.</summary>
    public static async Task StopAsync(Process process)
    {
        try
        {
            if (!process.HasExited)
            {
                await process.StandardInput.WriteAsync('q');
                await process.StandardInput.FlushAsync();
                using var wait = new CancellationTokenSource(TimeSpan.FromSeconds(5));
                try { await process.WaitForExitAsync(wait.Token); }
                catch (OperationCanceledException) { process.Kill(entireProcessTree: true); }
            }
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException) { }
        finally { process.Dispose(); }
    }

    private static ProcessStartInfo StartInfo(string tool, string arguments) => new(tool, "-hide_banner " + arguments)
    {
        RedirectStandardOutput = true,
        RedirectStandardError = true,
        UseShellExecute = false,
        CreateNoWindow = true,
    };

    private static async Task<string> RunToolAsync(string tool, string arguments, TimeSpan timeout, CancellationToken cancellationToken, Action<string>? onStderrLine)
    {
        // -nostdin keeps a one-shot ffmpeg from waiting on the console; ffprobe does not know it.
        var probe = Path.GetFileNameWithoutExtension(tool) == "ffprobe";
        using var process = new Process { StartInfo = StartInfo(tool, (probe ? "" : "-nostdin ") + arguments) };
        var stderr = new StringBuilder();
        process.ErrorDataReceived += (_, e) =>
        {
            if (e.Data is null) return;
            lock (stderr) stderr.AppendLine(e.Data);
            onStderrLine?.Invoke(e.Data);
        };
        process.Start();
        process.BeginErrorReadLine();
        var output = process.StandardOutput.ReadToEndAsync(cancellationToken);

        using var limit = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        limit.CancelAfter(timeout);
        try
        {
            await process.WaitForExitAsync(limit.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Waited for, so that the caller can remove what it was writing.
            try { process.Kill(entireProcessTree: true); process.WaitForExit(); } catch (InvalidOperationException) { }
            if (cancellationToken.IsCancellationRequested) throw;
            throw new TimeoutException($"{Path.GetFileNameWithoutExtension(tool)} took longer than {timeout.TotalSeconds:F0}s. {Tail(stderr)}");
        }
        var stdout = await output.ConfigureAwait(false);
        // The exit wait does not cover the stderr reader; this one does.
        process.WaitForExit();
        if (process.ExitCode != 0)
            throw new InvalidOperationException($"{Path.GetFileNameWithoutExtension(tool)} failed: {Tail(stderr)}");
        return stdout;
    }

    private static string Tail(StringBuilder stderr)
    {
        string[] lines;
        lock (stderr) lines = stderr.ToString().Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        return string.Join(Environment.NewLine, lines.TakeLast(4));
    }

    public static async Task<MediaProbe> ProbeAsync(string path, CancellationToken cancellationToken = default)
    {
        var json = await RunProbeAsync($"-v error -print_format json -show_format -show_streams -show_chapters \"{path}\"", TimeSpan.FromSeconds(30), cancellationToken).ConfigureAwait(false);
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        double duration = root.TryGetProperty("format", out var format) ? Number(format, "duration") : 0;
        int width = 0, height = 0, audio = 0;
        bool video = false;
        foreach (var stream in root.GetProperty("streams").EnumerateArray())
        {
            var type = stream.GetProperty("codec_type").GetString();
            if (type == "audio") audio++;
            // Cover art inside audio files is a video stream too, but only a picture: not video.
            bool cover = stream.TryGetProperty("disposition", out var disposition) && disposition.TryGetProperty("attached_pic", out var pic) && pic.GetInt32() == 1;
            if (type != "video" || video || cover) continue;
            video = true;
            width = stream.GetProperty("width").GetInt32();
            height = stream.GetProperty("height").GetInt32();
        }
        var chapters = new List<(double, string)>();
        if (root.TryGetProperty("chapters", out var list))
            foreach (var chapter in list.EnumerateArray())
                chapters.Add((Number(chapter, "start_time"), chapter.TryGetProperty("tags", out var tags) && tags.TryGetProperty("title", out var title) ? title.GetString() ?? "" : ""));
        return new MediaProbe(duration, width, height, video, audio, chapters);
    }

    private static double Number(JsonElement element, string name)
        => element.TryGetProperty(name, out var value) && double.TryParse(value.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var number) ? number : 0;
}
