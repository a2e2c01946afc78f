namespace Cylanex.Core;

/// <summary>One row of the app list.</summary>
public sealed class AppListEntry
{
    public uint Pid { get; init; }
    public string DisplayName { get; init; } = "";
    public bool HasWindow { get; init; }
    public bool HasTrayIcon { get; init; }
    public string ExePath { get; init; } = "";
}

/// <summary>What a reconciliation changes in the app list.</summary>
public sealed class AppListDelta
{
    public List<AppListEntry> Added { get; } = [];
    public List<AppListEntry> Updated { get; } = [];
    public List<uint> Removed { get; } = [];
}
