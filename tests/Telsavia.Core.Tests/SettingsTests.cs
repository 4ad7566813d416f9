/*
 * Round-trips TelsaviaSettings through Save and Load in the real config directory, then checks
 * that unparseable JSON makes Load throw, deleting the corrupt file afterwards.
 */
using Telsavia.Core.Config;

namespace Telsavia.Core.Tests;

public class SettingsTests
{
    [Fact]
    public void ChangedSettingSurvivesSaveAndLoad_AndACorruptFileThrows()
    {
        var settings = TelsaviaSettings.Load();
        settings.ClipSeconds = 45;
        settings.ShareUsername = "kite";
        settings.Save();

        var loaded = TelsaviaSettings.Load();
        Assert.Equal(45, loaded.ClipSeconds);
        Assert.Equal("kite", loaded.ShareUsername);

        File.WriteAllText(Path.Combine(TelsaviaSettings.ConfigDirectory, "settings.json"), "{ not json");
        Assert.ThrowsAny<Exception>(() => TelsaviaSettings.Load());
        File.Delete(Path.Combine(TelsaviaSettings.ConfigDirectory, "settings.json"));
    }
}
