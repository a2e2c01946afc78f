namespace Cylanex.Core;

public static class CylanexInfo
{
    /// <summary>The Velopack release index that SimpleWebSource fetches on the default Windows channel.</summary>
    public const string ReleaseIndexPath = "/releases.win.json";

    /// <summary>Appended to the release index path to fetch its hex-encoded signature.</summary>
    public const string ReleaseManifestSignSuffix = ".sig";
}
