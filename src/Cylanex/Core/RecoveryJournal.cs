using System.Text.Json;

namespace Cylanex.Core;

/// <summary>The restores still owed, as a JSON list of <see cref="RecoverEntry"/> in one file.</summary>
public sealed class RecoveryJournal
{
    private static readonly object Sync = new();
    private readonly string path;

    public RecoveryJournal(string? path)
    {
        this.path = path ?? CylanexPaths.In("recovery.json");
    }

    public List<RecoverEntry> Load()
    {
        lock (Sync)
        {
            try
            {
                return File.Exists(path)
                    ? JsonSerializer.Deserialize<List<RecoverEntry>>(File.ReadAllText(path)) ?? []
                    : [];
            }
            catch
            {
                return [];
            }
        }
    }

    public void Append(RecoverEntry entry)
    {
        lock (Sync)
        {
            var entries = Load();
            entries.Add(entry);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, JsonSerializer.Serialize(entries));
        }
    }

    public void Clear()
    {
        lock (Sync)
        {
            if (File.Exists(path)) File.Delete(path);
        }
    }
}
