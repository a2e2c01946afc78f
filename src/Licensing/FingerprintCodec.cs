/*
 * Encodes, decodes and compares fingerprint claim dictionaries, which map a claim key to a hash.
 * ComputeKeyHash produces the 32-character lowercase hex values. EncodeBlob and TryDecodeBlob
 * convert a dictionary to and from a prefixed, unpadded base64url JSON document tagged with
 * FormatVersion. TryParseElement reads the same shape from an already parsed JsonElement.
 * IsMatchingFingerprint decides whether two dictionaries describe the same machine, using the
 * weights in KeyWeights together with the core-key rule.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using App.Strings;

namespace Licensing;

internal static class FingerprintCodec
{
    public const int FormatVersion = 2;

    public const string CodePrefix = "GH2.";

    /// <summary>
    /// The value is trimmed and upper-cased before hashing, so readings differing only in case or
    /// surrounding spaces give the same hash. Only the first 16 of SHA-256's 32 bytes are kept,
    /// giving 32 lowercase hex characters, the exact format TryDecodeBlob insists on.
    /// </summary>
    public static string ComputeKeyHash(string key, string value)
    {
        var text = StringTable.ResourceString28() + key + StringTable.ResourceString29() + value.Trim().ToUpperInvariant();
        var digest = SHA256.HashData(Encoding.UTF8.GetBytes(text));
        return Convert.ToHexString(digest, 0, 16).ToLowerInvariant();
    }

    /// <summary>
    /// Entries are sorted by ordinal key before joining, so the hash depends only on the contents
    /// and not on insertion order. The result is the full 64-character hex digest behind a fixed
    /// prefix.
    /// </summary>
    public static string ComputeDictionaryHash(IReadOnlyDictionary<string, string> diffValues)
    {
        var canonical = string.Join(
            StringTable.ResourceString30(),
            diffValues
                .OrderBy(kv => kv.Key, StringComparer.Ordinal)
                .Select(kv => kv.Key + StringTable.ResourceString112() + kv.Value));
        var digest = SHA256.HashData(Encoding.UTF8.GetBytes(canonical));
        return StringTable.ResourceString31() + Convert.ToHexString(digest).ToLowerInvariant();
    }

    /// <summary>
    /// Produces the prefix followed by base64url (with '+' and '/' swapped for '-' and '_' and
    /// padding removed) of UTF-8 JSON shaped like {"v":2,"c":{...}}.
    /// </summary>
    public static string EncodeBlob(IReadOnlyDictionary<string, string> diffValues)
    {
        var ordered = diffValues
            .OrderBy(kv => kv.Key, StringComparer.Ordinal)
            .ToDictionary(kv => kv.Key, kv => kv.Value);
        var doc = new SerializedPayload { Version = FormatVersion, Claims = ordered };
        var json = JsonSerializer.Serialize(doc);
        return StringTable.ResourceString32() + B64UrlEncode(Encoding.UTF8.GetBytes(json));
    }

    public static bool TryDecodeBlob(string? blob, out Dictionary<string, string> diffValues)
    {
        diffValues = [];
        if (blob == null || !blob.StartsWith(StringTable.ResourceString32(), StringComparison.Ordinal))
            return false;

        var b64 = blob[StringTable.ResourceString32().Length..];
        var n = b64.Length;
        // Rejects an empty body, and any body longer than 2048 characters, before any decoding is
        // attempted.
        if (n is 0 or > 2048)
            return false;

        try
        {
            var doc = JsonSerializer.Deserialize<SerializedPayload>(B64UrlDecode(b64));
            // Fails unless the version equals FormatVersion and at least one claim is present.
            if (doc is not { Version: FormatVersion, Claims.Count: > 0 })
                return false;

            foreach (var pair in doc.Claims!)
            {
                var k = pair.Key;
                var val = pair.Value;
                // Claim keys absent from KeyWeights are skipped silently, but a known key whose
                // value is not exactly 32 lowercase hex digits makes the whole decode fail.
                if (!KeyWeights.ContainsKey(k))
                    continue;
                if (val.Length != 32 || !val.All(IsHexDigit))
                    return false;
                diffValues[k] = val;
            }

            // Bad base64, malformed JSON, or a null claim value all end in the catch and return
            // false.
            return diffValues.Count > 0;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Sums the weight of every weighted key present in both dictionaries with ordinally equal
    /// hashes; keys missing from either side contribute nothing.
    /// </summary>
    public static int CountMatchingWeight(
        IReadOnlyDictionary<string, string> ci,
        IReadOnlyDictionary<string, string> cb)
    {
        var score = 0;
        foreach (var (key, w) in KeyWeights)
        {
            if (!ci.TryGetValue(key, out var a) || !cb.TryGetValue(key, out var b))
                continue;
            if (string.Equals(a, b, StringComparison.Ordinal))
                score += w;
        }
        return score;
    }

    /// <summary>
    /// sharedWeight counts the weight of keys both sides hold, whether or not their values agree,
    /// and hasCore records whether any of those keys is a core key.
    /// </summary>
    public static bool IsMatchingFingerprint(
        IReadOnlyDictionary<string, string> ci,
        IReadOnlyDictionary<string, string> cb)
    {
        var sharedWeight = 0;
        var hasCore = false;
        foreach (var (k, w) in KeyWeights)
        {
            if (!ci.ContainsKey(k) || !cb.ContainsKey(k))
                continue;
            sharedWeight += w;
            if (CoreKeys.Contains(k))
                hasCore = true;
        }
        if (sharedWeight == 0)
            return false;
        // The bar is the smaller of 4 and the shared weight. With all five keys shared (weight 9)
        // at least 4 must match; with only the two weight-1 keys shared (weight 2) both must
        // match.
        if (CountMatchingWeight(ci, cb) < Math.Min(4, sharedWeight))
            return false;
        // Once a core key is shared, at least one core key must also match. For example, the two
        // weight-2 keys plus both weight-1 keys reach 6 and still pass, because a weight-2 key is
        // itself a core key.
        if (hasCore && !CoreKeys.Any(key =>
                ci.TryGetValue(key, out var a) &&
                cb.TryGetValue(key, out var b) &&
                string.Equals(a, b, StringComparison.Ordinal)))
            return false;
        return true;
    }

    /// <summary>
    /// Reads the same version-and-claims shape as TryDecodeBlob, but from a parsed element, and it
    /// skips bad entries instead of failing.
    /// </summary>
    public static bool TryParseElement(JsonElement element, out Dictionary<string, string> diffValues)
    {
        diffValues = [];
        if (element.ValueKind != JsonValueKind.Object)
            return false;

        if (!element.TryGetProperty(StringTable.ResourceString33(), out var version) ||
            version.ValueKind != JsonValueKind.Number ||
            version.GetInt32() != FormatVersion)
            return false;

        if (!element.TryGetProperty(StringTable.ResourceString34(), out var claims) ||
            claims.ValueKind != JsonValueKind.Object)
            return false;

        foreach (var property in claims.EnumerateObject())
        {
            if (!KeyWeights.ContainsKey(property.Name))
                continue;
            if (property.Value.ValueKind != JsonValueKind.String)
                continue;
            var val = property.Value.GetString();
            // Only the length of the value is checked here, so any 32-character string under a
            // weighted key is accepted.
            if (val != null && val.Length == 32)
                diffValues[property.Name] = val;
        }

        return diffValues.Count > 0;
    }

    private static bool IsHexDigit(char c) => c is >= '0' and <= '9' or >= 'a' and <= 'f';

    private static string B64UrlEncode(byte[] b) =>
        Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private static byte[] B64UrlDecode(string s)
    {
        var t = s.Replace('-', '+').Replace('_', '/');
        // Restores '=' padding to a multiple of four; a 10-character input gets (4 - 2) % 4 = 2
        // characters and a 12-character input gets none.
        return Convert.FromBase64String(t.PadRight(t.Length + (4 - t.Length % 4) % 4, '='));
    }

    /// <summary>
    /// The weights total 9, with the three core keys carrying 7 of them; these keys are also the
    /// only ones either decoder keeps.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, int> KeyWeights = new Dictionary<string, int>
    {
        [StringTable.ResourceString0()] = 3,
        [StringTable.ResourceString1()] = 2,
        [StringTable.ResourceString2()] = 2,
        [StringTable.ResourceString3()] = 1,
        [StringTable.ResourceString4()] = 1,
    };

    private static readonly string[] CoreKeys =
    [
        StringTable.ResourceString0(),
        StringTable.ResourceString1(),
        StringTable.ResourceString2(),
    ];

    /// <summary>
    /// The JSON names "v" and "c" fix the wire shape for both EncodeBlob and TryDecodeBlob.
    /// </summary>
    private sealed class SerializedPayload
    {
        [JsonPropertyName("v")]
        public int Version { get; set; }

        [JsonPropertyName("c")]
        public Dictionary<string, string>? Claims { get; set; }
    }
}
