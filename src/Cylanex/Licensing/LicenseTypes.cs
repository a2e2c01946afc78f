using Licensing;

namespace Cylanex.Licensing;

public enum LicenseState
{
    None,
    Valid,
    Expired,
    Suspended,
    Blocked,
}

public static class LicenseStateExtensions
{
    /// <summary>The licence was taken away, or the launch is blocked.</summary>
    public static bool IsGone(this LicenseState state) => state is LicenseState.Suspended or LicenseState.Blocked;
}

/// <summary>The licence as the program honours it now.</summary>
public sealed record LicenseInfo(LicenseState State, DateTimeOffset? Expiry, bool InGrace);

/// <summary>What the stored licence says about itself.</summary>
public sealed record LicenseIdentity(bool IsV2, string? MachineId, DateTimeOffset? Expiry, string? LicenseKey, bool FromStore);

/// <summary>Status is the parser's fail reason when Success is false.</summary>
public sealed record LicenseImportResult(bool Success, CaseLetter? Status);
