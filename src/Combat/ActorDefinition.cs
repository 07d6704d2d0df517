/*
 * Holds an actor's fixed configuration as an immutable record: every property is init-only, so
 * values are set in an object initializer or a with-expression and then stay fixed, and equality
 * compares all properties by value.
 */
using System;

namespace Protocol1401.Combat;

/// <summary>
/// Record equality compares the two array properties by reference, so two definitions with equal
/// array contents but separate array instances are unequal.
/// </summary>
public sealed record ActorDefinition
{
    /// <summary>
    /// Defaults to a shared empty array rather than null, so callers can iterate without a null
    /// check unless an initializer assigns null.
    /// </summary>
    public int[] Abilities { get; init; } = Array.Empty<int>();
    public BehaviorProgram Behavior { get; init; }
    public bool Installation { get; init; } = false;
    public bool Hackable { get; init; } = false;
    public bool Boss { get; init; } = false;
    public bool Destructible { get; init; } = true;
    public bool BlocksMovement { get; init; } = true;
    public Fix CameraRotationSeconds { get; init; } = (Fix)8;
    /// <summary>
    /// Fix properties with no initializer, like this one, start at default(Fix).
    /// </summary>
    public Fix CameraRotationRadians { get; init; }
    public Fix CameraExposureSeconds { get; init; } = (Fix)1;
    public Fix CameraDecayPerSecond { get; init; } = (Fix)1;

    public int Type { get; init; } = 0;
    public string Id { get; init; } = "";
    public int MoveProfileId { get; init; } = 0;
    public int SensorProfileId { get; init; } = 0;
    public int AttackProfileId { get; init; } = 0;
    /// <summary>
    /// Holds a long phase value taken from FixTrig, not a Fix like the guard scales that follow.
    /// </summary>
    public long GuardFrontHalfPhase { get; init; } = FixTrig.Quarter;
    public Fix GuardFrontScale { get; init; } = (Fix)1;
    public Fix GuardSideScale { get; init; } = (Fix)1;
    public Fix GuardRearScale { get; init; } = (Fix)1;
    public DefenseClass DefenseClass { get; init; }
    public PartDefense[] HitParts { get; init; } = Array.Empty<PartDefense>();
    public int CrossfeedMaxStacks { get; init; } = 0;
    public Fix CrossfeedStep { get; init; }
    public Fix CrossfeedTimeoutSeconds { get; init; }
    public Fix AnchorAttackScale { get; init; } = (Fix)1;
    public Fix AnchorDeploySeconds { get; init; }
    public Fix AnchorDurationSeconds { get; init; }
    public Fix AnchorRecoverySeconds { get; init; }
    public Fix WinchRange { get; init; }
    public Fix WinchSpeed { get; init; }
    public Fix WinchDistance { get; init; }
    public Fix WinchDurationSeconds { get; init; }
    public Fix WinchStopDistance { get; init; }
    public Fix WinchMaxWeight { get; init; }
    public Fix Weight { get; init; }
    public Fix DriveSideScale { get; init; } = (Fix)1;
    public Fix DriveForwardScale { get; init; } = (Fix)1;
    public Fix DriveTurnRate { get; init; }
    public Fix Armor { get; init; }
    public Fix KnockbackMultiplier { get; init; } = (Fix)1;
    public Fix TurnSpeedRadians { get; init; } = (Fix)4 * FixMath.PI;
    /// <summary>
    /// Equals 8 degrees expressed in radians, about 0.14.
    /// </summary>
    public Fix FireAngleToleranceRadians { get; init; } =
        (Fix)8 * FixMath.PI / (Fix)180;
    public Fix AssistRadius { get; init; } = (Fix)4;
    public Fix MovementNoiseRadius { get; init; }
    public Fix ShotNoiseRadius { get; init; }
    public ShapeDefinition Body { get; init; } = default;
}
