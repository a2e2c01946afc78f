namespace Cylanex.Core;

/// <summary>Appends one timestamped line per call to the diagnostics log. Never throws.</summary>
public static class Diag
{
    public const string App = "app";

    private static readonly object Sync = new();

    public static void Log(string category, string message)
    {
        try
        {
            var line = DateTimeOffset.Now.ToString("O") + " [" + category + "] " + message + Environment.NewLine;
            lock (Sync)
            {
                Directory.CreateDirectory(CylanexPaths.DataDir);
                File.AppendAllText(CylanexPaths.In("diag.log"), line);
            }
        }
        catch
        {
        }
    }

    public static void Event(string name, params object?[] args) =>
        Log("event", name + ": " + string.Join(", ", args));
}
