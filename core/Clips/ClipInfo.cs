using System.Text.Json.Serialization;

namespace Telsavia.Core.Clips;

/// <summary>One clip or screenshot of the library, on disk or (IsRemoteOnly) only on the clip server.</summary>
public sealed class ClipInfo
{
    public string Path { get; set; } = "";
    public string FileName { get; set; } = "";
    public string Game { get; set; } = "";
    public DateTime Created { get; set; }
    public long SizeBytes { get; set; }
    public TimeSpan Duration { get; set; }
    public string? ThumbnailPath { get; set; }
    public string? ShareUrl { get; set; }
    /// <summary>An upload of this account with no local file; Path is where a download puts it.</summary>
    public bool IsRemoteOnly { get; set; }

    [JsonIgnore]
    public bool IsImage => System.IO.Path.GetExtension(Path).ToLowerInvariant() is ".png" or ".jpg" or ".jpeg";

    [JsonIgnore]
    public string DurationDisplay => Duration.TotalHours >= 1 ? Duration.ToString(@"h\:mm\:ss") : Duration.ToString(@"m\:ss");

    [JsonIgnore]
    public string SizeDisplay => FormatSize(SizeBytes);

    public static string FormatSize(long bytes) => bytes switch
    {
        >= 1L << 30 => $"{bytes / (double)(1L << 30):F1} GB",
        >= 1L << 20 => $"{bytes >> 20} MB",
        _ => $"{bytes >> 10} KB",
    };
}
