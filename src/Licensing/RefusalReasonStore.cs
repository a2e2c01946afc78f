/*
 * Stores one refusal reason as its status-code name in the file that CylanexPaths.In returns for
 * "channel", and reads it back. Saving writes the name from GetReasonName, loading trims the file
 * text and maps it back through ParseReasonName, and deleting removes the file. Every file
 * operation swallows its errors. A missing, unreadable or unrecognized file therefore loads as
 * null, and a failed write or delete is silent.
 */
using System.IO;
using Cylanex.Core;
using Cylanex.Licensing;

namespace Licensing;

/// <summary>
/// Persists the last refusal reason as a single line of text in the app's data directory.
/// </summary>
internal static class RefusalReasonStore
{
    private static string ReasonFile => CylanexPaths.In("channel");

    /// <summary>
    /// This must stay the inverse of ParseReasonName for the three known reasons. Otherwise a
    /// saved reason would not load back.
    /// </summary>
    internal static string? GetReasonName(StoreRefusalReason reason)
    {
        // Any other reason value, such as Failed, maps to null and is never written to disk.
        return reason switch
        {
            StoreRefusalReason.CapacityReached => LaunchGateStatusCodes.RemoteActivationCapacityReached,
            StoreRefusalReason.InvalidExpired => LaunchGateStatusCodes.RemoteInvalidExpired,
            StoreRefusalReason.TokenRevoked => LaunchGateStatusCodes.RemoteTokenRevoked,
            _ => null
        };
    }

    internal static StoreRefusalReason? ParseReasonName(string? text)
    {
        // Trimming accepts a name with surrounding whitespace or a trailing newline, and null text
        // passes through as null.
        var value = text?.Trim();
        if (value == LaunchGateStatusCodes.RemoteActivationCapacityReached)
            return StoreRefusalReason.CapacityReached;
        if (value == LaunchGateStatusCodes.RemoteInvalidExpired)
            return StoreRefusalReason.InvalidExpired;
        if (value == LaunchGateStatusCodes.RemoteTokenRevoked)
            return StoreRefusalReason.TokenRevoked;
        return null;
    }

    /// <summary>
    /// True for exactly the reasons that SaveReason would write.
    /// </summary>
    internal static bool IsKnownReason(StoreRefusalReason reason)
    {
        return GetReasonName(reason) != null;
    }

    internal static StoreRefusalReason? LoadReason()
    {
        try
        {
            if (!File.Exists(ReasonFile))
                return null;
            // Any read error yields null, the same result as when no file exists.
            return ParseReasonName(File.ReadAllText(ReasonFile));
        }
        catch
        {
            return null;
        }
    }

    internal static void SaveReason(StoreRefusalReason reason)
    {
        var name = GetReasonName(reason);
        // Unmapped reasons return before the disk is touched, so any previously saved reason stays
        // in place.
        if (name == null)
            return;

        try
        {
            // The parent folder is created first because WriteAllText does not create directories.
            Directory.CreateDirectory(Path.GetDirectoryName(ReasonFile)!);
            File.WriteAllText(ReasonFile, name);
        }
        catch
        {
        }
    }

    internal static void DeleteReason()
    {
        try
        {
            // Errors are swallowed, so a file that cannot be deleted will load again on the next
            // LoadReason.
            if (File.Exists(ReasonFile))
                File.Delete(ReasonFile);
        }
        catch
        {
        }
    }
}
