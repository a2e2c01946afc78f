using Cylanex.Interop;

namespace Cylanex.Core;

/// <summary>How the program can reach tray icons on this machine.</summary>
public static class TrayCaps
{
    public enum Tier
    {
        /// <summary>Only the per-user NotifyIconSettings registry values.</summary>
        Registry,
        /// <summary>The native helper answers, so icons are hidden and shown directly.</summary>
        Injection,
    }

    private static readonly Lazy<Tier> Detected = new(() =>
    {
        try
        {
            _ = GhNative.GhTray_IsIconHidden(0, 0, null, out _);
            return Tier.Injection;
        }
        catch
        {
            return Tier.Registry;
        }
    });

    public static Tier Current => Detected.Value;
}
