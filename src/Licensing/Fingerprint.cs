/*
 * Builds a machine fingerprint. Five hardware and system identifiers are read through WMI queries
 * and a machine-identity lookup. Each value that survives filtering is reduced to a per-key hash.
 * CollectValues computes the dictionary once per process under a lock and caches it, and
 * GetFingerprint packs that cached dictionary into a text blob with FingerprintCodec. A reader
 * that throws or returns nothing simply leaves its key out, so the result can hold anywhere from
 * zero to five entries.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using App.Strings;

namespace Licensing;

internal static class Fingerprint
{
    /// <summary>
    /// Process-wide cache filled by the first completed CollectValues call; it is never reset, so
    /// later hardware changes are not picked up until restart.
    /// </summary>
    private static Dictionary<string, string>? _values;

    private static readonly object Sync = new();

    /// <summary>
    /// Trimmed, lower-cased readings equal to any of these entries are dropped by AddValue instead
    /// of being hashed.
    /// </summary>
    private static readonly string[] IgnoredValues =
    [
        StringTable.ResourceString14(),
        StringTable.ResourceString15(),
        StringTable.ResourceString16(),
        StringTable.ResourceString17(),
        StringTable.ResourceString18(),
        StringTable.ResourceString19(),
        StringTable.ResourceString20(),
        StringTable.ResourceString21(),
        StringTable.ResourceString22(),
        StringTable.ResourceString23(),
        StringTable.ResourceString24(),
        StringTable.ResourceString25(),
        StringTable.ResourceString26(),
        StringTable.ResourceString27(),
    ];

    /// <summary>
    /// The unlocked check lets cached calls skip the lock, and the second check inside the lock
    /// stops two racing first callers from both running the queries.
    /// </summary>
    public static IReadOnlyDictionary<string, string> CollectValues()
    {
        if (_values != null)
            return _values;

        lock (Sync)
        {
            if (_values != null)
                return _values;

            var values = new Dictionary<string, string>();
            // The keys used here are the same ones weighted in FingerprintCodec.KeyWeights, so
            // only these five readings ever count toward matching.
            AddValue(values, StringTable.ResourceString0(), TryRead(ReadPrimaryId));
            AddValue(values, StringTable.ResourceString1(), TryRead(ReadSecondaryId));
            AddValue(values, StringTable.ResourceString2(), TryRead(ReadSystemDiskSerial));
            AddValue(values, StringTable.ResourceString3(), TryRead(ReadDistinctMachineId));
            AddValue(values, StringTable.ResourceString4(), TryRead(ReadTertiaryId));
            _values = values;
            return values;
        }
    }

    public static string GetFingerprint() => FingerprintCodec.EncodeBlob(CollectValues());

    /// <summary>
    /// The stored value is never the raw reading, only ComputeKeyHash of the key and the trimmed
    /// reading, so the same reading under two keys yields two different hashes.
    /// </summary>
    private static void AddValue(Dictionary<string, string> values, string key, string? raw)
    {
        if (raw == null)
            return;

        var trimmed = raw.Trim();
        // The ignore-list check lower-cases the reading, so it matches regardless of how the
        // source capitalised it.
        if (trimmed.Length == 0 || IgnoredValues.Contains(trimmed.ToLowerInvariant()))
            return;

        values[key] = FingerprintCodec.ComputeKeyHash(key, trimmed);
    }

    /// <summary>
    /// Swallows every exception from a reader, so one failing query costs only its own key and
    /// never aborts the whole collection.
    /// </summary>
    private static string? TryRead(Func<string?> read)
    {
        try
        {
            return read();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Builds a query from the property and class names and returns the first result whose property
    /// is a non-blank string; non-string or blank values are skipped, and null means no result
    /// qualified.
    /// </summary>
    private static string? QueryWmi(string className, string property)
    {
        using var searcher = new ManagementObjectSearcher(StringTable.ResourceString5() + property + StringTable.ResourceString6() + className);
        using var results = searcher.Get();
        foreach (ManagementBaseObject item in results)
        {
            using (item)
            {
                if (item[property] is string value && !string.IsNullOrWhiteSpace(value))
                    return value;
            }
        }
        return null;
    }

    private static string? ReadPrimaryId() =>
        QueryWmi(StringTable.ResourceString107(), StringTable.ResourceString108());

    private static string? ReadSecondaryId() =>
        QueryWmi(StringTable.ResourceString109(), StringTable.ResourceString12());

    private static string? ReadTertiaryId() =>
        QueryWmi(StringTable.ResourceString110(), StringTable.ResourceString111());

    private static string? ReadSystemDiskSerial()
    {
        // For a system directory such as C:\Windows the root C:\ becomes C: once the trailing
        // backslash is removed.
        var root = Path.GetPathRoot(Environment.SystemDirectory)?.TrimEnd('\\');
        if (!string.IsNullOrEmpty(root))
        {
            try
            {
                // The first query is keyed by the root; each of its results then supplies its
                // ResourceString10 property for a second query, and the first non-blank
                // ResourceString12 value found is returned.
                using var partitions = new ManagementObjectSearcher(StringTable.ResourceString7() + root + StringTable.ResourceString8());
                using var partitionResults = partitions.Get();
                foreach (ManagementBaseObject partition in partitionResults)
                {
                    using (partition)
                    {
                        using var drives = new ManagementObjectSearcher(StringTable.ResourceString9() + (string)partition[StringTable.ResourceString10()] + StringTable.ResourceString11());
                        using var driveResults = drives.Get();
                        foreach (ManagementBaseObject drive in driveResults)
                        {
                            using (drive)
                            {
                                if (drive[StringTable.ResourceString12()] is string serial && !string.IsNullOrWhiteSpace(serial))
                                    return serial;
                            }
                        }
                    }
                }
            }
            catch
            {
            }
        }
        // Reached when the root is empty, the nested queries throw, or none of them yield a
        // serial; a plain single-class query is tried instead.
        return QueryWmi(StringTable.ResourceString13(), StringTable.ResourceString12());
    }

    private static string? ReadDistinctMachineId()
    {
        var id = MachineIdentity.GetMachineId();
        // A machine id that equals the machine name, ignoring case, is discarded. A null id also
        // ends up returning null.
        if (!string.Equals(id, Environment.MachineName, StringComparison.OrdinalIgnoreCase))
            return id;
        return null;
    }
}
