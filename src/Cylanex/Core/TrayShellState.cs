/*
 * Finds the tray icons one executable registered in the per-user NotifyIconSettings registry
 * subkeys and hides or reveals them through native tray calls. Each subkey becomes either a GUID
 * identity or one identity per given process whose window owns the subkey's UID. Hiding records a
 * claim in TrayVisibilityClaims under a key built from owner handle, UID and GUID. Showing hands
 * Reveal to TrayVisibilityClaims.ClaimOrDefer, together with the exe path, the owner pid and a
 * RecoverEntry holding the icon.
 */
using AudioInternal;
using Cylanex.Interop;
using Microsoft.Win32;

namespace Cylanex.Core;

/// <summary>Identifies one tray icon: by its GUID, or by its owner window and UID.</summary>
public readonly record struct TrayShellIcon(
    ulong OwnerHwnd = 0,
    uint Uid = 0,
    string Guid = "",
    string ExePath = "")
{
    /// <summary>
    /// A non-empty GUID selects the GUID-based native calls; otherwise OwnerHwnd and Uid address
    /// the icon.
    /// </summary>
    public bool IsGuid => !string.IsNullOrEmpty(Guid);
}

/// <summary>
/// Finds the tray icons an executable registered under the per-user
/// NotifyIconSettings hierarchy and hides or shows them through the native
/// tray API.
/// </summary>
public static class TrayShellState
{
    private const string NotifyKey = @"Control Panel\NotifyIconSettings";

    /// <summary>All shell icon identities registered for one exact exe path.</summary>
    public static List<TrayShellIcon> Discover(string exePath, IReadOnlyCollection<uint> pids)
    {
        var list = new List<TrayShellIcon>();
        try
        {
            using var root = Registry.CurrentUser.OpenSubKey(NotifyKey);
            if (root is null) return list;
            foreach (var sub in root.GetSubKeyNames())
            {
                using var key = root.OpenSubKey(sub);
                if (key?.GetValue("ExecutablePath") is not string exe) continue;
                if (!string.Equals(TrayEnumerator.NormalizePath(exe), exePath,
                        StringComparison.OrdinalIgnoreCase))
                    continue;
                // A GUID takes precedence over UID, so such a subkey yields one identity without
                // any per-process window lookup.
                if (key.GetValue("IconGuid") is string guid && !string.IsNullOrWhiteSpace(guid))
                {
                    var id = new TrayShellIcon(Guid: guid, ExePath: exePath);
                    // Record struct equality compares all four fields, so identical identities
                    // from several subkeys collapse into one entry.
                    if (!list.Contains(id)) list.Add(id);
                    continue;
                }
                if (key.GetValue("UID") is not int rawUid) continue;
                // The DWORD comes back as int; unchecked reinterprets the bits, so -1 becomes
                // 4294967295 rather than throwing.
                uint uid = unchecked((uint)rawUid);
                // Every pid is tried, so one UID can yield several identities when more than one
                // process owns a matching icon window.
                foreach (var pid in pids)
                {
                    if (ResolveOwner(pid, uid) is { } owner)
                    {
                        var id = new TrayShellIcon(owner, uid, "", exePath);
                        if (!list.Contains(id)) list.Add(id);
                    }
                }
            }
        }
        catch { }
        return list;
    }

    private static ulong? ResolveOwner(uint pid, uint uid)
    {
        try
        {
            // Success needs both a 0 return and a non-zero handle; any other result or an
            // exception yields null.
            if (GhNative.GhTray_FindIconWindow(pid, uid, out ulong owner) == 0
                && owner != 0)
                return owner;
        }
        catch { }
        return null;
    }

    /// <summary>Hide the icons of one exe.  Returns those hidden now or already claimed.</summary>
    public static List<TrayShellIcon> Hide(
        string exePath, IReadOnlyCollection<uint> pids) =>
        Hide(exePath, pids, out _);

    public static List<TrayShellIcon> Hide(
        string exePath, IReadOnlyCollection<uint> pids,
        out List<TrayShellIcon> discovered)
    {
        var done = new List<TrayShellIcon>();
        discovered = Discover(exePath, pids);
        foreach (var icon in discovered)
        {
            // An icon that is already hidden is reported as done only when a claim already exists
            // for it; otherwise it is skipped and left unclaimed.
            if (IsHiddenByApp(icon))
            {
                if (TrayVisibilityClaims.ContainsClaim(ClaimKey(icon)))
                    done.Add(icon);
                continue;
            }
            if (SetHidden(icon, true)) done.Add(icon);
        }
        return done;
    }

    /// <summary>Whether the icon is currently hidden.</summary>
    public static bool IsHiddenByApp(TrayShellIcon icon)
    {
        try
        {
            return GhNative.GhTray_IsIconHidden(
                       icon.OwnerHwnd, icon.Uid,
                       icon.IsGuid ? icon.Guid : null,
                       out int hidden) == 0
                   && hidden == 1;
        }
        catch { return false; }
    }

    /// <summary>Restore previously hidden tray icons.</summary>
    public static void Show(IEnumerable<TrayShellIcon> icons)
    {
        foreach (var icon in icons)
            SetHidden(icon, false);
    }

    public static bool SetHidden(TrayShellIcon icon, bool hidden)
    {
        // The claim is added only after the native hide succeeds, so a failed hide leaves no claim
        // behind.
        if (hidden)
        {
            bool ok = HideCore(icon, hide: true);
            if (ok)
                TrayVisibilityClaims.AddClaim(ClaimKey(icon));

            return ok;
        }

        uint ownerPid = 0;
        // GUID identities have no owner window, so their pid stays 0.
        if (icon.OwnerHwnd != 0) _ = Win32.GetWindowThreadProcessId((IntPtr)icon.OwnerHwnd, out ownerPid);
        // When the identity carries no path, the path is looked up from the owner pid.
        string exe = icon.ExePath.Length > 0 ? icon.ExePath : ProcessNameLookup.ResolveProcessName(ownerPid).path;
        return TrayVisibilityClaims.ClaimOrDefer(ClaimKey(icon), exe, ownerPid, () => Reveal(icon), new RecoverEntry
        {
            ExePath = exe,
            ShellIcons = [icon]
        });
    }

    private static string ClaimKey(TrayShellIcon i) => $"shell:{i.OwnerHwnd}:{i.Uid}:{i.Guid}";

    private static bool Reveal(TrayShellIcon icon)
    {
        if (HideCore(icon, hide: false))
            return true;

        try
        {
            // If the direct reveal fails, success is still reported under the Injection tier when
            // the hidden-state query returns -2.
            return TrayCaps.Current == TrayCaps.Tier.Injection
                   && GhNative.GhTray_IsIconHidden(
                          icon.OwnerHwnd, icon.Uid,
                          icon.IsGuid ? icon.Guid : null, out _) == -2;
        }
        catch { return false; }
    }

    private static bool HideCore(TrayShellIcon icon, bool hide)
    {
        try
        {
            // Both native setters signal success with 0; a thrown exception counts as failure.
            return (icon.IsGuid
                ? GhNative.GhTray_SetIconHiddenGuid(icon.Guid, hide ? 1 : 0)
                : GhNative.GhTray_SetIconHidden(icon.OwnerHwnd, icon.Uid, hide ? 1 : 0))
                == 0;
        }
        catch { return false; }
    }
}
