using Cylanex.Interop;

namespace Cylanex.Core;

public static class TrayInjector
{
    private const int ErrorInsufficientBuffer = 122;

    private static readonly Lazy<bool> Packaged = new(() =>
    {
        try
        {
            uint length = 0;
            // With a package identity the empty buffer is too small; without one the call reports
            // that there is no package.
            return Win32.GetCurrentPackageFullName(ref length, null) == ErrorInsufficientBuffer;
        }
        catch
        {
            return false;
        }
    });

    /// <summary>True when the process runs with a package identity.</summary>
    public static bool IsPackaged => Packaged.Value;
}
