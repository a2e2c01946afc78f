namespace Cylanex.Licensing;

/// <summary>Why a remote activation was refused.</summary>
public enum StoreRefusalReason
{
    Failed,
    InvalidExpired,
    TokenRevoked,
    CapacityReached,
}
