using Telsavia.Core.Capture;
using Telsavia.Core.Config;
using Telsavia.Core.Editing;

namespace Telsavia.Core.Upload;

/// <summary>Thrown when a clip is longer than the account may share; the message is for the user.</summary>
public sealed class ClipTooLongException(string message) : Exception(message);

public sealed class ShareEncodeResult
{
    public required string Path { get; init; }
    public bool IsTemporary { get; init; }
    public long OriginalBytes { get; init; }
    public long UploadBytes { get; init; }
    public double ReductionPercent => OriginalBytes == 0 ? 0 : 100.0 * (OriginalBytes - UploadBytes) / OriginalBytes;

    /// <summary>Removes the re-encode; the original is never touched.</summary>
    public void Cleanup()
    {
        if (!IsTemporary) return;
        try { File.Delete(Path); } catch (IOException) { }
    }
}

public static class ShareEncoder
{
    private const int AudioBitrate = 96_000;

    /// <summary>The original when it fits the account's limits, else a temporary re-encode that does.</summary>
    public static async Task<ShareEncodeResult> PrepareAsync(string path, TelsaviaSettings settings, IProgress<string> progress, CancellationToken cancellationToken, ShareLimits? limits = null)
    {
        long original = new FileInfo(path).Length;
        var unchanged = new ShareEncodeResult { Path = path, OriginalBytes = original, UploadBytes = original };
        if (limits is null) return unchanged;

        // A screenshot has no length to check, and stays a picture when it is made smaller.
        var picture = ProxyMedia.IsImageFile(path);
        var duration = picture ? 0 : (await FfmpegLocator.ProbeAsync(path, cancellationToken)).Duration;
        if (limits.MaxSeconds > 0 && duration > limits.MaxSeconds + 0.5)
            throw new ClipTooLongException($"This clip is {duration:F0}s long, and your account shares clips of up to {limits.MaxSeconds}s. Trim it first, then share the trimmed clip.");
        if (limits.MaxBytes <= 0 || original <= limits.MaxBytes) return unchanged;

        var output = Path.Combine(Path.GetTempPath(), $"lenscap-share-{Guid.NewGuid():N}{(picture ? ".jpg" : ".mp4")}");
        // Aims under the limit, leaving room for the container; a second pass aims lower when the
        // first still came out too large. A picture becomes a JPEG, at full size first, then smaller.
        foreach (var share in picture ? new[] { 1, 0.5, 0.25 } : new[] { 0.9, 0.7 })
        {
            long videoBitrate = Math.Max(50_000, (long)(limits.MaxBytes * 8 * share / Math.Max(1, duration)) - AudioBitrate);
            progress.Report(picture ? "Making the screenshot small enough to share..." : $"Making the clip small enough to share ({videoBitrate / 1000} kbps)...");
            await FfmpegLocator.RunAsync(picture
                ? $"-y -i \"{path}\" -vf scale=iw*{FfmpegLocator.Seconds(share)}:-1 -frames:v 1 -q:v 4 \"{output}\""
                : $"-y -i \"{path}\" -map 0:v? -map 0:a? -c:v libx264 -preset veryfast -b:v {videoBitrate} -maxrate {videoBitrate} " +
                  $"-bufsize {videoBitrate * 2} -pix_fmt yuv420p -c:a aac -b:a {AudioBitrate} -movflags +faststart \"{output}\"",
                TimeSpan.FromMinutes(30), cancellationToken);
            long size = new FileInfo(output).Length;
            if (size <= limits.MaxBytes)
                return new ShareEncodeResult { Path = output, IsTemporary = true, OriginalBytes = original, UploadBytes = size };
        }
        File.Delete(output);
        throw new InvalidOperationException($"The clip could not be made smaller than {Clips.ClipInfo.FormatSize(limits.MaxBytes)}.");
    }
}
