namespace Cylanex.Core;

public static class AppScanner
{
    /// <summary>Processes the app list never shows.</summary>
    private static readonly HashSet<string> ExcludedProcessNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "Idle", "System", "Registry", "Memory Compression", "dwm", "ApplicationFrameHost",
        "ShellExperienceHost", "StartMenuExperienceHost", "SearchHost", "TextInputHost", "Cylanex",
    };

    /// <summary>Windows processes that must never be touched.</summary>
    private static readonly HashSet<string> CriticalProcessNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "smss", "csrss", "wininit", "winlogon", "services", "lsass", "svchost", "explorer",
        "sihost", "fontdrvhost", "ctfmon", "RuntimeBroker",
    };

    public static bool IsExcludedProcessName(string name) => ExcludedProcessNames.Contains(name);

    public static bool IsCriticalProcessName(string name) => CriticalProcessNames.Contains(name);
}
