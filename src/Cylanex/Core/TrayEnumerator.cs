using Microsoft.Win32;

namespace Cylanex.Core;

public static class TrayEnumerator
{
    private const string NotifyKey = @"Control Panel\NotifyIconSettings";

    /// <summary>
    /// Puts a registry ExecutablePath in the form of a process path: trimmed, unquoted,
    /// environment variables expanded and made full.
    /// </summary>
    public static string NormalizePath(string path)
    {
        var expanded = Environment.ExpandEnvironmentVariables(path.Trim().Trim('"')).Trim();
        if (expanded.Length == 0) return "";
        try { return Path.GetFullPath(expanded); }
        catch { return expanded; }
    }

    /// <summary>Child-scan mode: writes the normalized ExecutablePath of each registered tray icon, one a line.</summary>
    public static void RunChildScan()
    {
        try
        {
            using var root = Registry.CurrentUser.OpenSubKey(NotifyKey);
            if (root is null) return;
            foreach (var sub in root.GetSubKeyNames())
            {
                using var key = root.OpenSubKey(sub);
                if (key?.GetValue("ExecutablePath") is string exe)
                    Console.Out.WriteLine(NormalizePath(exe));
            }
        }
        catch (Exception ex)
        {
            Diag.Log("tray", "child scan failed: " + ex.GetType().Name);
        }
        Console.Out.Flush();
    }
}
