/*
 * Describes one effect step as an immutable record: object initializers set its init-only
 * properties, and any property left unset keeps the default written here. The nested Actions and
 * Rules arrays let one action hold further actions, so actions form a tree. As a record, it
 * compares by member values, but array members compare by reference, and a with-expression copies
 * array references, not the arrays themselves.
 */
using System;

namespace Protocol1401.Combat;

public sealed record EffectAction
{
    /// <summary>
    /// Starts at -1, as DefinitionId does, rather than at zero.
    /// </summary>
    public int ActionIndex { get; init; } = -1;
    public EffectOp Op { get; init; }
    public EffectAnchor At { get; init; } = EffectAnchor.Event;
    public RelativeTeam Team { get; init; } = RelativeTeam.Opponent;
    public EffectShape Shape { get; init; }
    public DamageType DamageType { get; init; }
    public EffectNumber Amount { get; init; }
    public Fix Seconds { get; init; }
    /// <summary>
    /// Unlike most Fix members, which default to zero, this one and the multiplier and scale
    /// members below start at one.
    /// </summary>
    public Fix BossDurationScale { get; init; } = (Fix)1;
    public Fix Interval { get; init; }
    public Fix Radius { get; init; }
    public Fix Length { get; init; }
    public Fix Width { get; init; }
    public Fix Height { get; init; }
    public Fix Speed { get; init; }
    public Fix Gravity { get; init; }
    public Fix Spread { get; init; }
    public Fix MovingSpread { get; init; }
    public Fix CritChance { get; init; }
    public Fix FlightSeconds { get; init; }
    public Fix TurnSpeed { get; init; }
    public Fix Shield { get; init; }
    public Fix Immunity { get; init; }
    public Fix Yaw { get; init; }
    public Fix SweepStep { get; init; }
    public Fix CritMultiplier { get; init; } = (Fix)1;
    public Fix Falloff { get; init; } = (Fix)1;
    public Fix MoveScale { get; init; } = (Fix)1;
    public Fix AttackScale { get; init; } = (Fix)1;
    public Fix AttackSpeed { get; init; } = (Fix)1;
    public Fix TakenScale { get; init; } = (Fix)1;
    public Fix KnockbackScale { get; init; } = (Fix)1;
    /// <summary>
    /// Holds four entries, each starting at one; each instance gets a fresh array, but a
    /// with-expression copy shares it with its source.
    /// </summary>
    public Fix[] TakenTypes { get; init; } = new[] { (Fix)1, (Fix)1, (Fix)1, (Fix)1 };
    public uint HalfAnglePhase { get; init; } = FixTrig.Half;
    /// <summary>
    /// Built from a raw long through Fix's constructor, not through the integer cast used
    /// elsewhere.
    /// </summary>
    public Fix Restitution { get; init; } = new(32768L);
    public Fix MinElevation { get; init; } = (Fix)(-100);
    public Fix MaxElevation { get; init; } = (Fix)100;
    public int Count { get; init; } = 1;
    public int MaxTargets { get; init; } = 64;
    public int Penetration { get; init; }
    public int Bounces { get; init; }
    public int ChainLimit { get; init; }
    public int DefinitionId { get; init; } = -1;
    public LayerMask Layers { get; init; } = LayerMask.All;
    public bool Track { get; init; }
    public bool Moving { get; init; }
    public bool Stun { get; init; }
    public bool Root { get; init; }
    public bool Hidden { get; init; }
    public bool Invulnerable { get; init; }
    public bool Smoke { get; init; }
    public bool DestroyOnExplosion { get; init; }
    public Fix ForwardOffset { get; init; }
    public bool Warning { get; init; }
    public bool ExcludePrevious { get; init; }
    public bool LowestHp { get; init; }
    public bool Random { get; init; }
    public bool SeeSmoke { get; init; }
    public bool IgnoreCover { get; init; }
    public bool AltitudeSense { get; init; }
    public bool SurveillanceDisruption { get; init; }
    /// <summary>
    /// This is the only bool here that starts true; every other bool starts false.
    /// </summary>
    public bool BlockedByWalls { get; init; } = true;
    public string Id { get; init; } = "";
    public string Signal { get; init; } = "";
    public string Vfx { get; init; } = "";
    public Fix VfxSize { get; init; } = (Fix)1;
    public string Color { get; init; } = "";
    public string Reference { get; init; } = "";
    /// <summary>
    /// Stack and Attach start as the words refresh and none; the other strings start empty.
    /// </summary>
    public string Stack { get; init; } = "refresh";
    public string Attach { get; init; } = "none";
    public V3d Offset { get; init; }
    /// <summary>
    /// Each instance gets its own new condition, while Actions and Rules share the cached empty
    /// arrays from Array.Empty, so unset lists are empty rather than null.
    /// </summary>
    public EffectCondition When { get; init; } = new();
    public EffectAction[] Actions { get; init; } = Array.Empty<EffectAction>();
    public EffectRule[] Rules { get; init; } = Array.Empty<EffectRule>();
}
