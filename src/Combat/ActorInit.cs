namespace Protocol1401.Combat;

// ActorInit: authored initial values for one entity slot.
public sealed record ActorInit
{
    public long EntityId { get; init; }
    public int DefinitionId { get; init; }
    public Team Team { get; init; }
    public int RosterOrdinal { get; init; }
    public long OwnerId { get; init; }

    public V3d Position { get; init; }
    public bool GroundRelativePosition { get; init; }
    private Fix _facing;
    private uint _facingPhase;
    // Facing is held both as radians and as a phase reduced by FixMath.Phase;
    // setting either one keeps the other in step.
    public Fix Facing { get => _facing; init { _facing = value; _facingPhase = FixMath.Phase(value); } }
    /// <summary>
    /// Values below zero or above uint.MaxValue throw OverflowException instead of wrapping. Facing
    /// is rebuilt from the phase, so when both are set in one initializer, the later one wins.
    /// </summary>
    public long FacingPhase { get => _facingPhase; init { _facingPhase = checked((uint)value); _facing = FixMath.Radians(_facingPhase); } }
    public V3d SurfaceUp { get; init; } = V3d.Up;

    public Fix Hp { get; init; } = (Fix)100;
    public Fix MaxHp { get; init; } = (Fix)100;
    public Fix Shield { get; init; }

    public long AttackReadyTick { get; init; }
    public long SkillReadyTick { get; init; }
    public int MoveProfileId { get; init; }
    public int SensorProfileId { get; init; }
    public int AttackProfileId { get; init; }
    public ActorFlags Flags { get; init; }
        = ActorFlags.Enabled | ActorFlags.Targetable | ActorFlags.BlocksMovement;
}
