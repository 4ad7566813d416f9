/*
 * Describes one media file for display: its path, a title taken from the file name, a subtitle
 * naming its kind and extension, a glyph and a thumbnail. ForFile sorts files into picture, sound
 * or video, and gives only pictures a thumbnail path.
 */
using System;
using System.IO;
using System.Windows.Media.Imaging;
using Telsavia.Core.Editing;

namespace Telsavia.App.Studio;

public sealed class BinEntry
{
    private readonly string? thumbnailPath;

    public BinEntry(string path, string title, string subtitle, string? thumbnailPath, string glyph)
    {
        this.thumbnailPath = thumbnailPath;
        Path = path;
        Title = title;
        Subtitle = subtitle;
        Glyph = glyph;
    }

    public string Path { get; }

    public string Title { get; }

    public string Subtitle { get; }

    public string Glyph { get; }

    public BitmapImage? Thumbnail
    {
        get
        {
            // The thumbnail is rebuilt from disk on every read and is null when there is no path,
            // the file is gone or loading fails.
            if (thumbnailPath == null || !File.Exists(thumbnailPath))
            {
                return null;
            }

            try
            {
                var image = new BitmapImage();
                image.BeginInit();
                // OnLoad reads the whole file during EndInit, so the file is not held open, and
                // Freeze lets the frozen image be used from other threads.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.UriSource = new Uri(thumbnailPath);
                // Only the width is set, so the height scales to keep the aspect ratio.
                image.DecodePixelWidth = 144;
                image.EndInit();
                image.Freeze();
                return image;
            }
            catch (Exception ex) when (ex is IOException or NotSupportedException or UriFormatException)
            {
                return null;
            }
        }
    }

    public static BinEntry ForFile(string path)
    {
        // For example, "Clip.MP4" gives ext ".mp4", title "Clip" and subtitle "Video  ·  MP4".
        var ext = System.IO.Path.GetExtension(path).ToLowerInvariant();
        var isImage = ProxyMedia.IsImageFile(path);

        bool isAudio = ext == ".mp3" || ext == ".wav" || ext == ".m4a" || ext == ".aac" || ext == ".ogg" || ext == ".flac";
        // The picture check wins over the audio list, and any other extension falls through to
        // Video.
        var kind = isImage ? "Picture" : isAudio ? "Sound" : "Video";
        return new BinEntry(
            path,
            System.IO.Path.GetFileNameWithoutExtension(path),
            $"{kind}  ·  {ext.TrimStart('.').ToUpperInvariant()}",
            isImage ? path : null,
            isImage ? "" : isAudio ? "\uE8D6" : "\uE714");
    }
}
