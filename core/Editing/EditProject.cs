using Telsavia.Core.Capture;

namespace Telsavia.Core.Editing;

public enum TrackKind { Video, Audio }

/// <summary>Media (a video or sound file's picture or sound), pictures and captions.</summary>
public enum ItemKind
{
    Video,
    Image,
    Text,
}

/// <summary>One block on a track. Times are timeline seconds; In/Out are seconds of the source.</summary>
public sealed class EditItem
{
    public ItemKind Kind { get; set; }
    public string? Source { get; set; }
    public double Start { get; set; }
    public double Duration { get; set; }
    public double End => Start + Duration;
    public double In { get; set; }
    public double Out => In + Duration * Speed;
    public double Speed { get; set; } = 1;
    public double SourceDuration { get; set; }
    /// <summary>Which of the source's audio streams an item on an audio track plays.</summary>
    public int AudioTrack { get; set; }
    /// <summary>Shared by a video item and its sound, so they move and trim together.</summary>
    public string? LinkId { get; set; }
    public string Label => Kind == ItemKind.Text ? Text : Path.GetFileNameWithoutExtension(Source ?? "");
    public double Volume { get; set; } = 1;
    public double Opacity { get; set; } = 1;
    public double FadeIn { get; set; }
    public double FadeOut { get; set; }
    /// <summary>The centre of the item as a fraction of the frame.</summary>
    public double X { get; set; } = 0.5;
    public double Y { get; set; } = 0.5;
    /// <summary>The size of the item's shape as a fraction of the frame.</summary>
    public double Scale { get; set; } = 1;
    /// <summary>Fill covers the shape and cuts the overflow away; otherwise the picture fits whole.</summary>
    public bool Fill { get; set; }
    public double FocusX { get; set; } = 0.5;
    public double FocusY { get; set; } = 0.5;
    /// <summary>The push-in: the picture grows from 1 to this zoom over the item.</summary>
    public double Zoom { get; set; } = 1;
    public string Text { get; set; } = "";
    /// <summary>A fraction of the frame height.</summary>
    public double FontSize { get; set; } = 0.07;
    public string Color { get; set; } = "#FFFFFF";
    public string Background { get; set; } = "";
    public bool Bold { get; set; }

    public bool Covers(double t) => t >= Start && t < End;

    public double SourceTimeAt(double t) => In + (t - Start) * Speed;

    public double ZoomAt(double t) => 1 + (Zoom - 1) * Math.Clamp((t - Start) / Math.Max(0.001, Duration), 0, 1);

    public EditItem Clone() => (EditItem)MemberwiseClone();
}

public sealed class EditTrack
{
    public TrackKind Kind { get; set; }
    public string Name { get; set; } = "";
    public bool Muted { get; set; }
    public double Volume { get; set; } = 1;
    public List<EditItem> Items { get; set; } = new();
}

/// <summary>A Studio project: video tracks first (the first on top), then audio tracks.</summary>
public sealed class EditProject
{
    public int Width { get; set; } = 1920;
    public int Height { get; set; } = 1080;
    public List<EditTrack> Tracks { get; set; } = new();

    public IEnumerable<EditItem> AllItems => Tracks.SelectMany(t => t.Items);

    public double Duration => AllItems.Select(i => i.End).DefaultIfEmpty(0).Max();

    public EditTrack? TrackOf(EditItem item) => Tracks.FirstOrDefault(t => t.Items.Contains(item));

    /// <summary>Three video tracks over three audio tracks.</summary>
    public static EditProject CreateDefault()
    {
        var project = new EditProject();
        for (int i = 1; i <= 3; i++) project.Tracks.Add(new EditTrack { Kind = TrackKind.Video, Name = $"Video {i}" });
        for (int i = 1; i <= 3; i++) project.Tracks.Add(new EditTrack { Kind = TrackKind.Audio, Name = $"Audio {i}" });
        return project;
    }

    /// <summary>
    /// Puts a file on the timeline at a time: a video on a video track with its sound linked on
    /// audio tracks (one per audio stream), a sound file on an audio track, a picture as an Image.
    /// The given track is used when it is of the right kind, else the first one that is.
    /// </summary>
    public async Task<List<EditItem>> AddMediaAsync(string path, double at, int track = 0)
    {
        var items = new List<EditItem>();
        var wanted = track >= 0 && track < Tracks.Count ? Tracks[track] : null;
        if (ProxyMedia.IsImageFile(path))
        {
            items.Add(new EditItem { Kind = ItemKind.Image, Source = path, Start = at, Duration = 5 });
            TrackFor(TrackKind.Video, wanted, 0).Items.Add(items[0]);
            return items;
        }
        var probe = await FfmpegLocator.ProbeAsync(path);
        string? link = probe.HasVideo && probe.AudioStreams > 0 ? Guid.NewGuid().ToString("N") : null;
        EditItem Media() => new() { Kind = ItemKind.Video, Source = path, Start = at, Duration = probe.Duration, SourceDuration = probe.Duration, LinkId = link };
        if (probe.HasVideo)
        {
            items.Add(Media());
            TrackFor(TrackKind.Video, wanted, 0).Items.Add(items[0]);
        }
        for (int stream = 0; stream < probe.AudioStreams; stream++)
        {
            var sound = Media();
            sound.AudioTrack = stream;
            items.Add(sound);
            TrackFor(TrackKind.Audio, stream == 0 ? wanted : null, stream).Items.Add(sound);
        }
        return items;
    }

    /// <summary>The wanted track when it is of the kind, else the nth track of the kind (a new one when there are too few).</summary>
    private EditTrack TrackFor(TrackKind kind, EditTrack? wanted, int nth)
    {
        if (wanted?.Kind == kind) return wanted;
        var ofKind = Tracks.Where(t => t.Kind == kind).ToList();
        if (nth < ofKind.Count) return ofKind[nth];
        var added = new EditTrack { Kind = kind, Name = $"{kind} {ofKind.Count + 1}" };
        Tracks.Insert(kind == TrackKind.Video ? ofKind.Count : Tracks.Count, added);
        return added;
    }
}
