namespace Cylanex.Core;

/// <summary>Where the program keeps its own files.</summary>
public static class CylanexPaths
{
    /// <summary>A Cylanex folder under the local application data folder.</summary>
    public static string DataDir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Cylanex");

    public static string In(string fileName) => Path.Combine(DataDir, fileName);
}
