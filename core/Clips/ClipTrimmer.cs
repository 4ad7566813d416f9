using Telsavia.Core.Capture;

namespace Telsavia.Core.Clips;

public enum TrimMode { Fast, Precise }

public static class ClipTrimmer
{
    /// <summary>
    /// Fast copies the streams, so the cut lands on the keyframe at or before start; Precise
    /// re-encodes for a frame-exact cut. Throws with ffmpeg's reason when it fails.
    /// </summary>
    public static async Task TrimAsync(string source, TimeSpan start, TimeSpan end, string output, TrimMode mode)
    {
        var codecs = mode == TrimMode.Fast
            ? "-c copy -avoid_negative_ts make_zero"
            : "-c:v libx264 -preset veryfast -crf 18 -pix_fmt yuv420p -c:a aac -b:a 192k";
        var args = $"-y -ss {FfmpegLocator.Seconds(start.TotalSeconds)} -i \"{source}\" -t {FfmpegLocator.Seconds((end - start).TotalSeconds)} " +
                   $"-map 0:v? -map 0:a? {codecs} -movflags +faststart \"{output}\"";
        try
        {
            await FfmpegLocator.RunAsync(args, TimeSpan.FromMinutes(30), CancellationToken.None);
        }
        catch
        {
            // A half-written output would show up in the library as a broken clip.
            try { File.Delete(output); } catch (IOException) { }
            throw;
        }
    }
}
