using System.Security.Cryptography;
using System.Text.Json;
using App.Strings;
using Cylanex.Core;
using Licensing;

namespace Cylanex.Licensing;

/// <summary>
/// Holds the stored licence file, verifies it and answers what it allows. Without a licence that
/// verifies against the signing key, nothing is Valid.
/// </summary>
public sealed class LicenseManager
{
    public static TimeSpan OfflineGrace { get; } = TimeSpan.FromDays(14);

    // The signing public key is hidden in this source like the program's other keys.
    private const string SigningPublicKeyHex = "0000000000000000000000000000000000000000000000000000000000000000";

    private readonly string licensePath = CylanexPaths.In("license");
    private readonly string suspendedPath = CylanexPaths.In("license.suspended");
    private readonly SeenTimestampStore seen = new(CylanexPaths.DataDir);
    private SignedLicense? parsed;

    public LicenseManager()
    {
        try
        {
            if (File.Exists(licensePath))
                Use(LicenseParser.TryParse(File.ReadAllText(licensePath), SigningPublicKeyHex, out _));
        }
        catch (Exception ex)
        {
            Diag.Log(Diag.App, "License not read: " + ex.GetType().Name);
        }
    }

    public LicenseIdentity? Identity { get; private set; }

    /// <summary>The licensee details of the stored licence.</summary>
    internal global::Licensing.LicenseInfo? Licensee { get; private set; }

    public bool HasStoredLicense => parsed != null;

    public bool HasSuspendedLicense => File.Exists(suspendedPath);

    public string? ActivationCode => Fingerprint.GetFingerprint();

    public LicenseInfo Current
    {
        get
        {
            if (parsed == null) return new LicenseInfo(LicenseState.None, null, false);
            if (HasSuspendedLicense) return new LicenseInfo(LicenseState.Suspended, Identity!.Expiry, false);
            var expiry = Identity!.Expiry;
            if (expiry is null) return new LicenseInfo(LicenseState.Valid, null, false);
            // A clock set back before the latest time seen does not extend the licence.
            var now = DateTimeOffset.UtcNow;
            if (seen.GetLastSeen() is { } last && last > now)
                now = last;
            else
                seen.SetLastSeen(now);
            if (now < expiry) return new LicenseInfo(LicenseState.Valid, expiry, false);
            return now < expiry + OfflineGrace
                ? new LicenseInfo(LicenseState.Valid, expiry, true)
                : new LicenseInfo(LicenseState.Expired, expiry, false);
        }
    }

    /// <summary>The licence's fingerprint claims do not match this machine.</summary>
    public bool HasMismatchedLicense =>
        Claims() is { } claims && !FingerprintCodec.IsMatchingFingerprint(claims, Fingerprint.CollectValues());

    public void MarkSuspended()
    {
        try
        {
            Directory.CreateDirectory(CylanexPaths.DataDir);
            File.WriteAllText(suspendedPath, Identity?.LicenseKey ?? "");
        }
        catch
        {
        }
    }

    public LicenseImportResult ImportRecovered(string body)
    {
        var license = LicenseParser.TryParse(body, SigningPublicKeyHex, out var fail);
        if (license == null)
            return new LicenseImportResult(false, fail);

        Directory.CreateDirectory(CylanexPaths.DataDir);
        File.WriteAllText(licensePath, body);
        File.Delete(suspendedPath);
        Use(license);
        return new LicenseImportResult(true, null);
    }

    public LicenseState GetLicenseState() =>
        LicenseChecker.IsBlocked(CylanexPaths.DataDir) ? LicenseState.Blocked : Current.State;

    public bool IsValidStrict() => Current is { State: LicenseState.Valid, InGrace: false } && !HasMismatchedLicense;

    public bool TryGetSessionKey(out byte[] key)
    {
        key = parsed == null ? [] : SHA256.HashData(parsed.Signature);
        return parsed != null;
    }

    private void Use(SignedLicense? license)
    {
        parsed = license;
        if (license == null) return;
        var payload = license.Payload;
        DateTimeOffset? expiry = payload.TryGetProperty("expires_at", out var e) && e.TryGetDateTimeOffset(out var at) ? at : null;
        Identity = new LicenseIdentity(
            IsV2: payload.TryGetProperty("version", out var v) && v.TryGetInt32(out var version) && version >= 2,
            MachineId: payload.TryGetProperty("device_id", out var d) ? d.GetString() : null,
            Expiry: expiry,
            LicenseKey: license.LicenseKey,
            FromStore: payload.TryGetProperty("store", out var s) && s.ValueKind == JsonValueKind.True);
        Licensee = global::Licensing.LicenseInfo.FromJson(payload, expiry);
    }

    /// <summary>The fingerprint claims inside the licensee details, where Licensing.LicenseInfo reads them.</summary>
    private Dictionary<string, string>? Claims()
    {
        if (parsed == null) return null;
        try
        {
            var claims = parsed.Payload.GetProperty(StringTable.ResourceString47())
                .GetProperty(StringTable.ResourceString49()).GetProperty(StringTable.ResourceString50());
            return FingerprintCodec.TryParseElement(claims, out var values) ? values : null;
        }
        catch
        {
            return null;
        }
    }
}
