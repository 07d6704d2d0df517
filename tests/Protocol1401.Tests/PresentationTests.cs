using System.Reflection;
using System.Text.Json;
using Godot;
using Protocol1401.Combat;
using Protocol1401.Editor;
using Protocol1401.Presentation;
using Xunit;
using GDArray = Godot.Collections.Array;
using GDDictionary = Godot.Collections.Dictionary;

namespace Protocol1401.Tests;

/// <summary>
/// Jobs 15-22 and 25 as the host calls them. The battle frames of jobs 15-17 come from Data/battle.json,
/// read and converted by CombatBridgeTests' own helpers; the scene side is a recording object here.
/// </summary>
public class PresentationTests
{
    /// <summary>The script of Data/battle.json through CombatBridgeTests' reader and converter.</summary>
    sealed class Scenario
    {
        readonly CombatBridgeTests _script = new();
        static object? Invoke(object? target, string name, params object?[] args) =>
            typeof(CombatBridgeTests).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static)!.Invoke(target, args);
        static JsonElement Arg(string call, string? name = null) => ((JsonElement[])Invoke(null, "Args", call, name)!)[0];
        public GDDictionary Init(long epoch) { Invoke(_script, "Keep", epoch); return (GDDictionary)Invoke(_script, "Kept", "init")!; }
        public string Battle => (string)Invoke(null, "Text", Arg("bridge.ConfigureBattle"))!;
        public GDDictionary Orders => (GDDictionary)Invoke(_script, "Packet", Arg("bridge.Step", "orders"))!;
        public GDDictionary Tick(long tick) => (GDDictionary)Invoke(_script, "TickPacket", tick)!;
    }

    /// <summary>
    /// Runs the script's battle on a new bridge: tick 0, then its orders and ticks until Finished (at most 300).
    /// Each frame packet goes to the callback with its tick.
    /// </summary>
    static void Battle(Action<GDDictionary, long> frame)
    {
        var scenario = new Scenario();
        var bridge = new CombatBridge();
        var packet = bridge.Initialize(scenario.Init(bridge.NewEpoch()));
        frame(packet, 0);
        bridge.ConfigureBattle(scenario.Battle);
        packet = bridge.Step(scenario.Orders);
        for (long tick = 1; ; tick++)
        {
            Assert.True(packet["ok"].AsBool(), packet.ToString());
            frame(packet, tick);
            if (tick == 300 || Kinds(packet).Contains(EventKind.Finished)) break;
            Assert.True(bridge.SubmitStep(scenario.Tick(tick + 1))["ok"].AsBool());
            packet = bridge.PollStep(true);
        }
        bridge.Dispose();
    }

    static List<EventKind> Kinds(GDDictionary packet)
    {
        var events = packet["tables"].AsGodotDictionary()["events"].AsGodotDictionary()["i"].AsInt64Array();
        return Enumerable.Range(0, events.Length / 10).Select(row => (EventKind)events[row * 10 + 2]).ToList();
    }

    /// <summary>The host's metadata rows: two allies with roles, two drones.</summary>
    static GDDictionary Metadata() => new()
    {
        [1L] = new GDDictionary { ["id"] = 1L, ["role"] = "rifleman" },
        [2L] = new GDDictionary { ["id"] = 2L, ["role"] = "medic" },
        [3L] = new GDDictionary { ["id"] = 3L, ["enemy_id"] = "drone" },
        [4L] = new GDDictionary { ["id"] = 4L, ["enemy_id"] = "drone" },
    };

    /// <summary>Ability metadata of rifle, blaster and overcharge (the ally's authored skill).</summary>
    static GDArray Abilities() => new()
    {
        new GDDictionary { ["kind"] = "ranged", ["vfx"] = new GDDictionary { ["color"] = "#ff0000" } },
        new GDDictionary { ["kind"] = "ranged" },
        new GDDictionary { ["kind"] = "ranged", ["presentation"] = "overcharge", ["display_radius"] = 2.5, ["visual"] = new GDDictionary { ["kind"] = "pulse", ["duration"] = 0.75 } },
    };

    /// <summary>The scene side of jobs 17 and 19: answers the presentation_* calls and records them.</summary>
    public sealed partial class RecordingHost : Node3D
    {
        public readonly List<string> Calls = new();
        public GDDictionary Context = new();
        public GDDictionary presentation_context() => Context;
        public void presentation_metric(long actor, string field, long value) => Calls.Add($"metric {actor} {field} {value}");
        public GDDictionary presentation_effect(string kind, Vector2 p, Vector2 end, double duration, Color color, double radius, GDDictionary source) { Calls.Add($"effect {kind} {duration} {color} {radius}"); return new(); }
        public GDDictionary presentation_spatial(string kind, GDDictionary source, Vector3 from, Vector3 to, double duration, Color color, double radius) { Calls.Add($"spatial {kind}"); return new(); }
        public void presentation_bind_spawn(long seq, long definition, long id, bool enemy) => Calls.Add($"bind_spawn {id} {definition} {enemy}");
        public void presentation_command_event(long seq, GDDictionary frameEvent) => Calls.Add($"command_event {seq} {frameEvent["kind"]}");
        public void presentation_command_result(GDDictionary frameEvent) => Calls.Add($"command_result {frameEvent["command_seq"]} {frameEvent["result"]}");
        public void presentation_interaction_result(GDDictionary frameEvent) => Calls.Add("interaction_result");
        public void presentation_melee_contact(GDDictionary frameEvent) => Calls.Add("melee_contact");
        public void presentation_projectile_contact(GDDictionary frameEvent, GDDictionary previous) => Calls.Add("projectile_contact");
        public double presentation_smoke_radius(long seq, double size) => size;
        public void presentation_corpse(GDDictionary dead, Vector3 p, double time) => Calls.Add($"corpse {dead["core_id"]}");
        public void presentation_finish(string outcome) => Calls.Add($"finish {outcome}");
        public void presentation_signal(long revision) => Calls.Add($"signal {revision}");
        public GDDictionary presentation_attack_vfx(GDDictionary actor, long profile) => new();
        public void presentation_authored(string name, long profile, GDDictionary source, Vector3 point, GDDictionary subject) => Calls.Add($"authored {name} {profile} {source["core_id"]}");
        /// <summary>RigContacts asks each actor for the terrain height under a foot.</summary>
        public readonly List<Vector2> Queries = new();
        public double Height;
        public double presentation_terrain_height(Vector2 xz) { Queries.Add(xz); return Height; }
    }

    [Fact]
    public void Job15_SandboxFiresTheSelectedAbilityAtTheActorUnderTheCursor()
    {
        var sandbox = new EffectSandboxBridge();
        Assert.Equal("Open the sandbox first", sandbox.Advance(new Vector2(-4, -1), true, false)["error"].AsString());
        var init = new Scenario().Init(1);
        // The first drone stands 4 m east of the player (actor 1 at -8, -1), within the rifle's 6 m.
        var actors = init["tables"].AsGodotDictionary()["actor_init"].AsGodotDictionary();
        var raws = actors["r"].AsInt64Array();
        raws[18] = -4 * 65536;
        actors["r"] = raws;
        Assert.Equal("Select an ability", sandbox.OpenPrepared(init, 3, 1, true)["error"].AsString());
        static Dictionary<long, double> Hp(GDDictionary view) => view["actors"].AsGodotArray().Select(a => a.AsGodotDictionary()).ToDictionary(a => a["id"].AsInt64(), a => a["hp"].AsInt64() / 65536.0);
        var open = sandbox.OpenPrepared(init, 0, 1, true);
        Assert.Equal(new[] { 120.0, 120, 60, 60 }, Hp(open).Values);
        Assert.Equal(4, open["events"].AsGodotArray().Count(e => e.AsGodotDictionary()["kind"].AsString() == "Spawned"));
        static GDDictionary Command(GDDictionary view) => view["events"].AsGodotArray().Select(e => e.AsGodotDictionary()).First(e => e["kind"].AsString() == "CommandResult");
        // Fired at the drone: the player's rifle (ordered at the drone under the cursor) and the second ally's
        // behaviour both hit it (20 each); the dummy drone answers with its blaster (4).
        var aimed = sandbox.Advance(new Vector2(-4.5f, -1.5f), true, false);
        Assert.Equal(new[] { 116.0, 120, 20, 60 }, Hp(aimed).Values);
        Assert.Equal(1 / 30d, aimed["time"].AsDouble());
        Assert.Equal((3L, "Ok"), (Command(aimed)["target"].AsInt64(), Command(aimed)["result"].AsString()));
        Assert.Equal(2, aimed["events"].AsGodotArray().Count(e => e.AsGodotDictionary() is var row && row["kind"].AsString() == "Hit" && row["target"].AsInt64() == 3 && row["amount"].AsInt64() == 20 * 65536));
        // Two metres from the drone the order goes to the cursor point without a target.
        sandbox.OpenPrepared(init, 0, 1, false);
        Assert.Equal(0L, Command(sandbox.Advance(new Vector2(-4, 1), true, false))["target"].AsInt64());
        sandbox.Close();
        Assert.Equal("Open the sandbox first", sandbox.Advance(new Vector2(-4, -1), true, false)["error"].AsString());
    }

    [Fact]
    public void Job16_DecodeProjectsFramesIntoPresentationRows()
    {
        var projection = new CombatPresentation();
        var metadata = Metadata();
        var programs = new GDDictionary();
        var abilities = Abilities();
        GDDictionary? first = null, moving = null, locked = null, corpse = null;
        GDArray? died = null;
        Battle((frame, tick) =>
        {
            var previous = projection.CapturePrevious(frame);
            if (previous.ContainsKey(3L)) corpse = previous[3L].AsGodotDictionary().Duplicate();
            var rows = projection.Decode(frame, metadata, programs, abilities);
            var allies = rows["allies"].AsGodotArray();
            if (tick == 0) first = allies[0].AsGodotDictionary().Duplicate();
            if (tick == 1) moving = allies[0].AsGodotDictionary()["command"].AsGodotDictionary().Duplicate();
            foreach (var row in rows["enemies"].AsGodotArray().Select(r => r.AsGodotDictionary()))
                if (locked is null && row["core_id"].AsInt64() == 3 && row["locked_target"].AsString().Length > 0) locked = row.Duplicate();
            if (rows["events"].AsGodotArray().Any(e => e.AsGodotDictionary()["kind"].AsString() == "Died")) died ??= rows["events"].AsGodotArray().Duplicate();
        });
        // Tick 0: the first ally's row carries its metadata and the core's sample.
        Assert.Equal(1, first!["core_id"].AsInt64());
        Assert.Equal("rifleman", first["role"].AsString());
        Assert.Equal("ally:1", first["entity_key"].AsString());
        Assert.Equal(new Vector2(-8, -1), first["p"].AsVector2());
        Assert.Equal(120L * 65536, first["hp"].AsInt64());
        Assert.Equal("auto", first["command"].AsGodotDictionary()["kind"].AsString());
        Assert.Equal(1.55, first["hit_height"].AsDouble());
        // Tick 1: the player's Move order to (-5, -1).
        Assert.Equal("move", moving!["kind"].AsString());
        Assert.Equal(new Vector2(-5, -1), moving["target"].AsVector2());
        // The drone locks on to an ally by its entity key.
        Assert.StartsWith("ally:", locked!["locked_target"].AsString());
        Assert.Equal("enemy:3", locked["entity_key"].AsString());
        // The drone's death: its previous row is captured, and the event row names it.
        Assert.Equal("drone", corpse!["enemy_id"].AsString());
        Assert.Contains(died!, e => e.AsGodotDictionary()["kind"].AsString() == "Died" && e.AsGodotDictionary()["target_id"].AsInt64() is 3 or 4);
        // Rebinding needs a row for every slotted ally.
        metadata.Remove(2L);
        Assert.Throws<KeyNotFoundException>(() => projection.RebindPreparedAllies(metadata));
    }

    [Fact]
    public void Job17_ConsumeDispatchesBattleEventsToTheHost()
    {
        var projection = new CombatPresentation();
        var consumer = new CombatEventConsumer();
        var host = new RecordingHost();
        Assert.Equal(string.Join(", ", consumer.RequiredHostMethods()), consumer.ValidateHost(new Node3D()));
        Assert.Equal("", consumer.ValidateHost(host));
        var metadata = Metadata();
        var programs = new GDDictionary { [1L] = new GDDictionary { ["skill_profile"] = 2L } };
        var abilities = Abilities();
        var schema = new GDDictionary();
        foreach (var flag in typeof(CombatAbi).GetFields().Where(f => f.IsLiteral && f.Name.EndsWith("Flag"))) schema[flag.Name] = (long)flag.GetRawConstantValue()!;
        host.Context = new GDDictionary { ["metadata"] = metadata, ["schema"] = schema, ["death_effect_count"] = 0, ["abilities"] = abilities, ["action_names"] = new GDArray() };
        var styles = new GDDictionary();
        foreach (var name in new[] { "smoke", "heal_link", "death", "device_death", "hit" }) styles[name] = new GDDictionary { ["duration"] = 0.5, ["color_token"] = name == "hit" ? "warning" : "accent", ["size"] = 1.0 };
        consumer.InstallStyles(styles, new GDDictionary { ["accent"] = "#00ff00", ["warning"] = "#ffff00" });
        Battle((frame, tick) =>
        {
            if (tick == 0) consumer.BindSpawns(host, frame);
            var previous = projection.CapturePrevious(frame);
            projection.Decode(frame, metadata, programs, abilities);
            consumer.Consume(host, frame, previous, new GDDictionary(), projection);
        });
        var calls = host.Calls;
        Assert.Equal(new[] { "bind_spawn 1 0 False", "bind_spawn 2 0 False", "bind_spawn 3 1 True", "bind_spawn 4 1 True" }, calls.Take(4));
        // The player's orders of tick 1 come back as command events and results.
        Assert.Contains("command_event 1 CommandResult", calls);
        Assert.Contains("command_result 2 Ok", calls);
        // Rifle hits: the hit style, the rifle's red pulse, and the damage counted for both sides.
        Assert.Contains("effect hit 0.5 (1, 1, 0, 1) 1", calls);
        Assert.Contains("effect pulse 0.45 (1, 0, 0, 1) 1", calls);
        Assert.Contains($"metric 1 dealt {20 * 65536}", calls);
        Assert.Contains($"metric 0 damage {20 * 65536}", calls);
        // Drone shots on allies (which have a role) count as damage taken.
        Assert.Contains($"metric 0 damage_taken {4 * 65536}", calls);
        // The first ally's skill: a counted cast, its pulse signature and the authored cast and impact.
        Assert.Contains("metric 1 casts 1", calls);
        Assert.Contains("effect pulse 0.75 (1, 1, 1, 1) 2.5", calls);
        Assert.Contains("authored cast 2 1", calls);
        Assert.Contains("authored impact 2 1", calls);
        // Two kills, each with a death effect, then the clear.
        Assert.Equal(2, calls.Count(c => c == "metric 0 kills 1"));
        Assert.Equal(2, calls.Count(c => c.StartsWith("effect death")));
        Assert.Equal("finish clear", calls[^1]);
        // Another object than the validated host is refused.
        var error = Assert.Throws<InvalidOperationException>(() => consumer.Consume(new RecordingHost(), new GDDictionary(), new(), new(), projection));
        Assert.Equal("COMBAT_HOST_CONTRACT_NOT_VALIDATED", error.Message);
    }
}
