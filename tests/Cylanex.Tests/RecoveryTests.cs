using Cylanex.Core;

namespace Cylanex.Tests;

/// <summary>These tests share the default recovery journal, so they stay in one class and run one at a time.</summary>
public class RecoveryTests
{
    private static readonly RecoveryJournal Journal = new(null);

    [Fact]
    public void Restore_all_empties_the_journal_and_defers_a_restore_that_fails_back_into_it()
    {
        Journal.Clear();
        var icon = new TrayShellIcon(Guid: "{0B0B0B0B-0000-0000-0000-000000000001}", ExePath: "/apps/chat/chat");
        Journal.Append(new RecoverEntry { ExePath = "/apps/player/player", RegistryDemoted = [new("sub1", 1)] });
        Journal.Append(new RecoverEntry { ExePath = icon.ExePath, ShellIcons = [icon] });

        Assert.Equal(2, RecoveryService.RecoverAndClear(new RecoveryJournal(null)));

        // Here the native helper is absent, so the shell icon cannot be shown and waits for the
        // next run; the registry entry finds no registry and is done.
        var left = Assert.Single(Journal.Load());
        Assert.Equal(icon.ExePath, left.ExePath);
        Assert.Equal([icon], left.ShellIcons);
        Assert.Empty(left.RegistryDemoted);
        Journal.Clear();
    }

    [Fact]
    public void ClaimOrDefer_drops_the_claim_on_success_and_journals_the_entry_on_failure()
    {
        Journal.Clear();
        TrayVisibilityClaims.AddClaim("shell:1:2:");
        Assert.True(TrayVisibilityClaims.ClaimOrDefer("shell:1:2:", "/apps/a", 7, () => true, new RecoverEntry()));
        Assert.False(TrayVisibilityClaims.ContainsClaim("shell:1:2:"));
        Assert.Empty(Journal.Load());

        TrayVisibilityClaims.AddClaim("shell:3:4:");
        Assert.False(TrayVisibilityClaims.ClaimOrDefer("shell:3:4:", "/apps/b", 8, () => false, new RecoverEntry { ExePath = "/apps/b" }));
        Assert.True(TrayVisibilityClaims.ContainsClaim("shell:3:4:"));
        Assert.Equal("/apps/b", Assert.Single(Journal.Load()).ExePath);
        Journal.Clear();
    }

    [Fact]
    public void NormalizePath_trims_unquotes_expands_and_makes_the_path_full()
    {
        var root = Directory.CreateTempSubdirectory().FullName;
        Environment.SetEnvironmentVariable("CYLANEX_TEST_ROOT", root);
        Assert.Equal(Path.Combine(root, "app.exe"),
            TrayEnumerator.NormalizePath("  \"%CYLANEX_TEST_ROOT%/sub/../app.exe\" "));
        Assert.Equal("", TrayEnumerator.NormalizePath(" \"\" "));
    }
}
