/*
 * Immutable setup data for a combat world: a packet grouping policy, versions, seed, digests,
 * limits, definitions, actors, terrain and routes, plus a binding of mechanism tokens to entities.
 */
namespace Protocol1401.Combat;

public readonly record struct MechanismBinding(long Token, long EntityId, int DefinitionId);

public sealed record InitPacket
{
    public string BattlePolicyJson { get; init; } = "";
    /// <summary>
    /// Unset version fields take the current CombatAbi constants, so a default packet claims the
    /// running versions.
    /// </summary>
    public int AbiVersion { get; init; } = CombatAbi.Version;
    public int CoreVersion { get; init; } = CombatAbi.CoreVersion;
    public long WorldEpoch { get; init; }
    public ulong Seed { get; init; }
    public uint Round { get; init; }
    public byte[] ContentDigest { get; init; } = [];
    public byte[] RosterDigest { get; init; } = [];
    public WorldLimits Limits { get; init; } = new();
    public DefinitionTable Definitions { get; init; } = new();
    public ActorInit[] Actors { get; init; } = [];
    public GeometryInit Terrain { get; init; } = new();
    /// <summary>
    /// Independent of Terrain.Masks, which is a separate array.
    /// </summary>
    public TerrainMask[] Masks { get; init; } = [];
    public Bounds2d[] SearchRooms { get; init; } = [];
    public PatrolRoute[] PatrolRoutes { get; init; } = [];
    public MechanismBinding[] MechanismBindings { get; init; } = [];
}
