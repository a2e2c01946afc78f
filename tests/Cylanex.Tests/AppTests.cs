using Cylanex.App;
using Cylanex.Core;

namespace Cylanex.Tests;

public class AppTests
{
    [Fact]
    public void Removing_offline_apps_drops_their_rules_and_saves_the_config()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "config.json");
        var config = AppConfig.Load(path);
        Assert.True(config.ProtectWindowFromCapture);
        config.ProtectWindowFromCapture = false;
        config.Rules.Add(new Rule { Match = new GhostApp { ExePath = @"C:\Apps\Chat.exe" } });
        config.Rules.Add(new Rule { Match = new GhostApp { ExePath = @"C:\Apps\Player.exe" } });
        config.Save();

        var loaded = AppConfig.Load(path);
        loaded.RemoveRules(new HashSet<string>([@"c:\apps\chat.exe"], StringComparer.OrdinalIgnoreCase));

        var saved = AppConfig.Load(path);
        Assert.False(saved.ProtectWindowFromCapture);
        Assert.Equal([@"C:\Apps\Player.exe"], saved.Rules.Select(r => r.Match.ExePath));
    }

    [Fact]
    public void Loc_returns_an_unknown_key_as_it_is_and_formats_its_arguments()
    {
        Assert.Equal("no.such.key", Loc.Translate("no.such.key"));
        Assert.Contains("1.2.3", Loc.TranslateFormat(Loc.S.AboutWindow.Version, "1.2.3"));
        Assert.NotEqual(L.OfflineAppsEmpty, Loc.T(L.OfflineAppsEmpty));
    }
}
