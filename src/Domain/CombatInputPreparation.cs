/*
 * Converts loosely shaped JSON inputs into fixed-point values, geometry tests and prepared JSON
 * for mechanism and combat checks. Number reads every numeric input by reserializing a node and
 * passing it to FixedJson.ReadPrepared, and Value adds a fallback for absent or null keys. Outputs
 * that must keep exact fixed-point values are written by Raw as {"$raw": n} objects. Program later
 * walks a parsed document and swaps each such object for a fixed JSON number, so Raw output and
 * Program form a round trip. MechanismTrial assembles a whole trial encounter, while the other
 * public methods each answer one geometric or formatting question.
 */
using System.Numerics;
using System.Text.Json.Nodes;
using Protocol1401.Combat;
namespace Protocol1401.Domain;
/// <summary>Pure JSON normalization used by headless mechanism and combat checks.</summary>
public static class CombatInputPreparation
{
    /// <summary>
    /// Fills and returns the encounter object taken from input, so the caller's node is changed in
    /// place. A missing seed or blocked key throws at the null-forgiving access.
    /// </summary>
    public static JsonObject MechanismTrial(JsonObject input)
    {
        var encounter = JsonData.O(input, "encounter");
        var definition = JsonData.O(input, "definition");
        var distance = Value(input, "distance");
        // Lateral offset of the two outer spawn points, given as a raw fixed value.
        var spawnOffset = new Fix(98_304);
        // The three spawn points sit on the line x = -distance, at z = 0 and z = ±spawnOffset, so the
        // squad starts on the far side from the mechanism grid.
        var world = new JsonObject { ["sim_version"] = "garden-0.6", ["field_revision"] = 2, ["boundary_model"] = "footprint_v1", ["tactical_model"] = "tactical_v1", ["bounds"] = new JsonArray(-18, -18, 36, 36), ["spawn"] = new JsonArray(PreparationGeometry.Json(new(-distance, new Fix(0))), PreparationGeometry.Json(new(-distance, spawnOffset)), PreparationGeometry.Json(new(-distance, -spawnOffset))), ["ground_regions"] = new JsonArray(), ["bushes"] = new JsonArray(), ["roster"] = new JsonArray(), ["installations"] = new JsonArray(), ["alarm_groups"] = new JsonArray(), ["objective_kind"] = "destroy", ["ceiling_height"] = FixedNode.Node(Value(input, "ceiling")) };
        encounter["world"] = world;
        // Cloned because a JsonNode can have only one parent, and attaching input's own seed node
        // would throw.
        encounter["seed"] = input["seed"]!.DeepClone();
        encounter["limit"] = 300;
        encounter["victory"] = "all";
        encounter["phases"] = new JsonArray(new JsonObject { ["id"] = "editor_trial", ["title"] = "제작 시험장", ["kind"] = "destroy" });
        // The terrain array is attached now and filled later by door and wall entries, which still
        // appear because the encounter holds this same array.
        var terrain = new JsonArray();
        encounter["terrain"] = terrain;
        var instances = new JsonArray();
        var entities = JsonData.A(definition, "entities");
        // Builds two instances of the definition, trial_0 and trial_1. Each has its own grid of
        // entity positions, offset by 8 on z per group.
        for (var group = 0; group < 2; group++)
        {
            var bindings = new JsonObject();
            for (var index = 0; index < entities.Count; index++)
            {
                // Entities are laid out four per row at x = 2 + (index % 4) * 3 and z = -5 + group
                // * 8 + (index / 4) * 2, so index 5 in group 1 sits at (5, 5).
                var item = entities[index]!.AsObject(); var origin = new V2d(2 + index % 4 * 3, -5 + group * 8 + index / 4 * 2);
                var binding = new JsonObject { ["p"] = PreparationGeometry.Json(origin) };
                // Moving entities get a three-point route: the origin, origin plus (2, 0) and
                // origin plus (3, 2). intercept_path needs a clone because one array cannot sit
                // under two keys.
                if (item.ContainsKey("motion")) { var route = new[] { PreparationGeometry.Json(origin), PreparationGeometry.Json(origin + new V2d(2, 0)), PreparationGeometry.Json(origin + new V2d(3, 2)) }; var path = new JsonArray(route); binding["path"] = path; binding["intercept_path"] = path.DeepClone(); }
                // An entity counts as a door when any progress rule calls map.open on its id. Each
                // group then gets its own impassable high block at the entity's origin, linked
                // through terrain_id.
                if (Opens(definition["progress_rules"], JsonData.S(item, "id"))) { var terrainId = "trial_door_" + group + "_" + index; terrain.Add(new JsonObject { ["id"] = terrainId, ["kind"] = "high", ["p"] = PreparationGeometry.Json(origin), ["size"] = new JsonArray(1, 2), ["height"] = 2, ["hp"] = 200, ["traversal"] = "none", ["anchors"] = new JsonArray() }); binding["terrain_id"] = terrainId; }
                // Keyed by entity id, so a repeated id keeps only the last binding.
                bindings[JsonData.S(item, "id")] = binding;
            }
            // The definition is cloned per instance for the same single-parent reason.
            instances.Add(new JsonObject { ["id"] = "trial_" + group, ["definition_id"] = JsonData.S(definition, "id"), ["definition"] = definition.DeepClone(), ["bindings"] = bindings });
        }
        encounter["world"]!["mechanisms"] = new JsonObject { ["version"] = 1, ["instances"] = instances, ["objective"] = new JsonObject() };
        // With blocked set, a wall is placed halfway between the spawn line and the origin, at x =
        // -distance / 2.
        if (input["blocked"]!.GetValue<bool>()) terrain.Add(new JsonObject { ["id"] = "editor_wall", ["p"] = PreparationGeometry.Json(new(-distance / 2, new Fix(0))), ["size"] = new JsonArray(FixedNode.Node(new Fix(32_768)), 5), ["hp"] = 10_000, ["max_hp"] = 10_000, ["kind"] = "high", ["height"] = 5, ["base_height"] = 0, ["anchors"] = new JsonArray() });
        return encounter;
    }
    /// <summary>
    /// Round-trips the node through its JSON text so FixedJson.ReadPrepared receives a JsonElement.
    /// A null node throws here.
    /// </summary>
    public static Fix Number(JsonNode? node) { using var parsed = System.Text.Json.JsonDocument.Parse(node!.ToJsonString()); return FixedJson.ReadPrepared(parsed.RootElement); }
    /// <summary>
    /// A missing key and an explicit JSON null both give the fallback, since JsonObject stores JSON
    /// null as a null reference.
    /// </summary>
    static Fix Value(JsonObject node, string key, Fix fallback = default) => node[key] is { } value ? Number(value) : fallback;
    /// <summary>
    /// Wraps the exact raw integer so it survives JSON unchanged. Prepare later turns such objects
    /// back into fixed numbers.
    /// </summary>
    public static JsonObject Raw(Fix number) => new() { ["$raw"] = number.Raw };
    /// <summary>
    /// Only the first two entries are read, and a shorter array throws.
    /// </summary>
    public static JsonArray RawPoint(JsonArray point) => new(Raw(Number(point[0])), Raw(Number(point[1])));
    public static JsonObject MechanismBody(JsonObject input)
    {
        // Absent hp and height default to 1, and an absent radius defaults to raw 32_768.
        var body = JsonData.O(input, "body"); var hp = Value(body, "hp", 1); var radius = Value(body, "radius", new(32_768)); var height = Value(body, "height", 1);
        // The collision shape repeats radius and height as a circle centered on the body's own
        // origin.
        return new JsonObject { ["position"] = RawPoint(JsonData.A(input, "point")), ["hp"] = Raw(hp), ["radius"] = Raw(radius), ["height"] = Raw(height), ["shape"] = new JsonObject { ["p"] = new JsonArray(0, 0), ["shape"] = "circle", ["radius"] = Raw(radius), ["height"] = Raw(height) } };
    }
    public static JsonObject BattleInputs(JsonObject encounter)
    {
        // Only the first phase is used, and an encounter with no phases throws.
        var phase = JsonData.A(encounter, "phases")[0]!.AsObject();
        // The center prefers core_center, then center, then the origin. A key holding a non-array
        // falls through to the next choice.
        return new JsonObject { ["limit"] = Raw(Number(encounter["limit"])), ["center"] = RawPoint((phase["core_center"] as JsonArray) ?? (phase["center"] as JsonArray) ?? new JsonArray(0, 0)) };
    }
    /// <summary>
    /// Flattens a shape description into fixed fields plus a flat vertex list. Kind is 0 for a box,
    /// 2 for a circle, 1 for a polygon and 3 for a segment. Later checks overwrite earlier ones, so
    /// a polygon beats shape circle and from/to beats both. VerticesOffset is always 0 here.
    /// </summary>
    public static JsonObject Shape(JsonObject item)
    {
        // A missing size gives a 1 by 1 box.
        var center = PreparationGeometry.Point(item["p"]); var size = item["size"] is { } option ? PreparationGeometry.Point(option) : new V2d(1, 1);
        var result = new JsonObject { ["Kind"] = 0, ["CenterX"] = Raw(center.X), ["CenterZ"] = Raw(center.Z), ["SizeX"] = Raw(size.X), ["SizeZ"] = Raw(size.Z), ["RotationPhase"] = (long)PreparationGeometry.Phase(Value(item, "rotation")), ["Radius"] = Raw(Value(item, "radius", new(32_768))), ["BaseHeight"] = Raw(Value(item, "base_height")), ["Height"] = Raw(Value(item, "height", new(117_965))), ["VerticesOffset"] = 0, ["VerticesCount"] = 0 };
        var vertices = new JsonArray();
        if (JsonData.S(item, "shape") == "circle") result["Kind"] = 2;
        if (item["polygon"] is JsonArray polygon)
        {
            result["Kind"] = 1; var declared = polygon.Select(PreparationGeometry.Point).ToArray();
            // Each vertex adds two raw numbers, so VerticesCount counts numbers rather than
            // vertices: a triangle reports 6.
            foreach (var declaredVertex in declared) { vertices.Add(declaredVertex.X.Raw); vertices.Add(declaredVertex.Z.Raw); }
            result["VerticesCount"] = vertices.Count;
            // A four-vertex polygon with positive TwiceArea is tested as a possible axis-aligned
            // rectangle.
            if (declared.Length == 4 && PreparationGeometry.TwiceArea(declared) > 0)
            {
                // Each vertex must sit on a corner of the item's bounds, and each edge must change
                // exactly one coordinate (the XOR). This rules out diagonal edges and repeated
                // points.
                var bounds = PreparationGeometry.Bounds(item); var axis = true; for (var index = 0; index < 4; index++) { var current = declared[index]; var next = declared[(index + 1) % 4]; axis &= (current.X == bounds.Min.X || current.X == bounds.Max.X) && (current.Z == bounds.Min.Z || current.Z == bounds.Max.Z) && current.X == next.X ^ current.Z == next.Z; }
                // Even raw sizes make the halving exact, and the quad then becomes a box. For
                // example, corners (0,0), (4,0), (4,2), (0,2) give center (2, 1), size 4 by 2,
                // rotation 0 and no vertices.
                var dimensions = bounds.Size; if (axis && dimensions.X > 0 && dimensions.Z > 0 && (dimensions.X.Raw & 1) == 0 && (dimensions.Z.Raw & 1) == 0) { result["Kind"] = 0; result["CenterX"] = Raw(bounds.Min.X + dimensions.X / 2); result["CenterZ"] = Raw(bounds.Min.Z + dimensions.Z / 2); result["SizeX"] = Raw(dimensions.X); result["SizeZ"] = Raw(dimensions.Z); result["RotationPhase"] = 0L; result["VerticesCount"] = 0; vertices.Clear(); }
            }
        }
        // A segment needs both endpoints. It keeps size and rotation from above, stores the start
        // in CenterX/Z and the end in EndX/Z, and uses half the width (default raw 13_107) as
        // Radius.
        if (item["from"] is not null && item["to"] is not null)
        {
            var first = PreparationGeometry.Point(item["from"]); var second = PreparationGeometry.Point(item["to"]);
            result["Kind"] = 3; result["CenterX"] = Raw(first.X); result["CenterZ"] = Raw(first.Z); result["EndX"] = Raw(second.X); result["EndZ"] = Raw(second.Z); result["Radius"] = Raw(Value(item, "width", new(13_107)) / 2);
        }
        return new JsonObject { ["values"] = result, ["vertices"] = vertices };
    }
    public static long[] Bounds(JsonArray bounds)
    {
        // Input is [x, z, sizeX, sizeZ] and output is the min and max corners as raws, so [1, 2,
        // 3, 4] gives (1, 2) and (4, 6).
        var x = Number(bounds[0]); var z = Number(bounds[1]); return [x.Raw, z.Raw, (x + Number(bounds[2])).Raw, (z + Number(bounds[3])).Raw];
    }
    public static long[] RoomBounds(JsonObject room)
    {
        // An odd quarter_turns swaps the size axes before FixMath.OutwardHalf gives the half
        // extents. This includes negative values, since -1 % 2 is -1.
        var center = PreparationGeometry.Point(room["p"]); var size = PreparationGeometry.Point(room["size"]); if (JsonData.I(room, "quarter_turns") % 2 != 0) size = new(size.Z, size.X); var extent = new V2d(FixMath.OutwardHalf(size.X), FixMath.OutwardHalf(size.Z));
        return [(center.X - extent.X).Raw, (center.Z - extent.Z).Raw, (center.X + extent.X).Raw, (center.Z + extent.Z).Raw];
    }
    public static JsonArray TransformPoint(JsonObject input)
    {
        // Applies Transform about the center by angle first, then Quarter by the whole turns.
        var result = PreparationGeometry.Transform(PreparationGeometry.Point(input["point"]), PreparationGeometry.Point(input["center"]), Value(input, "angle"));
        return PreparationGeometry.Json(PreparationGeometry.Quarter(result, JsonData.I(input, "turns")));
    }
    public static JsonArray SpawnPoints(JsonObject input)
    {
        var center = PreparationGeometry.Point(input["point"]); var spacing = Value(input, "spacing");
        // Three points in a column along z, ordered -spacing, center, +spacing.
        return new JsonArray(PreparationGeometry.Json(center + new V2d(0, -spacing)), PreparationGeometry.Json(center), PreparationGeometry.Json(center + new V2d(0, spacing)));
    }
    public static JsonArray CardinalPoints(JsonObject input)
    {
        // With an installation, the radius is Fix.One beyond the largest circle radius found
        // anywhere inside it. Otherwise the radius input is used.
        var center = PreparationGeometry.Point(input["point"]); var radius = input["installation"] is { } installation ? Radius(installation) + Fix.One : Value(input, "radius");
        // Order is -z, +z, -x, +x.
        return new JsonArray(PreparationGeometry.Json(center + new V2d(0, -radius)), PreparationGeometry.Json(center + new V2d(0, radius)), PreparationGeometry.Json(center + new V2d(-radius, 0)), PreparationGeometry.Json(center + new V2d(radius, 0)));
    }
    public static JsonNode? PortalMidpoint(JsonObject link)
    {
        // Links narrower than raw 117_965 get null instead of a midpoint.
        if (Value(link, "width") < new Fix(117_965)) return null;
        return PreparationGeometry.Json((PreparationGeometry.Point(link["from"]) + PreparationGeometry.Point(link["to"])) * PreparationGeometry.Half);
    }
    /// <summary>
    /// Adds whole turns at 90 degrees each, so angle 30 with 1 turn gives 120. The checked long
    /// product throws on overflow.
    /// </summary>
    public static string RotatedDegrees(JsonObject input) => (Value(input, "angle") + Fix.FromInt(checked(JsonData.I(input, "turns") * 90L))).JsonNumber();

    /// <summary>
    /// Damage defaults to 100. Range is arrival_range (default raw 78_643) plus raw 32_768, but
    /// never below Fix.Two.
    /// </summary>
    public static JsonObject MotionAttack(JsonObject input) { var motion = JsonData.O(input, "motion"); return new JsonObject { ["id"] = JsonData.S(input, "id"), ["use"] = "basic", ["damage"] = FixedNode.Node(Value(motion, "damage", 100)), ["range"] = FixedNode.Node(Fix.Max(Fix.Two, Value(motion, "arrival_range", new(78_643)) + new Fix(32_768))), ["cooldown"] = 1, ["rules"] = new JsonArray(new JsonObject { ["event"] = "attack", ["actions"] = new JsonArray(new JsonObject { ["op"] = "damage", ["amount"] = new JsonObject { ["stat"] = "attack" }, ["damage_type"] = "impact" }) }) }; }
    /// <summary>
    /// Compares squared raw values, so no root is taken. A point exactly at the radius does not
    /// exceed it.
    /// </summary>
    public static bool DistanceExceeds(JsonObject input) { var delta = PreparationGeometry.Point(input["point"]) - PreparationGeometry.Point(input["other"]); var radius = Value(input, "radius"); return FixedGeometry.SquaredRaw(delta) > FixedGeometry.RadiusSquaredRaw(radius); }
    /// <summary>
    /// The required clearance is the sum of every radius. The point fails if it is strictly closer
    /// than that to any start, and an empty starts list gives true.
    /// </summary>
    public static bool Distant(JsonObject input) { var point = PreparationGeometry.Point(input["point"]); Fix required = 0; foreach (var radius in JsonData.A(input, "radii")) required += Number(radius); foreach (var start in JsonData.A(input, "starts")) if (FixedGeometry.SquaredRaw(point - PreparationGeometry.Point(start)) < FixedGeometry.RadiusSquaredRaw(required)) return false; return true; }
    /// <summary>
    /// Each occupied object needs the two radii plus a raw 9_830 gap. Entries that are not objects
    /// are skipped.
    /// </summary>
    public static bool Spaced(JsonObject input) { var point = PreparationGeometry.Point(input["point"]); var radius = Value(input, "radius"); foreach (var occupied in JsonData.A(input, "occupied").OfType<JsonObject>()) { var separation = radius + Value(occupied, "radius") + new Fix(9_830); if (FixedGeometry.SquaredRaw(point - PreparationGeometry.Point(occupied["p"])) < FixedGeometry.RadiusSquaredRaw(separation)) return false; } return true; }
    /// <summary>
    /// Returns point indices nearest first, with ties broken by lower index so the order is
    /// deterministic.
    /// </summary>
    public static long[] Nearby(JsonObject input) { var point = PreparationGeometry.Point(input["point"]); var points = JsonData.A(input, "points"); return Enumerable.Range(0, points.Count).Select(i => (i, FixedGeometry.SquaredRaw(point - PreparationGeometry.Point(points[i])))).OrderBy(x => x.Item2).ThenBy(x => x.Item1).Select(x => (long)x.Item1).ToArray(); }
    /// <summary>
    /// The margin shrinks the half extents, and if nothing is left the answer is false. The point
    /// is rotated by minus the arena rotation into arena space, and points on the edges count as
    /// inside.
    /// </summary>
    public static bool InsideArena(JsonObject input) { var arena = JsonData.O(input, "arena"); var size = PreparationGeometry.Point(arena["size"]); var margin = Value(input, "radius"); var half = size * PreparationGeometry.Half - new V2d(margin, margin); if (half.X <= 0 || half.Z <= 0) return false; var local = PreparationGeometry.Rotate(PreparationGeometry.Point(input["point"]) - PreparationGeometry.Point(arena["p"]), -Value(arena, "rotation")); return Fix.Abs(local.X) <= half.X && Fix.Abs(local.Z) <= half.Z; }
    /// <summary>
    /// Decides whether a point, padded by margin, falls in a camera's vision cone in three stages:
    /// range, near field, then angle.
    /// </summary>
    public static bool CameraWatches(JsonObject input)
    {
        var camera = JsonData.O(input, "camera"); var delta = PreparationGeometry.Point(input["point"]) - PreparationGeometry.Point(camera["p"]);
        // Out of range once vision_range is padded by margin.
        var margin = Value(input, "margin"); var visionRange = Value(camera, "vision_range"); var distanceRaw = FixedGeometry.SquaredRaw(delta); if (distanceRaw > FixedGeometry.RadiusSquaredRaw(visionRange + margin)) return false;
        // Within margin of the camera, the point counts as seen whatever the facing.
        var marginRaw = FixedGeometry.RadiusSquaredRaw(margin); if (distanceRaw <= marginRaw) return true;
        // A half-angle of 180 degrees or more covers every direction.
        var width = Value(camera, "vision_angle_deg") / 2; if (width >= Fix.FromInt(180)) return true;
        var facing = PreparationGeometry.Point(camera["facing"]); var angularDifference = FixTrig.Atan2(delta.Z, delta.X) - FixTrig.Atan2(facing.Z, facing.X);
        // The unsigned difference wraps, so it is folded to the shorter way round and never
        // exceeds 2_147_483_648. A wrapped 3_000_000_000 becomes 1_294_967_296.
        var difference = angularDifference <= 2_147_483_648u ? angularDifference : 0u - angularDifference;
        // The cone is widened by the angle of margin against the length derived from distance
        // squared minus margin squared, so a padded point near the edge still counts.
        var angularDistance = FixedGeometry.RawDistance(distanceRaw - marginRaw); var tolerance = (ulong)PreparationGeometry.Phase(width) + FixTrig.Atan2(margin, angularDistance);
        // The cap keeps the tolerance inside the folded range.
        return difference <= Math.Min(2_147_483_648ul, tolerance);
    }
    /// <summary>
    /// Unit vector from start towards point, or (1, 0) when they coincide, returned as JSON text.
    /// </summary>
    public static string FacingAway(JsonObject input) { var direction = PreparationGeometry.Point(input["point"]) - PreparationGeometry.Point(input["start"]); var length = direction.Length; return PreparationGeometry.Json(length == 0 ? new(1, 0) : direction * (Fix.One / length)).ToJsonString(); }
    /// <summary>
    /// Starts from 0, so an empty or all-negative list gives 0.
    /// </summary>
    public static long MaximumRaw(JsonArray values) { Fix result = 0; foreach (var value in values) result = Fix.Max(result, Number(value)); return result.Raw; }
    /// <summary>
    /// Searches the rule tree for a call to map.open whose args.entity is the given id. An object
    /// with op call is decided on its own, and its children are not searched.
    /// </summary>
    static bool Opens(JsonNode? node, string entity)
    {
        if (node is JsonObject item)
        {
            if (JsonData.S(item, "op") == "call") return JsonData.S(item, "module") == "map.open" && JsonData.S(JsonData.O(item, "args"), "entity") == entity;
            foreach (var child in item) if (Opens(child.Value, entity)) return true;
        }
        else if (node is JsonArray values) foreach (var child in values) if (Opens(child, entity)) return true;
        return false;
    }
    /// <summary>
    /// Largest radius of any object with shape circle and a plain radius value, at any depth, or 0
    /// when there is none.
    /// </summary>
    static Fix Radius(JsonNode node)
    {
        Fix result = 0;
        if (node is JsonObject item)
        {
            if (JsonData.S(item, "shape") == "circle" && item["radius"] is JsonValue) result = Value(item, "radius");
            foreach (var child in item.OrderBy(value => value.Key, StringComparer.Ordinal)) result = Fix.Max(result, Radius(child.Value));
        }
        else if (node is JsonArray values) foreach (var child in values) result = Fix.Max(result, Radius(child));
        return result;
    }
    /// <summary>
    /// Rewrites a parsed tree in place, turning each {"$raw": n} object into a fixed number node. A
    /// $raw object with any other key is rejected.
    /// </summary>
    static JsonNode Prepare(JsonNode? node)
    {
        if (node is JsonObject prepared)
        {
            if (prepared.ContainsKey("$raw"))
            {
                if (prepared.Count != 1) throw new FormatException("Invalid prepared raw value");
                return FixedNode.Node(new Fix(prepared["$raw"]!.GetValue<long>()));
            }
            // Iterates a copy of the entries because children are replaced during the loop, and
            // only assigns nodes that actually changed.
            foreach (var child in prepared.ToArray()) { var converted = Prepare(child.Value); if (!ReferenceEquals(converted, child.Value)) prepared[child.Key] = converted; }
        }
        else if (node is JsonArray values)
            for (var index = 0; index < values.Count; index++) { var child = values[index]; var converted = Prepare(child); if (!ReferenceEquals(converted, child)) values[index] = converted; }
        return node!;
    }
    /// <summary>
    /// Inverse of Raw: JSON text in, prepared JSON text out.
    /// </summary>
    public static string Program(string json) => Prepare(JsonNode.Parse(json)).ToJsonString();
}
