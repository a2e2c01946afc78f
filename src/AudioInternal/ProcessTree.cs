/*
 * Records the running processes once from a Toolhelp32 snapshot, or from fixture records, as
 * parent, exe-name and child maps, then answers name, record, ancestor and descendant queries from
 * those maps. Later process changes are not seen. The live constructor leaves the record cache
 * empty for GetRecord to fill and cache on first request, while the fixture constructor fills it
 * up front. Both tree walks keep a seen set, so a repeated pid or a parent cycle ends that branch
 * instead of looping.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Cylanex.Core;
using Cylanex.Interop;

namespace AudioInternal;

/// <summary>Snapshot of the OS process tree (Toolhelp32) plus lazily built process records.</summary>
internal sealed class ProcessTree
{
    private readonly Dictionary<uint, uint> parentOf;
    private readonly Dictionary<uint, string> exeNameOf;
    /// <summary>
    /// Keyed by parent pid, so a parent that was absent from the snapshot can still be a key here
    /// while missing from parentOf and exeNameOf.
    /// </summary>
    private readonly Dictionary<uint, List<uint>> childrenOf;
    /// <summary>
    /// Cache for GetRecord, including Missing results for unknown pids; the fixture constructor
    /// fills it directly.
    /// </summary>
    private readonly Dictionary<uint, AppFamily.ProcRec> records;

    public ProcessTree()
    {
        parentOf = new Dictionary<uint, uint>();
        exeNameOf = new Dictionary<uint, string>();
        childrenOf = new Dictionary<uint, List<uint>>();
        records = new Dictionary<uint, AppFamily.ProcRec>();

        // If the snapshot fails, all maps stay empty, so GetExeName returns "" and GetRecord
        // returns Missing for every pid.
        nint h = Win32.CreateToolhelp32Snapshot(Win32.TH32CS_SNAPPROCESS, 0);
        if (h == Win32.INVALID_HANDLE_VALUE || h == IntPtr.Zero)
        {
            return;
        }
        try
        {
            // Process32FirstW requires dwSize to hold the struct size before the first call.
            Win32.PROCESSENTRY32W entry = new() { dwSize = (uint)Marshal.SizeOf<Win32.PROCESSENTRY32W>() };
            if (!Win32.Process32FirstW(h, ref entry))
            {
                return;
            }
            do
            {
                uint pid = entry.th32ProcessID;
                // Pid 0 is never stored as a key, though it can still appear as a parent in
                // childrenOf.
                if (pid == 0)
                {
                    continue;
                }
                parentOf[pid] = entry.th32ParentProcessID;
                exeNameOf[pid] = entry.szExeFile ?? "";
                if (!childrenOf.TryGetValue(entry.th32ParentProcessID, out List<uint>? kids))
                {
                    childrenOf[entry.th32ParentProcessID] = kids = [];
                }
                kids.Add(pid);
            } while (Win32.Process32NextW(h, ref entry));
        }
        finally
        {
            // Also runs on the early return when Process32FirstW fails, so the snapshot handle is
            // always closed.
            Win32.CloseHandle(h);
        }
    }

    // ----- test seam: build a snapshot from fixture records instead of the live
    // process list -----
    internal ProcessTree(IEnumerable<AppFamily.ProcRec> fixture)
    {
        parentOf = new Dictionary<uint, uint>();
        exeNameOf = new Dictionary<uint, string>();
        childrenOf = new Dictionary<uint, List<uint>>();
        records = new Dictionary<uint, AppFamily.ProcRec>();
        foreach (AppFamily.ProcRec r in fixture)
        {
            // A null ExePath becomes "" so Path.GetFileName gets a string; exeNameOf then keeps
            // only the file name, e.g. "C:\apps\a.exe" gives "a.exe".
            AppFamily.ProcRec rec = r with { ExePath = r.ExePath ?? "" };
            parentOf[rec.Pid] = rec.ParentPid;
            exeNameOf[rec.Pid] = Path.GetFileName(rec.ExePath);
            if (!childrenOf.TryGetValue(rec.ParentPid, out List<uint>? kids))
            {
                childrenOf[rec.ParentPid] = kids = [];
            }
            kids.Add(rec.Pid);
            // A later fixture record with the same pid overwrites this one, but its pid is added
            // to the child list again; the walks' seen sets skip the duplicate.
            records[rec.Pid] = rec;
        }
    }

    /// <summary>Lightweight name-only lookup for the snapshot's processes. Returns
    /// <c>""</c> for a pid that wasn't present when the snapshot was taken.</summary>
    public string GetExeName(uint pid)
    {
        return exeNameOf.TryGetValue(pid, out string? n) ? n : "";
    }

    public AppFamily.ProcRec GetRecord(uint pid)
    {
        if (records.TryGetValue(pid, out AppFamily.ProcRec cached))
        {
            return cached;
        }
        if (!parentOf.TryGetValue(pid, out uint ppid))
        {
            // Unknown pids are cached as Missing, so later calls for them return Missing without
            // another lookup.
            return records[pid] = AppFamily.ProcRec.Missing;
        }
        // Creation time and path are queried from the live process on the first request; a process
        // that can't be opened gets time 0, and a null path becomes "".
        var rec = new AppFamily.ProcRec(pid, ppid, GetCreationTime(pid), ProcessNameLookup.ResolveProcessName(pid).path ?? "");
        records[pid] = rec;
        return rec;
    }

    /// <summary>Everything the pid spawned, transitively, breadth-first. Cycle-safe.</summary>
    public IEnumerable<uint> GetDescendants(uint root, int maxDepth)
    {
        var seen = new HashSet<uint> { root };
        var frontier = new List<uint> { root };
        // maxDepth counts generations: 1 yields direct children only, and 0 yields nothing.
        for (int depth = 0; depth < maxDepth && frontier.Count > 0; depth++)
        {
            var next = new List<uint>();
            foreach (uint p in frontier)
            {
                if (!childrenOf.TryGetValue(p, out List<uint>? kids))
                {
                    continue;
                }
                foreach (uint child in kids)
                {
                    // A false Add means the pid was already yielded or is the root, which skips
                    // duplicates and cycles.
                    if (!seen.Add(child))
                    {
                        continue;
                    }
                    next.Add(child);
                    yield return child;
                }
            }
            frontier = next;
        }
    }

    /// <summary>The pid's ancestors, walked up via parent pid, followed by its descendants,
    /// breadth-first. Cycle-safe; the ancestor walk stops at a missing, zero or already
    /// seen parent.</summary>
    public IEnumerable<uint> GetAncestors(uint start, int maxDepth)
    {
        // Ancestors and descendants share this set, so a pid yielded as an ancestor is not yielded
        // again as a descendant.
        var seen = new HashSet<uint> { start };
        uint current = start;
        for (int depth = 0; depth < maxDepth; depth++)
        {
            // With parentOf {9:5, 5:1, 1:0} and start 9, this yields 5, then 1, then stops at
            // parent 0.
            if (!parentOf.TryGetValue(current, out uint parent) || parent == 0 || !seen.Add(parent))
            {
                break;
            }
            yield return parent;
            current = parent;
        }
        var frontier = new List<uint> { start };
        for (int depth = 0; depth < maxDepth && frontier.Count > 0; depth++)
        {
            var next = new List<uint>();
            foreach (uint p in frontier)
            {
                if (!childrenOf.TryGetValue(p, out List<uint>? kids))
                {
                    continue;
                }
                foreach (uint child in kids)
                {
                    if (!seen.Add(child))
                    {
                        continue;
                    }
                    next.Add(child);
                    yield return child;
                }
            }
            frontier = next;
        }
    }

    /// <summary>Creation time of a process (0 if it can't be opened), via
    /// <c>GetProcessTimes</c>.</summary>
    internal static long GetCreationTime(uint pid)
    {
        // Limited-information access is enough for GetProcessTimes; a zero handle means the
        // process could not be opened.
        nint handle = Win32.OpenProcess(Win32.PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
        if (handle == IntPtr.Zero)
        {
            return 0;
        }
        try
        {
            // Returns the raw creation time, or 0 when GetProcessTimes fails.
            return Win32.GetProcessTimes(handle, out long creation, out _, out _, out _) ? creation : 0;
        }
        finally
        {
            Win32.CloseHandle(handle);
        }
    }
}
