/*
 * Holds immutable, init-only tuning records for how a unit moves, what it can sense, and how much
 * damage each damage type deals, with defaults set in the Fix number type. DamageRelations also
 * checks that its three multipliers stay within a fixed band and detects the case where all three
 * are exactly one. Records compare by value, so variants are made with with-expressions, and two
 * profiles with the same settings are equal.
 */
using Godot;

namespace Protocol1401.Combat;

/// <summary>chassis locomotion profile.</summary>
public sealed record MovementProfile
{
    public LocomotionKind Kind { get; init; }
    public Fix Speed { get; init; } = (Fix)2;
    public Fix Radius { get; init; } = CombatAbi.BodyRadius;
    public Fix Height { get; init; } = CombatAbi.BodyHeight;
    public Fix MaxStep { get; init; } = new(16384); // 0.25 m
    public Fix MaxSlope { get; init; } = new(52429); // about 0.8 rad
    public Fix Altitude { get; init; } = (Fix)2;
    public Fix Ceiling { get; init; } = (Fix)8;
    public Fix ClimbHeight { get; init; } = (Fix)3;
    public Fix ClimbSpeed { get; init; } = (Fix)2;
    public Fix ClimbClearance { get; init; } = new(3277); // 0.05 m
    public Fix TerrainSpeed { get; init; } = (Fix)1;
    /// <summary>total flight-capable seconds before forced landing.</summary>
    public Fix HoverDurationSeconds { get; init; }
    /// <summary>seconds required on the ground before taking off again.</summary>
    public Fix HoverCooldownSeconds { get; init; }
    public bool TerrainFollow { get; init; } = true;
}

/// <summary>embodied sensing profile.</summary>
public sealed record SensorProfile
{
    /// <summary>range guaranteed to a visible target.</summary>
    public Fix CloseRange { get; init; } = (Fix)2;
    /// <summary>maximum range at which a live track persists.</summary>
    public Fix RetentionRange { get; init; }
    /// <summary>wall time for an unsupported hearing-only track to expire.</summary>
    public Fix HearingMemorySeconds { get; init; } = (Fix)3;
    public Fix HearingUncertainty { get; init; } = new(98304); // 1.5 m
    public Fix InvestigationHoldSeconds { get; init; }
    public Fix Range { get; init; } = (Fix)8;
    public long ConePhase { get; init; } = FixTrig.Full;
    /// <summary>cone half-angle in radians.</summary>
    public Fix ConeRadians => FixMath.ArcRadians(ConePhase);
    public Fix EyeHeight { get; init; } = CombatAbi.TorsoHeight;
    public Fix HearingRange { get; init; } = (Fix)8;
    public Fix AssistRadius { get; init; } = (Fix)4;
    public Fix RevealRange { get; init; } = (Fix)1;
    public Fix MinElevation { get; init; } = (Fix)(-100);
    public Fix MaxElevation { get; init; } = (Fix)100;
    public LayerMask Layers { get; init; } = LayerMask.All;
    public bool Camera { get; init; }
    public bool SeeThroughSmoke { get; init; }
    public bool IgnoreCover { get; init; }
}

/// <summary>fixed per-type combat damage multipliers.</summary>
public abstract record DamageRelations
{
    public static readonly Fix MinimumRelation = new(49152); // 0.75
    public static readonly Fix MaximumRelation = new(81920); // 1.25

    public DamageType DamageType { get; init; }
    public Fix RelationGround { get; init; } = (Fix)1;
    public Fix RelationHover { get; init; } = (Fix)1;
    public Fix RelationFlight { get; init; } = (Fix)1;

    /// <summary>
    /// the finiteness test runs first and short-circuits, so a non-finite value is rejected before
    /// any comparison; both bounds are inclusive, so raw 81920 passes and raw 81921 fails.
    /// </summary>
    internal static bool ValidRelation(Fix value) =>
        Numeric.Finite(value) && value >= MinimumRelation && value <= MaximumRelation;
    /// <summary>
    /// all three relations must pass, so one multiplier outside the band rejects the whole record;
    /// the defaults of 1 lie inside the band and pass.
    /// </summary>
    public bool HasValidRelations() => ValidRelation(RelationGround) &&
        ValidRelation(RelationHover) && ValidRelation(RelationFlight);
    /// <summary>
    /// uses exact equality, so a relation one raw step above 1 is still valid but no longer counts
    /// as neutral.
    /// </summary>
    public bool HasNeutralRelations() => RelationGround == (Fix)1 && RelationHover == (Fix)1 &&
        RelationFlight == (Fix)1;
}
