namespace Cylanex.Core;

/// <summary>Error codes the activation server returns beside its refusal statuses.</summary>
public static class LaunchGateStatusCodes
{
    public const string RemoteInvalidExpired = "license_invalid_or_expired";
    public const string RemoteTokenRevoked = "token_revoked";
    public const string RemoteActivationCapacityReached = "activation_capacity_reached";
}
