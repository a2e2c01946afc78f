using System;
using System.Collections.Generic;

namespace Cylanex.Core;

/// <summary>
/// Pure reconciliation between the engine's current app list (what the UI is showing)
/// and the latest scan snapshot (what the OS says right now).
///
/// Adds: a scanned pid that's not in `current`.
/// Removes: a pid in `current` that's absent from the scan, unless it is hidden by Cylanex
///   and still alive.
/// Updates: a pid present in both whose DisplayName/HasWindow/HasTrayIcon/ExePath changed.
/// Skips: a pid in the scan whose compared fields are identical to current (no rebroadcast).
/// </summary>
public static class AppListReconciler
{
    public static AppListDelta Reconcile(
        IReadOnlyDictionary<uint, AppListEntry> current,
        IReadOnlyList<AppListEntry> scanned,
        Func<AppListEntry, bool> isManagedHidden,
        Func<uint, bool> isPidAlive)
    {
        var delta = new AppListDelta();

        // If the scan lists a pid twice, the later entry wins in this lookup.
        var scannedByPid = new Dictionary<uint, AppListEntry>(scanned.Count);
        foreach (AppListEntry e in scanned)
        {
            scannedByPid[e.Pid] = e;
        }

        foreach ((uint pid, AppListEntry entry) in current)
        {
            if (scannedByPid.ContainsKey(pid))
            {
                continue;
            }
            // isPidAlive is consulted only for entries that isManagedHidden accepts.
            if (isManagedHidden(entry) && isPidAlive(pid))
            {
                // Hidden by Cylanex and still alive: its absence from the scan doesn't
                // mean it was removed.
                continue;
            }
            // Removals are computed against the scan, so an entry present in both lists is never
            // removed.
            delta.Removed.Add(pid);
        }

        foreach (AppListEntry e in scanned)
        {
            if (!current.TryGetValue(e.Pid, out AppListEntry? existing))
            {
                delta.Added.Add(e);
                continue;
            }
            // DisplayName is compared case-sensitively, while ExePath ignores case. With those
            // rules, "C:\App.exe" and "c:\app.exe" count as unchanged.
            bool changed =
                existing.DisplayName != e.DisplayName ||
                existing.HasWindow != e.HasWindow ||
                existing.HasTrayIcon != e.HasTrayIcon ||
                !string.Equals(existing.ExePath, e.ExePath, StringComparison.OrdinalIgnoreCase);
            // Entries with identical compared fields are left out of Updated, so they are not
            // rebroadcast.
            if (changed)
            {
                delta.Updated.Add(e);
            }
        }

        return delta;
    }
}
