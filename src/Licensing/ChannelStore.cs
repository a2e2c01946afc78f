using System.IO;
using Cylanex.Core;
using Cylanex.Licensing;

namespace Licensing;

/// <summary>
/// Persists the last refusal reason as a single line of text in the app's data directory.
/// </summary>
internal static class ChannelStore
{
    private static string ChannelFile => CylanexPaths.In("channel");

    /// <summary>
    /// This must stay the inverse of ParseChannelName for the three known reasons. Otherwise a
    /// saved reason would not load back.
    /// </summary>
    internal static string? GetChannelName(StoreRefusalReason reason)
    {
        return reason switch
        {
            StoreRefusalReason.CapacityReached => LaunchGateStatusCodes.RemoteActivationCapacityReached,
            StoreRefusalReason.InvalidExpired => LaunchGateStatusCodes.RemoteInvalidExpired,
            StoreRefusalReason.TokenRevoked => LaunchGateStatusCodes.RemoteTokenRevoked,
            _ => null
        };
    }

    internal static StoreRefusalReason? ParseChannelName(string? text)
    {
        // Trim tolerates surrounding whitespace. Null, empty or unknown text yields null.
        var value = text?.Trim();
        if (value == LaunchGateStatusCodes.RemoteActivationCapacityReached)
            return StoreRefusalReason.CapacityReached;
        if (value == LaunchGateStatusCodes.RemoteInvalidExpired)
            return StoreRefusalReason.InvalidExpired;
        if (value == LaunchGateStatusCodes.RemoteTokenRevoked)
            return StoreRefusalReason.TokenRevoked;
        return null;
    }

    internal static bool IsKnownChannel(StoreRefusalReason reason)
    {
        return GetChannelName(reason) != null;
    }

    internal static StoreRefusalReason? LoadChannel()
    {
        try
        {
            if (!File.Exists(ChannelFile))
                return null;
            return ParseChannelName(File.ReadAllText(ChannelFile));
        }
        catch
        {
            // Any read failure is treated the same as having no stored reason.
            return null;
        }
    }

    internal static void SaveChannel(StoreRefusalReason reason)
    {
        var name = GetChannelName(reason);
        // Reasons without a name, such as Failed, are not written, and any existing file is left
        // as it is.
        if (name == null)
            return;

        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ChannelFile)!);
            // Write failures are swallowed, so persistence is best effort only.
            File.WriteAllText(ChannelFile, name);
        }
        catch
        {
        }
    }

    internal static void DeleteChannel()
    {
        try
        {
            if (File.Exists(ChannelFile))
                File.Delete(ChannelFile);
        }
        catch
        {
        }
    }
}
