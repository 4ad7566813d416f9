/*
 * Wraps one ClipInfo for WPF bindings, turning its fields into formatted strings, visibility flags
 * and a downscaled thumbnail. Apart from IsSelected, every property is computed from Clip on each
 * read, and nothing is cached. When the underlying clip changes, Refresh raises PropertyChanged
 * for a fixed set of these properties so bound views read them again. IsSelected is the only
 * mutable state, and it raises its own notification.
 */
using System.IO;
using System.Windows.Media.Imaging;
using Telsavia.Core.Clips;

namespace Telsavia.App;

public sealed class ClipViewModel : System.ComponentModel.INotifyPropertyChanged
{
    /// <summary>
    /// Thumbnails decode at this pixel width and WPF scales the height to keep the aspect ratio, so
    /// a 1920×1080 image decodes as roughly 420×236.
    /// </summary>
    private const int ThumbnailDecodeWidth = 420;
    private bool _isSelected;

    public ClipViewModel(ClipInfo clip) => Clip = clip;

    public ClipInfo Clip { get; }
    public string Game => Clip.Game.ToUpperInvariant();
    public string Title => Clip.FileName;
    /// <summary>
    /// Screenshots read "PHOTO", and a video whose duration is zero or negative shows an empty
    /// string instead of a time.
    /// </summary>
    public string DurationDisplay => Clip.IsImage ? "PHOTO" : (Clip.Duration > TimeSpan.Zero ? Clip.DurationDisplay : "");
    /// <summary>
    /// The compact line joins the date and the size with a middle dot. CreatedDisplay adds the year
    /// and ShortWhen adds seconds.
    /// </summary>
    public string Subtitle => $"{Clip.Created:ddd d MMM, HH:mm}  ·  {Clip.SizeDisplay}";
    public string GameName => Clip.Game;
    public string SizeDisplay => Clip.SizeDisplay;
    public string CreatedDisplay => $"{Clip.Created:ddd d MMM yyyy, HH:mm}";
    public string ShortWhen => $"{Clip.Created:ddd d MMM, HH:mm:ss}";
    /// <summary>
    /// ShareUrl is known to be non-blank in this branch, so the ! operator has no effect at run
    /// time.
    /// </summary>
    public string LinkDisplay => string.IsNullOrWhiteSpace(Clip.ShareUrl)
        ? "Not shared"
        : Clip.ShareUrl!;

    // Visible when the file name contains "(crash".
    public System.Windows.Visibility CrashVisibility =>
        Clip.FileName.Contains("(crash", StringComparison.OrdinalIgnoreCase)
            ? System.Windows.Visibility.Visible
            : System.Windows.Visibility.Collapsed;

    public bool IsSelected
    {
        get => _isSelected;
        // Notifies on every assignment, even when the value has not changed.
        set
        {
            _isSelected = value;
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(IsSelected)));
        }
    }
    // Trimming needs a local video file, so screenshots and cloud-only
    // entries hide the action.
    public System.Windows.Visibility TrimVisibility =>
        Clip.IsImage || Clip.IsRemoteOnly
            ? System.Windows.Visibility.Collapsed
            : System.Windows.Visibility.Visible;

    /// <summary>
    /// CloudVisibility and LocalActionsVisibility are exact opposites, so an entry shows either the
    /// cloud actions or the local ones, never both.
    /// </summary>
    public System.Windows.Visibility CloudVisibility =>
        Clip.IsRemoteOnly
            ? System.Windows.Visibility.Visible
            : System.Windows.Visibility.Collapsed;

    public System.Windows.Visibility LocalActionsVisibility =>
        Clip.IsRemoteOnly
            ? System.Windows.Visibility.Collapsed
            : System.Windows.Visibility.Visible;

    public System.Windows.Visibility DownloadVisibility => CloudVisibility;

    /// <summary>
    /// Unlike LinkVisibility, this also collapses for cloud-only clips, so the marker appears only
    /// on local clips that have a link.
    /// </summary>
    public System.Windows.Visibility SharedVisibility =>
        Clip.IsRemoteOnly || string.IsNullOrWhiteSpace(Clip.ShareUrl)
            ? System.Windows.Visibility.Collapsed
            : System.Windows.Visibility.Visible;

    public System.Windows.Visibility LinkVisibility =>
        string.IsNullOrWhiteSpace(Clip.ShareUrl)
            ? System.Windows.Visibility.Collapsed
            : System.Windows.Visibility.Visible;

    public BitmapImage? Thumbnail
    {
        // Builds a new bitmap from disk on every read. A missing path or one of the three caught
        // exception types yields null so the binding shows nothing, and any other exception
        // propagates.
        get
        {
            if (Clip.ThumbnailPath is null || !File.Exists(Clip.ThumbnailPath))
                return null;
            try
            {
                var image = new BitmapImage();
                image.BeginInit();
                // OnLoad reads the whole file during EndInit, so the thumbnail file is not held
                // open afterwards.
                image.CacheOption = BitmapCacheOption.OnLoad;
                // Bypasses WPF's URI-keyed image cache, so a regenerated thumbnail at the same
                // path is read fresh after Refresh.
                image.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
                image.UriSource = new Uri(Clip.ThumbnailPath);
                image.DecodePixelWidth = ThumbnailDecodeWidth;
                image.EndInit();
                // Freezing makes the bitmap immutable and usable from any thread.
                image.Freeze();
                return image;
            }
            catch (Exception ex) when (ex is IOException or NotSupportedException or UriFormatException)
            {
                return null;
            }
        }
    }

    /// <summary>
    /// Call after the clip's data changes. Only the names listed here are announced, so bindings to
    /// other properties such as Title or CrashVisibility keep their old values.
    /// </summary>
    public void Refresh()
    {
        string[] properties =
        {
            nameof(Thumbnail),
            nameof(DurationDisplay),
            nameof(Subtitle),
            nameof(LinkVisibility),
            nameof(TrimVisibility),
            nameof(CloudVisibility),
            nameof(LocalActionsVisibility),
            nameof(DownloadVisibility),
            nameof(SharedVisibility),
            nameof(LinkDisplay),
            nameof(SizeDisplay)
        };
        foreach (var property in properties)
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(property));
    }

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
}
