using System.Runtime.InteropServices;

namespace Cylanex.Interop;

/// <summary>
/// The program's native helper (GhNative.dll, not part of this source). Every function returns 0
/// for success; every caller catches the helper's absence.
/// </summary>
internal static class GhNative
{
    private const string Library = "GhNative";

    [DllImport(Library)]
    public static extern int GhAudio_SetProcessMute(uint pid, int mute);

    [DllImport(Library)]
    public static extern int GhAudio_ListUnmutedPids([Out] uint[] pids, int capacity, out int count);

    [DllImport(Library)]
    public static extern int GhTray_FindIconWindow(uint pid, uint uid, out ulong ownerHwnd);

    [DllImport(Library, CharSet = CharSet.Unicode)]
    public static extern int GhTray_IsIconHidden(ulong ownerHwnd, uint uid, string? guid, out int hidden);

    [DllImport(Library, CharSet = CharSet.Unicode)]
    public static extern int GhTray_SetIconHiddenGuid(string guid, int hidden);

    [DllImport(Library)]
    public static extern int GhTray_SetIconHidden(ulong ownerHwnd, uint uid, int hidden);
}
