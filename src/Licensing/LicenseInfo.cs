/*
 * Holds the licensee details read from a verified license payload, stored as private fields behind
 * get and set methods. FromJson gathers the name and the claims flag from the owner object. It
 * takes the contact email and activation flag from the first matching entry in an item array, and
 * the expiry comes straight from the caller.
 */
using System;
using System.Text.Json;
using App.Strings;

namespace Licensing;

internal sealed class LicenseInfo
{
    private string? _licenseeName;
    private string? _contactEmail;
    private DateTimeOffset? _expiresAt;
    private bool _hasClaims;
    private bool _isActivated;

    public string? GetLicenseeName() => _licenseeName;

    public void SetLicenseeName(string? value) => _licenseeName = value;

    public string? GetContactEmail() => _contactEmail;

    public void SetContactEmail(string? value) => _contactEmail = value;

    public DateTimeOffset? GetExpiresAt() => _expiresAt;

    public void SetExpiresAt(DateTimeOffset? value) => _expiresAt = value;

    public bool GetHasClaims() => _hasClaims;

    public void SetHasClaims(bool value) => _hasClaims = value;

    public bool GetIsActivated() => _isActivated;

    public void SetIsActivated(bool value) => _isActivated = value;

    /// <summary>
    /// Each value starts at null or false and is only replaced when its full property path is
    /// present.
    /// </summary>
    public static LicenseInfo FromJson(JsonElement asset, DateTimeOffset? bin)
    {
        string? licenseeName = null;
        string? contactEmail = null;
        bool hasClaims = false;
        bool isActivated = false;
        try
        {
            if (asset.TryGetProperty(StringTable.ResourceString47(), out var owner))
            {
                if (owner.TryGetProperty(StringTable.ResourceString48(), out var nameEl))
                    licenseeName = nameEl.GetString();
                // hasClaims only records whether the nested element parses as fingerprint claims;
                // the parsed dictionary itself is thrown away.
                if (owner.TryGetProperty(StringTable.ResourceString49(), out var infoObj) && infoObj.TryGetProperty(StringTable.ResourceString50(), out var claimsEl))
                    hasClaims = FingerprintCodec.TryParseElement(claimsEl, out _);
            }
            if (asset.TryGetProperty(StringTable.ResourceString51(), out var items) && items.ValueKind == JsonValueKind.Array)
            {
                foreach (var it in items.EnumerateArray())
                {
                    // Scans the array for the first entry whose ResourceString52 matches
                    // ResourceString53 ignoring case and whose ResourceString49 object has
                    // ResourceString54; entries missing any of these are passed over.
                    if (!it.TryGetProperty(StringTable.ResourceString52(), out var t) ||
                        !string.Equals(t.GetString(), StringTable.ResourceString53(), StringComparison.OrdinalIgnoreCase) ||
                        !it.TryGetProperty(StringTable.ResourceString49(), out var bag) ||
                        !bag.TryGetProperty(StringTable.ResourceString54(), out var emailEl))
                        continue;
                    contactEmail = emailEl.GetString();
                    // Activation requires ResourceString55 to be a string exactly equal to
                    // ResourceString56, compared case-sensitively.
                    isActivated = bag.TryGetProperty(StringTable.ResourceString55(), out var pf) && pf.ValueKind == JsonValueKind.String && pf.GetString() == StringTable.ResourceString56();
                    break;
                }
            }
        }
        catch
        {
        }
        // A thrown exception, such as reading properties from a non-object element, is swallowed;
        // values found before it are kept and the rest stay at their defaults.
        var result = new LicenseInfo();
        result.SetLicenseeName(licenseeName);
        result.SetContactEmail(contactEmail);
        result.SetExpiresAt(bin);
        result.SetHasClaims(hasClaims);
        result.SetIsActivated(isActivated);
        return result;
    }
}
