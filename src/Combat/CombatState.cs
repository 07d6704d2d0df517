/*
 * Defines immutable snapshots of equipment, attack and flight state as readonly record structs, so
 * instances compare by field values and cannot be changed after construction.
 */
namespace Protocol1401.Combat;

public readonly record struct EquipmentView(
    EquipmentKind Kind,
    long SourceId,
    long RecipientId,
    long Token,
    long SourceGeneration,
    long RecipientGeneration,
    long StartedTick,
    long PhaseUntilTick,
    long ExpiresTick,
    EquipmentPhase Phase,
    V3d Origin,
    V3d Goal);

public readonly record struct AttackStateView(
    long SourceId,
    long TargetId,
    long CommandSeq,
    int ProfileId,
    long ChannelId,
    long StartedTick,
    long NextReleaseTick,
    long LastReleaseTick,
    long RecoveryUntilTick,
    AttackPhase Phase,
    V3d Origin,
    V3d End,
    V3d Direction);

/// <summary>
/// Ascending and Returning are independent flags, so any combination, including both true, can be
/// constructed.
/// </summary>
public readonly record struct FlightView(
    long ActorId,
    long ExpiresTick,
    long ReadyTick,
    bool Ascending,
    bool Returning,
    V3d SafeLanding);
