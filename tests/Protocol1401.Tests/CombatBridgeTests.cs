/*
 * Drives CombatBridge the way the host script Data/battle.json does, taking every call's arguments
 * from that script. Load flattens the script's steps, nested do lists included, and Args picks a
 * call's arguments from them. Convert turns JSON into Godot variants: tagged objects become packed
 * arrays or vectors, and "$name.key" strings resolve against the per-instance _kept store. For
 * that reason Keep (or TickPacket, for "i") must fill _kept before any packet that refers to it is
 * converted. Start and Battle run the common path: new epoch, Initialize, configuration, tick 1
 * through Step, then later ticks through SubmitStep and PollStep. Events and Actors decode the
 * flat integer and raw tables of each frame.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Godot;
using Protocol1401.Combat;
using Protocol1401.Preparation;
using Xunit;
using GDArray = Godot.Collections.Array;
using GDDictionary = Godot.Collections.Dictionary;

namespace Protocol1401.Tests;

/// <summary>
/// Jobs 9-14 and 24 through CombatBridge as the host calls it. The packets come from Data/battle.json,
/// a host script; each test takes the arguments of the calls it makes from there and converts them as
/// the host does (object to Dictionary, array to Array, integer to Int, tagged packed arrays).
/// </summary>
public class CombatBridgeTests
{
    /// <summary>
    /// Loaded once for the whole class; every test reads the same parsed steps.
    /// </summary>
    static readonly List<JsonElement> Steps = Load();
    /// <summary>
    /// Holds "epoch", "keep" (the packets from keep.Add) and "i" (the current tick number) for
    /// $-references; xUnit creates a new instance for each test, so each test starts with an empty
    /// store.
    /// </summary>
    readonly Dictionary<string, Variant> _kept = new();

    static List<JsonElement> Load()
    {
        // The script may contain comments, which the parser skips.
        using var document = JsonDocument.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Data", "battle.json")),
            new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip });
        var steps = new List<JsonElement>();
        // Each step is cloned because the document is disposed when Load returns. A step's do list
        // is added right after the step, so Args finds steps in script order, nested ones
        // included.
        void Add(JsonElement list) { foreach (var step in list.EnumerateArray()) { steps.Add(step.Clone()); if (step.TryGetProperty("do", out var inner)) Add(inner); } }
        Add(document.RootElement);
        return steps;
    }

    /// <summary>The arguments of the first call of that name (and kept name, when given).</summary>
    internal static JsonElement[] Args(string call, string? name = null) => Steps.First(step =>
        step.TryGetProperty("call", out var c) && c.GetString() == call &&
        (name is null || step.TryGetProperty("as", out var a) && a.GetString() == name)).GetProperty("args").EnumerateArray().ToArray();

    /// <summary>A string parameter takes a JSON string as it is and any other value as its JSON text.</summary>
    internal static string Text(JsonElement value) => value.ValueKind == JsonValueKind.String ? value.GetString()! : value.GetRawText();

    /// <summary>
    /// Maps one JSON value to the Variant the host would pass: objects become Dictionary, arrays
    /// become Array, integers become long and other numbers become double.
    /// </summary>
    Variant Convert(JsonElement value)
    {
        switch (value.ValueKind)
        {
            case JsonValueKind.Object:
                // Only the first property is checked for a tag: the loop breaks after one pass.
                // {"$v2":[1,2]} becomes Vector2(1,2), while an object whose tag is not its first
                // key stays a Dictionary.
                foreach (var property in value.EnumerateObject())
                {
                    var v = property.Value;
                    switch (property.Name)
                    {
                        case "$i64": return v.EnumerateArray().Select(x => x.GetInt64()).ToArray();
                        case "$bytes": return System.Convert.FromBase64String(v.GetString()!);
                        case "$strings": return v.EnumerateArray().Select(x => x.GetString()!).ToArray();
                        case "$v2": return new Vector2(v[0].GetSingle(), v[1].GetSingle());
                        case "$v3": return new Vector3(v[0].GetSingle(), v[1].GetSingle(), v[2].GetSingle());
                    }
                    break;
                }
                var dictionary = new GDDictionary();
                // Untagged objects convert every field recursively, so $-references inside them
                // resolve too.
                foreach (var field in value.EnumerateObject()) dictionary[field.Name] = Convert(field.Value);
                return dictionary;
            case JsonValueKind.Array:
                var array = new GDArray();
                foreach (var item in value.EnumerateArray()) array.Add(Convert(item));
                return array;
            // 2 becomes a long and 2.5 a double, matching the host's integer-to-Int rule.
            case JsonValueKind.Number: return value.TryGetInt64(out var integer) ? (Variant)integer : value.GetDouble();
            case JsonValueKind.String:
                var text = value.GetString()!;
                if (!text.StartsWith('$')) return text;
                // "$name.key.key": a kept result, or a path into a kept Dictionary.
                var path = text[1..].Split('.');
                // The first segment must already be in _kept, or the lookup throws; "$keep.init"
                // reads _kept["keep"]["init"].
                var found = _kept[path[0]];
                foreach (var key in path.Skip(1)) found = found.AsGodotDictionary()[key];
                return found;
            case JsonValueKind.True: return true;
            case JsonValueKind.False: return false;
            // Null converts to the default (nil) Variant.
            default: return default;
        }
    }

    internal GDDictionary Packet(JsonElement value) => Convert(value).AsGodotDictionary();

    /// <summary>Keeps the epoch and the packets the script keeps with keep.Add.</summary>
    internal void Keep(long epoch)
    {
        // The epoch is stored before any keep.Add argument is converted, so an argument that
        // refers to "$epoch" gets the current bridge's epoch.
        _kept["epoch"] = epoch;
        var keep = new GDDictionary();
        // Every keep.Add step is converted in script order; a later name replaces an earlier one.
        foreach (var step in Steps.Where(step => step.TryGetProperty("call", out var c) && c.GetString() == "keep.Add"))
        {
            var args = step.GetProperty("args");
            keep[args[0].GetString()!] = Convert(args[1]);
        }
        _kept["keep"] = keep;
    }

    internal GDDictionary Kept(string name) => _kept["keep"].AsGodotDictionary()[name].AsGodotDictionary();

    /// <summary>The packet of the script's tick loop for tick t.</summary>
    internal GDDictionary TickPacket(long t)
    {
        // Setting "i" first lets a "$i" reference in the loop's packet resolve to t.
        _kept["i"] = t;
        // The tick packet is the first argument of the first step inside the script's first
        // repeat.
        return Packet(Steps.First(step => step.TryGetProperty("repeat", out _)).GetProperty("do")[0].GetProperty("args")[0]);
    }

    /// <summary>
    /// "i" holds the integer columns and "r" the raw fixed-point columns, each flattened row by
    /// row.
    /// </summary>
    static long[] Integers(GDDictionary frame, string table) => frame["tables"].AsGodotDictionary()[table].AsGodotDictionary()["i"].AsInt64Array();
    static long[] Raws(GDDictionary frame, string table) => frame["tables"].AsGodotDictionary()[table].AsGodotDictionary()["r"].AsInt64Array();

    /// <summary>Events as (kind, source, target, flags, definition) of one frame; 10 integers per event.</summary>
    static IEnumerable<(EventKind Kind, long Source, long Target, long Flags, long Definition)> Events(GDDictionary frame)
    {
        var events = Integers(frame, "events");
        // Columns 2, 3, 4, 7 and 6 hold kind, source, target, flags and definition; the tuple puts
        // flags before definition.
        for (int row = 0; row < events.Length; row += 10) yield return ((EventKind)events[row + 2], events[row + 3], events[row + 4], events[row + 7], events[row + 6]);
    }

    /// <summary>Actor id to (x, z, hp) in metres; 13 integers and 21 raw values per slot, id 0 is empty.</summary>
    static Dictionary<long, (double X, double Z, double Hp)> Actors(GDDictionary frame)
    {
        var integers = Integers(frame, "actors");
        var raws = Raws(frame, "actors");
        var actors = new Dictionary<long, (double, double, double)>();
        // A slot is used when its integer column 0 (the id) is non-zero; raw columns 0, 2 and 9
        // are x, z and hp. Dividing by 65536 turns raw 196608 into 3.0.
        for (int slot = 0; slot * 13 < integers.Length; slot++)
            if (integers[slot * 13] != 0) actors[integers[slot * 13]] = (raws[slot * 21] / 65536.0, raws[slot * 21 + 2] / 65536.0, raws[slot * 21 + 9] / 65536.0);
        return actors;
    }

    CombatBridge Start()
    {
        var bridge = new CombatBridge();
        // The new epoch is kept before Kept("init") is read, so the init packet carries this
        // bridge's epoch.
        Keep(bridge.NewEpoch());
        var frame = bridge.Initialize(Kept("init"));
        Assert.True(frame["ok"].AsBool(), frame.ToString());
        return bridge;
    }

    /// <summary>
    /// The battle of the script: its configuration and drops, the orders of tick 1, then ticks up to 300
    /// until the battle has finished. Returns every frame's actors and events, tick 1 first.
    /// </summary>
    List<(Dictionary<long, (double X, double Z, double Hp)> Actors, List<(EventKind Kind, long Source, long Target, long Flags, long Definition)> Events)> Battle(CombatBridge bridge)
    {
        // Battle and drop configuration are set before the first step.
        bridge.ConfigureBattle(Text(Args("bridge.ConfigureBattle")[0]));
        bridge.ConfigureDrops(Text(Args("bridge.ConfigureDrops")[0]));
        var frames = new List<(Dictionary<long, (double, double, double)>, List<(EventKind, long, long, long, long)>)>();
        // Tick 1 runs synchronously through Step with the orders packet; later ticks go through
        // SubmitStep and a blocking PollStep.
        var frame = bridge.Step(Packet(Args("bridge.Step", "orders")[0]));
        Assert.True(frame["ok"].AsBool(), frame.ToString());
        Assert.Equal(1, frame["tick"].AsInt64());
        frames.Add((Actors(frame), Events(frame).ToList()));
        // The check looks at the newest frame, so the loop stops on the first frame that reports
        // Finished, and that frame is the last one returned.
        for (long tick = 2; tick <= 300 && !frames[^1].Item2.Any(e => e.Item1 == EventKind.Finished); tick++)
        {
            Assert.True(bridge.SubmitStep(TickPacket(tick))["ok"].AsBool());
            frame = bridge.PollStep(true);
            Assert.True(frame["ok"].AsBool(), frame.ToString());
            Assert.Equal(tick, frame["tick"].AsInt64());
            frames.Add((Actors(frame), Events(frame).ToList()));
        }
        return frames;
    }

    [Fact]
    public void Job09_SchemaAndEncodersBuildTheInitializationPacket()
    {
        var bridge = new CombatBridge();
        var wire = new CombatWireCompiler();
        long epoch = bridge.NewEpoch();
        Assert.True(epoch >= 1);
        // Epochs rise across bridges as well as starting at 1 or above.
        Assert.True(new CombatBridge().NewEpoch() > epoch);
        Keep(epoch);
        var schema = bridge.Schema();
        var init = Kept("init");
        var tables = init["tables"].AsGodotDictionary();
        // Every table of the packet holds whole rows of the columns the schema names.
        foreach (var (kind, table) in new[] { ("Shape", "shapes"), ("Terrain", "terrain"), ("HeightRegion", "regions"), ("Movement", "movement"),
                     ("Sensor", "sensors"), ("Definition", "definitions"), ("ActorInit", "actor_init") })
        {
            // Column names are space-separated, so their count gives the row width of each table.
            int integers = schema[kind + "IntegerColumns"].AsString().Split(' ', StringSplitOptions.RemoveEmptyEntries).Length;
            int raws = schema[kind + "RawColumns"].AsString().Split(' ', StringSplitOptions.RemoveEmptyEntries).Length;
            var rows = tables[table].AsGodotDictionary();
            Assert.Equal(0, rows["i"].AsInt64Array().Length % integers);
            // The integer and raw arrays of each table must hold the same number of rows.
            Assert.Equal(rows["i"].AsInt64Array().Length / integers, rows["r"].AsInt64Array().Length / raws);
        }
        // The first ally's row is Row() of its own values over the ActorInit defaults.
        var args = Args("wire.Row", "ally_row");
        var row = wire.Row(schema, args[1].GetString()!, Text(args[2]), args[3].GetString()!);
        var actors = tables["actor_init"].AsGodotDictionary();
        // The Row result matches the first ally's 13 integers and 9 raws at the start of
        // actor_init.
        Assert.Equal(actors["i"].AsInt64Array()[..13], row["i"].AsInt64Array());
        Assert.Equal(actors["r"].AsInt64Array()[..9], row["r"].AsInt64Array());
        Assert.Equal(35L, row["i"].AsInt64Array()[10]);
        // The digest is canonical: the script lists the keys out of order.
        Assert.Equal(init["geometry_digest"].AsString(), wire.Digest(Text(Args("wire.Digest")[0])));
        // DefinitionKey(1, 0) gives the second definition id of the packet.
        Assert.Equal(init["definition_ids"].AsStringArray()[1], wire.DefinitionKey(1, 0));
        // The packet decodes into the world's input.
        var input = CombatBridge.ReadInit(init);
        Assert.Equal(epoch, input.WorldEpoch);
        Assert.Equal(new[] { "00:00000000", "01:00000000" }, input.Definitions.Actors.Select(a => a.Id));
        Assert.Equal(new[] { 1 }, input.Definitions.Actors[1].Abilities);
        Assert.Equal((Fix)6, input.Definitions.Attacks[2].Range);
        Assert.Equal(new long[] { 1, 2, 3, 4 }, input.Actors.Select(a => a.EntityId));
        Assert.Equal(Team.Enemies, input.Actors[2].Team);
        Assert.Equal((Fix)4, input.Terrain.Bodies[0].Shape.Size.Z);
        Assert.Equal(32, input.Limits.MaxActors);
        Assert.Equal(32, input.ContentDigest.Length);
    }

    [Fact]
    public void Job10_PreparedGeometryAnswersUntilReleased()
    {
        var geometry = new CombatBridge();
        long epoch = geometry.NewEpoch();
        Keep(epoch);
        var handle = geometry.PrepareGeometry(Kept("init"));
        Assert.True(handle["ok"].AsBool(), handle.ToString());
        // The handle records the epoch of the bridge that prepared it.
        Assert.Equal(epoch, handle["world_epoch"].AsInt64());
        var paths = geometry.GeometryBatch(handle, Packet(Args("geometry.GeometryBatch")[1]));
        Assert.True(paths["ok"].AsBool(), paths.ToString());
        var results = paths["tables"].AsGodotDictionary()["geometry_results"].AsGodotDictionary();
        var rows = results["i"].AsInt64Array();
        // RequestId ResultCode Reachable PointsOffset PointsCount, in request order: around the wall,
        // through it, south of it.
        Assert.Equal(new long[] { 1, 2, 3 }, new[] { rows[0], rows[5], rows[10] });
        Assert.Equal(new long[] { (long)ResultCode.Ok, (long)ResultCode.Blocked, (long)ResultCode.Ok }, new[] { rows[1], rows[6], rows[11] });
        Assert.Equal(new long[] { 1, 0, 1 }, new[] { rows[2], rows[7], rows[12] });
        // The line of sight stops at the west face of the wall, x = -0.5.
        Assert.InRange(results["r"].AsInt64Array()[3], -65536, 0);
        // The last request's offset plus its count equals the whole points array, so its points
        // come last.
        Assert.Equal(rows[13] + rows[14], results["points"].AsInt64Array().Length);
        var reach = geometry.GeometryAllReachable(handle, Kept("reach"));
        Assert.True(reach["reachable"].AsBool(), reach.ToString());
        // Preparing holds one lease, and releasing frees it. After that, both queries on the old
        // handle answer StaleEpoch instead of results.
        Assert.Equal(1, geometry.GeometryLeaseCount());
        geometry.ReleaseGeometry(handle);
        Assert.Equal(0, geometry.GeometryLeaseCount());
        var released = geometry.GeometryAllReachable(handle, Kept("reach"));
        Assert.False(released["ok"].AsBool());
        Assert.Equal("StaleEpoch", released["code"].AsString());
        Assert.Equal("StaleEpoch", geometry.GeometryBatch(handle, Packet(Args("geometry.GeometryBatch")[1]))["code"].AsString());
        // A battle on the same arena takes over a prepared geometry and its lease.
        var battle = new CombatBridge();
        battle.UsePreparedGeometry(geometry, geometry.PrepareGeometry(Kept("init")));
        Assert.True(battle.Initialize(Kept("init"))["ok"].AsBool());
        Assert.True(battle.PreparedGeometryReused());
        // The preparing bridge counts no lease once the battle has taken it over.
        Assert.Equal(0, geometry.GeometryLeaseCount());
        battle.Dispose();
    }

    [Fact]
    public void Job11_BattleRunsToVictory()
    {
        var bridge = Start();
        var frames = Battle(bridge);
        // Positions of tick 1 are the reference for the movement check.
        var start = frames[0].Actors;
        // The first ally walks its 3 m east; both sides lose health; the first ally starts its skill
        // (ability 2) besides its rifle (ability 0).
        Assert.Contains(frames, f => f.Actors.TryGetValue(1, out var a) && a.X > start[1].X + 2);
        Assert.Contains(frames, f => f.Actors.TryGetValue(3, out var a) && a.Hp < 60);
        // Actors 1 and 2 are the allies, and at least one of them loses health at some point.
        Assert.Contains(frames, f => f.Actors[1].Hp < 120 || f.Actors[2].Hp < 120);
        Assert.Contains(frames, f => f.Events.Any(e => e.Kind == EventKind.Presentation && e.Source == 1 && e.Definition == 2 && (e.Flags & CombatAbi.AttackStartedFlag) != 0));
        Assert.Contains(frames, f => f.Events.Any(e => e.Kind == EventKind.Died && e.Target == 3));
        Assert.Contains(frames, f => f.Events.Any(e => e.Kind == EventKind.Died && e.Target == 4));
        var finished = frames[^1].Events.Single(e => e.Kind == EventKind.Finished);
        // The Finished event carries flags 0 in this victory.
        Assert.Equal(0, finished.Flags);
        // A tick the world has already run is refused, and the battle stays where it was.
        Assert.True(bridge.SubmitStep(TickPacket(1))["ok"].AsBool());
        var wrong = bridge.PollStep(true);
        Assert.Equal("InvalidInput", wrong["code"].AsString());
        Assert.Equal("Expected next tick", wrong["detail"].AsString());
        var ally = frames[^1].Actors[1];
        Assert.Equal(1.0, bridge.FogVisibility(new Vector2((float)ally.X, (float)ally.Z)));
        Assert.Equal(0.5, bridge.SampleGroundHeight(new Vector2(12, -12)), 3);
        Assert.Equal(0.0, bridge.SampleGroundHeight(new Vector2(0, 0)));
        bridge.Dispose();
    }

    [Theory]
    [InlineData("abi_version", "Unsupported ABI")]
    [InlineData("roster_digest", "Missing digest roster_digest")]
    [InlineData("content_digest", "Invalid initialization header")]
    [InlineData("actor_init", "Invalid table stride")]
    public void Job11_InitializeRefusesABrokenPacket(string key, string detail)
    {
        // Each case breaks one part of a valid init packet and expects Initialize to report the
        // matching detail.
        var bridge = new CombatBridge();
        Keep(bridge.NewEpoch());
        var packet = Kept("init");
        var actors = packet["tables"].AsGodotDictionary()["actor_init"].AsGodotDictionary();
        switch (key)
        {
            case "abi_version": packet[key] = 3; break;
            case "roster_digest": packet.Remove(key); break;
            // 31 bytes is one short of the 32-byte content digest that Job09 reads.
            case "content_digest": packet[key] = new byte[31]; break;
            // Dropping the last integer leaves actor_init with a partial row.
            case "actor_init": actors["i"] = actors["i"].AsInt64Array()[..^1]; break;
        }
        var result = bridge.Initialize(packet);
        Assert.Equal("InvalidInput", result["code"].AsString());
        Assert.Equal(detail, result["detail"].AsString());
        bridge.Dispose();
    }

    [Fact]
    public void Job11_WallPreviewIsAnsweredInTheNextFrame()
    {
        var wall = Args("bridge.RequestWallPlacement");
        // Keep runs before any bridge exists so that the wall packet's references can resolve.
        Keep(1);
        var early = new CombatBridge().RequestWallPlacement(wall[0].GetInt64(), Packet(wall[1]));
        Assert.Equal("Combat is not initialized", early["detail"].AsString());
        var bridge = Start();
        var queued = bridge.RequestWallPlacement(wall[0].GetInt64(), Packet(wall[1]));
        // A request made after Initialize is queued under the script's request id and answered in
        // the geometry results of the next frame.
        Assert.Equal(7, queued["request_id"].AsInt64());
        var frame = bridge.Step(TickPacket(1));
        var results = frame["tables"].AsGodotDictionary()["geometry_results"].AsGodotDictionary()["i"].AsInt64Array();
        Assert.Equal(new long[] { 7, (long)ResultCode.Ok, 1 }, results[..3]);
        bridge.Dispose();
    }

    [Fact]
    public void Job12_SignalOpensTheGateInTheNextFrame()
    {
        var early = new CombatBridge();
        var progress = Text(Args("bridge.ConfigureProgress")[0]);
        // ConfigureProgress throws instead of returning an error frame when the bridge has no
        // world.
        Assert.Equal("Combat is not initialized", Assert.Throws<CombatInputException>(() => early.ConfigureProgress(progress)).Message);
        var bridge = Start();
        // ConfigureProgress returns the string table that progress events index into.
        var strings = bridge.ConfigureProgress(progress);
        var signal = Args("bridge.EmitProgressSignal");
        bridge.EmitProgressSignal(signal[0].GetString()!, signal[1].GetInt64());
        var frame = bridge.Step(TickPacket(1));
        int open = Array.IndexOf(bridge.ProgressOperations(), "open");
        // Bits above 40 of the flags hold the index of the operation name, the low 32 bits hold
        // the index of the state string, and Target holds the entity's string index.
        var opened = Events(frame).Single(e => e.Kind == EventKind.Progress && e.Flags >> 40 == open);
        Assert.Equal("door", strings[opened.Target]);
        Assert.Equal("opened", strings[(int)(opened.Flags & 0xffffffff)]);
        // The door is the wall: terrain 1 is published again, no longer active.
        var terrain = Integers(frame, "terrain");
        Assert.Equal(new long[] { 1, 0 }, terrain[..2]);
        bridge.Dispose();
    }

    [Fact]
    public void Job13_KillDropIsDeliveredOnceAndRestored()
    {
        var bridge = Start();
        Battle(bridge);
        // Drops are handed out once; a second take is empty until RestoreCollectedDrops puts back
        // ids this battle delivered.
        var drops = bridge.TakeCollectedDrops();
        var drop = Assert.Single(drops).AsGodotDictionary();
        Assert.Equal("drone:1:item:scrap", drop["drop_event_id"].AsString());
        Assert.Equal("scrap", drop["id"].AsString());
        Assert.Equal(2.0, drop["quantity"].AsDouble());
        // The pickup notification uses the same drop event id.
        Assert.Equal("drone:1:item:scrap", Assert.Single(bridge.TakePickupNotifications()).AsGodotDictionary()["drop_event_id"].AsString());
        Assert.Empty(bridge.TakeCollectedDrops());
        bridge.RestoreCollectedDrops(drops);
        Assert.Single(bridge.TakeCollectedDrops());
        // An id this battle never delivered is ignored.
        bridge.RestoreCollectedDrops(new GDArray { new GDDictionary { ["drop_event_id"] = "drone:2:item:scrap" } });
        Assert.Empty(bridge.TakeCollectedDrops());
        bridge.Dispose();
    }

    [Fact]
    public void Job14_MeasureTimesAFreshWorldOnly()
    {
        var bench = Start();
        // The bench configuration replaces the script's battle configuration before measuring.
        bench.ConfigureBattle(Text(Args("bench.ConfigureBattle")[0]));
        // A prepared world is timed tick by tick, up to 120 ticks.
        var figures = bench.MeasurePreparedCore(120);
        // The one-second limit ends the battle as a defeat after 30 ticks.
        Assert.Equal(30, figures["samples"].AsInt32());
        Assert.True(figures["finished"].AsBool());
        Assert.False(figures["success"].AsBool());
        Assert.InRange(figures["worst_tick"].AsInt32(), 1, 30);
        Assert.True(figures["p95_ms"].AsDouble() <= figures["max_ms"].AsDouble());
        // The world has already run, so a second measure on it is refused.
        Assert.Equal("Measure a fresh isolated world", Assert.Throws<InvalidOperationException>(() => bench.MeasurePreparedCore(10)).Message);
        bench.Dispose();
    }

    [Fact]
    public void Job24_RuntimeIdentityMatchesTheLibraryFile()
    {
        var bridge = new CombatBridge();
        var path = typeof(CombatBridge).Assembly.Location;
        // The identity of the library's own file matches the loaded assembly, and its sha256 is
        // the lowercase hex hash of the file bytes.
        var identity = bridge.RuntimeIdentityForFile(path);
        Assert.True(identity["ok"].AsBool(), identity.ToString());
        Assert.Equal(identity["mvid"].AsString(), identity["supplied_mvid"].AsString());
        Assert.Equal(System.Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path))).ToLowerInvariant(), identity["sha256"].AsString());
        Assert.True(bridge.RuntimeIdentity()["ok"].AsBool());
        // Another assembly's file gives a mismatch, and the script's path gives the image-required
        // code.
        Assert.Equal("ASSEMBLY_IMAGE_MISMATCH", bridge.RuntimeIdentityForFile(typeof(Assert).Assembly.Location)["code"].AsString());
        Assert.Equal("ASSEMBLY_IMAGE_REQUIRED", bridge.RuntimeIdentityForFile(Args("bridge.RuntimeIdentityForFile")[0].GetString()!)["code"].AsString());
    }
}
