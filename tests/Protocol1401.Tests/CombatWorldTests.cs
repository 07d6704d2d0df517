/*
 * Drives a CombatWorld through the same two-phase protocol its bridge uses: Initialize once with
 * an InitPacket built by Packet, then Step once per tick with a TickInput whose ExpectedTick is
 * always one past the world's current tick. Tests read results back from the returned FrameOutput
 * (events, actor snapshots, geometry results) or through TryActor. Preview wraps a single-tick
 * step that carries only a MovePreview request, so each preview also advances the world by one
 * tick. ConfigureProgress and ConfigureBattle are called after Initialize and before the steps
 * whose behaviour they change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Protocol1401.Combat;
using Xunit;

namespace Protocol1401.Tests;

/// <summary>
/// The combat world as CombatBridge drives it: an initialization packet (what ReadInit decodes),
/// then one TickInput per step. Behaviour programs and the attacks they ask for, ability binding,
/// projectile teams, movement around terrain, reinforcements and the battle camera, progress rules
/// and the command envelope.
/// </summary>
public class CombatWorldTests
{
    /// <summary>
    /// One epoch value stamps the packet, its terrain and every TickInput, so all of them agree
    /// with each other.
    /// </summary>
    const long Epoch = 1;

    /// <summary>A 32 m arena with one unit definition and default profiles.</summary>
    static InitPacket Packet(ActorInit[] actors, TerrainBody[]? bodies = null, BehaviorProgram behavior = null, AttackProfile attack = null) => new()
    {
        BattlePolicyJson = """{"alarm_active_ratio":0.5,"fog_cell_size":2,"formation":{"clump_distance":1,"radius":3},"shoot_reveal_seconds":1}""",
        WorldEpoch = Epoch, Seed = 1401, Round = 1, ContentDigest = new byte[32], RosterDigest = new byte[32],
        Definitions = new DefinitionTable
        {
            DamageMultipliers = Enumerable.Repeat(Fix.One, 16).ToArray(),
            Actors = [new ActorDefinition { Id = "unit", Behavior = behavior }],
            Movement = [new MovementProfile()], Sensors = [new SensorProfile()], Attacks = [attack ?? new AttackProfile()],
        },
        Actors = actors,
        Terrain = new GeometryInit { WorldEpoch = Epoch, Bounds = new((Fix)(-16), (Fix)(-16), (Fix)16, (Fix)16), Bodies = bodies ?? [] },
    };

    /// <summary>
    /// Units stand at height zero; the ordinal defaults to 0 unless a test passes one.
    /// </summary>
    static ActorInit Unit(long id, Team team, Fix x, Fix z, int ordinal = 0) =>
        new() { EntityId = id, Team = team, RosterOrdinal = ordinal, Position = new(x, Fix.Zero, z) };

    /// <summary>A wall from (0, -3) to (0, 3), 0.25 m thick either side and 2 m high.</summary>
    static TerrainBody Wall(long id) => new()
    {
        Id = id, Hp = (Fix)100,
        Shape = new ShapeDefinition { Kind = ShapeKind.Wall, Center = new((Fix)0, (Fix)(-3)), End = new((Fix)0, (Fix)3), Radius = Fix.Ratio(1, 4), Height = (Fix)2 },
    };

    static FrameOutput Step(CombatWorld world, params Command[] commands) =>
        world.Step(new TickInput { WorldEpoch = Epoch, ExpectedTick = world.Tick + 1, Commands = commands });

    /// <summary>
    /// A straight preview from x = -4 to x = 4 along z = 0 runs through the middle of Wall, which
    /// spans z = -3..3 at x = 0.
    /// </summary>
    static GeometryRequest ThroughWall(long requestId, long actorId) => new()
    {
        RequestId = requestId, Kind = GeometryKind.MovePreview, ActorId = actorId,
        Points = [new((Fix)(-4), Fix.Zero, Fix.Zero), new((Fix)4, Fix.Zero, Fix.Zero)],
    };

    static ResultCode Preview(CombatWorld world, long actorId)
    {
        // Uses a fresh TickInput rather than Step because this one carries a geometry request
        // instead of commands.
        var frame = world.Step(new TickInput { WorldEpoch = Epoch, ExpectedTick = world.Tick + 1, GeometryRequests = [ThroughWall(99, actorId)] });
        // Request id 99 only needs to match the id set in ThroughWall; Single fails if the frame
        // answers it zero or several times.
        return frame.GeometryResults.Single(r => r.RequestId == 99).ResultCode;
    }

    [Theory]
    [InlineData(10, 1)]
    [InlineData(0, 2)]
    public void BehaviorProgramPlaysTheActionItsStatusTestSelects(int shield, int expectedAction)
    {
        // Selector: a shielded actor plays action 1, any other plays action 2.
        var program = BehaviorProgram.Compile("""
            {"tree":{"op":"Selector","children":[
              {"op":"Condition","test":"Status","status":"Shielded","children":[{"op":"Action","action":"PlayAction","action_name":"brace","action_index":1}]},
              {"op":"Action","action":"PlayAction","action_name":"wave","action_index":2}]}}
            """);
        using var world = new CombatWorld();
        world.Initialize(Packet([Unit(1, Team.Enemies, (Fix)5, (Fix)5) with { Shield = (Fix)shield }], behavior: program));
        // Events from three consecutive ticks are gathered so the assertion does not hang on which
        // tick the tree first acts.
        var played = Enumerable.Range(0, 3).SelectMany(_ => Step(world).Events.ToArray())
            .Where(e => e.Kind == EventKind.ActionPlayed).ToArray();
        Assert.NotEmpty(played);
        // Every ActionPlayed event must come from actor 1 and carry the expected action index; the
        // shield value alone decides which branch the Selector takes.
        Assert.All(played, e => Assert.Equal((1L, expectedAction), (e.SourceId, e.DefinitionId)));
    }

    [Fact]
    public void BehaviorAbilityActionFiresTheBasicAttackAtTheSensedTarget()
    {
        // The enemy's program only asks for its basic ability; the attack pass then fires it.
        var program = BehaviorProgram.Compile("""{"tree":{"op":"Action","action":"Ability","slot":"basic"}}""");
        var rifle = EffectProgram.ReadProfile("""{"id":"rifle","use":"basic","range":6,"cooldown":0.5,"rules":[{"event":"attack","actions":[{"op":"damage","at":"target","amount":20}]}]}""");
        using var world = new CombatWorld();
        // The ally stands 3 m away, inside the rifle's 6 m range, so no movement is needed before
        // the first shot.
        world.Initialize(Packet([Unit(1, Team.Enemies, Fix.Zero, Fix.Zero), Unit(2, Team.Allies, (Fix)3, Fix.Zero)], behavior: program, attack: rifle));
        var events = new List<CombatEvent>();
        // Thirty ticks span 1 s, enough for exactly two shots with a 0.5 s cooldown.
        for (int i = 0; i < 30; i++) events.AddRange(Step(world).Events.ToArray());
        // Cooldown 0.5 s: hits on ticks 1 and 16, 20 each.
        Assert.Equal([(Fix)20, (Fix)20], events.Where(e => e.Kind == EventKind.Hit && e.SourceId == 1 && e.TargetId == 2).Select(e => e.Amount));
        // Two 20-point hits bring the ally to 60, which means it started from 100.
        Assert.True(world.TryActor(2, out var ally) && ally.Hp == (Fix)60, $"ally hp {ally?.Hp}");
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void AbilityBindingNeedsTheVariablesItsRulesSet(bool declared)
    {
        // The ability sets "charge"; only a behaviour program can declare it for the actor.
        var attack = EffectProgram.ReadProfile("""{"id":"charger","range":5,"use":"basic","rules":[{"event":"attack","actions":[{"op":"set_variable","id":"charge","amount":1}]}]}""");
        // The declared variant lists charge with a 0..5 range; the other has the same Guard tree
        // and no variables.
        var program = BehaviorProgram.Compile(declared
            ? """{"variables":{"charge":{"default":0,"min":0,"max":5}},"tree":{"op":"Action","action":"Guard"}}"""
            : """{"tree":{"op":"Action","action":"Guard"}}""");
        using var world = new CombatWorld();
        var packet = Packet([Unit(1, Team.Enemies, Fix.Zero, Fix.Zero)], behavior: program, attack: attack);
        // A successful Initialize returns the single actor with id 1; the undeclared case must
        // fail inside Initialize itself, with the exact message checked.
        if (declared) Assert.Equal(1L, world.Initialize(packet).Actors.Single().Id);
        else Assert.Equal("Undeclared actor variable: charge", Assert.Throws<CombatInputException>(() => world.Initialize(packet)).Message);
    }

    [Fact]
    public void EnemyProjectileStopsAtASummonInItsPath()
    {
        // An enemy shoots at an ally (x = 4) through a summon standing between them (x = 1).
        var attack = EffectProgram.ReadProfile("""
            {"id":"bolt","use":"skill","team":"all","range":10,"cooldown":1,"rules":[{"event":"cast","actions":[
              {"op":"projectile","at":"owner","speed":30,"seconds":2,"rules":[{"event":"hit","actions":[{"op":"damage","amount":10}]}]}]}]}
            """);
        using var world = new CombatWorld();
        // The summon at x = 1 lies on the straight line from the enemy at x = -2 to the ally at x
        // = 4.
        world.Initialize(Packet([Unit(1, Team.Enemies, (Fix)(-2), Fix.Zero), Unit(2, Team.Summons, Fix.One, Fix.Zero), Unit(3, Team.Allies, (Fix)4, Fix.Zero)], attack: attack));
        var events = Step(world, new Command { Seq = 1, ApplyTick = 1, Kind = CommandKind.Cast, ActorId = 1, TargetId = 3, DefinitionId = 0, Payload = new() { Issuer = CommandIssuer.Player } }).Events.ToList();
        for (int i = 0; i < 10; i++) events.AddRange(Step(world).Events.ToArray());
        // Only the contact hit carries profile id 0, so the first such hit shows which body the
        // projectile struck before reaching its target.
        Assert.Equal(2L, events.First(e => e.Kind == EventKind.Hit && e.DefinitionId == 0).TargetId);
    }

    [Fact]
    public void MoveOrderWalksAroundAWallItCannotCross()
    {
        using var world = new CombatWorld();
        // The wall with id 10 is the only terrain, standing between the unit at x = -4 and the
        // goal at x = 4.
        world.Initialize(Packet([Unit(1, Team.Allies, (Fix)(-4), Fix.Zero)], [Wall(10)]));
        // The straight line is blocked, so only a path around the wall's ends reaches the goal.
        Assert.Equal(ResultCode.Blocked, Preview(world, 1));
        var goal = new V3d((Fix)4, Fix.Zero, Fix.Zero);
        // ApplyTick equals the tick this Step runs, so the move order applies at once and its
        // CommandResult shows up in this frame.
        var frame = Step(world, new Command { Seq = 1, ApplyTick = world.Tick + 1, Kind = CommandKind.Move, ActorId = 1, Payload = new() { Goal = goal, Range = Fix.Ratio(1, 4), Issuer = CommandIssuer.Player } });
        Assert.Equal(ResultCode.Ok, frame.Events.Single(e => e.Kind == EventKind.CommandResult).ResultCode);
        var path = new List<V3d>();
        // Records one position per tick until the unit is within 1 m of the goal, for at most 600
        // ticks; the empty-path check lets the first step run before path[^1] is read.
        for (int tick = 0; tick < 600 && (path.Count == 0 || (path[^1] - goal).Length > Fix.One); tick++)
            path.Add(Step(world).Actors.Single(a => a.Id == 1).Position);
        // A step crosses x = 0 when the sign of X differs between two consecutive positions; such
        // a step must land with |Z| above 3, past the wall's ends.
        Assert.True((path[^1] - goal).Length <= Fix.One, $"stopped at {path[^1]}");
        // Every step that crosses x = 0 does so beyond the wall's ends.
        for (int i = 1; i < path.Count; i++)
            if (path[i - 1].X < Fix.Zero != path[i].X < Fix.Zero)
                Assert.True(Fix.Abs(path[i].Z) > (Fix)3, $"crossed the wall at {path[i]}");
    }

    [Fact]
    public void ProgressRuleOnSpawnSignalOpensTheGate()
    {
        using var world = new CombatWorld();
        world.Initialize(Packet([Unit(1, Team.Allies, (Fix)(-4), Fix.Zero)], [Wall(10)]));
        // The gate entity is bound to terrain id 10, the wall itself; the rule fires at most once,
        // when a signal event carries reinforcements_arrived, and calls map.open on the gate.
        world.ConfigureProgress("""
            [{"id":"m","entities":[{"id":"gate","terrain_id":10,"definition":{},"binding":{}}],
              "progress_rules":{"rules":[{"id":"open","event":"signal","once":true,
                "when":{"op":"context","key":"signal","value":"reinforcements_arrived"},
                "actions":[{"op":"call","module":"map.open","args":{"entity":"gate"}}]}]}}]
            """);
        // Before the signal the wall still blocks the straight preview, which gives a baseline for
        // the later Ok.
        Assert.Equal(ResultCode.Blocked, Preview(world, 1));
        // A spawn raises the world's Spawned event, which every instance sees as this signal.
        var spawn = new Command { Seq = 1, ApplyTick = world.Tick + 1, Kind = CommandKind.Spawn, Payload = new() { Spawn = Unit(0, Team.Enemies, (Fix)10, (Fix)10) } };
        // The spawned unit is placed at (10, 10), well away from the preview line, so only the
        // opened gate can change the later result.
        var frame = Step(world, spawn);
        var progress = frame.Events.Where(e => e.Kind == EventKind.Progress).ToArray();
        // The operation index sits in the bits above bit 40 of Flags and indexes
        // ProgressRules.Operations.
        string Op(CombatEvent e) => ProgressRules.Operations[(int)(e.Flags >> 40)];
        // DefinitionId and TargetId on progress events index ProgressStrings, which is how the
        // rule id and entity name are recovered.
        Assert.Contains(progress, e => Op(e) == "rule" && world.ProgressStrings[e.DefinitionId] == "open");
        Assert.Contains(progress, e => Op(e) == "open" && world.ProgressStrings[e.TargetId] == "gate");
        // Once the gate is opened, the same straight path that was blocked now previews as Ok.
        Assert.Equal(ResultCode.Ok, Preview(world, 1));
    }

    [Theory]
    [InlineData(14, 2)] // outside every battle camera view: the reinforcement arrives
    [InlineData(3, 1)] // inside the view around the ally: nobody spawns in sight
    public void ReinforcementsEnterOnlyOutsideTheBattleCamera(int entryX, int actors)
    {
        using var world = new CombatWorld();
        world.Initialize(Packet([Unit(1, Team.Allies, Fix.Zero, Fix.Zero)]));
        // ENTRY is replaced with entryX, so the two cases differ only in the entry point's x; the
        // periodic pressure spawns waves of one from the first entry and pool variant.
        world.ConfigureBattle("""
            {"rules":{"pickup_distance":1.8,"pickup_height":1.5,"formation_clump_clearance":0.2,"formation_slot_clearance":0.15,"height_detection_scale":1.15,
               "height_detection_threshold":1.5,"movement_reveal_speed":1.5,"movement_reveal_seconds":0.8,"alarm_memory_seconds":8,"alarm_cooldown_seconds":4},
             "world":{"objective_kind":"destroy","alarm_groups":[{"id":"north"}],
               "reinforcement_entries":[{"p":[ENTRY,0],"group_id":"north"}],"reinforcement_pool":["grunt"],
               "reinforcement_pressure":{"enabled":true,"periodic":{"wave_size":1,"active_limit":5,"interval_seconds":1,"total_limit":5,"live_limit":5,"variant_selection":"first","view_max_aspect":1}}},
             "center":[0,0],"limit":60,"actors":[],"templates":[{"enemy":"grunt","init":{"Hp":50,"MaxHp":50,"Flags":35}}]}
            """.Replace("ENTRY", entryX.ToString()));
        // The count skips actors with id 0 and comes from the first frame, so it is the ally plus
        // any reinforcement that spawned on that tick.
        Assert.Equal(actors, Step(world).Actors.Count(a => a.Id != 0));
    }

    [Fact]
    public void ProgressBindingNamingAnUnknownAbilityIsRejected()
    {
        using var world = new CombatWorld();
        world.Initialize(Packet([Unit(1, Team.Allies, Fix.Zero, Fix.Zero)]));
        // The entity's binding refers to ability_id nope, which no loaded profile defines, and the
        // check happens while the progress JSON is configured.
        var error = Assert.Throws<CombatInputException>(() => world.ConfigureProgress("""
            [{"id":"m","entities":[{"id":"mine","p":[2,2],"definition":{},"binding":{"trigger":{"ability_id":"nope"}}}],"progress_rules":{"rules":[]}}]
            """));
        Assert.Equal("Unknown progress ability: nope", error.Message);
    }

    [Theory]
    [InlineData(CommandKind.Finish, CommandIssuer.Player, 0L)] // a kind after ApplyEffect
    [InlineData(CommandKind.Move, CommandIssuer.Ai, 1L)] // an ambient-AI soft move
    public void CommandEnvelopeAcceptsWhatTheWorldExecutes(CommandKind kind, CommandIssuer issuer, long flags)
    {
        using var world = new CombatWorld();
        world.Initialize(Packet([Unit(1, Team.Allies, Fix.Zero, Fix.Zero)]));
        // One payload fills both Goal and Finish, so the same command shape serves the Finish and
        // the Move case.
        var frame = Step(world, new Command { Seq = 1, ApplyTick = world.Tick + 1, Kind = kind, ActorId = 1, Flags = flags, Payload = new() { Goal = new((Fix)2, Fix.Zero, (Fix)2), Finish = FinishKind.Defeat, Issuer = issuer } });
        Assert.Equal(ResultCode.Ok, frame.Events.Single(e => e.Kind == EventKind.CommandResult).ResultCode);
        // For a Finish command the Finished event reports the requested FinishKind in its Flags.
        if (kind == CommandKind.Finish) Assert.Equal((long)FinishKind.Defeat, frame.Events.Single(e => e.Kind == EventKind.Finished).Flags);
    }
}
