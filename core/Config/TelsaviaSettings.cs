using System.Text.Json;

namespace Telsavia.Core.Config;

/// <summary>The user's settings, kept as settings.json in <see cref="ConfigDirectory"/>.</summary>
public sealed class TelsaviaSettings
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    /// <summary>LocalApplicationData/Telsavia: settings, logs, the library index and caches.</summary>
    public static string ConfigDirectory => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify), "Telsavia");

    private static string SettingsPath => Path.Combine(ConfigDirectory, "settings.json");

    public string ClipDirectory { get; set; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyVideos, Environment.SpecialFolderOption.DoNotVerify), "LensCap");
    public int ClipSeconds { get; set; } = 30;
    public int BufferSeconds { get; set; } = 120;
    public double MinFreeSpaceGb { get; set; } = 2;
    /// <summary>Clips older than this many days are removed at start-up; 0 keeps them all.</summary>
    public int RetentionDays { get; set; }
    public bool RecordOnlyInGames { get; set; }
    public string ClipHotkey { get; set; } = "Alt+F10";
    public string ScreenshotHotkey { get; set; } = "Alt+F12";
    public string ReplayHotkey { get; set; } = "Alt+F9";
    public string MarkerHotkey { get; set; } = "Alt+F8";
    public bool ShowNotificationOnClip { get; set; } = true;
    public bool PlaySoundOnClip { get; set; } = true;
    public bool StartWithWindows { get; set; }
    public bool DiscordPresence { get; set; } = true;
    public bool CopyLinkAfterUpload { get; set; } = true;
    public bool AutoCheckUpdates { get; set; } = true;
    public string UpdateManifestUrl { get; set; } = "https://clips.example/updates/manifest.json";
    public DateTime? LastUpdateCheckUtc { get; set; }
    public string? SkippedUpdateVersion { get; set; }
    public string ShareServerUrl { get; set; } = "https://clips.example";
    public string? ShareApiKey { get; set; }
    public string? ShareUsername { get; set; }
    public float PlayerVolume { get; set; } = 1f;
    /// <summary>RTMP ingest URL with the stream key, e.g. rtmp://host/live/key.</summary>
    public string StreamIngestUrl { get; set; } = "";
    /// <summary>The public page where viewers watch the stream.</summary>
    public string StreamWatchUrl { get; set; } = "";

    /// <summary>Defaults when there is no file yet; a file that cannot be read throws.</summary>
    public static TelsaviaSettings Load()
    {
        if (!File.Exists(SettingsPath)) return new TelsaviaSettings();
        return JsonSerializer.Deserialize<TelsaviaSettings>(File.ReadAllText(SettingsPath), JsonOptions)
            ?? throw new InvalidDataException($"{SettingsPath} is empty.");
    }

    public void Save()
    {
        Directory.CreateDirectory(ConfigDirectory);
        // Written beside and then moved, so a crash mid-write never leaves a half file behind.
        var temp = SettingsPath + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(this, JsonOptions));
        File.Move(temp, SettingsPath, overwrite: true);
    }
}
