using System.Text.Json;
using Cylanex.Core;

namespace Cylanex.App;

/// <summary>The app's settings and hiding rules, kept as JSON in the data folder.</summary>
public sealed class AppConfig
{
    private string path = "";

    public bool ProtectWindowFromCapture { get; set; } = true;

    public List<Rule> Rules { get; set; } = [];

    /// <summary>A missing or unreadable file gives the defaults.</summary>
    public static AppConfig Load(string? path = null)
    {
        path ??= CylanexPaths.In("config.json");
        AppConfig? config = null;
        try
        {
            if (File.Exists(path))
                config = JsonSerializer.Deserialize<AppConfig>(File.ReadAllText(path));
        }
        catch (Exception ex)
        {
            Diag.Log(Diag.App, "Config not read: " + ex.GetType().Name);
        }
        config ??= new AppConfig();
        config.path = path;
        return config;
    }

    public void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, JsonSerializer.Serialize(this));
    }

    /// <summary>Drops the rules for these exe paths and saves.</summary>
    public void RemoveRules(ISet<string> exePaths)
    {
        Rules.RemoveAll(r => exePaths.Contains(r.Match.ExePath));
        Save();
    }
}
