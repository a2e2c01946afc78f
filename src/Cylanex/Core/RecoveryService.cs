namespace Cylanex.Core;

public static class RecoveryService
{
    /// <summary>
    /// Takes every entry out of the journal and restores it. A restore that fails is deferred
    /// again by TrayVisibilityClaims.ClaimOrDefer into the default journal. Returns how many
    /// entries were handed to restore.
    /// </summary>
    public static int RecoverAndClear(RecoveryJournal journal)
    {
        var entries = journal.Load();
        journal.Clear();
        foreach (var entry in entries)
        {
            TrayRegistryFallback.Restore(entry.RegistryDemoted);
            TrayShellState.Show(entry.ShellIcons);
        }
        return entries.Count;
    }
}
