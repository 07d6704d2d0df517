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
    static CombatWorld World(string program, Fix casterHp)
    {
        var world = new CombatWorld();
        world.Initialize(new InitPacket
        {
            WorldEpoch = 1, Seed = 1401, Round = 1, ContentDigest = new byte[32], RosterDigest = new byte[32],
            Definitions = new DefinitionTable
            {
                DamageMultipliers = Enumerable.Repeat(Fix.One, 16).ToArray(),
                Actors = [new ActorDefinition { Id = "caster" }, new ActorDefinition { Id = "dummy", AttackProfileId = 1 }],
                Movement = [new MovementProfile()], Sensors = [new SensorProfile()],
                Attacks = [EffectProgram.ReadProfile(program), EffectProgram.ReadProfile("""{"range":1}""")],
            },
            Actors =
            [
                new ActorInit { EntityId = 1, Team = Team.Allies, Position = new V3d(-2, 0, 0), Hp = casterHp },
                new ActorInit { EntityId = 2, DefinitionId = 1, Team = Team.Enemies, Position = new V3d(2, 0, 0), AttackProfileId = 1 },
            ],
            Terrain = new GeometryInit { WorldEpoch = 1, Bounds = new Bounds2d(-16, -16, 16, 16) },
        });
        return world;
    }

    static FrameOutput Step(CombatWorld world, params Command[] commands) =>
        world.Step(new TickInput { WorldEpoch = 1, ExpectedTick = world.Tick + 1, Commands = commands });

    static Fix Hp(CombatWorld world, long id) => world.TryActor(id, out var actor) ? actor.Hp : Fix.Zero;

    [Fact]
    public void CastProgramDamagesSlowsHealsAndShootsTheTarget()
    {
        const string program = """
            {"id":"volley","use":"skill","team":"all","range":10,"cooldown":1,"rules":[{"event":"cast","actions":[
              {"op":"damage","at":"target","amount":30},
              {"op":"status","at":"target","id":"slow","move_scale":0.5,"seconds":2},
              {"op":"heal","team":"self","amount":15},
              {"op":"projectile","at":"owner","speed":30,"seconds":2,"rules":[{"event":"hit","actions":[{"op":"damage","amount":10}]}]}]}]}
            """;
        using var world = World(program, 50);
        var cast = new Command { Kind = CommandKind.Cast, Seq = 1, ApplyTick = 1, ActorId = 1, TargetId = 2, DefinitionId = 0, Payload = new CommandPayload { Issuer = CommandIssuer.Player } };
        List<CombatEvent> events = [.. Step(world, cast).Events];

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
        using var world = World(program, 50);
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
}
