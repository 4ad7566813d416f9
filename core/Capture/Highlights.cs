using System.Text;

namespace Telsavia.Core.Capture;

/// <summary>
/// Moments marked while recording (the moment hotkey adds "bookmark"). A saved clip carries the
/// moments inside its span as mp4 chapters titled by kind, which the Studio reads back.
/// </summary>
public static class Highlights
{
    public sealed record Moment(DateTime AtUtc, string Kind, float Weight);

    private static readonly List<Moment> Moments = new();

    public static void Add(string kind, float weight)
    {
        lock (Moments)
        {
            Moments.Add(new Moment(DateTime.UtcNow, kind, weight));
            // Nothing older than an hour can still be inside a buffer.
            Moments.RemoveAll(m => m.AtUtc < DateTime.UtcNow.AddHours(-1));
        }
    }

    public static List<Moment> Between(DateTime fromUtc, DateTime toUtc)
    {
        lock (Moments) return Moments.Where(m => m.AtUtc >= fromUtc && m.AtUtc <= toUtc).ToList();
    }

    /// <summary>An ffmetadata text with a chapter per moment, given in seconds into the clip.</summary>
    public static string ChapterMetadata(IReadOnlyList<(double At, string Kind)> moments)
    {
        var text = new StringBuilder(";FFMETADATA1\n");
        // An mp4's chapter list starts at 0: an untitled lead-in keeps the first moment where it was.
        if (moments.Count > 0) text.Append($"[CHAPTER]\nTIMEBASE=1/1000\nSTART=0\nEND={(long)(moments[0].At * 1000)}\ntitle=\n");
        foreach (var (at, kind) in moments)
        {
            long ms = (long)(at * 1000);
            text.Append($"[CHAPTER]\nTIMEBASE=1/1000\nSTART={ms}\nEND={ms + 1000}\ntitle={kind}\n");
        }
        return text.ToString();
    }
}
