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
        // ffmpeg would keep the chapter the cut starts inside, moved to 0 (a moment cut away): the kept moments are written anew.
        var meta = output + ".meta";
        var moments = (await FfmpegLocator.ProbeAsync(source)).Chapters
            .Where(c => c.Title != "" && c.At >= start.TotalSeconds && c.At < end.TotalSeconds).Select(c => (c.At - start.TotalSeconds, c.Title)).ToList();
        await File.WriteAllTextAsync(meta, Highlights.ChapterMetadata(moments));
        var args = $"-y -ss {FfmpegLocator.Seconds(start.TotalSeconds)} -i \"{source}\" -i \"{meta}\" -t {FfmpegLocator.Seconds((end - start).TotalSeconds)} " +
                   $"-map 0:v? -map 0:a? -map_chapters 1 {codecs} -movflags +faststart \"{output}\"";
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
        finally
        {
            File.Delete(meta);
        }
    }
}
