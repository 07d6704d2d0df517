/*
 * Provides fixed-point combat support: a pooled enumerator that hands its rented array back when
 * disposed, a warm-up loop for array pools, and repair-card rules that read health arrays from
 * JSON and either list target indices or return healed values. It also holds the layout constants
 * for flat integer and raw tables, where each stride is paired with a string naming its columns in
 * order. Fixed-point 2D and 3D vectors, a box type and world size limits complete it.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json;
using Godot;
using Godot.Collections;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;

namespace Protocol1401.Combat;

/// <summary>
/// Enumerates the first _length items of an array rented from _pool and hands the array back on
/// Dispose, so one value serves foreach, span access and pool ownership.
/// </summary>
internal ref struct QueryLease<T>
{
    /// <summary>
    /// Returning this copies the struct, so a foreach walks its own copy from index -1 and leaves
    /// this instance's index where it was.
    /// </summary>
    public QueryLease<T> GetEnumerator() => this;

    /// <summary>
    /// The caller passes the rented array and the count of valid items; pools may hand out a longer
    /// array, so length can be below items.Length.
    /// </summary>
    internal QueryLease(T[] items, int length, ArrayPool<T> pool)
    { _items = items; _length = length; _index = -1; _pool = pool; }

    private T[] _items;
    private readonly ArrayPool<T> _pool;
    private readonly int _length;
    private int _index;
    /// <summary>
    /// Cut to _length so trailing slots of the rented array, which may hold leftovers from earlier
    /// use, never show through.
    /// </summary>
    internal readonly ReadOnlySpan<T> Span => _items.AsSpan(0, _length);
    public T Current => _items[_index];
    /// <summary>
    /// Pre-increment moves from -1 to 0 on the first call, so Current is only valid after MoveNext
    /// has returned true.
    /// </summary>
    public bool MoveNext() => ++_index < _length;
    public void Dispose()
    {
        // The array is cleared on return only when T holds references, so pooled arrays keep no
        // objects alive. Setting _items to null afterwards turns a second Dispose on this instance
        // into a no-op.
        if (_items != null) _pool.Return(_items, RuntimeHelpers.IsReferenceOrContainsReferences<T>());
        _items = null!;
    }
}

internal static class CombatQueryBuffers
{
    /// <summary>
    /// Rents and returns two arrays at each power-of-two size from 16 up to the first size at or
    /// above capacity. For example, capacity 100 walks 16, 32, 64 and 128, and capacity 10 stops
    /// after 16. Later rents of those sizes can then be met with arrays the pool already holds.
    /// </summary>
    internal static void Prepare<T>(ArrayPool<T> pool, int capacity)
    {
        var size = 16;
        while (true)
        {
            var first = pool.Rent(size);
            var second = pool.Rent(size);
            pool.Return(first, false);
            pool.Return(second, false);
            if (size >= capacity) return;
            // Checked doubling throws OverflowException instead of wrapping to a negative size
            // when capacity is near int.MaxValue.
            size = checked(size * 2);
        }
    }
}
public static class CombatCarryRules
{
    /// <summary>
    /// revive_one picks only the dead, restore_all picks anything below maximum, dead included, and
    /// living_fraction needs both. Unknown modes, and a null string, fall to the default and pick
    /// nothing.
    /// </summary>
    public static bool IsRepairTarget(string mode, bool alive, bool damaged) => mode switch {
        "revive_one" => !alive,
        "restore_all" => damaged,
        "living_fraction" => alive && damaged,
        _ => false,
    };
    /// <summary>
    /// Treats raw as a Fix, clamps it to the range from zero to maximum and returns the raw form,
    /// so a negative raw comes back as zero.
    /// </summary>
    public static long Limit(long raw, Fix maximum) => Fix.Clamp(new Fix(raw), (Fix)0, maximum).Raw;
    /// <summary>
    /// Expects a root with "card", an "hp" array of raw integers and a "maximum" array read through
    /// Fix.FromJson. GetProperty throws if any of the three is absent. With apply it returns the
    /// updated raw health values; otherwise it returns the indices that would be repaired.
    /// </summary>
    public static long[] Repair(string json, bool apply)
    {
        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;
        var card = root.GetProperty("card");
        var healthElement = root.GetProperty("hp");
        var maximumElement = root.GetProperty("maximum");
        // Health is copied into its own array so that updates never touch the parsed document,
        // which is disposed on return.
        var health = new long[healthElement.GetArrayLength()];
        for (var index = 0; index < health.Length; index += 1) health[index] = healthElement[index].GetInt64();
        var targets = new List<long>();
        // Any card whose kind is not "repair" leaves both results untouched: the health values
        // come back unchanged, or the target list comes back empty.
        if (card.TryGetProperty("kind", out var kind) && kind.GetString() == "repair")
        {
            // living_fraction is the default when the card names no mode.
            var mode = card.TryGetProperty("repair_mode", out var repairMode) ? repairMode.GetString() : "living_fraction";
            // Only indices present in both arrays are visited; extra hp entries keep their values.
            for (var index = 0; index < Math.Min(health.Length, maximumElement.GetArrayLength()); index += 1)
            {
            var current = new Fix(health[index]);
            var maximum = Fix.FromJson(maximumElement[index]);
            // A unit counts as alive when its health is above zero and as damaged when it is below
            // its maximum.
            if (!IsRepairTarget(mode!, current > (Fix)0, current < maximum)) continue;
            targets.Add(index);
            if (apply)
            {
            // "fraction" is read only when applying, so a card without it can still list targets.
            var amount = maximum * Fix.FromJson(card.GetProperty("fraction"));
            // living_fraction adds the amount but snaps to maximum once the amount covers the gap.
            // With maximum 100, current 40 and fraction 0.25 the amount is 25, which is less than
            // 60, so health becomes 65. The other modes replace health with the amount capped at
            // maximum.
            health[index] = (mode == "living_fraction"
                ? (amount >= maximum - current ? maximum : current + amount)
                : Fix.Min(maximum, amount)).Raw;
            }
            // revive_one stops at the first match, so it yields at most one target, the lowest
            // qualifying index.
            if (mode == "revive_one") break;
            }
        }
        return apply ? health : targets.ToArray();
    }
}
/// <summary>
/// Each table pairs an integer stride and a raw stride with strings naming the columns in order. In
/// the pairs checked, the word count equals the stride; the definition raw string, for instance,
/// names 30 columns.
/// </summary>
public static class CombatAbi
{
    public const int Version = 2;
    public const int CoreVersion = 2;
    public const int TickRate = 30;
    /// <summary>
    /// Flag constants belong to separate masks, so bit positions repeat across groups: CastLineFlag
    /// and EffectLineFlag are both bit 0.
    /// </summary>
    public const long MoveSpeedFlag = 1L << 1;
    public const long AttackMoveFlag = 1L << 2;
    public const long CastLineFlag = 1L << 0;
    public const long EffectLineFlag = 1L << 0;
    public const long EffectAreaFlag = 1L << 1;
    public const long EffectRayFlag = 1L << 2;
    /// <summary>
    /// Written as an int shift and widened to long; the value is the same bit 0.
    /// </summary>
    public const long IdleProgramMoveFlag = 1 << 0;
    public const long SafeReinforcementFlag = 1 << 0;
    /// <summary>
    /// These flags occupy bits 36 to 45, each used once, but they are not declared in bit order.
    /// </summary>
    public const long EquipmentCompletedFlag = 1L << 43;
    public const long HpDamageFlag = 1L << 44;
    public const long ShieldDamageFlag = 1L << 45;
    public const long MeleeContactFlag = 1L << 40;
    public const long MeleeCompletedFlag = 1L << 41;
    public const long EffectVisualFlag = 1L << 42;
    public const long EffectAppliedFlag = 1L << 38;
    public const long MuzzleReleasedFlag = 1L << 39;
    public const long AttackStartedFlag = 1L << 36;
    public const long MuzzleBlockedFlag = 1L << 37;
    public const int ActorIntegerStride = 13;
    public const int ActorRawStride = 21;
    public const int CommandIntegerStride = 12;
    public const int EventIntegerStride = 10;
    public const int EventRawStride = 4;
    public const int ProjectileIntegerStride = 5;
    public const int ProjectileRawStride = 8;
    public const int TraitIntegerStride = 9;
    public const int TraitRawStride = 3;
    public const string TraitIntegerColumns = "ActorId TargetId Stacks LastGroupId LastContactTick Generation CurrentGroupId LastAttackTick HasDriveHeading";
    public const string TraitRawColumns = "IntervalScale DriveHeadingX DriveHeadingZ";
    public const int EquipmentIntegerStride = 10;
    public const int EquipmentRawStride = 6;
    public const string EquipmentIntegerColumns = "Kind SourceId RecipientId Token SourceGeneration RecipientGeneration StartedTick PhaseUntilTick ExpiresTick Phase";
    public const string EquipmentRawColumns = "OriginX OriginY OriginZ GoalX GoalY GoalZ";
    public const int AttackStateIntegerStride = 10;
    public const int AttackStateRawStride = 9;
    public const string AttackStateIntegerColumns = "SourceId TargetId CommandSeq ProfileId ChannelId StartedTick NextReleaseTick LastReleaseTick RecoveryUntilTick Phase";
    public const string AttackStateRawColumns = "OriginX OriginY OriginZ EndX EndY EndZ DirectionX DirectionY DirectionZ";
    public const int FlightIntegerStride = 5;
    public const int FlightRawStride = 3;
    public const string FlightIntegerColumns = "ActorId ExpiresTick ReadyTick Ascending Returning";
    public const string FlightRawColumns = "SafeLandingX SafeLandingY SafeLandingZ";
    public const int PoseIntegerStride = 6;
    public const int PoseRawStride = 3;
    public const string PoseIntegerColumns = "ActorId Turning HasGoal CommandSeq DirectControl DesiredFacingPhase";
    public const string PoseRawColumns = "MuzzleX MuzzleY MuzzleZ";
    public const int HearingIntegerStride = 4;
    public const int HearingRawStride = 4;
    public const string HearingIntegerColumns = "ObserverId SourceId HeardTick ExpiresTick";
    public const string HearingRawColumns = "PositionX PositionY PositionZ Uncertainty";
    public const int CoverIntegerStride = 1;
    public const int CoverRawStride = 3;
    public const string CoverIntegerColumns = "ShapeIndex";
    public const string CoverRawColumns = "DetectionRange RevealRange CloseRange";
    public const int TerrainViewIntegerStride = 12;
    public const int TerrainViewRawStride = 11;
    public const string TerrainViewIntegerColumns = "Id Active Static BlocksMovement BlocksSight BlocksShots SolidBoundary Climbable HoverCrossable Kind VerticesOffset VerticesCount";
    public const string TerrainViewRawColumns = "Hp CenterX CenterZ SizeX SizeZ Rotation EndX EndZ Radius BaseHeight Height";
    public const int ActorInitIntegerStride = 13;
    public const string ActorInitIntegerColumns = "EntityId DefinitionId Team RosterOrdinal OwnerId AttackReadyTick SkillReadyTick MoveProfileId SensorProfileId AttackProfileId Flags GroundRelativePosition FacingPhase";
    public const int ActorInitRawStride = 9;
    public const string ActorInitRawColumns = "PositionX PositionY PositionZ SurfaceUpX SurfaceUpY SurfaceUpZ Hp MaxHp Shield";
    public const int DefinitionIntegerStride = 13;
    public const string DefinitionIntegerColumns = "Type MoveProfileId SensorProfileId AttackProfileId BodyShapeIndex DefenseClass CrossfeedMaxStacks Installation Destructible BlocksMovement Boss Hackable GuardFrontHalfPhase";
    public const int DefinitionRawStride = 30;
    public const string DefinitionRawColumns = "Armor AssistRadius GuardFrontScale GuardSideScale GuardRearScale CrossfeedStep CrossfeedTimeoutSeconds AnchorAttackScale AnchorDeploySeconds AnchorDurationSeconds AnchorRecoverySeconds WinchRange WinchSpeed WinchDistance WinchDurationSeconds WinchStopDistance WinchMaxWeight Weight DriveSideScale DriveForwardScale DriveTurnRate KnockbackMultiplier TurnSpeedRadians FireAngleToleranceRadians CameraRotationSeconds CameraRotationRadians CameraExposureSeconds CameraDecayPerSecond MovementNoiseRadius ShotNoiseRadius";
    public const int MovementIntegerStride = 2;
    public const string MovementIntegerColumns = "Kind TerrainFollow";
    public const int MovementRawStride = 13;
    public const string MovementRawColumns = "Speed Radius Height MaxStep MaxSlope Altitude Ceiling ClimbHeight TerrainSpeed ClimbSpeed ClimbClearance HoverDurationSeconds HoverCooldownSeconds";
    public const int SensorIntegerStride = 5;
    public const string SensorIntegerColumns = "Layers SeeThroughSmoke IgnoreCover Camera ConePhase";
    public const int SensorRawStride = 12;
    public const string SensorRawColumns = "Range EyeHeight HearingRange AssistRadius RevealRange MinElevation MaxElevation CloseRange RetentionRange HearingMemorySeconds HearingUncertainty InvestigationHoldSeconds";
    public const int DamageRelationRawStride = 3;
    public const string DamageRelationRawColumns = "RelationGround RelationHover RelationFlight";
    public const int ShapeIntegerStride = 4;
    public const string ShapeIntegerColumns = "Kind VerticesOffset VerticesCount RotationPhase";
    public const int ShapeRawStride = 9;
    public const string ShapeRawColumns = "CenterX CenterZ SizeX SizeZ EndX EndZ Radius BaseHeight Height";
    public const int TerrainIntegerStride = 11;
    public const string TerrainIntegerColumns = "Id ShapeIndex Active Static BlocksMovement BlocksSight BlocksShots SolidBoundary Climbable HoverCrossable Invulnerable";
    public const int TerrainRawStride = 1;
    public const string TerrainRawColumns = "Hp";
    public const int HeightRegionIntegerStride = 3;
    public const string HeightRegionIntegerColumns = "ShapeIndex RampAxis Layer";
    public const int HeightRegionRawStride = 3;
    public const string HeightRegionRawColumns = "Height RampFrom Ceiling";
    public const int MaskIntegerStride = 9;
    public const string MaskIntegerColumns = "Width Height LocomotionMask SpeedOffset SpeedCount ConcealmentOffset ConcealmentCount SmokeOffset SmokeCount";
    public const int MaskRawStride = 4;
    public const string MaskRawColumns = "MinX MinZ MaxX MaxZ";
    public const int CommandPayloadIntegerStride = 20;
    public const string CommandPayloadIntegerColumns = "SpawnIndex Generation Token HitRevision Issuer Effect Teams FlagMask FlagValue Airborne TerrainOperation TerrainIndex Interaction DamagePolicy Remote Finish DurationTicks EffectLayers EquipmentOperation DamageType";
    public const int CommandPayloadRawStride = 15;
    public const string CommandPayloadRawColumns = "ResumeGraceSeconds GoalX GoalY GoalZ EndX EndY EndZ Range Amount Radius EffectMinElevation EffectMaxElevation RelationGround RelationHover RelationFlight";
    public const int CameraSectorCount = 16;
    public const int CameraRawStride = 20;
    public const int GeometryRequestIntegerStride = 8;
    public const string GeometryRequestIntegerColumns = "RequestId Kind ActorId TargetId ProfileId PointsOffset PointsCount GroundRelativePoints";
    /// <summary>
    /// A zero stride with an empty column string means geometry requests carry no raw values at
    /// all.
    /// </summary>
    public const int GeometryRequestRawStride = 0;
    public const string GeometryRequestRawColumns = "";
    public const int GeometryResultIntegerStride = 5;
    public const string GeometryResultIntegerColumns = "RequestId ResultCode Reachable PointsOffset PointsCount";
    public const int GeometryResultRawStride = 3;
    public const string GeometryResultRawColumns = "BlockedAtX BlockedAtY BlockedAtZ";
    public const int MechanismBindingIntegerStride = 3;
    public const string MechanismBindingIntegerColumns = "Token EntityId DefinitionId";
    public const int MechanismBindingRawStride = 0;
    public const string MechanismBindingRawColumns = "";
    /// <summary>
    /// These are raw fixed-point values; the magnitude they stand for depends on the scale Fix
    /// uses.
    /// </summary>
    public static readonly Fix BodyRadius = new(19661L);
    public static readonly Fix BodyHeight = new(101581L);
    public static readonly Fix TorsoHeight = new(80937L);
    public static readonly Fix Guard = new(13L);
}

/// <summary>
/// A fixed-point vector on the horizontal X-Z plane. Cross returns a single scalar whose sign tells
/// which side of this vector b lies on, and which is zero when the two are parallel.
/// </summary>
public readonly record struct V2d(Fix X, Fix Z)
{
    public static readonly V2d Zero = default;
    public static V2d operator +(V2d a, V2d b) => new(a.X + b.X, a.Z + b.Z);
    public static V2d operator -(V2d a, V2d b) => new(a.X - b.X, a.Z - b.Z);
    public static V2d operator *(V2d a, Fix b) => new(a.X * b, a.Z * b);
    public Fix LengthSquared => FixedGeometry.Dot(this, this);
    public Fix Length => FixedGeometry.Length(this);
    public Fix Dot(V2d b) => FixedGeometry.Dot(this, b);
    public Fix Cross(V2d b) => X * b.Z - Z * b.X;
}
public readonly record struct V3d(Fix X, Fix Y, Fix Z) : IComparable<V3d>
{
    /// <summary>
    /// Compares X first, then Y, then Z, giving a total order so that sorting positions always
    /// produces the same sequence.
    /// </summary>
    public int CompareTo(V3d b) { var c = X.CompareTo(b.X); if (c != 0) return c; c = Y.CompareTo(b.Y); return c != 0 ? c : Z.CompareTo(b.Z); }
    public V2d XZ => new(X, Z);
    public static V3d operator +(V3d a, V3d b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    public static V3d operator -(V3d a, V3d b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public static V3d operator *(V3d a, Fix b) => new(a.X * b, a.Y * b, a.Z * b);
    public Fix LengthSquared => FixedGeometry.Dot(this, this);
    public Fix Length => FixedGeometry.Length(this);
    public Fix Dot(V3d b) => FixedGeometry.Dot(this, b);
    public V3d Cross(V3d b) => new(Y * b.Z - Z * b.Y, Z * b.X - X * b.Z, X * b.Y - Y * b.X);
    public V3d Normalized
    {
        // A zero-length vector yields Up rather than dividing by zero. Otherwise the reciprocal is
        // computed once and all three parts are multiplied by it.
        get { var length = Length; return length.Raw > 0L ? this * ((Fix)1 / length) : Up; }
    }
    /// <summary>
    /// Prints the coordinates only: the derived Normalized is itself a V3d, so printing every
    /// property would recurse without end.
    /// </summary>
    private bool PrintMembers(System.Text.StringBuilder builder) { builder.Append($"X = {X}, Y = {Y}, Z = {Z}"); return true; }
    public static readonly V3d Zero = default;
    public static readonly V3d Up = new((Fix)0, (Fix)1, (Fix)0);
}
public readonly record struct Bounds2d(Fix MinX, Fix MinZ, Fix MaxX, Fix MaxZ)
{
    /// <summary>
    /// Bounds are inclusive. A positive inset shrinks the box by that much on every side, and the
    /// default inset of zero tests the box as it stands.
    /// </summary>
    public bool Contains(V2d p, Fix inset = default) => p.X >= MinX + inset && p.X <= MaxX - inset && p.Z >= MinZ + inset && p.Z <= MaxZ - inset;
    /// <summary>
    /// Inclusive on both axes, so boxes that only share an edge or a corner count as intersecting.
    /// </summary>
    public bool Intersects(Bounds2d b) => MinX <= b.MaxX && MaxX >= b.MinX && MinZ <= b.MaxZ && MaxZ >= b.MinZ;
    public Bounds2d Grow(Fix r) => new(MinX - r, MinZ - r, MaxX + r, MaxZ + r);
    /// <summary>
    /// Builds the box from the smaller and larger coordinate of each axis, so the order of the
    /// endpoints does not matter.
    /// </summary>
    public static Bounds2d Segment(V2d a, V2d b) => new(FixMath.Min(a.X, b.X), FixMath.Min(a.Z, b.Z), FixMath.Max(a.X, b.X), FixMath.Max(a.Z, b.Z));
}

/// <summary>
/// Capacity caps with init-only defaults, overridable through a with-expression. The geometry cell
/// default, 1 &lt;&lt; 22, is 4,194,304.
/// </summary>
public sealed record WorldLimits
{
    public int MaxActors { get; init; } = 4096;
    public int MaxCommands { get; init; } = 65536;
    public int MaxProjectiles { get; init; } = 65536;
    public int MaxGeometryCells { get; init; } = 1 << 22;
}
