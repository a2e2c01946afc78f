using AudioInternal;
using Cylanex.Core;

namespace Cylanex.Tests;

public class ProcessFamilyTests
{
    private static readonly ProcessTree Tree = new(
    [
        new AppFamily.ProcRec(1, 0, 10, "/apps/suite/launcher"),
        new AppFamily.ProcRec(2, 1, 20, "/apps/suite/bin/worker"),
        new AppFamily.ProcRec(3, 1, 30, "/apps/suite/bin/helper"),
        new AppFamily.ProcRec(4, 2, 40, "/apps/suite/bin/plugins/child"),
        new AppFamily.ProcRec(5, 4, 50, "/apps/suite/bin/plugins/grandchild"),
        new AppFamily.ProcRec(6, 7, 60, "/apps/loop/a"),
        new AppFamily.ProcRec(7, 6, 70, "/apps/loop/b"),
        new AppFamily.ProcRec(8, 1, 5, "/apps/suite/reused"),
        new AppFamily.ProcRec(9, 1, 90, "/apps/elsewhere/tool"),
    ]);

    [Fact]
    public void Descendants_come_breadth_first_within_the_depth_and_cycles_end()
    {
        Assert.Empty(Tree.GetDescendants(1, 0));
        Assert.Equal([2u, 3u, 8u, 9u], Tree.GetDescendants(1, 1));
        Assert.Equal([2u, 3u, 8u, 9u, 4u, 5u], Tree.GetDescendants(1, 9));
        Assert.Equal([7u], Tree.GetDescendants(6, 9));
    }

    [Fact]
    public void Ancestors_climb_within_the_depth_then_descendants_follow_and_cycles_end()
    {
        Assert.Equal([4u, 2u], Tree.GetAncestors(5, 2));
        Assert.Equal([1u, 4u, 5u], Tree.GetAncestors(2, 3));
        Assert.Equal([7u], Tree.GetAncestors(6, 9));
        Assert.Equal(AppFamily.ProcRec.Missing, Tree.GetRecord(42));
        Assert.False(Tree.GetRecord(42).Exists);
        Assert.Equal("", Tree.GetExeName(42));
    }

    [Fact]
    public void Family_members_share_an_install_root_an_ancestry_and_a_publisher()
    {
        static bool SamePublisher(string a, string b) => true;
        var launcher = Tree.GetRecord(1);
        Assert.True(AppFamily.IsSameFamilyMember(launcher, Tree.GetRecord(4), Tree, SamePublisher));
        Assert.True(AppFamily.IsSameFamilyMember(Tree.GetRecord(3), launcher, Tree, SamePublisher));
        Assert.False(AppFamily.IsSameFamilyMember(launcher, Tree.GetRecord(4), Tree, (_, _) => false));
        // The grandchild reaches the launcher in three climbs, within the bound.
        Assert.True(AppFamily.IsRelatedByAncestry(launcher, Tree.GetRecord(5), Tree));
        // A parent created after its child is a reused pid and stops the climb.
        Assert.False(AppFamily.IsRelatedByAncestry(launcher, Tree.GetRecord(8), Tree));
        Assert.False(AppFamily.IsSameFamilyMember(launcher, Tree.GetRecord(9), Tree, SamePublisher));
        Assert.False(AppFamily.IsSameFamilyMember(launcher, launcher, Tree, SamePublisher));

        Assert.True(AppFamily.ShareInstallRoot("/apps/suite/a", "/apps/suite/bin/b"));
        Assert.False(AppFamily.ShareInstallRoot("/apps/suite/a", "/apps/suite-old/b"));
    }

    [Fact]
    public void Guarded_by_an_anti_cheat_process_name_or_an_anti_cheat_folder_in_the_install_tree()
    {
        Assert.True(AntiCheatGuard.IsGuarded("EasyAntiCheat", ""));
        Assert.True(AntiCheatGuard.IsGuarded("", "/games/x/BEService_x64.exe"));

        var root = Directory.CreateTempSubdirectory().FullName;
        var game = Directory.CreateDirectory(Path.Combine(root, "Game", "Binaries", "Win64")).FullName;
        Directory.CreateDirectory(Path.Combine(root, "Game", "EasyAntiCheat"));
        var plain = Directory.CreateDirectory(Path.Combine(root, "Tool", "bin")).FullName;
        Assert.True(AntiCheatGuard.IsGuarded("game", Path.Combine(game, "game.exe")));
        Assert.False(AntiCheatGuard.IsGuarded("tool", Path.Combine(plain, "tool.exe")));
    }

    [Fact]
    public void Reconcile_adds_removes_and_updates_but_keeps_hidden_live_apps()
    {
        static AppListEntry Entry(uint pid, string name, string path = "/apps/x") =>
            new() { Pid = pid, DisplayName = name, ExePath = path };
        var current = new Dictionary<uint, AppListEntry>
        {
            [1] = Entry(1, "Same", "/Apps/X"), [2] = Entry(2, "Old"), [3] = Entry(3, "Gone"), [4] = Entry(4, "Hidden"),
        };
        var scanned = new List<AppListEntry> { Entry(1, "Same", "/apps/x"), Entry(2, "New"), Entry(5, "Added") };

        var delta = AppListReconciler.Reconcile(current, scanned, e => e.Pid == 4, pid => pid == 4);

        Assert.Equal([5u], delta.Added.Select(e => e.Pid));
        Assert.Equal([2u], delta.Updated.Select(e => e.Pid));
        Assert.Equal([3u], delta.Removed);
    }
}
