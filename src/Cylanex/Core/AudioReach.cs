/*
 * Finds which audible process ids descend from given root processes by walking each pid's parent
 * chain in a ProcessTree. UnmutedPids asks the native audio layer which pids are currently
 * unmuted. Within narrows the root pids to those whose executable path matches exe.
 * SelectAudibleRoots does the walk.
 */
using System.Runtime.CompilerServices;
using AudioInternal;
using Cylanex.Interop;


namespace Cylanex.Core
{
    public static class AudioReach
    {
        /// <summary>
        /// Reads up to 256 pids. A nonzero return, an exception, or a count outside the array gives
        /// an empty set.
        /// </summary>
        public static HashSet<uint> UnmutedPids()
        {
            try
            {
                var pids = new uint[256];
                if (GhNative.GhAudio_ListUnmutedPids(pids, pids.Length, out var n) == 0)
                {
                    return new HashSet<uint>(RuntimeHelpers.GetSubArray(pids, ..n));
                }
            }
            catch
            {
            }

            return new HashSet<uint>();
        }

        public static HashSet<uint> Within(IEnumerable<uint> audible, string exe, IReadOnlyCollection<uint> roots)
        {
            return SelectAudibleRoots(audible, ListProcessRefs(roots).Where(r => string.Equals(r.ExePath, exe, StringComparison.OrdinalIgnoreCase)
            ), new ProcessTree());
        }

        internal static List<AudioProcessRef> ListProcessRefs(IEnumerable<uint> pids)
        {
            return pids.Distinct().Select(AudioProcessRef.Capture).Where(r => r.IsValid).ToList();
        }

        internal static HashSet<uint> SelectAudibleRoots(IEnumerable<uint> audible, IEnumerable<AudioProcessRef> roots)
        {
            return SelectAudibleRoots(audible, roots, new ProcessTree());
        }

        internal static HashSet<uint> SelectAudibleRoots(IEnumerable<uint> audible, IEnumerable<AudioProcessRef> roots, ProcessTree tree)
        {
            // A root is kept only if its recorded identity matches the tree's current record.
            // Duplicate root pids would make ToDictionary throw.
            var liveRoots = roots.Where(r => r.IsSameProcess(ToProcessRef(tree.GetRecord(r.Pid)))).ToDictionary(r => r.Pid);
            var claimed = new HashSet<uint>();
            foreach (var pid in audible.Distinct())
            {
                var current = tree.GetRecord(pid);
                var seen = new HashSet<uint>();
                AppFamily.ProcRec parent;
                // The walk stops after 64 steps, at pid 0, on a repeated pid, or on an invalid
                // record. An audible pid that is itself a live root is claimed on the first step.
                // For example, if audible pid 500 has parent 400, whose parent 300 is a live root,
                // then 500 is claimed.
                for (var i = 0; i < 64 && current.Pid != 0 && seen.Add(current.Pid); current = parent, i++)
                {
                    if (!ToProcessRef(current).IsValid)
                    {
                        break;
                    }

                    if (liveRoots.ContainsKey(current.Pid))
                    {
                        claimed.Add(pid);
                        break;
                    }

                    parent = tree.GetRecord(current.ParentPid);
                    // A parent created after its child cannot be that child's real parent, so the
                    // parent pid has been reused and the chain is cut there.
                    if (!ToProcessRef(parent).IsValid || parent.CreatedTicks > current.CreatedTicks)
                    {
                        break;
                    }
                }
            }

            return claimed;
        }

        private static AudioProcessRef ToProcessRef(AppFamily.ProcRec record)
        {
            return new AudioProcessRef(record.Pid, record.CreatedTicks, record.ExePath);
        }
    }
}
