/*
 * Immutable snapshot of one projectile, compared by value: source, target, motion, radius and
 * remaining lifetime.
 */
namespace Protocol1401.Combat;

public readonly record struct ProjectileView(
    long Id,
    long SourceId,
    long TargetId,
    int DefinitionId,
    long Flags,
    V3d Position,
    V3d Velocity,
    Fix Radius,
    Fix RemainingSeconds
);
