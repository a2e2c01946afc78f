/*
 * Keeps track of which processes have been muted here and which owner objects still want each one
 * muted, so a process is unmuted only after its last owner releases it. MuteGate builds a snapshot
 * of candidate pids from the native unmuted list plus the tracker's live entries. TryAcquire
 * checks a pid against that snapshot before asking MuteTracker to mute the process or to join its
 * existing entry. Each entry pairs a pid with an AudioProcessRef identity, and checks compare that
 * identity with a fresh capture so a reused pid is not taken for the muted process. All tracker
 * state is guarded by one lock.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using Cylanex.Core;
using Cylanex.Interop;


namespace AudioInternal {
    /// <summary>
    /// Entries are keyed by pid. After Acquire returns true, an entry has at least one owner. An
    /// entry is dropped when its last owner releases it, or when Acquire finds that its pid now
    /// names another process.
    /// </summary>
    internal sealed class MuteTracker {
        /// <summary>
        /// capture returns the current identity for a pid, and setMute applies a mute state and
        /// reports whether it succeeded; both are called while the lock is held.
        /// </summary>
        private readonly Func<uint, AudioProcessRef> capture;
        private readonly Func<uint, bool, bool> setMute;
        private readonly object sync = new();
        private readonly Dictionary<uint, TrackedEntry> entries = new();

        internal MuteTracker(Func<uint, AudioProcessRef> capture, Func<uint, bool, bool> setMute)
        {
            this.capture = capture;
            this.setMute = setMute;
        }

        /// <summary>
        /// Only entries whose recorded process still matches a fresh capture are listed, so entries
        /// for exited or reused pids are left out even though they remain in the dictionary.
        /// </summary>
        internal HashSet<uint> GetActivePids()
        {
            lock (sync)
            {
                return entries.Values.Where(IsCurrent).Select(e => e.Process.Pid).ToHashSet();
            }
        }

        internal bool Acquire(
            object owner,
            uint pid,
            bool mute
        )
        {
            return Acquire(owner, pid, mute, out _);
        }

        /// <summary>
        /// Returns false without changing anything when the pid can't be captured, when there is no
        /// entry and mute is false, or when setMute fails. added is true only when owner was not
        /// already in the entry's owner set, so a repeated call by the same owner reports false.
        /// </summary>
        internal bool Acquire(
            object owner,
            uint pid,
            bool mute,
            out bool added
        )
        {
            lock (sync)
            {
                added = false;
                var current = capture(pid);
                if (!current.IsValid)
                {
                    return false;
                }

                // The pid now names a different process, so the stale entry is discarded without
                // calling setMute.
                if (entries.TryGetValue(pid, out var existing) && !existing.Process.IsSameProcess(current))
                {
                    _ = entries.Remove(pid);
                }

                // With mute false there is nothing to join, because an entry can be shared without
                // muting only if it already exists. For example, TryAcquire passes mute=false for
                // a pid that is tracked but no longer listed as unmuted; if that pid has no entry,
                // this returns false.
                if (!entries.TryGetValue(pid, out var entry))
                {
                    if (!mute)
                    {
                        return false;
                    }

                    if (!setMute(pid, true))
                    {
                        return false;
                    }


                    // The entry is created only after setMute has succeeded, so a failed mute
                    // leaves no record.
                    entries[pid] = entry = new TrackedEntry(current, []);
                } else if (mute && !setMute(pid, true))
                {
                    return false;
                }


                // This is reached for a new entry or an existing one. On an existing entry,
                // mute=true has re-applied the mute above, and mute=false joins without a native
                // call. Duplicate owners count once.
                added = entry.Owners.Add(owner);
                return true;
            }
        }

        /// <summary>
        /// Removes owner from every entry. An entry left with no owners is unmuted only if its pid
        /// still names the recorded process, and it is removed either way. The values are copied
        /// with ToArray first because entries are removed inside the loop. A failed unmute is
        /// ignored.
        /// </summary>
        internal void Release(object owner)
        {
            lock (sync)
            {
                foreach (var entry in entries.Values.ToArray())
                {
                    if (!entry.Owners.Remove(owner) || entry.Owners.Count != 0)
                    {
                        continue;
                    }

                    var process = entry.Process;
                    if (process.IsSameProcess(capture(process.Pid)))
                    {
                        _ = setMute(process.Pid, false);
                    }

                    _ = entries.Remove(process.Pid);
                }
            }
        }

        /// <summary>
        /// Returns the identities recorded at acquire time, which can include processes that have
        /// since exited; callers can check them with IsSameProcess.
        /// </summary>
        internal List<AudioProcessRef> GetProcessesOwnedBy(object owner)
        {
            lock (sync)
            {
                return entries.Values.Where(e => e.Owners.Contains(owner))
                        .Select(e => e.Process)
                        .ToList();
            }
        }

        private bool IsCurrent(
            TrackedEntry entry
        )
        {
            return entry.Process.IsSameProcess(capture(entry.Process.Pid));
        }


        /// <summary>
        /// Equality compares the process identity and the owners set by reference, not by its
        /// contents. Clone and Deconstruct hand out that same set, so a change made through one is
        /// seen by all.
        /// </summary>
        private sealed class TrackedEntry : IEquatable<TrackedEntry> {
            private readonly AudioProcessRef process;
            private readonly HashSet<object> owners;

            public TrackedEntry(
               AudioProcessRef process,
               HashSet<object> owners
            )
            {
                this.process = process;
                this.owners = owners;
            }


            private Type EqualityContract => typeof(TrackedEntry);


            public AudioProcessRef Process {
                get => process;
                init => process = value;
            }


            public HashSet<object> Owners {
                get => owners;
                init => owners = value;
            }


            public override string ToString()
            {
                var h = new StringBuilder();
                _ = h.Append("Entry");
                _ = h.Append(" { ");
                if (PrintMembers(h))
                {
                    _ = h.Append(' ');
                }

                _ = h.Append('}');
                return h.ToString();
            }

            private bool PrintMembers(
                StringBuilder h
            )
            {
                RuntimeHelpers.EnsureSufficientExecutionStack();
                _ = h.Append("Process = ");
                _ = h.Append(Process.ToString());
                _ = h.Append(", Owners = ");
                // HashSet does not override ToString, so this appends the set's type name rather
                // than the owners.
                _ = h.Append(Owners);
                return true;
            }

            public static bool operator !=(
                TrackedEntry left,
                TrackedEntry right
            )
            {
                return !(left == right);
            }

            public static bool operator ==(
                TrackedEntry left,
                TrackedEntry right
            ) => ReferenceEquals(left, right) || left is not null && left.Equals(right);


            public override int GetHashCode()
            {
                return ((EqualityComparer<Type>.Default.GetHashCode(EqualityContract) * -1521134295) + EqualityComparer
                    <AudioProcessRef>.Default.GetHashCode(process)) * -1521134295 + EqualityComparer<HashSet
                    <object>>.Default.GetHashCode(owners);
            }

            public override bool Equals(
                object? obj
            ) => Equals(obj as TrackedEntry);

            public bool Equals(
                TrackedEntry? other
            ) => ReferenceEquals(this, other) || other is not null && EqualityContract == other.EqualityContract && EqualityComparer
                    <AudioProcessRef>.Default.Equals(process, other.process) && EqualityComparer<HashSet
                    <object>>.Default.Equals(owners, other.owners);

            public TrackedEntry Clone() => new(this);

            private TrackedEntry(
                TrackedEntry original
            )
            {
                process = original.process;
                owners = original.owners;
            }

            public void Deconstruct(
                out AudioProcessRef process,
                out HashSet<object> owners
            )
            {
                process = Process;
                owners = Owners;
            }
        }
    }

    /// <summary>
    /// The set itself holds the union of owned and active. OwnedPids keeps the original owned set
    /// by reference, while the base constructor copies its elements.
    /// </summary>
    internal sealed class PidSet : HashSet
    <uint> {
        private readonly HashSet<uint> owned;

        internal HashSet<uint> OwnedPids => owned;

        internal PidSet(
           HashSet<uint> owned,
           IEnumerable<uint> active
        ) : base(owned)
        {
            this.owned = owned;
            UnionWith(active);
        }
    }

    internal static class MuteGate {
        /// <summary>
        /// The native call reports success with 0. Any exception it throws becomes a failed mute
        /// instead of escaping from the tracker's locked code.
        /// </summary>
        private static readonly MuteTracker tracker = new(AudioProcessRef.Capture, (pid, mute) =>
        {
            try
            {
                return GhNative.GhAudio_SetProcessMute(pid, mute ? 1 : 0) == 0;
            }
            catch
            {
                return false;
            }
        });

        /// <summary>
        /// owned is the set of pids the native layer lists as unmuted, and active is the set of
        /// pids the tracker currently holds muted.
        /// </summary>
        internal static PidSet CreateSnapshot() => new(AudioReach.UnmutedPids(), tracker.GetActivePids());

        /// <summary>
        /// A pid outside the snapshot is refused. Inside it, a mute is requested only if the pid
        /// was listed as unmuted, and a pid that is only in the active part joins its existing
        /// entry. For example, with owned {10} and active {20}: pid 10 mutes, pid 20 joins, and pid
        /// 30 returns false.
        /// </summary>
        internal static bool TryAcquire(
            object owner,
            uint pid,
            PidSet snapshot
        ) => snapshot.Contains(pid) && tracker.Acquire(owner, pid, snapshot.OwnedPids.Contains(pid));

        internal static bool TryAcquire(
            object owner,
            uint pid,
            PidSet snapshot,
            out bool added
        )
        {
            added = false;
            return snapshot.Contains(pid) && tracker.Acquire(owner, pid, snapshot.OwnedPids.Contains(pid), out added);
        }

        internal static void Release(
            object owner
        ) => tracker.Release(owner);

        internal static List<AudioProcessRef> GetProcessesOwnedBy(
            object owner
        ) => tracker.GetProcessesOwnedBy(owner);
    }
}
