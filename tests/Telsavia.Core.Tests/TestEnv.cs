using System.Runtime.CompilerServices;
using Telsavia.Core.Capture;
using Telsavia.Core.Config;

// The capture tests record the screen in real time; other tests' encodes running beside them
// would starve the recorder on a small machine.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Telsavia.Core.Tests;

/// <summary>Keeps every test's settings, index and caches out of the user's own folders, and makes media with ffmpeg.</summary>
internal static class TestEnv
{
    public static readonly string Root = Path.Combine(Path.GetTempPath(), $"lenscap-tests-{Guid.NewGuid():N}");

    [ModuleInitializer]
    internal static void Init() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(Root, "appdata")).FullName);

    public static string NewFolder()
    {
        var folder = Path.Combine(Root, Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(folder);
        return folder;
    }

    public static TelsaviaSettings Settings() => new() { ClipDirectory = NewFolder(), MinFreeSpaceGb = 0 };

    public static async Task<string> VideoAsync(string path, double seconds, bool sound = true, string size = "320x240")
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var audio = sound ? $"-f lavfi -i sine=frequency=440:duration={seconds} -c:a aac" : "";
        await FfmpegLocator.RunAsync($"-y -f lavfi -i testsrc=size={size}:rate=30:duration={seconds} {audio} -c:v libx264 -preset ultrafast -pix_fmt yuv420p -g 30 \"{path}\"",
            TimeSpan.FromMinutes(1), CancellationToken.None);
        return path;
    }

    public static async Task<string> PictureAsync(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        await FfmpegLocator.RunAsync($"-y -f lavfi -i testsrc=size=320x240 -frames:v 1 \"{path}\"", TimeSpan.FromMinutes(1), CancellationToken.None);
        return path;
    }

    public static Task<MediaProbe> ProbeAsync(string path) => FfmpegLocator.ProbeAsync(path);
}
