using System.Diagnostics;
using System.Runtime.InteropServices;
using Telsavia.Core.Config;

namespace Telsavia.Core.Capture;

public enum ServiceStatus { Idle, Recording, WaitingForGame, Reconnecting, Paused, Error }

/// <summary>
/// Keeps the replay buffer running as the rules allow (disk space, games only), restarts the
/// recorder when it dies, follows the game in front (Windows), saves clips, and streams.
/// </summary>
public sealed class CaptureService : IAsyncDisposable
{
    private const int FailuresBeforeError = 3;
    private readonly TelsaviaSettings _settings;
    private readonly ReplayBuffer _buffer;
    private readonly CancellationTokenSource _stop = new();
    private readonly HashSet<int> _watchedGames = new();
    private Task? _monitor;
    private Process? _stream;
    private int _failures;
    private DateTime _lastStartUtc;

    public event Action<string>? Log;
    public event Action<ServiceStatus>? StatusChanged;
    public event Action<ClipResult>? ClipSaved;
    public event Action<ClipResult, string>? CrashClipSaved;
    /// <summary>A stream that ended without being stopped, with ffmpeg's reason.</summary>
    public event Action<string>? StreamFailed;

    public CaptureService(TelsaviaSettings settings)
    {
        _settings = settings;
        _buffer = new ReplayBuffer(settings);
    }

    public ServiceStatus Status { get; private set; }
    public string? LastError { get; private set; }
    public GameHistory History { get; } = new();
    /// <summary>The application in front; always null where there is no foreground tracking (off Windows).</summary>
    public ForegroundApp? CurrentApp { get; private set; }
    public bool Streaming => _stream is { HasExited: false };

    public Task StartAsync()
    {
        // Fails here, where App can tell the user, rather than later inside the loop.
        _ = FfmpegLocator.FfmpegPath;
        _monitor = Task.Run(MonitorAsync);
        return Task.CompletedTask;
    }

    private async Task MonitorAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            try { await TickAsync(); }
            catch (Exception ex) { Log?.Invoke($"Capture monitor: {ex.Message}"); }
            try { await Task.Delay(1000, _stop.Token); } catch (OperationCanceledException) { return; }
        }
    }

    private async Task TickAsync()
    {
        if (OperatingSystem.IsWindows()) TrackForeground();
        // Also while paused or waiting, so that no save hands out footage older than the buffer.
        _buffer.Prune();
        var root = Path.GetPathRoot(Path.GetFullPath(_settings.ClipDirectory))!;
        if (new DriveInfo(root).AvailableFreeSpace < _settings.MinFreeSpaceGb * 1024 * 1024 * 1024)
        {
            await _buffer.StopAsync();
            SetStatus(ServiceStatus.Paused);
            return;
        }
        if (_settings.RecordOnlyInGames && CurrentApp is not { IsGame: true })
        {
            await _buffer.StopAsync();
            SetStatus(ServiceStatus.WaitingForGame);
            return;
        }
        if (_buffer.IsRunning)
        {
            // A recorder that has stayed up a while is healthy again.
            if (DateTime.UtcNow - _buffer.StartedUtc > TimeSpan.FromSeconds(10)) _failures = 0;
            SetStatus(ServiceStatus.Recording);
            return;
        }
        if (Status is ServiceStatus.Recording or ServiceStatus.Reconnecting or ServiceStatus.Error)
        {
            // It was running and is not: it died.
            LastError = string.IsNullOrWhiteSpace(_buffer.LastOutput) ? "The recorder stopped." : _buffer.LastOutput;
            if (Status != ServiceStatus.Error) Log?.Invoke($"Recorder stopped: {LastError}");
            _failures++;
            SetStatus(_failures >= FailuresBeforeError ? ServiceStatus.Error : ServiceStatus.Reconnecting);
            // Past the limit it keeps trying, but only every 15 seconds.
            if (_failures >= FailuresBeforeError && DateTime.UtcNow - _lastStartUtc < TimeSpan.FromSeconds(15)) return;
        }
        await _buffer.StopAsync();
        _lastStartUtc = DateTime.UtcNow;
        _buffer.Start();
        if (Status is not (ServiceStatus.Reconnecting or ServiceStatus.Error)) SetStatus(ServiceStatus.Recording);
    }

    private void SetStatus(ServiceStatus status)
    {
        if (Status == status) return;
        Status = status;
        Log?.Invoke($"Status: {status}");
        StatusChanged?.Invoke(status);
    }

    /// <summary>Saves the last seconds (ClipSeconds when null); null when there is nothing to clip.</summary>
    public async Task<ClipResult?> SaveClipAsync(int? seconds)
    {
        if (Status == ServiceStatus.Paused) return null;
        var span = seconds ?? _settings.ClipSeconds;
        var clip = await _buffer.SaveAsync(span, History.Resolve(TimeSpan.FromSeconds(span), "Desktop"));
        if (clip is not null) ClipSaved?.Invoke(clip);
        return clip;
    }

    /// <summary>The last seconds of the buffer as a temporary file, outside the library (the stream replay).</summary>
    public Task<ClipResult?> SaveReplayAsync(int seconds)
        => _buffer.SaveAsync(seconds, "Replay", destination: Path.Combine(Path.GetTempPath(), $"lenscap-replay-{Guid.NewGuid():N}.mp4"));

    /// <summary>Sends the screen as flv to the ingest URL, beside the replay buffer.</summary>
    public void StartStreaming(string ingestUrl)
    {
        if (Streaming) return;
        _stream = FfmpegLocator.Start($"-nostats -v error {ReplayBuffer.ScreenInput(30)} -c:v libx264 -preset veryfast -tune zerolatency -pix_fmt yuv420p -g 60 -b:v 4500k -maxrate 4500k -bufsize 9000k -f flv \"{ingestUrl}\"");
        var stream = _stream;
        var tail = new Queue<string>();
        stream.ErrorDataReceived += (_, e) => { if (!string.IsNullOrWhiteSpace(e.Data)) lock (tail) { tail.Enqueue(e.Data); if (tail.Count > 3) tail.Dequeue(); } };
        stream.Exited += (_, _) =>
        {
            if (_stream != stream) return;
            string reason;
            lock (tail) reason = string.Join(" ", tail);
            Log?.Invoke($"Stream ended: {reason}");
            StreamFailed?.Invoke(reason);
        };
        stream.BeginErrorReadLine();
        stream.BeginOutputReadLine();
        Log?.Invoke("Streaming started.");
    }

    public async Task StopStreamingAsync()
    {
        var stream = _stream;
        _stream = null;
        if (stream is null) return;
        await FfmpegLocator.StopAsync(stream);
        Log?.Invoke("Streaming stopped.");
    }

    // --- Games (Windows) ---

    [StructLayout(LayoutKind.Sequential)]
    private struct Rect { public int Left, Top, Right, Bottom; }

    [StructLayout(LayoutKind.Sequential)]
    private struct MonitorInfo { public int Size; public Rect Monitor, Work; public uint Flags; }

    [DllImport("user32.dll")] private static extern IntPtr GetForegroundWindow();
    [DllImport("user32.dll")] private static extern IntPtr GetShellWindow();
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr window, out uint processId);
    [DllImport("user32.dll")] private static extern bool GetWindowRect(IntPtr window, out Rect rect);
    [DllImport("user32.dll")] private static extern IntPtr MonitorFromWindow(IntPtr window, uint flags);
    [DllImport("user32.dll")] private static extern bool GetMonitorInfo(IntPtr monitor, ref MonitorInfo info);

    /// <summary>The foreground window's process is a game when its window fills its monitor.</summary>
    private void TrackForeground()
    {
        var window = GetForegroundWindow();
        if (window == IntPtr.Zero || window == GetShellWindow() || GetWindowThreadProcessId(window, out var pid) == 0 || pid == Environment.ProcessId)
        {
            CurrentApp = null;
            return;
        }
        var monitor = new MonitorInfo { Size = Marshal.SizeOf<MonitorInfo>() };
        bool fills = GetWindowRect(window, out var rect) && GetMonitorInfo(MonitorFromWindow(window, 2), ref monitor)
            && rect.Left <= monitor.Monitor.Left && rect.Top <= monitor.Monitor.Top && rect.Right >= monitor.Monitor.Right && rect.Bottom >= monitor.Monitor.Bottom;
        try
        {
            var process = Process.GetProcessById((int)pid);
            var path = process.MainModule?.FileName ?? process.ProcessName;
            var name = process.MainModule?.FileVersionInfo.ProductName is { Length: > 0 } product ? product : process.ProcessName;
            // The desktop and Explorer fill the monitor too, and are not games.
            fills &= !process.ProcessName.Equals("explorer", StringComparison.OrdinalIgnoreCase);
            CurrentApp = new ForegroundApp(fills, path, name);
            if (!fills) return;
            History.Record(name);
            lock (_watchedGames)
                if (!_watchedGames.Add(process.Id)) return;
            process.EnableRaisingEvents = true;
            process.Exited += (_, _) => OnGameExited(process, name);
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            // Protected or already gone processes cannot be read; they count as not a game.
            CurrentApp = null;
        }
    }

    private async void OnGameExited(Process process, string game)
    {
        lock (_watchedGames) _watchedGames.Remove(process.Id);
        if (process.ExitCode == 0 || _stop.IsCancellationRequested) return;
        Log?.Invoke($"{game} ended with exit code {process.ExitCode}; saving a crash clip.");
        try
        {
            var clip = await _buffer.SaveAsync(_settings.ClipSeconds, game, " (crash)");
            if (clip is not null) CrashClipSaved?.Invoke(clip, game);
        }
        catch (Exception ex) { Log?.Invoke($"Crash clip failed: {ex.Message}"); }
    }

    public async ValueTask DisposeAsync()
    {
        _stop.Cancel();
        if (_monitor is not null) await _monitor;
        await StopStreamingAsync();
        await _buffer.DisposeAsync();
    }
}
