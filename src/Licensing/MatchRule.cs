/*
 * Holds a window-matching rule whose pattern text is remembered separately per match kind, and can
 * fill that pattern from a WindowInfo's title, class name or process name.
 */
using Cylanex.Core;

namespace Licensing;

internal sealed class MatchRule
{
    private readonly Dictionary<DynamicMatchKind, string> _patterns = new Dictionary<DynamicMatchKind, string>();

    internal MatchRule(DynamicMatchKind kind, string pattern)
    {
        // Kind must be set before Pattern, because the setter stores under the current kind.
        Kind = kind;
        Pattern = pattern;
    }

    internal DynamicMatchKind Kind { get; private set; }

    // Each kind keeps its own pattern, so switching kinds does not lose what was typed.
    internal string Pattern
    {
        get => _patterns.GetValueOrDefault(Kind, "");
        set => _patterns[Kind] = value;
    }

    internal bool IsLiteral =>
        Kind == DynamicMatchKind.ProcessName
        && DynamicMatcher.ParsePatterns(Pattern).Count <= 1
        && Pattern.IndexOfAny(new[] { '*', '?' }) < 0;

    internal void ChangeKind(DynamicMatchKind kind)
    {
        Kind = kind;
    }

    internal bool TryAddPattern(WindowInfo window, bool append)
    {
        // Any kind other than Title and ClassName reads the process name.
        string source = Kind switch
        {
            DynamicMatchKind.Title => window.Title,
            DynamicMatchKind.ClassName => window.ClassName,
            _ => window.ProcessName
        };
        string value = source.Trim();
        // Empty values and values containing ';' are rejected, since ';' is the separator used
        // when patterns are joined below.
        if (value.Length == 0 || value.Contains(';'))
            return false;

        List<string> patterns = append ? DynamicMatcher.ParsePatterns(Pattern) : new List<string>();
        // Duplicates are ignored case-insensitively, yet the call still returns true and rewrites
        // Pattern.
        if (!patterns.Contains(value, StringComparer.OrdinalIgnoreCase))
            patterns.Add(value);
        Pattern = string.Join(";", patterns);
        return true;
    }
}
