/*
 * Finds an application's related processes: ancestors of its running processes that come from a
 * different executable in the same or a nested install directory, are linked to it by a short
 * parent chain with consistent creation times, and have the same publisher. TrayMembersFor walks
 * ancestors through ProcessTree and filters out the app's own processes and system processes. It
 * runs each new executable path through IsSameFamilyMember and groups the accepted process ids by
 * path. Publisher checks read signatures and version info from disk, so their results are cached
 * per path and last-write time.
 */
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using AudioInternal;

namespace Cylanex.Core;

public static class AppFamily
{
    /// <summary>
    /// A record whose Pid is 0 counts as absent; Missing is that empty value.
    /// </summary>
    public readonly record struct ProcRec(uint Pid, uint ParentPid, long CreatedTicks, string ExePath)
    {
        public static ProcRec Missing => new(0, 0, 0L, "");
        public bool Exists => Pid != 0;
    }

    public readonly record struct Member(string ExePath, IReadOnlyList<uint> Pids);

    /// <summary>
    /// Bounds both the ancestor walk in TrayMembersFor and each parent climb in ReachesWithinBound.
    /// </summary>
    private const int MaxAncestryClimb = 4;

    public static List<Member> TrayMembersFor(string exePath, IReadOnlyCollection<uint> ownPids)
    {
        var result = new List<Member>();
        // With no path or no own processes there is nothing to anchor ancestry on, so the result
        // is empty.
        if (string.IsNullOrEmpty(exePath) || ownPids.Count == 0) return result;
        try
        {
            var tree = new ProcessTree();
            var baseName = Path.GetFileName(exePath);
            var collected = new Dictionary<string, HashSet<uint>>(StringComparer.OrdinalIgnoreCase);
            foreach (var ownPid in ownPids)
                foreach (var pid in tree.GetAncestors(ownPid, MaxAncestryClimb))
                {
                    if (ownPids.Contains(pid)) continue;
                    // Ancestors that are other copies of the same executable file name are not
                    // family members, even when they run from another folder.
                    if (tree.GetExeName(pid).Equals(baseName, StringComparison.OrdinalIgnoreCase)) continue;
                    var rec = tree.GetRecord(pid);
                    if (string.IsNullOrEmpty(rec.ExePath) || string.Equals(rec.ExePath, exePath, StringComparison.OrdinalIgnoreCase)) continue;
                    if (IsCriticalSystemProcess(rec.ExePath)) continue;
                    // Once a path has been accepted, further ancestors from that path join it
                    // without repeating the family test; rejected paths are not recorded, so they
                    // are tested again for each pid.
                    if (collected.TryGetValue(rec.ExePath, out var existing)) { existing.Add(pid); continue; }
                    // The test is made against the own process whose ancestry reached this pid.
                    if (!AreSameFamily(tree.GetRecord(ownPid), rec, tree)) continue;
                    collected[rec.ExePath] = new HashSet<uint> { pid };
                }
            foreach (var (path, pids) in collected) result.Add(new Member(path, pids.ToList()));
        }
        catch (Exception ex)
        {
            Diag.Log("family", $"{exePath}: lookup threw {ex.GetType().Name} ({ex.Message}) -> no family");
            // Any failure discards partial findings, so callers get either the full result or
            // none.
            result.Clear();
        }
        return result;
    }

    internal static bool AreRelatedPids(uint ownPid, uint candidatePid, ProcessTree tree)
    {
        // A process is never its own relative.
        if (ownPid == candidatePid) return false;
        try
        {
            return AreSameFamily(tree.GetRecord(ownPid), tree.GetRecord(candidatePid), tree);
        }
        catch { return false; }
    }

    internal static bool AreSameFamily(ProcRec own, ProcRec candidate, ProcessTree tree)
        => IsSameFamilyMember(own, candidate, tree, SharePublisher);

    internal static bool IsSameFamilyMember(ProcRec own, ProcRec candidate, ProcessTree tree,
        Func<string, string, bool> samePublisher)
    {
        // Checks run from cheapest to most costly: identical executable paths are accepted
        // outright, then install root and ancestry are compared, and only then is the publisher
        // read from disk through samePublisher.
        if (own.Pid == 0 || candidate.Pid == 0 || own.Pid == candidate.Pid) return false;
        if (string.IsNullOrEmpty(own.ExePath) || string.IsNullOrEmpty(candidate.ExePath)) return false;
        if (string.Equals(own.ExePath, candidate.ExePath, StringComparison.OrdinalIgnoreCase)) return true;
        if (!ShareInstallRoot(own.ExePath, candidate.ExePath)) return false;
        if (!IsRelatedByAncestry(own, candidate, tree)) return false;
        return samePublisher(own.ExePath, candidate.ExePath);
    }

    internal static bool ShareInstallRoot(string ownExePath, string candidateExePath)
    {
        var ownRoot = AppRootOf(ownExePath);
        var candRoot = AppRootOf(candidateExePath);
        if (ownRoot.Length == 0 || candRoot.Length == 0) return false;
        if (string.Equals(ownRoot, candRoot, StringComparison.OrdinalIgnoreCase)) return true;
        // Nested folders count as one install: C:\App and C:\App\bin share a root, while C:\App2
        // does not share one with C:\App because the character after the matching prefix is not a
        // separator.
        return IsStrictlyUnder(ownRoot, candRoot) || IsStrictlyUnder(candRoot, ownRoot);
    }

    static bool IsStrictlyUnder(string child, string parent)
        => child.Length > parent.Length
           && child.StartsWith(parent, StringComparison.OrdinalIgnoreCase)
           && child[parent.Length] == Path.DirectorySeparatorChar;

    static string AppRootOf(string exePath)
    {
        if (string.IsNullOrEmpty(exePath)) return "";
        // Trailing separators are trimmed, so a drive-root directory such as C:\ compares as C:.
        // Paths that cannot be parsed give an empty root, which ShareInstallRoot rejects.
        try { return (Path.GetDirectoryName(exePath) ?? "").TrimEnd(Path.DirectorySeparatorChar); }
        catch { return ""; }
    }

    /// <summary>
    /// Either process may be the ancestor of the other.
    /// </summary>
    internal static bool IsRelatedByAncestry(ProcRec own, ProcRec candidate, ProcessTree tree)
        => ReachesWithinBound(candidate, own, tree) || ReachesWithinBound(own, candidate, tree);

    static bool ReachesWithinBound(ProcRec start, ProcRec target, ProcessTree tree)
    {
        ProcRec cur = start;
        for (int i = 0; i < MaxAncestryClimb; i++)
        {
            var p = cur.ParentPid;
            // Stops on a missing or self-referencing parent id.
            if (p == 0 || p == cur.Pid) return false;
            var parent = tree.GetRecord(p);
            if (!parent.Exists) return false;
            // A parent created after its child means the parent id now belongs to a newer process,
            // so the chain is treated as broken.
            if (parent.CreatedTicks > cur.CreatedTicks) return false;
            if (parent.Pid == target.Pid) return true;
            cur = parent;
        }
        return false;
    }

    internal static bool SharePublisher(string pathA, string pathB)
    {
        var (subjectA, companyA) = PublisherIdentity(pathA);
        var (subjectB, companyB) = PublisherIdentity(pathB);
        // If either file has a signer subject, both must carry the same non-empty subject, so a
        // signed and an unsigned file never match. Company names are compared only when neither
        // file is signed, and two empty names do not match.
        if (subjectA.Length > 0 || subjectB.Length > 0)
            return subjectA.Length > 0 && string.Equals(subjectA, subjectB, StringComparison.OrdinalIgnoreCase);
        return companyA.Length > 0 && string.Equals(companyA, companyB, StringComparison.OrdinalIgnoreCase);
    }

    static readonly Dictionary<string, (long Ticks, string Subject, string Company)> PublisherIdCache = new(StringComparer.OrdinalIgnoreCase);
    static readonly object PublisherIdLock = new();

    static (string Subject, string Company) PublisherIdentity(string path)
    {
        if (string.IsNullOrEmpty(path)) return ("", "");
        long ticks;
        // A file whose timestamp cannot be read gets an empty identity and is not cached.
        try { ticks = File.GetLastWriteTimeUtc(path).Ticks; }
        catch { return ("", ""); }
        // Cached entries are reused only while the file's last-write time is unchanged. The lock
        // is released during the slow reads, so two threads may compute the same entry, and the
        // later store wins.
        lock (PublisherIdLock)
            if (PublisherIdCache.TryGetValue(path, out var hit) && hit.Ticks == ticks) return (hit.Subject, hit.Company);
        string subject = "";
        try { using var cert = X509Certificate.CreateFromSignedFile(path); subject = cert.Subject ?? ""; } catch { subject = ""; }
        string company = "";
        try { company = FileVersionInfo.GetVersionInfo(path).CompanyName?.Trim() ?? ""; } catch { company = ""; }
        lock (PublisherIdLock) PublisherIdCache[path] = (ticks, subject, company);
        return (subject, company);
    }

    static bool IsCriticalSystemProcess(string exePath)
    {
        string baseName;
        // A path whose name cannot be extracted is treated as critical, so it is left out of the
        // family.
        try { baseName = Path.GetFileNameWithoutExtension(exePath); }
        catch { return true; }
        return AppScanner.IsExcludedProcessName(baseName) || AppScanner.IsCriticalProcessName(baseName);
    }
}
