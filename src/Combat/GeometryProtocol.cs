/*
 * Immutable message shapes for geometry queries and their outcomes, where the request and the
 * result both carry a RequestId.
 */
namespace Protocol1401.Combat;

public sealed record GeometryRequest
{
    public long RequestId { get; init; }
    public GeometryKind Kind { get; init; }
    public long ActorId { get; init; }
    public long TargetId { get; init; }
    public int ProfileId { get; init; }
    /// <summary>
    /// Defaults to an empty array, so Points is not null unless a caller sets it to null.
    /// </summary>
    public V3d[] Points { get; init; } = [];
    public bool GroundRelativePoints { get; init; }
}

public sealed record GeometryResult(
    long RequestId,
    ResultCode ResultCode,
    bool Reachable,
    V3d BlockedAt,
    V3d[] Points);

public readonly record struct SweepResult(
    bool Open,
    Fix Fraction,
    V3d Position,
    V3d Normal,
    long BodyId = 0);

public readonly record struct ShotTrace(
    bool Hit,
    Fix Fraction,
    V3d Position,
    V3d Normal,
    long EntityId,
    long TerrainId);

/// <summary>
/// Record equality compares both fields, so the same Id under different epochs gives unequal
/// handles.
/// </summary>
public readonly record struct GeometryHandle(long WorldEpoch, long Id);
