using Cylanex.Core;
using Licensing;

namespace Cylanex.Tests;

public class MatchRuleTests
{
    private static readonly WindowInfo Window = new("Chat – Inbox", "ChatWindowClass", " chat ");

    [Fact]
    public void TryAddPattern_appends_through_the_parsed_pattern_list()
    {
        var rule = new MatchRule(DynamicMatchKind.ProcessName, " notepad ; ;calc");
        Assert.True(rule.TryAddPattern(Window, append: true));
        Assert.Equal("notepad;calc;chat", rule.Pattern);
    }

    [Fact]
    public void Each_kind_keeps_its_pattern_and_adding_replaces_rejects_or_skips_duplicates()
    {
        var rule = new MatchRule(DynamicMatchKind.ProcessName, "CHAT;mail");
        Assert.True(rule.TryAddPattern(Window, append: true));
        Assert.Equal("CHAT;mail", rule.Pattern);

        rule.ChangeKind(DynamicMatchKind.ClassName);
        Assert.Equal("", rule.Pattern);
        Assert.True(rule.TryAddPattern(Window, append: false));
        Assert.Equal("ChatWindowClass", rule.Pattern);
        Assert.False(rule.TryAddPattern(Window with { ClassName = "a;b" }, append: true));
        Assert.False(rule.TryAddPattern(Window with { ClassName = "  " }, append: true));
        Assert.Equal("ChatWindowClass", rule.Pattern);

        rule.ChangeKind(DynamicMatchKind.ProcessName);
        Assert.Equal("CHAT;mail", rule.Pattern);
    }

    [Fact]
    public void Only_a_single_process_name_without_wildcards_is_literal()
    {
        Assert.True(new MatchRule(DynamicMatchKind.ProcessName, "chat").IsLiteral);
        Assert.False(new MatchRule(DynamicMatchKind.ProcessName, "ch*t").IsLiteral);
        Assert.False(new MatchRule(DynamicMatchKind.ProcessName, "chat;mail").IsLiteral);
        Assert.False(new MatchRule(DynamicMatchKind.Title, "chat").IsLiteral);
    }
}
