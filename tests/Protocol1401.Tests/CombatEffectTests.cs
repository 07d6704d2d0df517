using Protocol1401.Combat;
using Xunit;

namespace Protocol1401.Tests;

/// <summary>
/// Effect programs run by CombatWorld.ExecuteEffect and scheduled by TickEffects, in a world built
/// from an InitPacket as CombatBridge.Initialize builds it: a caster (id 1, ally) at x = -2 and a
/// dummy (id 2, enemy) at x = 2 on open ground, the caster holding the program under test.
/// </summary>
public class CombatEffectTests
{
    /// <summary>The caster holds programs[0]; the other programs are profiles it can chain to.</summary>
    static CombatWorld World(Fix casterHp, params string[] programs)
    {
        var world = new CombatWorld();
        world.Initialize(new InitPacket
        {
            WorldEpoch = 1, Seed = 1401, Round = 1, ContentDigest = new byte[32], RosterDigest = new byte[32],
            Definitions = new DefinitionTable
            {
                DamageMultipliers = Enumerable.Repeat(Fix.One, 16).ToArray(),
                Actors = [new ActorDefinition { Id = "caster" }, new ActorDefinition { Id = "dummy", AttackProfileId = programs.Length }],
                Movement = [new MovementProfile()], Sensors = [new SensorProfile()],
                Attacks = [.. programs.Select(p => EffectProgram.ReadProfile(p)), EffectProgram.ReadProfile("""{"range":1}""")],
            },
            Actors =
            [
                new ActorInit { EntityId = 1, Team = Team.Allies, Position = new V3d(-2, 0, 0), Hp = casterHp },
                new ActorInit { EntityId = 2, DefinitionId = 1, Team = Team.Enemies, Position = new V3d(2, 0, 0), AttackProfileId = programs.Length },
            ],
            Terrain = new GeometryInit { WorldEpoch = 1, Bounds = new Bounds2d(-16, -16, 16, 16) },
        });
        return world;
    }

    static FrameOutput Step(CombatWorld world, params Command[] commands) =>
        world.Step(new TickInput { WorldEpoch = 1, ExpectedTick = world.Tick + 1, Commands = commands });

    static readonly Command Cast = new() { Kind = CommandKind.Cast, Seq = 1, ApplyTick = 1, ActorId = 1, TargetId = 2, DefinitionId = 0, Payload = new CommandPayload { Issuer = CommandIssuer.Player } };

    /// <summary>A skill of any team, so the cast needs no sight of the dummy.</summary>
    static string Skill(string id, string rules) => $$"""{"id":"{{id}}","use":"skill","team":"all","range":10,"cooldown":1,"rules":{{rules}}}""";

    static Fix Hp(CombatWorld world, long id) => world.TryActor(id, out var actor) ? actor.Hp : Fix.Zero;

    [Fact]
    public void CastProgramDamagesSlowsHealsAndShootsTheTarget()
    {
        using var world = World(50, Skill("volley", """
            [{"event":"cast","actions":[
              {"op":"damage","at":"target","amount":30},
              {"op":"status","at":"target","id":"slow","move_scale":0.5,"seconds":2},
              {"op":"heal","team":"self","amount":15},
              {"op":"projectile","at":"owner","speed":30,"seconds":2,"rules":[{"event":"hit","actions":[{"op":"damage","amount":10}]}]}]}]
            """));
        List<CombatEvent> events = [.. Step(world, Cast).Events];

        Assert.Equal(ResultCode.Ok, events.Single(e => e.Kind == EventKind.CommandResult).ResultCode);
        Assert.Equal((Fix)70, Hp(world, 2));
        Assert.Equal((Fix)65, Hp(world, 1));
        var slow = Assert.Single(world.EffectStatuses());
        Assert.Equal((2L, "slow", (Fix)2), (slow.Actor, slow.Id, slow.Seconds));
        Assert.Equal(new Fix(32768), world.CombatMoveScale(world._actors.Single(a => a.Id == 2)));
        Assert.Contains(events, e => e.Kind == EventKind.Shot && e.SourceId == 1);

        // The projectile flies 1 m a tick and lands within a few ticks: one contact (carrying the
        // profile), whose hit rule deals 10 more. Damage events carry no profile.
        FrameOutput frame = default;
        for (int i = 0; i < 10; i++) events.AddRange((frame = Step(world)).Events);
        Assert.Single(events, e => e.Kind == EventKind.Hit && e.DefinitionId == 0 && e.TargetId == 2);
        Assert.Equal([(Fix)30, (Fix)10], events.Where(e => e.Kind == EventKind.Hit && e.DefinitionId == -1 && e.TargetId == 2).Select(e => e.Amount));
        Assert.Equal((Fix)60, Hp(world, 2));
        Assert.Empty(frame.Projectiles);

        // The status ends after 2 s (60 ticks after it was made on tick 1).
        while (world.Tick < 60) Step(world);
        Assert.Single(world.EffectStatuses());
        Step(world);
        Assert.Empty(world.EffectStatuses());
        Assert.Equal(Fix.One, world.CombatMoveScale(world._actors.Single(a => a.Id == 2)));
    }

    [Fact]
    public void PeriodicProgramFiresAfterItsFirstDelayAndThenEveryInterval()
    {
        // Effects start on the first tick: first period 0.5 s (15 ticks) later, then every 1 s.
        const string program = """
            {"id":"pulse","use":"periodic","team":"self","interval":1,"first_delay":0.5,"rules":[{"event":"period","actions":[{"op":"heal","team":"self","amount":5}]}]}
            """;
        using var world = World(50, program);
        var healed = new List<long>();
        while (world.Tick < 100)
        {
            Fix before = Hp(world, 1);
            Step(world);
            if (Hp(world, 1) != before) healed.Add(world.Tick);
        }
        Assert.Equal([16L, 46L, 76L], healed);
        Assert.Equal((Fix)65, Hp(world, 1));
    }

    /// <summary>
    /// The caster (hp 50) casts on tick 1; each case heals it by 5 at the ticks its timers, chains
    /// and queued owner events reach.
    /// </summary>
    [Theory]
    // A Delay runs its actions after Seconds.
    [InlineData("""[{"event":"cast","actions":[{"op":"delay","seconds":0.5,"actions":[{"op":"heal","team":"self","amount":5}]}]}]""", new long[] { 16 })]
    // A Repeat runs at once, then Count - 1 more times Interval apart; "repeat" reads the run index.
    [InlineData("""[{"event":"cast","actions":[{"op":"repeat","count":3,"interval":0.5,"actions":[{"op":"heal","team":"self","amount":5,"when":{"op":"repeat","compare":"ne","value":1}}]}]}]""", new long[] { 1, 31 })]
    // Count runs the action that many times.
    [InlineData("""[{"event":"cast","actions":[{"op":"heal","team":"self","amount":5,"count":2}]}]""", new long[] { 1, 1 })]
    // An Ability link fires the referenced program after Seconds, one chain level deeper, until
    // the chain reaches ChainLimit.
    [InlineData("""[{"event":"cast","actions":[{"op":"heal","team":"self","amount":5},{"op":"ability","id":"next","ability":"chain","seconds":0.5,"chain_limit":2}]}]""", new long[] { 1, 16, 31 })]
    // An owner event raised while actions run (the kill) is queued for the next tick.
    [InlineData("""[{"event":"cast","actions":[{"op":"damage","at":"target","amount":100}]},{"event":"kill","actions":[{"op":"heal","team":"self","amount":5}]}]""", new long[] { 2 })]
    // Removing a status raises StatusRemoved on its bearer (queued), as its expiry does (at once).
    [InlineData("""[{"event":"cast","actions":[{"op":"status","team":"self","id":"mark","seconds":5},{"op":"remove_status","team":"self","id":"mark"}]},{"event":"status_removed","actions":[{"op":"heal","team":"self","amount":5}]}]""", new long[] { 2 })]
    [InlineData("""[{"event":"cast","actions":[{"op":"status","team":"self","id":"mark","seconds":0.5}]},{"event":"status_removed","actions":[{"op":"heal","team":"self","amount":5}]}]""", new long[] { 16 })]
    public void TimersChainsAndQueuedEventsRunOnTheirTicks(string rules, long[] heals)
    {
        using var world = World(50, Skill("chain", rules));
        var healed = new List<long>();
        Fix before = Hp(world, 1);
        for (var commands = new[] { Cast }; world.Tick < 70; commands = [])
        {
            Step(world, commands);
            for (Fix hp = Hp(world, 1); before < hp; before += 5) healed.Add(world.Tick);
        }
        Assert.Equal(heals, healed);
        Assert.Empty(world.EffectStatuses());
    }

    [Fact]
    public void AreaHitsWhoEntersOnceAndEveryIntervalUntilItEnds()
    {
        using var world = World(100, Skill("mine", """
            [{"event":"cast","actions":[{"op":"area","at":"target","radius":1,"seconds":2,"interval":0.5,"rules":[
              {"event":"enter","actions":[{"op":"damage","amount":7}]},
              {"event":"interval","actions":[{"op":"damage","shape":"circle","radius":1,"amount":5}]}]}]}]
            """));
        var events = new List<CombatEvent>();
        for (var commands = new[] { Cast }; world.Tick < 70; commands = []) events.AddRange(Step(world, commands).Events);
        var damage = events.Where(e => e.Kind == EventKind.Hit && e.TargetId == 2).Select(e => (e.Tick, e.Amount));
        Assert.Equal([(1L, (Fix)7), (16L, (Fix)5), (31L, (Fix)5), (46L, (Fix)5), (61L, (Fix)5)], damage);
        Assert.Equal(61, events.Single(e => e.Kind == EventKind.EffectEnded).Tick);
    }

    /// <summary>One action per op, cast on tick 1; what it changed after the given ticks.</summary>
    [Theory]
    [InlineData("""{"op":"shield","team":"self","amount":20,"seconds":1}""", "caster shield", 1, 20)]
    // 2 m away from the caster over 0.5 s.
    [InlineData("""{"op":"push","at":"owner","shape":"circle","radius":6,"amount":2,"seconds":0.5}""", "dummy x", 30, 4)]
    // The caster itself dashes 2 m along the aim at 10 m/s.
    [InlineData("""{"op":"dash","speed":10,"length":2,"seconds":1}""", "caster x", 15, 0)]
    // A beam of 0.5 s hitting every 0.1 s (3 ticks): ticks 1, 4, ..., 16.
    [InlineData("""{"op":"beam","at":"owner","seconds":0.5,"interval":0.1,"rules":[{"event":"hit","actions":[{"op":"damage","amount":1}]}]}""", "dummy hits", 30, 6)]
    [InlineData("""{"op":"summon","definition_id":1,"amount":10,"seconds":1}""", "summons", 1, 1)]
    [InlineData("""{"op":"play_action","action_index":3,"seconds":1}""", "action", 1, 3)]
    [InlineData("""{"op":"signal","signal":"door"}""", "signals", 1, 1)]
    [InlineData("""{"op":"alarm"}""", "alarms", 1, 1)]
    // A permanent status applied again with refresh stacking stays permanent.
    [InlineData("""{"op":"status","team":"self","id":"mark","seconds":0,"stack":"refresh"},{"op":"status","team":"self","id":"mark","seconds":0,"stack":"refresh"}""", "statuses", 30, 1)]
    public void EachOpActsOnTheWorld(string action, string measure, int ticks, double expected)
    {
        using var world = World(50, Skill("op", "[{\"event\":\"cast\",\"actions\":[" + action + "]}]"));
        var events = new List<CombatEvent>();
        for (var commands = new[] { Cast }; world.Tick < ticks; commands = []) events.AddRange(Step(world, commands).Events);
        world.TryActor(1, out var caster);
        world.TryActor(2, out var dummy);
        Fix value = measure switch
        {
            "caster shield" => caster.Shield,
            "dummy x" => dummy.Position.X,
            "caster x" => caster.Position.X,
            "dummy hits" => events.Count(e => e.Kind == EventKind.Hit && e.TargetId == 2 && e.DefinitionId == -1),
            "summons" => world._actors.Count(a => a.OwnerId == 1 && a.Alive && a.Hp == 10),
            "action" => events.Single(e => e.Kind == EventKind.ActionPlayed && e.SourceId == 1).DefinitionId,
            "statuses" => world.EffectStatuses().Length,
            "signals" => events.Count(e => e.Kind == EventKind.ProgressSignal && e.Revision == ProgramSymbols.SignalIndex("door")),
            _ => events.Count(e => e.Kind == EventKind.CameraAlarm && e.SourceId == 1),
        };
        Assert.Equal(expected, (double)value, 1);
    }
}
