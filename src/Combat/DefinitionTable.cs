namespace Protocol1401.Combat;

// DefinitionTable: the tunable sim numbers and the per-kind profile tables.
public sealed record DefinitionTable
{
    public Fix ArmorConstant { get; init; } = (Fix)100;
    public Fix[] DamageMultipliers { get; init; } = [];

    /// <summary>
    /// All four tables start empty, never null, so a default table has zero entries to index.
    /// </summary>
    public ActorDefinition[] Actors { get; init; } = [];
    public MovementProfile[] Movement { get; init; } = [];
    public SensorProfile[] Sensors { get; init; } = [];
    public AttackProfile[] Attacks { get; init; } = [];
}
