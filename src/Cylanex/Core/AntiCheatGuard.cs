/*
 * Decides whether a process belongs to a protected game or an anti-cheat service. It first matches
 * the process name, or the executable's base name, against a fixed list. Failing that, it looks
 * for anti-cheat folders or launcher files in the executable's directory and a few of its parents.
 * Directory results are cached, so each folder is scanned once per run.
 */
using System.Collections.Concurrent;
using System.IO;

namespace Cylanex.Core;

public static class AntiCheatGuard
{
    /// <summary>
    /// Compared case-insensitively against both the reported process name and the executable's file
    /// name without extension, so "cs2" matches "CS2.exe".
    /// </summary>
    private static readonly HashSet<string> KnownAntiCheatProcesses = new(StringComparer.OrdinalIgnoreCase)
    {
        "EasyAntiCheat", "EasyAntiCheat_EOS",
        "BEService", "BEService_x64", "BEServiceSteam",
        "vgc", "vgtray",
        "GameMon", "GameMon64",
        "mhyprot",
        "ACE-BASE",
        "SGuard", "SGuard64", "SGuardSvc64",
        "TenProtect", "start_protected_game",
        "VALORANT", "VALORANT-Win64-Shipping",
        "League of Legends",
        "FortniteClient-Win64-Shipping",
        "r5apex", "r5apex_dx12",
        "ModernWarfare", "cod",
        "PUBG", "TslGame",
        "csgo", "cs2",
        "RainbowSix", "RainbowSix_BE",
        "GenshinImpact", "YuanShen", "StarRail", "ZenlessZoneZero",
        "RobloxPlayerBeta",
        "EscapeFromTarkov",
        "DeltaForceClient-Win64-Shipping",
        "Overwatch",
        "destiny2",
        "GTA5",
        "RustClient",
        "BF2042",
        "eldenring",
        "LOSTARK",
        "NarakaBladepoint",
        "crossfire",
        "BlackDesert64",
        "DeadByDaylight-Win64-Shipping",
        "Client-Win64-Shipping",
        "Marvel-Win64-Shipping",
        "FiveM",
        "DayZ_x64", "arma3_x64",
        "HuntGame",
        "SoTGame",
    };

    /// <summary>
    /// Subfolder names whose presence in a scanned directory marks the whole install as guarded.
    /// </summary>
    private static readonly string[] AntiCheatFolderNames =
    {
        "EasyAntiCheat", "EasyAntiCheat_EOS",
        "BattlEye", "AntiCheatExpert", "GameGuard", "XIGNCODE",
    };

    private static readonly string[] AntiCheatFileNames =
    {
        "start_protected_game.exe",
    };

    /// <summary>
    /// Generic container folders, such as install roots and Steam library folders, are skipped
    /// rather than scanned, because an anti-cheat folder there says nothing about one particular
    /// game; the climb still continues past them.
    /// </summary>
    private static readonly HashSet<string> BundleParentSkip = new(StringComparer.OrdinalIgnoreCase)
    {
        "Program Files", "Program Files (x86)", "ProgramData", "Windows",
        "Users", "AppData", "Local", "LocalLow", "Roaming", "Programs",
        "Temp", "steamapps", "common", "SteamLibrary", "WindowsApps",
        "Epic Games", "Riot Games",
    };

    private const int BundleParentMaxHops = 3;
    /// <summary>
    /// Keyed by executable directory without regard to case; entries are never removed, so a
    /// folder's answer stays fixed for the life of the process.
    /// </summary>
    private static readonly ConcurrentDictionary<string, bool> AcRootCache = new(StringComparer.OrdinalIgnoreCase);

    public static bool IsGuarded(string processName, string exePath)
    {
        if (!string.IsNullOrEmpty(processName) && KnownAntiCheatProcesses.Contains(processName))
            return true;

        if (string.IsNullOrEmpty(exePath)) return false;

        var baseName = Path.GetFileNameWithoutExtension(exePath);
        if (KnownAntiCheatProcesses.Contains(baseName))
            return true;

        var dir = Path.GetDirectoryName(exePath);
        // Executables without a directory part skip the file-system scan and count as unguarded.
        return !string.IsNullOrEmpty(dir) && AcRootCache.GetOrAdd(dir, ContainsAntiCheatArtifacts);
    }

    internal static bool ContainsAntiCheatArtifacts(string startDir)
    {
        try
        {
            var dir = new DirectoryInfo(startDir);
            // Examines the start directory plus up to three parents; for
            // C:\Games\Foo\Binaries\Win64 it checks Win64, Binaries and Foo, then stops at Games
            // because its parent is the drive root.
            for (int hop = 0; hop <= BundleParentMaxHops && dir != null; hop++, dir = dir.Parent)
            {
                // Directories at the drive root or one level below are never scanned, so a
                // top-level folder cannot flag every program beneath it.
                if (dir.Parent == null || dir.Parent.Parent == null) break;
                if (BundleParentSkip.Contains(dir.Name)) continue;

                foreach (var folder in AntiCheatFolderNames)
                    if (Directory.Exists(Path.Combine(dir.FullName, folder))) return true;

                foreach (var file in AntiCheatFileNames)
                    if (File.Exists(Path.Combine(dir.FullName, file))) return true;
            }
        }
        catch { }
        // Any I/O or path error during the climb ends the scan and reports no anti-cheat.
        return false;
    }
}
