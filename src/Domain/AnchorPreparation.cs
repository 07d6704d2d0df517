/*
 * Limits where objective entities may be placed by matching mechanism layout entities to room
 * anchor points. Constrain runs a trial Allocate for each candidate room of each generation role
 * and keeps only the rooms where that trial succeeds. Allocate reserves anchors per node so that
 * chosen points stay at least the placement spacing apart, then checks that every required anchor
 * was taken. Both methods use generators seeded with zero, so equal inputs give equal choices.
 */
namespace Protocol1401.Domain;
using System.Text.Json.Nodes;
using Protocol1401.Combat;


public static class AnchorPreparation {
 /// <summary>
 /// An anchor with an empty kinds list accepts any kind; otherwise the kind must be listed,
 /// compared ordinally.
 /// </summary>
 internal static JsonObject[] Eligible(JsonObject room, string kind) => [.. JsonData.A(room, "objective_anchors").OfType<JsonObject>().Where(a => JsonData.A(a, "kinds").Count == 0 || JsonData.Strings(JsonData.A(a, "kinds")).Contains(kind, StringComparer.Ordinal))];
 internal static JsonObject[] Layouts(JsonObject graph, string wanted) => [.. JsonData.A(graph, "mechanism_layouts").OfType<JsonObject>().Where(l => JsonData.S(l, "definition_id", "") == wanted || JsonData.B(l, "ambient", false))];
 public static JsonObject Allocate(JsonArray layouts, JsonObject nodes, string kind, JsonObject definitions, string only, JsonObject placement, PreparationRandom rng) {
  var bindings = new JsonObject();
  var selected = new StableMap<(string, string, string, long, long), V2d>();
  var occupied = new StableMap<string, List<V2d>>();
  // Constrain may store a primary anchor on the room, and it is reserved here so that the spacing
  // rule keeps other entities away from it.
  foreach (var pair in nodes.OrderBy(p => p.Key, StringComparer.Ordinal)) { var anchor = JsonData.O(pair.Value, "room")["_primary_anchor"]; if (anchor != null) occupied.Add(pair.Key, [PreparationGeometry.Point(anchor)]); }
  var spacing = FixedNode.RequiredFixed(placement, "spacing");
  Int128 gap = FixedGeometry.RadiusSquaredRaw(spacing);
  foreach (var layout in layouts.OfType<JsonObject>()) foreach (var instance in JsonData.A(layout, "instances").OfType<JsonObject>()) foreach (var entity in JsonData.A(JsonData.O(definitions, JsonData.S(layout, "definition_id", "")), "entities").OfType<JsonObject>()) {
   var binding = JsonData.O(JsonData.O(instance, "bindings"), JsonData.S(entity, "id", ""));
   if (binding.ContainsKey("terrain")) continue;
   string node = JsonData.S(binding, "node", "");
   if (only != "" && node != only) continue;
   var p = PreparationGeometry.Point(binding["offset"]);
   // Entities of one instance that share a node and offset share this key, so they reuse one
   // anchor instead of reserving several.
   var key = (JsonData.S(layout, "id", ""), JsonData.S(instance, "id", ""), node, p.X.Raw, p.Z.Raw);
   var slot = JsonData.S(layout, "id", "") + ":" + JsonData.S(instance, "id", "") + ":" + JsonData.S(entity, "id", "");
   if (!selected.TryGetValue(key, out var result)) {
    var room = JsonData.O(JsonData.O(nodes, node), "room");
    if (!occupied.TryGetValue(node, out var taken)) occupied.Add(node, taken = []);
    // Candidates must be at least the spacing away from every point already taken in this node,
    // compared as squared raw distances.
    var options = Eligible(room, kind).Where(a => !taken.Any(q => FixedGeometry.SquaredRaw(PreparationGeometry.Point(a["p"]) - q) < gap)).ToArray();
    if (options.Length == 0) {
     // Bindings count as required unless they say otherwise. An optional binding with no room left
     // is recorded as null.
     if (!JsonData.B(binding, "required", true)) { bindings[slot] = null; continue; }
     return new JsonObject {["error"] = "목표 배치 지점 부족: " + JsonData.S(room, "id", "") + " / " + JsonData.S(entity, "name", "") + " (" + kind + ")"};
    }
    var required = options.Where(a => JsonData.B(a, "required", false)).ToArray();
    // Required anchors are preferred so that the final check can pass, and the index is drawn at
    // random from the set in use.
    result = PreparationGeometry.Point((required.Length != 0 ? required : options)[rng.RandiRange(0, ((required.Length != 0 ? required : options)).Length - 1)]["p"]);
    selected.Add(key, result);
    taken.Add(result);
   }
   bindings[slot] = PreparationGeometry.Json(result);
  }
  foreach (var pair in nodes.OrderBy(p => p.Key, StringComparer.Ordinal)) {
   if (only != "" && pair.Key != only) continue;
   occupied.TryGetValue(pair.Key, out List<V2d>? taken);
   // Each checked node's required eligible anchors must all be reserved, either as the primary
   // anchor or by an entity, or the allocation fails.
   foreach (var anchor in Eligible(JsonData.O(pair.Value, "room"), kind)) if (JsonData.B(anchor, "required", false) && (taken == null || !taken.Contains(PreparationGeometry.Point(anchor["p"])))) return new JsonObject { ["error"] = "필수 목표 배치 지점이 남았습니다: " + pair.Key };
  }
  return bindings;
 }
 public static JsonObject Constrain(JsonObject graph, JsonObject rooms, string kind, string wanted, JsonObject definitions, JsonObject placement) {
  var result = JsonData.Copy(graph);
  var layouts = new JsonArray([.. Layouts(graph, wanted).Select(l => (JsonNode)l.DeepClone())]);
  foreach (var role in JsonData.A(JsonData.O(result, "generation"), "roles").OfType<JsonObject>()) {
   var valid = new JsonArray();
   // Only the objective role of a destroy, defend or boss mission gets a primary anchor, and only
   // when no specific definition is wanted.
   bool primary = wanted == "" && kind is "destroy" or "defend" or "boss" && JsonData.S(role, "role", "") == "objective";
   foreach (var roomId in JsonData.Strings(JsonData.A(role, "room_pool"))) {
    var room = JsonData.O(rooms, roomId);
    JsonObject definition = room;
    if (primary) {
     var anchors = Eligible(room, kind);
     if (anchors.Length == 0) continue;
     definition = JsonData.Copy(room);
     var preferred = anchors.Where(a => JsonData.B(a, "required", false)).ToArray();
     if (preferred.Length != 0) anchors = preferred;
     var primaryRng = new PreparationRandom(); primaryRng.InitializeRandom(0);
     definition["_primary_anchor"] = anchors[primaryRng.RandiRange(0, anchors.Length - 1)]["p"].DeepClone();
    }
    // Each room starts a fresh generator seeded with zero, so its trial does not depend on earlier
    // rooms.
    var rng = new PreparationRandom(); rng.InitializeRandom(0);
    var attempt = Allocate(layouts, new JsonObject { [JsonData.S(role, "id", "")] = new JsonObject { ["room"] = definition.DeepClone() } }, kind, definitions, JsonData.S(role, "id", ""), placement, rng);
    if (!attempt.ContainsKey("error")) valid.Add(roomId);
   }
   // If a role is left with no feasible room, the whole graph fails.
   if (valid.Count == 0) return new JsonObject { ["error"] = "목표 배치 지점 부족: " + JsonData.S(graph, "name", "") + " / " + JsonData.S(role, "id", "") + " (" + kind + ")" };
   role["room_pool"] = valid;
  }
  return result;
 }
}
