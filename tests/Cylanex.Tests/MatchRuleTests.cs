using Cylanex.Core;
using Licensing;

namespace Cylanex.Tests;

public class MatchRuleTests
{
    [Fact]
    public void TryAddPattern_appends_through_the_parsed_pattern_list()
    {
        var rule = new MatchRule(DynamicMatchKind.ProcessName, " notepad ; ;calc");
        Assert.True(rule.TryAddPattern(new WindowInfo("Title", "Class", " mspaint "), append: true));
        Assert.Equal("notepad;calc;mspaint", rule.Pattern);
    }
}
