/*
 * Holds an immutable snapshot of one actor's combat state, compared by value: identity, command,
 * revision counters, motion, health and timers.
 */
namespace Protocol1401.Combat;

public readonly record struct ActorView(
    long Id,
    int DefinitionId,
    Team Team,
    ActorFlags Flags,
    CommandKind CommandKind,
    long CommandGeneration,
    long TargetId,
    long PoseRevision,
    long SensorRevision,
    long HealthRevision,
    long HitRevision,
    long ActorRevision,
    V3d Position,
    V3d Velocity,
    V3d SurfaceUp,
    Fix Facing,
    Fix Hp,
    Fix MaxHp,
    Fix Shield,
    Fix AttackSecondsLeft,
    Fix SkillSecondsLeft,
    Fix RelativeElevation,
    V3d Goal,
    Fix MoveSpeed,
    bool VisibleToAllies,
    Fix Exposure
)
{
    /// <summary>
    /// Set only through an object initializer and left out of Deconstruct, but still compared for
    /// equality.
    /// </summary>
    public uint FacingPhase { get; init; }
}
