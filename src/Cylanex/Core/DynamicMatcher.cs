namespace Cylanex.Core;

public enum DynamicMatchKind
{
    ProcessName,
    Title,
    ClassName,
}

/// <summary>What a match rule is tested against: one window's title, class and process name.</summary>
public sealed record WindowInfo(string Title, string ClassName, string ProcessName);

public static class DynamicMatcher
{
    /// <summary>Splits a ';'-separated pattern list, trimming each entry and dropping empty ones.</summary>
    public static List<string> ParsePatterns(string patterns) =>
        patterns.Split(';', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries).ToList();
}
