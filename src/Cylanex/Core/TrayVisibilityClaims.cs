namespace Cylanex.Core;

/// <summary>The claim keys of the tray icons this program has hidden.</summary>
public static class TrayVisibilityClaims
{
    private static readonly HashSet<string> Claimed = new(StringComparer.OrdinalIgnoreCase);

    public static bool ContainsClaim(string key)
    {
        lock (Claimed) return Claimed.Contains(key);
    }

    public static void AddClaim(string key)
    {
        lock (Claimed) Claimed.Add(key);
    }

    /// <summary>
    /// Runs apply. On success the claim is dropped and true returned; on failure the entry is
    /// written to the default recovery journal for a later run and false returned.
    /// </summary>
    public static bool ClaimOrDefer(string key, string exe, uint ownerPid, Func<bool> apply, RecoverEntry entry)
    {
        if (apply())
        {
            lock (Claimed) Claimed.Remove(key);
            return true;
        }

        Diag.Log("tray", $"restore of {exe} (pid {ownerPid}) deferred");
        try
        {
            new RecoveryJournal(null).Append(entry);
        }
        catch (Exception ex)
        {
            Diag.Log("tray", "recovery journal not written: " + ex.GetType().Name);
        }
        return false;
    }
}
