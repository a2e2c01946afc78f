using Microsoft.Win32;

namespace Cylanex.Core;

/// <summary>
/// Explorer persists per-icon tray settings under HKCU\Control Panel\NotifyIconSettings
/// (one subkey per icon) with IsPromoted (1 = shown on the visible taskbar tray,
/// 0 = hidden under the chevron overflow). Hide demotes the icons of one exe through
/// this value and records each icon's previous value; Restore puts that value back.
/// </summary>
public static class TrayRegistryFallback
{
    private const string NotifyKey = @"Control Panel\NotifyIconSettings";
    private const int Absent = -1; // sentinel for "IsPromoted was not present"

    public readonly record struct Demoted(string SubKey, int Previous);

    /// <summary>
    /// Returns only the icons this call changed. If the key is missing or cannot be opened, the
    /// list is empty. An exception partway through still returns the icons demoted before it,
    /// because those writes already happened.
    /// </summary>
    public static List<Demoted> Hide(string exePath)
    {
        var demoted = new List<Demoted>();
        try
        {
            using var root = Registry.CurrentUser.OpenSubKey(NotifyKey, writable: true);
            if (root is null) return demoted;

            foreach (var sub in root.GetSubKeyNames())
            {
                using var key = root.OpenSubKey(sub, writable: true);
                if (key?.GetValue("ExecutablePath") is not string exe) continue;
                // exePath is compared as given, so callers must pass it already normalized, or
                // nothing matches.
                if (!string.Equals(TrayEnumerator.NormalizePath(exe), exePath, StringComparison.OrdinalIgnoreCase))
                    continue;
                // A missing or non-DWORD value is recorded as Absent, so that restoring deletes
                // the value instead of writing one.
                int prior = key.GetValue("IsPromoted") is int value ? value : Absent;
                // Icons already at 0 are not recorded, so Restore never touches them.
                if (prior == 0) continue;
                key.SetValue("IsPromoted", 0, RegistryValueKind.DWord);
                demoted.Add(new Demoted(sub, prior));
            }
        }
        catch
        {
            // HKCU key absent/locked shouldn't fail the hide.
        }
        return demoted;
    }

    public static void Restore(IEnumerable<Demoted> demoted)
    {
        try
        {
            using var root = Registry.CurrentUser.OpenSubKey(NotifyKey, writable: true);
            if (root is null) return;
            foreach (var icon in demoted)
            {
                using var key = root.OpenSubKey(icon.SubKey, writable: true);
                if (key is null) continue;

                // The claim's exe is empty when the ExecutablePath value has gone.
                string exe = key.GetValue("ExecutablePath") is string path ? TrayEnumerator.NormalizePath(path) : "";
                // Each icon is claimed under its own "registry:<subkey>" key, with a recovery
                // entry holding only that icon.
                TrayVisibilityClaims.ClaimOrDefer("registry:" + icon.SubKey, exe, 0, () => Apply(icon), new RecoverEntry
                {
                    ExePath = exe,
                    RegistryDemoted = [icon]
                });
            }
        }
        catch
        {
        }
    }

    /// <summary>One demoted icon back to its previous value: the value is removed when it was unset, else the saved previous is written.</summary>
    private static bool Apply(Demoted icon)
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(NotifyKey + @"\" + icon.SubKey, writable: true);
            if (key is null) return true; // settings key gone; nothing to restore
            if (icon.Previous == Absent)
                key.DeleteValue("IsPromoted", throwOnMissingValue: false);
            else
                key.SetValue("IsPromoted", icon.Previous, RegistryValueKind.DWord);
            return true;
        }
        catch
        {
            // False means the write failed.
            return false;
        }
    }
}
