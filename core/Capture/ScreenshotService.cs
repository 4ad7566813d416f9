using Telsavia.Core.Config;

namespace Telsavia.Core.Capture;

public static class ScreenshotService
{
    /// <summary>One frame of the screen, as a PNG in the game's folder; returns its path.</summary>
    public static async Task<string> CaptureAsync(TelsaviaSettings settings, string game)
    {
        var path = ReplayBuffer.NewClipPath(settings, game, "", ".png");
        await FfmpegLocator.RunAsync($"-y {ReplayBuffer.ScreenInput(1)} -frames:v 1 \"{path}\"", TimeSpan.FromSeconds(20), CancellationToken.None);
        return path;
    }
}
