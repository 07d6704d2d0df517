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
        public GDDictionary Init(long epoch) { _script.Keep(epoch); return _script.Kept("init"); }
        public string Battle => CombatBridgeTests.Text(CombatBridgeTests.Args("bridge.ConfigureBattle")[0]);
        public GDDictionary Orders => _script.Packet(CombatBridgeTests.Args("bridge.Step", "orders")[0]);
        public GDDictionary Tick(long tick) => _script.TickPacket(tick);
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
    public void Job15_SandboxStepsThePacketsOwnEpoch()
    {
        var sandbox = new EffectSandboxBridge();
        sandbox.OpenPrepared(new Scenario().Init(2), 0, 1, false);
        Assert.False(sandbox.Advance(new Vector2(0, 0), false, false).ContainsKey("error"));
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

    /// <summary>A leg of two 0.5 m bones: hip at (0, 1, 0), knee and ankle straight below; poses at rest.</summary>
    static Skeleton3D Leg()
    {
        var rig = new Skeleton3D();
        foreach (var (name, parent, y) in new[] { ("hip", -1, 1f), ("knee", 0, -0.5f), ("ankle", 1, -0.5f) })
        {
            int bone = rig.AddBone(name);
            rig.SetBoneParent(bone, parent);
            rig.SetBoneRest(bone, new Transform3D(Basis.Identity, new Vector3(0, y, 0)));
        }
        rig.ResetBonePoses();
        return rig;
    }

    static void Near(Vector3 expected, Vector3 actual, float tolerance = 1e-4f) => Assert.True(expected.DistanceTo(actual) < tolerance, $"{expected} != {actual}");

    [Fact]
    public void Job18_BlendGraphMixesAuthoredClipsIntoBonesAndMorphs()
    {
        var rig = Leg();
        var shapes = new ArrayMesh();
        shapes.AddBlendShape("smile");
        var face = new MeshInstance3D { Mesh = shapes };
        var sampler = new AuthoredPoseSampler();
        // idle holds the rest pose; walk lifts the hip 0.2 m and opens the smile over its second.
        static GDArray Pose(float y) => new() { 0, y, 0, 0, 0, 0, 1 };
        sampler.Install(rig, new GDDictionary
        {
            ["clips"] = new GDDictionary
            {
                ["idle"] = new GDDictionary { ["duration"] = 1.0, ["samples"] = new GDArray { new GDDictionary { ["hip"] = Pose(0) }, new GDDictionary { ["hip"] = Pose(0) } } },
                ["walk"] = new GDDictionary
                {
                    ["duration"] = 1.0, ["samples"] = new GDArray { new GDDictionary { ["hip"] = Pose(0) }, new GDDictionary { ["hip"] = Pose(0.2f) } },
                    ["morphs"] = new GDDictionary { ["smile"] = new GDDictionary { ["face"] = new GDArray { 0.0, 1.0 } } },
                },
            },
        }, new GDDictionary { ["smile"] = new GDDictionary { ["face"] = new GDDictionary { ["mesh"] = face, ["index"] = 0, ["rest"] = 0.0 } } });
        static GDDictionary Clip(AuthoredPoseSampler sampler, string name, double threshold) => new()
        {
            ["kind"] = "clip", ["value"] = threshold,
            ["item"] = new GDDictionary { ["duration"] = 1.0, ["native"] = false, ["sampler"] = sampler, ["clip"] = name },
        };
        var evaluator = new BlendPoseEvaluator();
        evaluator.Install(rig, new GDDictionary
        {
            ["kind"] = "blend1d", ["parameter"] = "speed", ["mask"] = new byte[] { 1, 1, 1 },
            ["children"] = new GDArray { Clip(sampler, "idle", 0), Clip(sampler, "walk", 2) },
        }, new GDArray { new GDDictionary { ["mesh"] = face, ["index"] = 0, ["rest"] = 0.0 } }, "body");
        // Speed 1 lies halfway between the thresholds 0 and 2: half of walk at its midpoint (0.1 m, smile 0.5).
        evaluator.Sample(0.5, true, 1, 0, 0, 0, -1);
        Near(new Vector3(0, 1.05f, 0), rig.GetBonePosePosition(0));
        Near(new Vector3(0, 0.55f, 0), rig.GetBoneGlobalPose(1).Origin);
        Assert.Equal(0.25f, face.GetBlendShapeValue(0), 4);
        // At speed 2 walk alone plays; time 1.5 wraps to 0.5.
        evaluator.Sample(1.5, true, 2, 0, 0, 0, -1);
        Near(new Vector3(0, 1.1f, 0), rig.GetBonePosePosition(0));
        Assert.Equal(0.5f, face.GetBlendShapeValue(0), 4);
        // A clip name the document does not hold samples nothing.
        sampler.Sample("run", 0.5, 1, new GDArray());
        Near(new Vector3(0, 1.1f, 0), rig.GetBonePosePosition(0));
    }

    [Fact]
    public void Job18_NativeClipSamplerSeeksThePlayersClip()
    {
        var model = new Node3D();
        var rig = Leg();
        rig.Name = "Skeleton";
        model.AddChild(rig);
        var player = new AnimationPlayer();
        model.AddChild(player);
        var walk = new Animation { Length = 1 };
        int track = walk.AddTrack(Animation.TrackType.Position3D);
        walk.TrackSetPath(track, new NodePath("Skeleton:hip"));
        walk.PositionTrackInsertKey(track, 0, new Vector3(0, 1, 0));
        walk.PositionTrackInsertKey(track, 1, new Vector3(0, 2, 0));
        var library = new AnimationLibrary();
        library.AddAnimation("walk", walk);
        player.AddAnimationLibrary("", library);
        var sampler = new NativeClipSampler();
        sampler.Install(rig, player);
        Assert.Equal(AnimationMixer.AnimationCallbackModeProcess.Manual, player.CallbackModeProcess);
        Assert.True(sampler.Sample("walk", 1.25, true));
        Near(new Vector3(0, 1.25f, 0), rig.GetBonePosePosition(0));
        // Half of the clip at phase 0.5 (hip at 1.5) over the current pose (1.25).
        Assert.Equal(0.5, sampler.Blend("walk", 0.5, 0.5));
        Near(new Vector3(0, 1.375f, 0), rig.GetBonePosePosition(0));
        // A clip the player lacks: false, and the rig is back at rest.
        Assert.False(sampler.Sample("run", 0.5, false));
        Near(new Vector3(0, 1, 0), rig.GetBonePosePosition(0));
        // A blend graph leaf on the same clip reads its keys directly; once the clip is edited it falls back to
        // the player.
        var evaluator = new BlendPoseEvaluator();
        evaluator.Install(rig, new GDDictionary { ["kind"] = "clip", ["item"] = new GDDictionary { ["duration"] = 1.0, ["native"] = true, ["player"] = player, ["qualified_clip"] = "walk" } }, new GDArray(), "body");
        evaluator.Sample(0.25, false, 0, 0, 0, 0, -1);
        Near(new Vector3(0, 1.25f, 0), rig.GetBonePosePosition(0));
        walk.PositionTrackInsertKey(track, 1, new Vector3(0, 3, 0));
        evaluator.Sample(0.25, false, 0, 0, 0, 0, -1);
        Near(new Vector3(0, 1.5f, 0), rig.GetBonePosePosition(0));
    }

    [Fact]
    public void Job18_PoseCadenceThinsSmallRigsOnScreen()
    {
        var tree = new SceneTree();
        var camera = new Camera3D();
        // An actor of 2 m at 10 m spans about 84 px (every 3rd frame); at 4 m about 211 px (every frame).
        var far = new PoseCadence();
        var near = new PoseCadence();
        Assert.True(far.ShouldUpdate(camera, new Vector3(0, -1, -10), 2, false, false));
        tree.Root.AddChild(camera);
        int farUpdates = 0, nearUpdates = 0;
        for (int frame = 0; frame < 7; frame++)
        {
            if (far.ShouldUpdate(camera, new Vector3(0, -1, -10), 2, false, false) && frame > 0) farUpdates++;
            if (near.ShouldUpdate(camera, new Vector3(0, -1, -4), 2, false, false) && frame > 0) nearUpdates++;
            tree._Process(1 / 60.0);
        }
        Assert.Equal((2, 6), (farUpdates, nearUpdates));
        // Behind the camera only an immediate update is taken.
        Assert.False(far.ShouldUpdate(camera, new Vector3(0, -1, 10), 2, false, false));
        Assert.True(far.ShouldUpdate(camera, new Vector3(0, -1, 10), 2, true, false));
    }

    [Fact]
    public void Job19_TwoBoneIkReachesTheTargetAndGroundLiftsTheFoot()
    {
        var contacts = new RigContacts();
        var rig = Leg();
        var solved = contacts.Solve(rig, new GDArray { 0, 1, 2 }, new Vector3(0.3f, 0.2f, 0.2f), new Vector3(0, 1, 1), Basis.Identity, 1);
        var wrist = solved["wrist"].AsVector3();
        var elbow = solved["elbow"].AsVector3();
        Near(new Vector3(0.3f, 0.2f, 0.2f), wrist, 1e-3f);
        Assert.Equal(0.5f, elbow.DistanceTo(new Vector3(0, 1, 0)), 3);
        Assert.Equal(0.5f, elbow.DistanceTo(wrist), 3);
        Assert.True(elbow.Z > 0.2f, elbow.ToString());
        Assert.False(solved["clamped"].AsBool());
        // Two metres below the hip is out of reach: the leg stretches straight toward it.
        var stretched = new RigContacts().Solve(Leg(), new GDArray { 0, 1, 2 }, new Vector3(0, -1, 0), new Vector3(0, 1, 1), Basis.Identity, 1);
        Assert.True(stretched["clamped"].AsBool());
        Near(new Vector3(0, 0, 0), stretched["wrist"].AsVector3(), 1e-3f);
        // A chain whose bones are not parent and child is refused.
        Assert.Empty(contacts.Solve(Leg(), new GDArray { 0, 2, 1 }, Vector3.Zero, Vector3.Back, Basis.Identity, 1));

        // Ground: the host reports terrain 0.3 m above the actor, so the foot is lifted onto it.
        var actor = new RecordingHost { Height = 0.3 };
        var leg = Leg();
        Assert.Equal("GROUND_CONTACTS_NOT_INSTALLED", Assert.Throws<InvalidOperationException>(() => contacts.Ground(actor, leg, true)).Message);
        var observations = contacts.InstallGround(leg, new GDArray { new GDDictionary { ["id"] = "left", ["chain"] = new GDArray { 0, 1, 2 }, ["pole"] = new Vector3(0, 0, 1), ["observation"] = new GDDictionary() } });
        contacts.Ground(actor, leg, true);
        Assert.Equal(new[] { Vector2.Zero }, actor.Queries);
        var foot = observations["left"].AsGodotDictionary();
        Near(new Vector3(0, 0.3f, 0), foot["target"].AsVector3());
        Near(new Vector3(0, 0.3f, 0), foot["actual"].AsVector3(), 1e-3f);
        Near(new Vector3(0, 0.3f, 0), leg.GetBoneGlobalPose(2).Origin, 1e-3f);
        contacts.Ground(actor, leg, false);
        Assert.Empty(observations);
    }

    [Fact]
    public void Job20_RigidMeshesAreBatchedPerAppearanceAndCell()
    {
        var tree = new SceneTree();
        var batch = new RigidMeshBatch();
        tree.Root.AddChild(batch);
        var model = new Node3D();
        tree.Root.AddChild(model);
        var box = new BoxMesh { Material = new ShaderMaterial { Shader = new Shader { Code = "uniform vec4 tint;" } } };
        MeshInstance3D Part(float x, float z) { var part = new MeshInstance3D { Mesh = box, Position = new Vector3(x, 0, z) }; model.AddChild(part); return part; }
        var near = Part(1, 1); Part(2, 3);
        var far = Part(30, 0);
        Part(1, 2).Transparency = 0.5f;
        model.AddChild(new MeshInstance3D { Mesh = box, Skin = new Skin() });
        batch.Register(model);
        batch.Register(model);
        batch.Sync();
        static List<(int Visible, Vector3[] Origins)> Buckets(Node batch) => batch.GetChildren().Cast<MultiMeshInstance3D>()
            .Select(node => (node.Multimesh!.VisibleInstanceCount, Enumerable.Range(0, node.Multimesh.VisibleInstanceCount).Select(i => node.Multimesh.GetInstanceTransform(i).Origin).ToArray())).ToList();
        // Cell (0, 0) draws the two near parts, cell (2, 0) the far one; the transparent and skinned parts stay out.
        var buckets = Buckets(batch);
        Assert.Equal(2, buckets.Count);
        Assert.Equal(new[] { new Vector3(1, 0, 1), new Vector3(2, 0, 3) }, buckets[0].Origins);
        Assert.Equal(new[] { new Vector3(30, 0, 0) }, buckets[1].Origins);
        // Moved into the first cell, the far part joins that batch.
        far.Position = new Vector3(5, 0, 5);
        batch.Sync();
        buckets = Buckets(batch);
        Assert.Equal((3, 0), (buckets[0].Visible, buckets[1].Visible));
        Assert.Equal(new Vector3(5, 0, 5), buckets[0].Origins[2]);
        // A new surface material moves a part into a batch of its own.
        near.SetSurfaceOverrideMaterial(0, new ShaderMaterial { Shader = new Shader { Code = "uniform vec4 glow;" } });
        batch.Sync();
        Assert.Equal(3, Buckets(batch).Count);
        batch.Clear();
        Assert.Equal(0, batch.GetChildCount());
    }

    [Fact]
    public void Job21_DropsAreDrawnBobbingAndFlyingToThePicker()
    {
        var drops = new DropBatch();
        var material = new ShaderMaterial();
        drops.Install(new BoxMesh(), new BoxMesh(), material, material);
        drops.SetItems(new GDArray
        {
            new GDDictionary { ["p"] = new Vector2(1, 2), ["height"] = 0.5, ["drop_event_id"] = "drone:1:item:scrap" },
            new GDDictionary { ["p"] = Vector2.Zero, ["drop_event_id"] = "drone:2:blueprint:rifle", ["blueprint_recipe_id"] = "rifle", ["fly_to"] = new Vector3(4, 0, 0), ["flight_age"] = 0.15 },
        });
        drops.Advance(0);
        // Children: supply box, supply ring, drawing box, drawing ring.
        var meshes = drops.GetChildren().Cast<MultiMeshInstance3D>().Select(node => node.Multimesh!).ToArray();
        Assert.Equal(new[] { 1, 1, 1, 1 }, meshes.Select(m => m.VisibleInstanceCount));
        // The supply box bobs 0.36 m over its drop point at time 0.
        Near(new Vector3(1, 0.86f, 2), meshes[0].GetInstanceTransform(0).Origin);
        // Halfway through its 0.3 s flight the drawing has covered a quarter of the way to 0.8 m above the
        // picker, at 60 % scale; its ring sits 0.04 m above that point.
        var ring = meshes[3].GetInstanceTransform(0);
        Near(new Vector3(1, 0.24f, 0), ring.Origin);
        Near(new Vector3(0.6f, 0.6f, 0.6f), ring.Basis.Scale);
        // A row without its position is refused.
        Assert.Throws<KeyNotFoundException>(() => drops.SetItems(new GDArray { new GDDictionary { ["drop_event_id"] = "x" } }));
    }

    [Theory]
    [InlineData(true, true, 3f)]
    [InlineData(false, true, 2f)]
    [InlineData(false, false, 1f)]
    public void Job22_CameraTargetsFocusThenSelectionThenCentroid(bool hasFocus, bool hasSelection, float x)
    {
        Assert.Equal(new Vector3(x, 0, 0), new CameraTracking().Target(new Vector3(1, 0, 0), new Vector3(2, 0, 0), hasSelection, new Vector3(3, 0, 0), hasFocus));
    }

    [Fact]
    public void Job25_CountersAndCrashLog()
    {
        var counters = new RuntimeCounters();
        var read = counters.Read();
        Assert.Equal(new[] { "allocated_bytes", "gc0", "gc1", "gc2" }, read.Keys.Select(k => k.AsString()));
        _ = new byte[100_000];
        Assert.True(counters.Read()["allocated_bytes"].AsInt64() >= read["allocated_bytes"].AsInt64() + 100_000);
        var clock = counters.ReadClock();
        Assert.True(clock["godot_usec_before"].AsInt64() <= clock["godot_usec_after"].AsInt64());
        Assert.True(clock["frequency"].AsInt64() > 0 && counters.ReadClock()["timestamp"].AsInt64() >= clock["timestamp"].AsInt64());
        long scenes = counters.ReadPreparation()["scene_build"].AsInt64();
        counters.IncrementPreparation("scene_build");
        var preparation = counters.ReadPreparation();
        Assert.Equal(scenes + 1, preparation["scene_build"].AsInt64());
        Assert.Equal(-1, preparation["shader_compiles"].AsInt64());
        Assert.Throws<ArgumentException>(() => counters.IncrementPreparation("scene"));
        Assert.Contains(counters.ReadManagedReferences(false), line => line.StartsWith($"{counters.GetInstanceId()}:RuntimeCounters:1:"));

        // The crash log: each domain failure is written to user://logs/managed-crash.log at once; the failures
        // of one frame are signalled once, at the next frame.
        var tree = new SceneTree();
        var diagnostics = new CrashDiagnostics();
        tree.Root.AddChild(diagnostics);
        var listener = new RecordingHost();
        diagnostics.Connect(CrashDiagnostics.SignalName.DomainError, new Callable(listener, "presentation_finish"));
        string boundary = "presentation-test-" + Guid.NewGuid();
        CrashDiagnostics.DomainFailure(boundary, new InvalidOperationException("broken row"));
        CrashDiagnostics.DomainFailure(boundary, new InvalidOperationException("broken column"));
        var log = File.ReadAllText(ProjectSettings.GlobalizePath("user://logs/managed-crash.log"));
        Assert.Contains($"P1401_MANAGED_EXCEPTION {boundary}\nSystem.InvalidOperationException: broken row", log);
        Assert.Contains($"P1401_MANAGED_EXCEPTION {boundary}\nSystem.InvalidOperationException: broken column", log);
        Assert.Empty(listener.Calls);
        tree._Process(0.016);
        Assert.Single(listener.Calls);
        Assert.StartsWith("finish ", listener.Calls[0]);
    }
}
