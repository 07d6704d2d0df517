/*
 * Declares the state types that CombatWorld keeps for cameras, targets, attack plans, behavior
 * nodes and effects, and the public views it hands out for drops, actors and groups. Its fields
 * are internal and mutable, and none hold logic. Class types are updated in place through shared
 * references, while struct types are copied on assignment.
 */
using System;
using System.Collections.Generic;

namespace Protocol1401.Combat;

public sealed partial class CombatWorld : IDisposable
{
    readonly partial record struct SightSample;

    /// <summary>
    /// Because this is a class, every holder of a reference sees the same updates. A new instance
    /// starts Dirty, with NextHalfTick at 15 and an empty Distances array, so it does not begin as
    /// an all-zero object.
    /// </summary>
    sealed class CameraSight
    {
        internal long LastTick;
        internal long Revision;
        internal long DisabledUntil;
        internal Fix BaseFacing;
        internal Fix FieldFacing;
        internal long NextHalfTick = 15;
        internal bool Dirty = true;
        internal Fix[] Distances = [];
        /// <summary>
        /// Readonly fixes only the map reference; its entries can still be added and removed.
        /// </summary>
        internal readonly StableMap<long, Fix> Exposure = [];
    }

    readonly record struct SmokeCloud(V3d Center, Fix Radius, long Until);

    readonly record struct FightToken(long TargetId, ObservationStamp Stamp, int AttackProfileId);

    sealed class TargetState
    {
        internal long Generation;
        internal long CommittedTick;
        internal long NextSenseTick;
        internal long VisibleTargetId;
        internal long InvestigationUntil;
        internal long MemoryUntil;
        internal long MemoryTick;
        internal long SourceId;
        internal V3d MemoryPosition;
        internal bool Activated;
        /// <summary>
        /// Starting at -1 keeps "no noise yet" apart from a noise at tick 0.
        /// </summary>
        internal long LastNoiseTick = -1;
        internal long LastHitTick = -1;
        /// <summary>
        /// Readonly fixes the list reference, not its contents.
        /// </summary>
        internal readonly List<long> Attackers = [];
    }

    sealed class AttackPositionPlan
    {
        internal long ActorId;
        internal long TargetId;
        internal long Generation;
        internal long TerrainRevision;
        internal long SensorRevision;
        internal long RetryTick;
        internal int ProfileId;
        internal int Cursor;
        internal V3d Anchor;
        internal V3d Goal;
        internal bool Ready;
    }

    enum ObjectKind
    {
        Free,
        Timer,
        Projectile,
        Beam,
        Area,
        Status,
        Installation,
        Summon,
        Periodic,
        OwnerEvent,
        Dash,
        Ability,
    }

    /// <summary>
    /// Failure is the byte value 0, so a default BehaviorNodeState reports Failure.
    /// </summary>
    enum BehaviorResult : byte
    {
        Failure,
        Success,
        Running,
    }

    /// <summary>
    /// This is a struct, so changing a copied value leaves the stored original unchanged.
    /// </summary>
    private struct BehaviorNodeState
    {
        internal int Cursor;
        internal int Count;
        internal int Visit;
        internal long Started;
        internal long Ready;
        internal bool Active;
        internal bool HasPoint;
        internal V3d Point;
        internal BehaviorResult Result;
    }

    internal enum CommandGoalSpace
    {
        GroundDestination,
        AbsoluteFlightDestination,
    }

    struct EffectContext
    {
        internal long Owner; internal long Target; internal long Seq; internal long Previous; internal long Terrain;
        internal int Profile; internal int Binding; internal int Repeat; internal int Chain;
        internal V3d Aim; internal V3d Position; internal V3d Direction;
        internal DamageType Incoming; internal ActorState OwnerState;
        internal bool Committed; internal bool CancelOnOwner; internal bool ActivationLifetime;
    }
}

/// <summary>
/// If omitted, Destination is the default V3d and BornTick is 0.
/// </summary>
public sealed record BattleDrop(string Key, string Json, V3d Position, V3d Destination = default, long BornTick = 0);

public sealed class BattleDrops
{
    /// <summary>
    /// The setters are internal, so code outside this assembly can only read these values.
    /// </summary>
    public long Revision { get; internal set; }
    public int Count { get; internal set; }
    public FrameSlice<KeyValuePair<string, int>> Kills { get; internal set; }
    public FrameSlice<BattleDrop> Collected { get; internal set; }
    public FrameSlice<BattleDrop> Flying { get; internal set; }
}

public readonly record struct BattleActorView(long Id, string Mode, bool Discovered, long DisabledUntil, long Hacker, long HackLeft);

public readonly record struct BattleGroupView(string Id, string State);
