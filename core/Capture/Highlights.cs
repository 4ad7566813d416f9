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
}
