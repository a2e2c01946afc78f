namespace Cylanex.Core;

/// <summary>A configured hiding rule; its Match names the app it applies to.</summary>
public sealed class Rule
{
    public GhostApp Match { get; set; } = new();
}
