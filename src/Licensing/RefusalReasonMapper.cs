using Cylanex.Core;
using Cylanex.Licensing;

namespace Licensing;

/// <summary>
/// Maps the HTTP status and error code of a remote activation exchange to a refusal reason.
/// </summary>
internal static class RefusalReasonMapper
{
    internal static StoreRefusalReason ParseReason(int httpStatus, string? errorCode)
    {
        // An error code counts only together with its matching status. Any other pair, including a
        // null code, maps to Failed.
        return httpStatus switch
        {
            402 when errorCode == LaunchGateStatusCodes.RemoteInvalidExpired
                => StoreRefusalReason.InvalidExpired,
            410 when errorCode == LaunchGateStatusCodes.RemoteTokenRevoked
                => StoreRefusalReason.TokenRevoked,
            409 when errorCode == LaunchGateStatusCodes.RemoteActivationCapacityReached
                => StoreRefusalReason.CapacityReached,
            _ => StoreRefusalReason.Failed
        };
    }
}
