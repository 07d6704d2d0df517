/*
 * Bundles one frame's combat results into an immutable value, and defines the mutable record held
 * for each actor. FrameOutput takes seven core members through its constructor, and each other
 * member can be supplied through an init accessor in an object initializer; members left out stay
 * empty or zero. Its equality, hash and text output cover all twenty-seven backing fields, while
 * Deconstruct returns only the seven core members. ActorState is a field bag whose facing is
 * stored in two kept-in-step forms, and whose layer, life and enabled state are worked out from
 * its flags and values on every read.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Protocol1401.Combat;

/// <summary>
/// Every field is readonly and every setter is init-only, so a FrameOutput cannot change once
/// built; to vary a member, build a new value, for example new FrameOutput(...) { Fog = bytes,
/// FogWidth = w }.
/// </summary>
public readonly struct FrameOutput : IEquatable<FrameOutput>
{
    private readonly long _worldEpoch;
    private readonly long _tick;
    private readonly FrameSlice<ActorView> _actors;
    private readonly FrameSlice<ProjectileView> _projectiles;
    private readonly FrameSlice<CombatEvent> _events;
    private readonly FrameSlice<GeometryResult> _geometryResults;
    private readonly CombatDiagnostics _diagnostics;
    private readonly ReadOnlyMemory<byte> _fog;
    private readonly int _fogWidth;
    private readonly int _fogHeight;
    private readonly long _fogRevision;
    private readonly Fix _fogMilliseconds;
    private readonly Bounds2d _fogBounds;
    private readonly BattleDrops _drops;
    private readonly Fix _pickupDistance;
    private readonly FrameSlice<BattleActorView> _battleActors;
    private readonly FrameSlice<BattleGroupView> _battleGroups;
    private readonly BattleReinforcements _reinforcements;
    private readonly FrameSlice<ActorPoseView> _poses;
    private readonly FrameSlice<TraitView> _traits;
    private readonly FrameSlice<EquipmentView> _equipment;
    private readonly FrameSlice<AttackStateView> _attackStates;
    private readonly FrameSlice<FlightView> _flight;
    private readonly FrameSlice<CameraView> _cameras;
    private readonly FrameSlice<HearingView> _hearing;
    private readonly ReadOnlyMemory<TerrainView> _terrain;
    private readonly long _terrainPublicationVersion;

    /// <summary>
    /// Only these seven members come from arguments. The fog, drops, pickup, reinforcement and
    /// terrain-version fields are zeroed, and each FrameSlice field is set from an empty array, so
    /// it starts as an empty slice rather than an unset one.
    /// </summary>
    public FrameOutput(
        long WorldEpoch,
        long Tick,
        FrameSlice<ActorView> Actors,
        FrameSlice<ProjectileView> Projectiles,
        FrameSlice<CombatEvent> Events,
        FrameSlice<GeometryResult> GeometryResults,
        CombatDiagnostics Diagnostics)
    {
        // A struct constructor must assign every field before it returns, so the members not taken
        // as parameters are set explicitly here.
        _fog = default;
        _fogWidth = default;
        _fogHeight = default;
        _fogRevision = default;
        _fogMilliseconds = default;
        _fogBounds = default;
        _drops = default;
        _pickupDistance = default;
        _reinforcements = default;
        _terrainPublicationVersion = default;
        _worldEpoch = WorldEpoch;
        _tick = Tick;
        _actors = Actors;
        _projectiles = Projectiles;
        _events = Events;
        _geometryResults = GeometryResults;
        _diagnostics = Diagnostics;
        // Array.Empty<T>() converts to FrameSlice<T>. A default(FrameOutput) skips this
        // constructor, so its slice fields hold default(FrameSlice<T>) instead of these converted
        // empty arrays.
        _battleActors = Array.Empty<BattleActorView>();
        _battleGroups = Array.Empty<BattleGroupView>();
        _poses = Array.Empty<ActorPoseView>();
        _traits = Array.Empty<TraitView>();
        _equipment = Array.Empty<EquipmentView>();
        _attackStates = Array.Empty<AttackStateView>();
        _flight = Array.Empty<FlightView>();
        _cameras = Array.Empty<CameraView>();
        _hearing = Array.Empty<HearingView>();
        // Terrain is a ReadOnlyMemory rather than a FrameSlice, so it uses that type's own empty
        // value.
        _terrain = ReadOnlyMemory<TerrainView>.Empty;
    }

    /// <summary>
    /// Each init accessor writes its backing field directly, so an object initializer overrides
    /// what the constructor assigned: new FrameOutput(...) { Tick = 5 } ends with Tick 5, whatever
    /// was passed as the Tick argument.
    /// </summary>
    public long WorldEpoch { get => _worldEpoch; init => _worldEpoch = value; }

    public long Tick { get => _tick; init => _tick = value; }

    public FrameSlice<ActorView> Actors { get => _actors; init => _actors = value; }

    public FrameSlice<ProjectileView> Projectiles { get => _projectiles; init => _projectiles = value; }

    public FrameSlice<CombatEvent> Events { get => _events; init => _events = value; }

    public FrameSlice<GeometryResult> GeometryResults { get => _geometryResults; init => _geometryResults = value; }

    public CombatDiagnostics Diagnostics { get => _diagnostics; init => _diagnostics = value; }

    /// <summary>
    /// The fog members are independent init values, and nothing here ties the length of Fog to
    /// FogWidth or FogHeight.
    /// </summary>
    public ReadOnlyMemory<byte> Fog { get => _fog; init => _fog = value; }

    public int FogWidth { get => _fogWidth; init => _fogWidth = value; }

    public int FogHeight { get => _fogHeight; init => _fogHeight = value; }

    public long FogRevision { get => _fogRevision; init => _fogRevision = value; }

    public Fix FogMilliseconds { get => _fogMilliseconds; init => _fogMilliseconds = value; }

    public Bounds2d FogBounds { get => _fogBounds; init => _fogBounds = value; }

    public BattleDrops Drops { get => _drops; init => _drops = value; }

    public Fix PickupDistance { get => _pickupDistance; init => _pickupDistance = value; }

    public FrameSlice<BattleActorView> BattleActors { get => _battleActors; init => _battleActors = value; }

    public FrameSlice<BattleGroupView> BattleGroups { get => _battleGroups; init => _battleGroups = value; }

    public BattleReinforcements Reinforcements { get => _reinforcements; init => _reinforcements = value; }

    public FrameSlice<ActorPoseView> Poses { get => _poses; init => _poses = value; }

    public FrameSlice<TraitView> Traits { get => _traits; init => _traits = value; }

    public FrameSlice<EquipmentView> Equipment { get => _equipment; init => _equipment = value; }

    public FrameSlice<AttackStateView> AttackStates { get => _attackStates; init => _attackStates = value; }

    public FrameSlice<FlightView> Flight { get => _flight; init => _flight = value; }

    public FrameSlice<CameraView> Cameras { get => _cameras; init => _cameras = value; }

    public FrameSlice<HearingView> Hearing { get => _hearing; init => _hearing = value; }

    public ReadOnlyMemory<TerrainView> Terrain { get => _terrain; init => _terrain = value; }

    public long TerrainPublicationVersion { get => _terrainPublicationVersion; init => _terrainPublicationVersion = value; }

    /// <summary>
    /// Produces text of the form "FrameOutput { WorldEpoch = 1, Tick = 40, Actors = ...,
    /// TerrainPublicationVersion = 0 }". PrintMembers always returns true, so the space before the
    /// closing brace is always written.
    /// </summary>
    public override string ToString()
    {
        StringBuilder builder = new StringBuilder();
        builder.Append("FrameOutput");
        builder.Append(" { ");
        if (PrintMembers(builder))
        {
            builder.Append(' ');
        }

        builder.Append('}');
        return builder.ToString();
    }

    /// <summary>
    /// Appends every member as "Name = value" in declaration order, separated by ", ". Slices and
    /// nested values print through their own ToString. A non-char ReadOnlyMemory prints its element
    /// type and length rather than its contents.
    /// </summary>
    private bool PrintMembers(StringBuilder builder)
    {
        builder.Append("WorldEpoch = ");
        builder.Append(WorldEpoch.ToString());
        builder.Append(", Tick = ");
        builder.Append(Tick.ToString());
        builder.Append(", Actors = ");
        builder.Append(Actors.ToString());
        builder.Append(", Projectiles = ");
        builder.Append(Projectiles.ToString());
        builder.Append(", Events = ");
        builder.Append(Events.ToString());
        builder.Append(", GeometryResults = ");
        builder.Append(GeometryResults.ToString());
        builder.Append(", Diagnostics = ");
        // Diagnostics and Drops go through Append(object), which formats them with their ToString.
        builder.Append((object)Diagnostics);
        builder.Append(", Fog = ");
        builder.Append(Fog.ToString());
        builder.Append(", FogWidth = ");
        builder.Append(FogWidth.ToString());
        builder.Append(", FogHeight = ");
        builder.Append(FogHeight.ToString());
        builder.Append(", FogRevision = ");
        builder.Append(FogRevision.ToString());
        builder.Append(", FogMilliseconds = ");
        builder.Append(FogMilliseconds.ToString());
        builder.Append(", FogBounds = ");
        builder.Append(FogBounds.ToString());
        builder.Append(", Drops = ");
        builder.Append((object)Drops);
        builder.Append(", PickupDistance = ");
        builder.Append(PickupDistance.ToString());
        builder.Append(", BattleActors = ");
        builder.Append(BattleActors.ToString());
        builder.Append(", BattleGroups = ");
        builder.Append(BattleGroups.ToString());
        builder.Append(", Reinforcements = ");
        builder.Append(Reinforcements.ToString());
        builder.Append(", Poses = ");
        builder.Append(Poses.ToString());
        builder.Append(", Traits = ");
        builder.Append(Traits.ToString());
        builder.Append(", Equipment = ");
        builder.Append(Equipment.ToString());
        builder.Append(", AttackStates = ");
        builder.Append(AttackStates.ToString());
        builder.Append(", Flight = ");
        builder.Append(Flight.ToString());
        builder.Append(", Cameras = ");
        builder.Append(Cameras.ToString());
        builder.Append(", Hearing = ");
        builder.Append(Hearing.ToString());
        builder.Append(", Terrain = ");
        builder.Append(Terrain.ToString());
        builder.Append(", TerrainPublicationVersion = ");
        builder.Append(TerrainPublicationVersion.ToString());
        return true;
    }

    /// <summary>
    /// Defined through ==, which forwards to Equals(FrameOutput), so both operators and both Equals
    /// overloads agree.
    /// </summary>
    public static bool operator !=(FrameOutput left, FrameOutput right)
    {
        return !(left == right);
    }

    public static bool operator ==(FrameOutput left, FrameOutput right)
    {
        return left.Equals(right);
    }

    /// <summary>
    /// Folds the 27 field hashes in declaration order. It starts with the hash of _worldEpoch, then
    /// for each later field multiplies the running value by -1521134295 and adds that field's hash;
    /// in the default unchecked context the products wrap on overflow. Because order matters,
    /// swapping two same-typed values generally changes the hash. It uses the same fields as
    /// Equals, so equal values hash equally.
    /// </summary>
    public override int GetHashCode()
    {
        return (((((((((((((((((((((((((EqualityComparer<long>.Default.GetHashCode(_worldEpoch) * -1521134295 +
            EqualityComparer<long>.Default.GetHashCode(_tick)) * -1521134295 +
            EqualityComparer<FrameSlice<ActorView>>.Default.GetHashCode(_actors)) * -1521134295 +
            EqualityComparer<FrameSlice<ProjectileView>>.Default.GetHashCode(_projectiles)) * -1521134295 +
            EqualityComparer<FrameSlice<CombatEvent>>.Default.GetHashCode(_events)) * -1521134295 +
            EqualityComparer<FrameSlice<GeometryResult>>.Default.GetHashCode(_geometryResults)) * -1521134295 +
            EqualityComparer<CombatDiagnostics>.Default.GetHashCode(_diagnostics)) * -1521134295 +
            EqualityComparer<ReadOnlyMemory<byte>>.Default.GetHashCode(_fog)) * -1521134295 +
            EqualityComparer<int>.Default.GetHashCode(_fogWidth)) * -1521134295 +
            EqualityComparer<int>.Default.GetHashCode(_fogHeight)) * -1521134295 +
            EqualityComparer<long>.Default.GetHashCode(_fogRevision)) * -1521134295 +
            EqualityComparer<Fix>.Default.GetHashCode(_fogMilliseconds)) * -1521134295 +
            EqualityComparer<Bounds2d>.Default.GetHashCode(_fogBounds)) * -1521134295 +
            EqualityComparer<BattleDrops>.Default.GetHashCode(_drops)) * -1521134295 +
            EqualityComparer<Fix>.Default.GetHashCode(_pickupDistance)) * -1521134295 +
            EqualityComparer<FrameSlice<BattleActorView>>.Default.GetHashCode(_battleActors)) * -1521134295 +
            EqualityComparer<FrameSlice<BattleGroupView>>.Default.GetHashCode(_battleGroups)) * -1521134295 +
            EqualityComparer<BattleReinforcements>.Default.GetHashCode(_reinforcements)) * -1521134295 +
            EqualityComparer<FrameSlice<ActorPoseView>>.Default.GetHashCode(_poses)) * -1521134295 +
            EqualityComparer<FrameSlice<TraitView>>.Default.GetHashCode(_traits)) * -1521134295 +
            EqualityComparer<FrameSlice<EquipmentView>>.Default.GetHashCode(_equipment)) * -1521134295 +
            EqualityComparer<FrameSlice<AttackStateView>>.Default.GetHashCode(_attackStates)) * -1521134295 +
            EqualityComparer<FrameSlice<FlightView>>.Default.GetHashCode(_flight)) * -1521134295 +
            EqualityComparer<FrameSlice<CameraView>>.Default.GetHashCode(_cameras)) * -1521134295 +
            EqualityComparer<FrameSlice<HearingView>>.Default.GetHashCode(_hearing)) * -1521134295 +
            EqualityComparer<ReadOnlyMemory<TerrainView>>.Default.GetHashCode(_terrain)) * -1521134295 +
            EqualityComparer<long>.Default.GetHashCode(_terrainPublicationVersion);
    }

    /// <summary>
    /// Returns false for null or for any object that is not a FrameOutput; otherwise it unboxes and
    /// compares field by field.
    /// </summary>
    public override bool Equals(object obj)
    {
        return obj is FrameOutput && Equals((FrameOutput)obj);
    }

    /// <summary>
    /// Compares all 27 fields with their default comparers and stops at the first mismatch. For the
    /// ReadOnlyMemory fields, that comparer checks which buffer, offset and length the memory
    /// refers to, not the elements. So two frames whose fog holds identical bytes in different
    /// arrays are unequal.
    /// </summary>
    public bool Equals(FrameOutput other)
    {
        return EqualityComparer<long>.Default.Equals(_worldEpoch, other._worldEpoch) &&
            EqualityComparer<long>.Default.Equals(_tick, other._tick) &&
            EqualityComparer<FrameSlice<ActorView>>.Default.Equals(_actors, other._actors) &&
            EqualityComparer<FrameSlice<ProjectileView>>.Default.Equals(_projectiles, other._projectiles) &&
            EqualityComparer<FrameSlice<CombatEvent>>.Default.Equals(_events, other._events) &&
            EqualityComparer<FrameSlice<GeometryResult>>.Default.Equals(_geometryResults, other._geometryResults) &&
            EqualityComparer<CombatDiagnostics>.Default.Equals(_diagnostics, other._diagnostics) &&
            EqualityComparer<ReadOnlyMemory<byte>>.Default.Equals(_fog, other._fog) &&
            EqualityComparer<int>.Default.Equals(_fogWidth, other._fogWidth) &&
            EqualityComparer<int>.Default.Equals(_fogHeight, other._fogHeight) &&
            EqualityComparer<long>.Default.Equals(_fogRevision, other._fogRevision) &&
            EqualityComparer<Fix>.Default.Equals(_fogMilliseconds, other._fogMilliseconds) &&
            EqualityComparer<Bounds2d>.Default.Equals(_fogBounds, other._fogBounds) &&
            EqualityComparer<BattleDrops>.Default.Equals(_drops, other._drops) &&
            EqualityComparer<Fix>.Default.Equals(_pickupDistance, other._pickupDistance) &&
            EqualityComparer<FrameSlice<BattleActorView>>.Default.Equals(_battleActors, other._battleActors) &&
            EqualityComparer<FrameSlice<BattleGroupView>>.Default.Equals(_battleGroups, other._battleGroups) &&
            EqualityComparer<BattleReinforcements>.Default.Equals(_reinforcements, other._reinforcements) &&
            EqualityComparer<FrameSlice<ActorPoseView>>.Default.Equals(_poses, other._poses) &&
            EqualityComparer<FrameSlice<TraitView>>.Default.Equals(_traits, other._traits) &&
            EqualityComparer<FrameSlice<EquipmentView>>.Default.Equals(_equipment, other._equipment) &&
            EqualityComparer<FrameSlice<AttackStateView>>.Default.Equals(_attackStates, other._attackStates) &&
            EqualityComparer<FrameSlice<FlightView>>.Default.Equals(_flight, other._flight) &&
            EqualityComparer<FrameSlice<CameraView>>.Default.Equals(_cameras, other._cameras) &&
            EqualityComparer<FrameSlice<HearingView>>.Default.Equals(_hearing, other._hearing) &&
            EqualityComparer<ReadOnlyMemory<TerrainView>>.Default.Equals(_terrain, other._terrain) &&
            EqualityComparer<long>.Default.Equals(_terrainPublicationVersion, other._terrainPublicationVersion);
    }

    /// <summary>
    /// Yields the seven constructor members in constructor order, so var (epoch, tick, actors,
    /// projectiles, events, geometry, diagnostics) = frame works. The fog, battle, view and terrain
    /// members are not included and must be read through their properties.
    /// </summary>
    public void Deconstruct(
        out long WorldEpoch,
        out long Tick,
        out FrameSlice<ActorView> Actors,
        out FrameSlice<ProjectileView> Projectiles,
        out FrameSlice<CombatEvent> Events,
        out FrameSlice<GeometryResult> GeometryResults,
        out CombatDiagnostics Diagnostics)
    {
        WorldEpoch = this.WorldEpoch;
        Tick = this.Tick;
        Actors = this.Actors;
        Projectiles = this.Projectiles;
        Events = this.Events;
        GeometryResults = this.GeometryResults;
        Diagnostics = this.Diagnostics;
    }
}

/// <summary>
/// A mutable reference type with directly assigned fields, so every holder of a reference to one
/// actor sees the same changes.
/// </summary>
internal sealed class ActorState
{
    internal long Id;

    internal long OwnerId;

    internal int DefinitionId;

    internal int RosterOrdinal;

    internal int MoveProfileId;

    internal int SensorProfileId;

    internal int AttackProfileId;

    internal Team Team;

    /// <summary>
    /// Starts as ActorVariables.Empty rather than null.
    /// </summary>
    internal ActorVariables Variables = ActorVariables.Empty;

    internal ActorFlags Flags;

    internal V3d Position;

    internal V3d Velocity;

    internal V3d Goal;

    /// <summary>
    /// Normal read by Layer; starts at V3d.Up.
    /// </summary>
    internal V3d SurfaceUp = V3d.Up;

    /// <summary>
    /// _facing and _facingPhase hold the same heading in two forms. Write them only through Facing
    /// or FacingPhase, which refresh the partner; assigning one backing field alone would leave the
    /// other stale.
    /// </summary>
    private Fix _facing;

    private uint _facingPhase;

    internal Fix Facing
    {
        get
        {
            return _facing;
        }

        set
        {
            _facing = value;
            // Recomputes the phase from the new angle, so FacingPhase reads agree with Facing.
            _facingPhase = FixMath.Phase(value);
        }
    }

    internal uint FacingPhase
    {
        get
        {
            return _facingPhase;
        }

        set
        {
            _facingPhase = value;
            // Converts back with FixMath.Radians. Whether a phase to angle to phase round trip
            // returns the same phase depends on those FixMath functions.
            _facing = FixMath.Radians(value);
        }
    }

    internal Fix Hp;

    internal Fix MaxHp;

    internal Fix Shield;

    internal Fix RelativeElevation;

    internal Fix MoveSpeed;

    internal Fix GoalRange;

    internal Fix Exposure = (Fix)1;

    internal bool VisibleToAllies;

    internal bool HasGoal;

    internal bool CommandAttackMove;

    /// <summary>
    /// Starts at -1 rather than zero, a value no non-negative speed can take.
    /// </summary>
    internal Fix CommandMoveSpeed = (Fix)(-1);

    internal long MoveGroup;

    internal bool GroupArrived;

    internal bool DirectControl;

    internal long DirectTargetId;

    internal V3d GroupCenter;

    internal bool HasGroupCenter;

    internal V2d FormationOffset;

    internal Fix DesiredFacing;

    internal Fix TurnSpent;

    internal long TurnTick;

    internal long PendingAttackGeneration;

    internal bool LookActive;

    internal Command? PendingAttack;

    internal long AttackReadyTick;

    internal long SkillReadyTick;

    internal long TargetId;

    internal long RevealUntilTick;

    internal long CommandGeneration;

    internal long CommandSeq;

    internal long AnchorGeneration;

    internal long AnchorToken;

    internal long AnchorUntilTick;

    internal long LastAnchorToken;

    internal CommandIssuer Issuer;

    internal Fix InteractionResumeGraceSeconds;

    internal long InteractionToken;

    internal long InteractionTarget;

    internal long InteractionStartHit;

    internal long InteractionGeneration;

    internal long InteractionCommandSeq;

    internal V3d InteractionOrigin;

    internal Fix InteractionRange;

    internal long InteractionTicksLeft;

    internal long InteractionPauseTicks;

    internal long InteractionPauseUntil;

    internal long InteractionGraceUntil;

    internal bool InteractionAutomatic;

    internal bool InteractionRemote;

    internal bool InteractionComplete;

    internal DamagePolicy InteractionDamagePolicy;

    /// <summary>
    /// Starts at -30 rather than 0, so at tick 0 a comparison against it already sees a gap of 0 -
    /// (-30) = 30 ticks.
    /// </summary>
    internal long LastMovementNoiseTick = -30;

    /// <summary>
    /// This and the other revision counters below start at 1.
    /// </summary>
    internal long Revision = 1L;

    internal long PoseRevision = 1L;

    internal long SensorRevision = 1L;

    internal long HealthRevision = 1L;

    internal long HitRevision = 1L;

    internal long CommandRevision = 1L;

    internal CommandKind CommandKind = CommandKind.Stop;

    /// <summary>
    /// Route is a slice value kept apart from RouteBuffer. The buffer reference is readonly and
    /// fixed for the object's lifetime, while Route and RouteCursor can be reassigned.
    /// </summary>
    internal FrameSlice<V3d> Route;

    internal readonly FrameBuffer<V3d> RouteBuffer = new FrameBuffer<V3d>();

    internal ShapeDefinition WorldShape;

    /// <summary>
    /// Starts at -1, below the 1 at which the revision counters above begin.
    /// </summary>
    internal long WorldShapeRevision = -1L;

    internal int RouteCursor;

    internal int SurfaceCursor;

    internal long SupportId;

    internal bool Landing;

    internal bool ChangingAltitude;

    internal bool FlightAscending;

    internal bool FlightReturning;

    internal long FlightUntilTick;

    internal long FlightReadyTick;

    internal long CrossfeedTarget;

    internal long CrossfeedLastGroup;

    internal long CrossfeedLastTick;

    /// <summary>
    /// Both surface arrays start empty rather than null, so reading Length is valid before any
    /// assignment.
    /// </summary>
    internal V3d[] SurfaceNodes = Array.Empty<V3d>();

    internal V3d[] SurfaceNormals = Array.Empty<V3d>();

    internal long CrossfeedEpoch = 1L;

    internal int CrossfeedStacks;

    internal long LastBasicGroup;

    internal long LastBasicStartTick;

    /// <summary>
    /// Worked out on each read. The Airborne flag wins and gives Air whatever SurfaceUp is.
    /// Otherwise the absolute Y of SurfaceUp is compared with a Fix threshold: Y at or above it
    /// gives Ground, and below it gives Surface.
    /// </summary>
    internal LayerMask Layer
    {
        get
        {
            if ((Flags & ActorFlags.Airborne) != 0)
            {
                return LayerMask.Air;
            }

            // Abs makes the test symmetric, so Y values of equal size and opposite sign pick the
            // same layer.
            if (FixMath.Abs(SurfaceUp.Y) >= new Fix(45875L))
            {
                return LayerMask.Ground;
            }

            return LayerMask.Surface;
        }
    }

    /// <summary>
    /// Alive when Hp is above zero or the Subdued flag is set, and in either case only while
    /// Removed is clear. For example, Hp 0 with Subdued gives true, Hp 10 with Removed gives false,
    /// and Hp 0 without Subdued gives false whatever Removed is.
    /// </summary>
    internal bool Alive
    {
        get
        {
            if (Hp > (Fix)0 || (Flags & ActorFlags.Subdued) != 0)
            {
                return (Flags & ActorFlags.Removed) == 0;
            }

            return false;
        }
    }

    /// <summary>
    /// Needs Alive, the Enabled flag and a clear Subdued flag. A subdued actor at Hp 0 is therefore
    /// alive but never enabled, because Subdued both keeps it alive and disables it.
    /// </summary>
    internal bool Enabled
    {
        get
        {
            if (Alive && (Flags & ActorFlags.Enabled) != 0)
            {
                return (Flags & ActorFlags.Subdued) == 0;
            }

            return false;
        }
    }

    internal long LastEquipmentToken;

    internal V2d DriveHeading;

    internal bool HasDriveHeading;

    internal V3d SafeLanding;
}
