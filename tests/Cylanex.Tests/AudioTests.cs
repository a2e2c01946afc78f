using AudioInternal;
using Cylanex.Core;

namespace Cylanex.Tests;

public class AudioTests
{
    private readonly Dictionary<uint, AudioProcessRef> live = new()
    {
        [10] = new AudioProcessRef(10, 100, "/apps/player"),
        [11] = new AudioProcessRef(11, 110, "/apps/chat"),
    };
    private readonly List<(uint Pid, bool Mute)> calls = [];
    private bool muteWorks = true;

    private MuteTracker Tracker() => new(
        pid => live.GetValueOrDefault(pid),
        (pid, mute) => { calls.Add((pid, mute)); return muteWorks; });

    [Fact]
    public void Sound_comes_back_only_when_the_last_owner_releases()
    {
        var tracker = Tracker();
        object a = new(), b = new();
        Assert.True(tracker.Acquire(a, 10, mute: true, out var added));
        Assert.True(added);
        Assert.True(tracker.Acquire(b, 10, mute: true));

        tracker.Release(a);
        Assert.DoesNotContain((10u, false), calls);
        Assert.Equal([10u], tracker.GetActivePids());

        tracker.Release(b);
        Assert.Equal((10u, false), calls[^1]);
        Assert.Empty(tracker.GetActivePids());
    }

    [Fact]
    public void A_reused_pid_is_dropped_without_unmuting_the_new_process()
    {
        var tracker = Tracker();
        object a = new();
        tracker.Acquire(a, 10, mute: true);
        live[10] = new AudioProcessRef(10, 500, "/apps/other");

        Assert.Empty(tracker.GetActivePids());
        tracker.Release(a);
        Assert.DoesNotContain((10u, false), calls);
        Assert.Empty(tracker.GetProcessesOwnedBy(a));
    }

    [Fact]
    public void A_failed_mute_adds_no_owner_and_joining_without_muting_needs_a_tracked_pid()
    {
        var tracker = Tracker();
        object a = new(), b = new();
        muteWorks = false;
        Assert.False(tracker.Acquire(a, 10, mute: true));
        Assert.Empty(tracker.GetProcessesOwnedBy(a));

        muteWorks = true;
        Assert.False(tracker.Acquire(b, 11, mute: false));
        Assert.False(tracker.Acquire(b, 12, mute: true));
        tracker.Acquire(a, 11, mute: true);
        var before = calls.Count;
        Assert.True(tracker.Acquire(b, 11, mute: false));
        Assert.Equal(before, calls.Count);
        Assert.Equal([live[11]], tracker.GetProcessesOwnedBy(b));

        var snapshot = new PidSet([10], [11]);
        Assert.Contains(11u, snapshot);
        Assert.DoesNotContain(11u, snapshot.OwnedPids);
    }

    [Fact]
    public void IsSameProcess_ignores_path_case_but_never_matches_invalid_refs_unlike_Equals()
    {
        var a = new AudioProcessRef(10, 100, "/Apps/Player");
        var b = new AudioProcessRef(10, 100, "/apps/player");
        Assert.True(a.IsSameProcess(b));
        Assert.False(a.Equals(b));
        Assert.True(default(AudioProcessRef).Equals(default));
        Assert.False(default(AudioProcessRef).IsSameProcess(default));
        Assert.False(a.IsSameProcess(a with { Birth = 101 }));
    }

    [Fact]
    public void Audible_processes_are_kept_when_they_descend_from_a_live_root()
    {
        var tree = new ProcessTree(
        [
            new AppFamily.ProcRec(10, 1, 100, "/apps/player"),
            new AppFamily.ProcRec(11, 10, 110, "/apps/player-helper"),
            new AppFamily.ProcRec(12, 11, 120, "/apps/renderer"),
            new AppFamily.ProcRec(13, 10, 90, "/apps/older"),
            new AppFamily.ProcRec(20, 1, 100, "/apps/other"),
        ]);
        var root = new AudioProcessRef(10, 100, "/apps/player");

        Assert.Equal([10u, 12u], AudioReach.SelectAudibleRoots([10, 12, 13, 20, 99], [root], tree).Order());
        // A root whose pid now belongs to another process claims nothing.
        Assert.Empty(AudioReach.SelectAudibleRoots([12], [root with { Birth = 5 }], tree));
    }
}
