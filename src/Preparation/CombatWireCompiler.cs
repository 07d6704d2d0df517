/*
 * Exposes domain preparation logic to Godot scripts. Nearly every method parses a JSON string with
 * System.Text.Json, forwards it to a static domain helper or one of three per-instance helpers,
 * and returns JSON text, a primitive or a Godot collection. Identity counters and the random
 * stream live in those instance fields, so results depend on what was called earlier on the same
 * compiler. Fixed-point numbers cross the boundary as dictionaries whose "$raw" key holds the
 * underlying long.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using Godot;

namespace Protocol1401.Preparation;

public partial class CombatWireCompiler : RefCounted
{
    /// <summary>
    /// Shared by the random methods and by AllocateAnchors, so any call that draws from it shifts
    /// the values every later call sees.
    /// </summary>
    private readonly Protocol1401.Domain.PreparationRandom _random = new();
    private readonly Protocol1401.Domain.ActionPreparation _actions = new();
    /// <summary>
    /// Holds per-table counters, so repeated NextId calls on one instance keep advancing rather
    /// than restarting.
    /// </summary>
    private readonly Protocol1401.Domain.InputIdentityPreparation _identity = new();
    public int NextId(string table) => _identity.Next(table);
    public long NextEntityId() => _identity.NextEntity();
    /// <summary>
    /// Draws from the same "terrain" counter that NextId("terrain") uses and adds one, so if the
    /// counter yields 0 the id is 1; checked makes an int overflow throw instead of wrapping.
    /// </summary>
    public int NextTerrainId() => checked(_identity.Next("terrain") + 1);
    public string DefinitionKey(int team, int index) => Protocol1401.Domain.InputIdentityPreparation.DefinitionKey(team, index);
    public string Digest(string json) => Protocol1401.Domain.InputIdentityPreparation.Digest(json);

    /// <summary>
    /// Delegates to the per-instance action preparer, which also supplies the list that ActionNames
    /// returns.
    /// </summary>
    public string CompileActions(string json) => _actions.Compile(json);
    public string[] ActionNames() => _actions.Names();

    public void InitializeRandom(long seed) => _random.InitializeRandom(seed);
    public void InitializeStream(long seed, int round, string label) => _random.InitializeStream(seed, round, label);
    public long SeedFromText(string text) => _random.SeedFromText(text);
    public long Randi() => _random.Randi();
    public long RandiRange(long minimum, long maximum) => _random.RandiRange(minimum, maximum);
    public int WeightedIndex(string json) => _random.WeightedIndex(json);
    public int RandomChoice(int count) => _random.RandomChoice(count);

    /// <summary>
    /// Parses the point, rotates it by the given number of quarter turns, then serializes it back
    /// to JSON text.
    /// </summary>
    public string RotateQuarter(string json, int turns) =>
        Protocol1401.Domain.PreparationGeometry.Json(
            Protocol1401.Domain.PreparationGeometry.Quarter(Protocol1401.Domain.PreparationGeometry.Point(JsonNode.Parse(json)!), turns)).ToJsonString();
    public string TransformPoint(string json)
    {
        // The root must be a JSON object; AsObject throws on an array or a scalar.
        var value = JsonNode.Parse(json)!.AsObject();
        return Protocol1401.Domain.CombatInputPreparation.TransformPoint(value).ToJsonString();
    }

    /// <summary>
    /// Reads only the "$raw" long and keeps no other fields; a node without "$raw" fails with an
    /// exception instead of defaulting.
    /// </summary>
    static Godot.Collections.Dictionary RawScalar(JsonNode node) => new() { ["$raw"] = node["$raw"]!.GetValue<long>() };
    static Godot.Collections.Array RawPoints(JsonArray point) { var destination = new Godot.Collections.Array(); foreach (var c in point) destination.Add(RawScalar(c)); return destination; }
    /// <summary>
    /// The root must be a JSON array; every coordinate the domain returns is converted into a
    /// "$raw" dictionary.
    /// </summary>
    public Godot.Collections.Array RawPoint(string json) => RawPoints(Protocol1401.Domain.CombatInputPreparation.RawPoint(JsonNode.Parse(json)!.AsArray()));
    public Godot.Collections.Dictionary MechanismBody(string json)
    {
        var value = Protocol1401.Domain.CombatInputPreparation.MechanismBody(JsonNode.Parse(json)!.AsObject());
        // Radius and height are converted once and used both at the top level and in the nested
        // shape entry.
        var hp = RawScalar(value["hp"]!); var radius = RawScalar(value["radius"]!); var height = RawScalar(value["height"]!);
        // The shape entry describes a circle placed at local offset (0, 0), so its geometry
        // follows from radius and height alone.
        return new Godot.Collections.Dictionary { ["position"] = RawPoints(value["position"]!.AsArray()), ["hp"] = hp, ["radius"] = radius, ["height"] = height,
            ["shape"] = new Godot.Collections.Dictionary { ["p"] = new Godot.Collections.Array { 0, 0 }, ["shape"] = "circle", ["radius"] = radius, ["height"] = height } };
    }
    public Godot.Collections.Dictionary BattleInputs(string json)
    {
        // Only the limit and center fields are carried into the dictionary; anything else the
        // domain returns is dropped.
        var value = Protocol1401.Domain.CombatInputPreparation.BattleInputs(JsonNode.Parse(json)!.AsObject());
        return new Godot.Collections.Dictionary { ["limit"] = RawScalar(value["limit"]!), ["center"] = RawPoints(value["center"]!.AsArray()) };
    }
    public string SpawnPoints(string json) => Protocol1401.Domain.CombatInputPreparation.SpawnPoints(JsonNode.Parse(json)!.AsObject()).ToJsonString();
    public string CardinalPoints(string json) => Protocol1401.Domain.CombatInputPreparation.CardinalPoints(JsonNode.Parse(json)!.AsObject()).ToJsonString();
    /// <summary>
    /// A null midpoint is returned as the literal text "null", so callers always receive parseable
    /// JSON.
    /// </summary>
    public string PortalMidpoint(string json) => Protocol1401.Domain.CombatInputPreparation.PortalMidpoint(JsonNode.Parse(json)!.AsObject())?.ToJsonString() ?? "null";
    public string RotatedDegrees(string json) => Protocol1401.Domain.CombatInputPreparation.RotatedDegrees(JsonNode.Parse(json)!.AsObject());
    public string MotionAttack(string json) => Protocol1401.Domain.CombatInputPreparation.MotionAttack(JsonNode.Parse(json)!.AsObject()).ToJsonString();
    public string MechanismTrial(string json) => Protocol1401.Domain.CombatInputPreparation.MechanismTrial(JsonNode.Parse(json)!.AsObject()).ToJsonString();
    /// <summary>
    /// Takes the signal name as plain text, not JSON.
    /// </summary>
    public int SignalIndex(string signal) => Protocol1401.Combat.ProgramSymbols.SignalIndex(signal);
    public bool DistanceExceeds(string json) => Protocol1401.Domain.CombatInputPreparation.DistanceExceeds(JsonNode.Parse(json)!.AsObject());
    public bool PlacementDistant(string json) => Protocol1401.Domain.CombatInputPreparation.Distant(JsonNode.Parse(json)!.AsObject());
    public bool PlacementSpaced(string json) => Protocol1401.Domain.CombatInputPreparation.Spaced(JsonNode.Parse(json)!.AsObject());
    public bool InsideArena(string json) => Protocol1401.Domain.CombatInputPreparation.InsideArena(JsonNode.Parse(json)!.AsObject());
    public long[] Nearby(string json) => Protocol1401.Domain.CombatInputPreparation.Nearby(JsonNode.Parse(json)!.AsObject());
    public bool CameraWatches(string json) => Protocol1401.Domain.CombatInputPreparation.CameraWatches(JsonNode.Parse(json)!.AsObject());
    public string FacingAway(string json) => Protocol1401.Domain.CombatInputPreparation.FacingAway(JsonNode.Parse(json)!.AsObject());
    public long MaximumRaw(string json) => Protocol1401.Domain.CombatInputPreparation.MaximumRaw(JsonNode.Parse(json)!.AsArray());
    /// <summary>
    /// The request object must hold layouts, nodes, kind, definitions, only_node and placement; a
    /// missing key throws. The shared random generator is passed in, so allocation consumes values
    /// from the same stream.
    /// </summary>
    public string AllocateAnchors(string json) { var value = JsonNode.Parse(json)!.AsObject(); return Protocol1401.Domain.AnchorPreparation.Allocate(value["layouts"]!.AsArray(), value["nodes"]!.AsObject(), value["kind"]!.GetValue<string>(), value["definitions"]!.AsObject(), value["only_node"]!.GetValue<string>(), value["placement"]!.AsObject(), _random).ToJsonString(); }
    /// <summary>
    /// Unlike AllocateAnchors, no random generator is passed, so this call leaves the shared stream
    /// untouched.
    /// </summary>
    public string ConstrainAnchors(string json) { var value = JsonNode.Parse(json)!.AsObject(); return Protocol1401.Domain.AnchorPreparation.Constrain(value["graph"]!.AsObject(), value["rooms"]!.AsObject(), value["kind"]!.GetValue<string>(), value["wanted"]!.GetValue<string>(), value["definitions"]!.AsObject(), value["placement"]!.AsObject()).ToJsonString(); }
    public long[] Bounds(string json) => Protocol1401.Domain.CombatInputPreparation.Bounds(JsonNode.Parse(json)!.AsArray());
    public long[] RoomBounds(string json) => Protocol1401.Domain.CombatInputPreparation.RoomBounds(JsonNode.Parse(json)!.AsObject());
    public string ProgramJson(string json) => Protocol1401.Domain.CombatInputPreparation.Program(json);
    public Godot.Collections.Dictionary Shape(string json)
    {
        var shape = Protocol1401.Domain.CombatInputPreparation.Shape(JsonNode.Parse(json)!.AsObject());
        var values = new Godot.Collections.Dictionary();
        // Object entries become "$raw" dictionaries; any other value is read as a long when it
        // fits, and only otherwise as an int.
        foreach (var entry in shape["values"]!.AsObject())
            values[entry.Key] = entry.Value is JsonObject ? new Godot.Collections.Dictionary { ["$raw"] = entry.Value!["$raw"]!.GetValue<long>() }
                : entry.Value!.AsValue().TryGetValue<long>(out var integer) ? integer : entry.Value.GetValue<int>();
        return new Godot.Collections.Dictionary {
            ["values"] = values,
            ["vertices"] = shape["vertices"]!.AsArray().Select(n=>n!.GetValue<long>()).ToArray(),
            ["rotation_radians"] = Protocol1401.Combat.FixMath.Radians(checked((uint)shape["values"]!["RotationPhase"]!.GetValue<long>())).Raw
        };
    }
    public Godot.Collections.Dictionary Product(string json)
    {
        using var document = JsonDocument.Parse(json);
        // Starting from one makes an empty array produce a product of one, and each factor is
        // multiplied in fixed point.
        var product = Protocol1401.Combat.Fix.One;
        foreach (var value in document.RootElement.EnumerateArray()) product *= Scalar(value);
        return new Godot.Collections.Dictionary { ["$raw"] = product.Raw };
    }
    public Godot.Collections.Dictionary PositiveDifference(string json) {
        using var document=JsonDocument.Parse(json); var a=document.RootElement;
        // Clamps the difference at zero: inputs 5 and 3 give 2, while 3 and 5 give 0, not -2.
        return new Godot.Collections.Dictionary{["$raw"]=Protocol1401.Combat.Fix.Max((Protocol1401.Combat.Fix)0,Scalar(a[0])-Scalar(a[1])).Raw};
    }
    public long ArcDegrees(string json) { using var document=JsonDocument.Parse(json); return Protocol1401.Combat.FixMath.ArcDegrees(Scalar(document.RootElement)); }
    /// <summary>
    /// Integer division truncates, so an arc of 45 degrees gives 22.
    /// </summary>
    public long HalfArcDegrees(string json)=>ArcDegrees(json)/2;
    /// <summary>
    /// Converts degrees to fixed-point radians as value × Tau / 360, so 180 gives about half of
    /// Tau, subject to fixed-point rounding.
    /// </summary>
    public Godot.Collections.Dictionary Degrees(string json){using var d=JsonDocument.Parse(json);return new Godot.Collections.Dictionary{["$raw"]=(Scalar(d.RootElement)*Protocol1401.Combat.FixMath.Tau/(Protocol1401.Combat.Fix)360).Raw};}

    /// <summary>
    /// The first JSON is parsed without a null check, while the parameters must form an object; the
    /// bound result is then converted into a Godot dictionary.
    /// </summary>
    public Godot.Collections.Dictionary BindParameters(string json, string parameters) =>
        DomainBridge.CombatTransport(Protocol1401.Domain.CombatPreparationRules.BindParameters(JsonNode.Parse(json), JsonNode.Parse(parameters)!.AsObject()), true).AsGodotDictionary();

    /// <summary>
    /// Builds one row of integer and raw columns whose names come from space-separated schema lists
    /// for the given kind. Each column takes its value from valuesJson, otherwise from the named
    /// defaults row, otherwise 0, and the output arrays keep schema column order.
    /// </summary>
    public Godot.Collections.Dictionary Row(Godot.Collections.Dictionary schema, string kind, string valuesJson, string defaults)
    {
        using var document=JsonDocument.Parse(valuesJson); var values=document.RootElement;
        var integers=schema[kind+"IntegerColumns"].AsString().Split(' ',StringSplitOptions.RemoveEmptyEntries);
        var raws=schema[kind+"RawColumns"].AsString().Split(' ',StringSplitOptions.RemoveEmptyEntries);
        // An unknown defaults name yields an empty dictionary, so every column missing from
        // valuesJson becomes 0.
        using var defaultsByKind=schema["defaults"].AsGodotDictionary(); using var defaultRow=defaultsByKind.TryGetValue(defaults,out var gd)?gd.AsGodotDictionary():new();
        var i=new long[integers.Length]; var r=new long[raws.Length];
        // Integer columns use GetInt64, so a fractional JSON number in one of them throws.
        for(var index=0;index<i.Length;index++) i[index]=values.TryGetProperty(integers[index],out var v)?v.GetInt64():defaultRow.TryGetValue(integers[index],out var d)?d.AsInt64():0;
        // JSON values pass through Scalar, but defaults are taken as already-raw longs and are not
        // converted.
        for(var index=0;index<r.Length;index++) r[index]=values.TryGetProperty(raws[index],out var v)?Scalar(v).Raw:defaultRow.TryGetValue(raws[index],out var d)?d.AsInt64():0;
        return new Godot.Collections.Dictionary {["i"]=i,["r"]=r};
    }
    /// <summary>
    /// The shared JSON-to-fixed conversion used by the arithmetic and row methods.
    /// </summary>
    static Protocol1401.Combat.Fix Scalar(JsonElement value) => Protocol1401.Combat.FixedJson.ReadPrepared(value);
    public long DurationTicks(string json) { using var document=JsonDocument.Parse(json); return Protocol1401.Combat.Numeric.Ticks(Scalar(document.RootElement)); }
    /// <summary>
    /// The result array is sized from the JSON array length before filling, so the output keeps
    /// source order and count.
    /// </summary>
    public long[] RawArray(string json) { using var document=JsonDocument.Parse(json); var source=document.RootElement; var result=new long[source.GetArrayLength()]; var index=0; foreach(var value in source.EnumerateArray()) result[index++]=Scalar(value).Raw; return result; }
    public long RawNumber(string json) { using var document=JsonDocument.Parse(json); return Scalar(document.RootElement).Raw; }
    /// <summary>
    /// Passes element 1 as y and element 0 as x to Atan2, reading them with Fix.FromJson instead of
    /// Scalar.
    /// </summary>
    public long PhaseVector(string json) { using var document=JsonDocument.Parse(json); var vector=document.RootElement; return Protocol1401.Combat.FixTrig.Atan2(Protocol1401.Combat.Fix.FromJson(vector[1]),Protocol1401.Combat.Fix.FromJson(vector[0])); }
    /// <summary>
    /// The degree phase of PreparationGeometry.Phase: 90 gives 2^30, -90 gives 3221225472.
    /// </summary>
    public long PhaseDegrees(string json) => Protocol1401.Domain.PreparationGeometry.Phase(Protocol1401.Combat.Fix.Parse(json));
}
