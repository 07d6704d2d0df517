/*
 * Builds a generated room layout from a generation policy in the source and a room catalog in the
 * profile, or returns an empty object when validation fails or every attempt fails. Valid runs
 * first. Then up to 96 attempts, all drawing from one PreparationRandom seeded once, pick rooms
 * for roles and fillers, put the objective in a corner and grow the others by joining ports. Each
 * attempt then picks a spanning tree plus extra links and backtracks over role assignments until
 * every route resolves. The first attempt that succeeds writes nodes, links, routes and a summary
 * into a deep clone of the source.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Protocol1401.Combat;
using static Protocol1401.Domain.FixedNode;

namespace Protocol1401.Domain;

/// Composes complete generated preparation rooms from socketed content components. Rules decide
/// legality and every route requirement; scenes and seeds only supply content pools and variety weights.
public static class RoomComposition
{
    /// <summary>
    /// Written into generation_result as its version field.
    /// </summary>
    public const int Version = 7;
    /// <summary>
    /// MaxRooms caps the room_count upper bound in Valid, and MaxLinks caps the total of tree and
    /// extra links in both Valid and Choose.
    /// </summary>
    private const int MaxRooms = 12, MaxLinks = 14;
    /// <summary>
    /// Position and Rotation stay default until the node is placed, and Compose later overwrites Id
    /// and Role once roles are assigned.
    /// </summary>
    private sealed record Node(string Id, string Role, JsonObject Room, V2d Position, Fix Rotation);
    /// <summary>
    /// A and B index the placed list with A &lt; B, because Between is always called with the lower
    /// index first; Width is taken from A's port.
    /// </summary>
    private sealed record Link(int A, int B, string APort, string BPort, Fix Width);
    /// <summary>
    /// Ports holds the candidate's ports in world space so that Grow can append them without
    /// recomputing them.
    /// </summary>
    private sealed record Candidate(Node Node, PreparationGeometry.Port[] Ports, int Weight);
    /// <summary>
    /// The size node is deep-cloned because a JsonNode can belong to only one parent, and the
    /// room's own size must stay in the catalog.
    /// </summary>
    private static JsonObject Shape(Node node) => new() { ["p"] = PreparationGeometry.Json(node.Position), ["size"] = node.Room["size"].DeepClone(), ["rotation"] = FixedNode.Node(node.Rotation) };

    /// <summary>
    /// Moves each portal of the room into world space using the node's position and rotation, in
    /// the order of the portals array.
    /// </summary>
    private static PreparationGeometry.Port[] Ports(Node node) => JsonData.A(node.Room, "portals")
        .OfType<JsonObject>().Select(p => PreparationGeometry.Portal(node.Room, p, node.Position, node.Rotation)).ToArray();

    /// <summary>
    /// Fisher–Yates shuffle; RandiRange is used with inclusive bounds here and elsewhere, so j may
    /// equal i.
    /// </summary>
    private static void Shuffle<T>(List<T> items, PreparationRandom rng)
    {
        for (var i = items.Count - 1; i > 0; --i) { var j = (int)rng.RandiRange(0, i); (items[i], items[j]) = (items[j], items[i]); }
    }

    public static JsonObject Compose(JsonObject source, JsonObject profile, long seed)
    {
        // An invalid policy or profile gives an empty object, the same result as running out of
        // attempts.
        if (!Valid(source, profile)) return new();
        var policy = JsonData.O(source, "generation"); var catalog = new StableMap<string, JsonObject>();
        foreach (var room in JsonData.A(profile, "rooms").OfType<JsonObject>()) catalog.Add(JsonData.S(room, "id"), room);
        var bounds = JsonData.A(profile, "bounds");
        var min = new V2d(FixedNode.Number(bounds[0]), FixedNode.Number(bounds[1]));
        // Bounds are read as [x, z, width, depth], so the maximum corner is min plus the size; the
        // box is then grown by a negative Half to keep rooms away from the edge.
        var area = new PreparationGeometry.Box(min, min + new V2d(FixedNode.Number(bounds[2]), FixedNode.Number(bounds[3]))).Grow(-PreparationGeometry.Half);
        var rng = new PreparationRandom(); rng.InitializeRandom(seed); var roles = JsonData.A(policy, "roles").OfType<JsonObject>().ToArray();
        for (var attempt = 0; attempt < 96; ++attempt)
        {
            // The room count is drawn inclusively between the two room_count values, and it
            // includes the objective.
            var count = (int)rng.RandiRange(JsonData.Integer(JsonData.A(policy, "room_count")[0], "value"), JsonData.Integer(JsonData.A(policy, "room_count")[1], "value"));
            var nodes = new List<Node>(); Node? objective = null;
            foreach (var role in roles)
            {
                // Each role draws one room from its own pool; the objective is held apart because
                // it is placed before any other room.
                var pool = JsonData.A(role, "room_pool"); var node = new Node(JsonData.S(role, "id"), JsonData.S(role, "role"), catalog[pool[(int)rng.RandiRange(0, pool.Count - 1)].GetValue<string>()], default, default);
                if (node.Role == "objective") objective = node; else nodes.Add(node);
            }
            var reserved = new StableSet<string>(roles.Select(r => JsonData.S(r, "id")));
            var fillers = 0;
            // Fillers are added until the nodes plus the objective reach count. For example, count
            // 6 with three roles leaves two nodes, so three fillers are added. Valid keeps the
            // number of roles at or below the minimum count, so roles never exceed count.
            while (nodes.Count + 1 < count)
            {
                var id = "generated_" + fillers++.ToString(System.Globalization.CultureInfo.InvariantCulture);
                // Skips generated ids that clash with a role id, and the counter still advances.
                if (!reserved.Add(id)) continue; var pool = JsonData.A(policy, "room_pool");
                nodes.Add(new(id, "combat", catalog[pool[(int)rng.RandiRange(0, pool.Count - 1)].GetValue<string>()], default, default));
            }
            // After the shuffle, start nodes are moved to the end so that the start room is
            // attached last.
            Shuffle(nodes, rng); nodes = [.. nodes.Where(n => n.Role != "start"), .. nodes.Where(n => n.Role == "start")];
            // The objective gets a random quarter turn, or 0 when the room forbids rotation.
            objective = objective! with { Rotation = JsonData.B(objective.Room, "allow_rotation", true) ? (int)rng.RandiRange(0, 3) * 90 : 0 };
            var half = PreparationGeometry.Bounds(Shape(objective), 0).Size * PreparationGeometry.Half;
            var slot = rng.RandiRange(0, 3) switch { 0 => new V2d(-1, -1), 1 => new V2d(1, -1), 2 => new V2d(1, 1), _ => new V2d(-1, 1) };
            var leeway = area.Size * PreparationGeometry.Half - half;
            // The leeway is half the area minus half the room, so center plus or minus leeway puts
            // the room against a corner. For example, a 40-wide area centered at 0 with a room
            // half-width of 8 gives 12, and slot (1,-1) places the room at (12,-12).
            objective = objective with { Position = area.Center + new V2d(leeway.X * slot.X, leeway.Z * slot.Z) };
            var placed = new List<Node> { objective };
            // Failing to place any pending room ends this attempt and starts the next with fresh
            // draws.
            if (!Grow(placed, nodes, area, rng)) continue;
            var edges = Choose(placed.Count, Connections(placed), policy, rng);
            // Choose may still return links that share a port, so this check rejects any room port
            // used twice.
            if (edges.Count == 0 || !Compatible(edges)) continue;
            // The objective always sits at index 0, since placed began with it.
            var adjacency = Adjacency(placed.Count, edges); var assigned = new StableMap<string, int> { [objective.Id] = 0 }; var assignWork = 0;
            if (!Assign(0, [.. roles.Where(r => JsonData.S(r, "role") != "objective")], placed, adjacency, assigned, policy, ref assignWork))
                continue;
            var provided = new StableSet<string>(roles.Select(r => JsonData.S(r, "id")));
            // Every node is first renamed generated_j, with x appended until the name clashes with
            // no role id; a role named generated_1, for example, pushes node 1 to generated_1x.
            // Then the loop below stamps each role's id and role onto its assigned node.
            for (var j = 0; j < placed.Count; j++) { var generated = "generated_" + j.ToString(System.Globalization.CultureInfo.InvariantCulture); while (provided.Contains(generated)) generated += "x"; placed[j] = placed[j] with { Id = generated, Role = "combat" }; }
            var startIndex = -1;
            foreach (var role in roles) { var index = assigned[JsonData.S(role, "id")]; placed[index] = placed[index] with { Id = JsonData.S(role, "id"), Role = JsonData.S(role, "role") }; if (placed[index].Role == "start") startIndex = index; }
            var routes = new JsonObject();
            // Each route becomes a list of node ids resolved with the final adjacency, so it
            // matches what Assign accepted.
            foreach (var route in JsonData.A(policy, "routes").OfType<JsonObject>()) routes[JsonData.S(route, "id")] = new JsonArray([.. Route(route, assigned, adjacency).Select(i => (JsonNode)JsonValue.Create(placed[i].Id)!)]);
            var result = (JsonObject)source.DeepClone();
            var nodesJson = new JsonArray(); var linksJson = new JsonArray();
            foreach (var node in placed) nodesJson.Add(new JsonObject { ["id"] = node.Id, ["role"] = node.Role, ["p"] = PreparationGeometry.Json(node.Position), ["room_pool"] = new JsonArray((JsonNode)JsonData.S(node.Room, "id")!), ["rotation"] = FixedNode.Node(node.Rotation) });
            foreach (var link in edges) linksJson.Add(new JsonObject { ["a"] = placed[link.A].Id, ["b"] = placed[link.B].Id, ["a_port"] = link.APort, ["b_port"] = link.BPort, ["width"] = FixedNode.Node(link.Width) });
            result["nodes"] = nodesJson; result["links"] = linksJson; result["generated_routes"] = routes;
            // extra_links counts the links beyond the spanning tree's placed.Count - 1, and
            // goal_hops is the hop length of the shortest path from the start to the objective.
            result["generation_result"] = new JsonObject { ["version"] = Version, ["kind"] = "socket_growth_v3", ["seed"] = seed, ["search_attempt"] = attempt, ["room_count"] = placed.Count, ["extra_links"] = edges.Count - placed.Count + 1, ["goal_hops"] = Path(adjacency, startIndex, 0, new()).Count - 1 };
            return result;
        }
        return new();
    }

    /// <summary>
    /// Places the pending nodes in order. For each node it gathers every legal attachment to a free
    /// port of a placed room and picks one at random by weight. The work budget of 16000 covers the
    /// whole call, not each node.
    /// </summary>
    private static bool Grow(List<Node> placed, List<Node> pending, PreparationGeometry.Box bounds, PreparationRandom rng)
    {
        var work = 0; var ports = placed.Select(Ports).ToList();
        foreach (var added in pending)
        {
            var candidates = new List<Candidate>(); var seen = new StableSet<(long, long, long)>();
            // Holds the links among the rooms placed so far, both to skip ports that are already
            // joined and to test whether a candidate can coexist with them.
            var edgesBeforeAddition = Connections(placed, ports);
            var addedPorts = Ports(added);
            for (var parent = 0; parent < placed.Count; ++parent) for (var attach = 0; attach < ports[parent].Length; ++attach)
            {
                var outgoing = ports[parent][attach];
                // A port already used by an existing link cannot take another room.
                if (edgesBeforeAddition.Any(e => e.A == parent && e.APort == outgoing.Id || e.B == parent && e.BPort == outgoing.Id)) continue;
                foreach (var incoming in addedPorts)
                {
                    // Rotation is kept in raw fixed-point units: 90 * Fix.Scale per quarter turn and
                    // 360 * Fix.Scale for a full turn. The "+ 2" turns the incoming port to face the
                    // outgoing one. The double modulo keeps negative sums in [0, 360). Example:
                    // parent at 0 with both ports on edge 0 gives (0 - 0 + 2) * 90 = 180 degrees.
                    var rotation = new Fix(((placed[parent].Rotation.Raw + (outgoing.Edge - incoming.Edge + 2) * 90L * Fix.Scale) % (360L * Fix.Scale) + 360L * Fix.Scale) % (360L * Fix.Scale));
                    // A room that forbids rotation accepts only candidates whose total rotation
                    // comes out as 0.
                    if (!JsonData.B(added.Room, "allow_rotation", true) && rotation != 0) continue;
                    // The outgoing direction and the rotated incoming direction must nearly
                    // cancel, within four raw units on each axis, so the two portals face each
                    // other.
                    if (Fix.Abs((outgoing.Direction + PreparationGeometry.Rotate(incoming.Direction, rotation)).X) > new Fix(4) || Fix.Abs((outgoing.Direction + PreparationGeometry.Rotate(incoming.Direction, rotation)).Z) > new Fix(4)) continue;
                    if (++work > 16000) return false;
                    // The position is chosen so that the rotated incoming port lands exactly on
                    // the outgoing port.
                    var position = outgoing.Position - PreparationGeometry.Rotate(incoming.Position, rotation);
                    // Different port pairs can produce the same pose, so duplicates are dropped
                    // before the costly overlap and link tests.
                    if (!seen.Add((position.X.Raw, position.Z.Raw, rotation.Raw))) continue;
                    var candidate = added with { Position = position, Rotation = rotation };
                    var shape = Shape(candidate); if (!PreparationGeometry.Enclosed(shape, bounds) || placed.Any(other => PreparationGeometry.Overlaps(shape, Shape(other)))) continue;
                    var all = new List<Node>(placed) { candidate }; var portsAll = new List<PreparationGeometry.Port[]>(ports) { Ports(candidate) };
                    // Links are collected from the new room to every existing room, so a single
                    // placement can close loops through other ports.
                    var links = new List<Link>(); for (var existing = 0; existing < placed.Count; ++existing) links.AddRange(Between(all, existing, all.Count - 1, portsAll));
                    if (links.Count == 0 || !Compatible(edgesBeforeAddition.Concat(links))) continue;
                    // The weight is 1 + 2 × (links - 1): one link gives 1 and three links give 5,
                    // which favors placements that add extra connections.
                    candidates.Add(new(candidate, portsAll[portsAll.Count - 1], 1 + 2 * Math.Max(0, links.Count - 1)));
                }
            }
            if (candidates.Count == 0) return false;
            // The checked sum throws on overflow instead of wrapping.
            var total = 0; foreach (var c in candidates) total = checked(total + c.Weight);
            // Weighted pick: with weights 1 and 5 the total is 6, and a draw of 3 survives the
            // first subtraction (3 - 1 = 2) and selects the second candidate (2 - 5 < 0).
            var pick = rng.RandiRange(0, total - 1);
            foreach (var candidate in candidates)
            {
                pick -= candidate.Weight;
                if (pick < 0) { placed.Add(candidate.Node); ports.Add(candidate.Ports); break; }
            }
        }
        return true;
    }

    /// <summary>
    /// Lists every port join between every pair a &lt; b; ports are computed here when the caller
    /// supplies none.
    /// </summary>
    private static List<Link> Connections(List<Node> nodes, List<PreparationGeometry.Port[]>? ports = null)
    {
        ports ??= nodes.Select(Ports).ToList(); var result = new List<Link>();
        for (var a = 0; a < nodes.Count; ++a) for (var b = a + 1; b < nodes.Count; ++b) result.AddRange(Between(nodes, a, b, ports));
        return result;
    }

    private static List<Link> Between(List<Node> nodes, int a, int b, List<PreparationGeometry.Port[]> ports)
    {
        // Overlapping rooms never link, even when their ports line up.
        var result = new List<Link>(); if (PreparationGeometry.Overlaps(Shape(nodes[a]), Shape(nodes[b]))) return result;
        foreach (var outer in ports[a]) foreach (var inner in ports[b]) if (PreparationGeometry.Joins(outer, inner)) result.Add(new(a, b, outer.Id, inner.Id, outer.Width));
        return result;
    }

    /// <summary>
    /// Each (room index, port id) pair may appear in at most one link.
    /// </summary>
    private static bool Compatible(IEnumerable<Link> edges)
    {
        var used = new StableSet<(int, string)>();
        foreach (var e in edges) if (!used.Add((e.A, e.APort)) || !used.Add((e.B, e.BPort))) return false;
        return true;
    }

    /// <summary>
    /// A Kruskal-style union–find over the shuffled links keeps the first link joining two
    /// components as a tree edge and counts the rest as extras. The result is empty unless the tree
    /// spans all rooms and enough extras exist.
    /// </summary>
    private static List<Link> Choose(int count, List<Link> available, JsonObject policy, PreparationRandom rng)
    {
        var edges = new List<Link>(available); Shuffle(edges, rng);
        var parents = Enumerable.Range(0, count).ToArray();
        // Find walks the parent chain without path compression.
        int Find(int i) { while (parents[i] != i) i = parents[i]; return i; }
        var tree = new List<Link>(); var extras = new List<Link>();
        foreach (var edge in edges) { var a = Find(edge.A); var b = Find(edge.B); if (a != b) { parents[a] = b; tree.Add(edge); } else extras.Add(edge); }
        var min = JsonData.Integer(JsonData.A(policy, "extra_links")[0], "value");
        if (tree.Count != count - 1 || extras.Count < min) return [];
        // The extra-link target is capped by the policy maximum, by the extras available and by
        // the MaxLinks budget left after the tree; falling below the minimum fails.
        var target = Math.Min(JsonData.Integer(JsonData.A(policy, "extra_links")[1], "value"), Math.Min(extras.Count, MaxLinks - tree.Count)); if (target < min) return [];
        // Extras come from the front of the already shuffled list, so which ones are kept is
        // random.
        var extraCount = (int)rng.RandiRange(min, target); for (var i = 0; i < extraCount; ++i) tree.Add(extras[i]);
        return tree;
    }

    /// <summary>
    /// Builds an undirected adjacency list; two links between the same rooms give duplicate
    /// neighbor entries.
    /// </summary>
    private static List<int>[] Adjacency(int count, List<Link> links)
    {
        var result = new List<int>[count]; for (var i = 0; i < count; ++i) result[i] = [];
        foreach (var link in links) { result[link.A].Add(link.B); result[link.B].Add(link.A); }
        return result;
    }

    /// <summary>
    /// Breadth-first search returns a shortest hop path that includes both ends, so from == to
    /// gives a one-element list. It returns an empty list when either end is negative or blocked,
    /// or when no path exists. The previous map also serves as the visited set.
    /// </summary>
    private static List<int> Path(List<int>[] adjacency, int from, int to, StableSet<int> blocked)
    {
        if (from < 0 || to < 0 || blocked.Contains(from) || blocked.Contains(to)) return [];
        var queue = new List<int> { from }; var previous = new StableMap<int, int> { [from] = -1 };
        for (var i = 0; i < queue.Count; ++i)
        {
            var current = queue[i]; if (current == to)
            { var result = new List<int>(); while (current >= 0) { result.Add(current); current = previous[current]; } result.Reverse(); return result; }
            foreach (var next in adjacency[current]) if (!blocked.Contains(next) && !previous.ContainsKey(next)) { previous.Add(next, current); queue.Add(next); }
        }
        return [];
    }

    /// <summary>
    /// Joins the shortest legs between consecutive route roles into one node list. Each leg avoids
    /// the route's avoid rooms, the rooms already used except the leg's own start, and the rooms of
    /// later roles so they are not crossed early. A route that fails, or that runs past 16 entries,
    /// yields an empty list.
    /// </summary>
    private static List<int> Route(JsonObject route, StableMap<string, int> assigned, List<int>[] adjacency)
    {
        var result = new List<int>(); var blocked = new StableSet<int>(JsonData.Strings(JsonData.A(route, "avoid")).Select(id => assigned[id]));
        var roles = JsonData.Strings(JsonData.A(route, "roles")).ToArray();
        for (var leg = 0; leg + 1 < roles.Length; ++leg)
        {
            var from = assigned[roles[leg]]; var to = assigned[roles[leg + 1]];
            var legBlocked = new StableSet<int>(blocked); foreach (var prior in result) if (prior != from) legBlocked.Add(prior);
            for (var later = leg + 2; later < roles.Length; ++later) legBlocked.Add(assigned[roles[later]]);
            var path = Path(adjacency, from, to, legBlocked); if (path.Count == 0) return [];
            // The first node of each leg after the first repeats the previous leg's end, so it is
            // removed.
            if (result.Count > 0) path.RemoveAt(0); result.AddRange(path);
        }
        return result.Count <= 16 ? result : [];
    }

    /// <summary>
    /// Used as pruning: only routes whose roles and avoid ids are all assigned are checked, because
    /// Route indexes assigned for each of those ids.
    /// </summary>
    private static bool Partial(JsonObject policy, StableMap<string, int> assigned, List<int>[] adjacency)
    {
        foreach (var route in JsonData.A(policy, "routes").OfType<JsonObject>())
            if (JsonData.Strings(JsonData.A(route, "roles")).Concat(JsonData.Strings(JsonData.A(route, "avoid"))).All(assigned.ContainsKey) && Route(route, assigned, adjacency).Count == 0) return false;
        return true;
    }

    /// <summary>
    /// Depth-first backtracking assigns roles in order to distinct placed rooms whose catalog id is
    /// in the role's pool, pruning with Partial after each choice. The work budget is shared by ref
    /// across the whole search, and on success assigned holds the full mapping.
    /// </summary>
    private static bool Assign(int index, JsonObject[] roles, List<Node> nodes, List<int>[] adjacency, StableMap<string, int> assigned, JsonObject policy, ref int work)
    {
        if (work >= 12000) return false;
        if (index == roles.Length) return Partial(policy, assigned, adjacency);
        var role = roles[index]; var pool = JsonData.Strings(JsonData.A(role, "room_pool"));
        for (var candidate = 0; candidate < nodes.Count; ++candidate)
        {
            // A room already assigned to another role, or whose id is not in this role's pool, is
            // skipped.
            if (assigned.Values.Contains(candidate) || !pool.Contains(JsonData.S(nodes[candidate].Room, "id"), StringComparer.Ordinal)) continue;
            if (++work >= 12000) return false;
            // The start must be at least min_goal_hops from the objective, which is index 0
            // because placed begins with it.
            if (JsonData.S(role, "role") == "start" &&
                Path(adjacency, candidate, 0, new()).Count - 1 < JsonData.I(policy, "min_goal_hops")) continue;
            assigned.Add(JsonData.S(role, "id"), candidate);
            if (Partial(policy, assigned, adjacency) && Assign(index + 1, roles, nodes, adjacency, assigned, policy, ref work)) return true;
            // Undoes the choice so the next candidate starts from the same partial mapping.
            assigned.Remove(JsonData.S(role, "id"));
        }
        return false;
    }

    /// <summary>
    /// Accepts only a JSON value inside the inclusive range [low, high], and requires an integer
    /// when whole is set; parse and rule errors count as a rejection.
    /// </summary>
    private static bool Number(JsonNode? n, Fix low, Fix high, bool whole = false)
    {
        if (n is not JsonValue) return false;
        try { var value = whole ? Fix.FromInt(JsonData.Integer(n, "value")) : FixedNode.Number(n); return value >= low && value <= high; }
        catch (Exception error) when (error is FormatException or OverflowException or RuleException) { return false; }
    }

    private static bool Valid(JsonObject source, JsonObject profile)
    {
        // Requires the socket_growth_v3 kind and rejects any policy that carries gap_values.
        if (source["generation"] is not JsonObject policy || JsonData.S(policy, "kind") != "socket_growth_v3" || policy.ContainsKey("gap_values")) return false;
        var counts = JsonData.A(policy, "room_count"); var links = JsonData.A(policy, "extra_links");
        if (counts.Count != 2 || !counts.All(n => Number(n, Fix.FromInt(3), MaxRooms, true)) || FixedNode.Number(counts[0]) > FixedNode.Number(counts[1])) return false;
        // The largest tree plus the most extras must fit MaxLinks: 12 rooms give 11 tree links,
        // and 11 + 3 = 14 passes.
        if (links.Count != 2 || !links.All(n => Number(n, 0, Fix.FromInt(3), true)) || FixedNode.Number(links[0]) > FixedNode.Number(links[1]) || FixedNode.Number(counts[1]) - 1 + FixedNode.Number(links[1]) > MaxLinks) return false;
        // The start must be at least one hop from the objective, and no more than the minimum room
        // count allows.
        if (!Number(policy["min_goal_hops"], 1, FixedNode.Number(counts[0]) - 1, true)) return false;
        var rooms = JsonData.A(profile, "rooms"); var bounds = JsonData.A(profile, "bounds");
        // Bounds must have four entries within ±64, and the width and depth must each be at least
        // 8.
        if (rooms.Count > 64 || bounds.Count != 4 || !bounds.All(n => Number(n, Fix.FromInt(-64), 64)) || FixedNode.Number(bounds[2]) < 8 || FixedNode.Number(bounds[3]) < 8) return false;
        var ids = new StableSet<string>();
        foreach (var node in rooms)
        {
            if (node is not JsonObject room || room["id"] is not JsonValue || !ids.Add(JsonData.S(room, "id"))) return false;
            if (JsonData.A(room, "size").Count != 2 || !JsonData.A(room, "size").All(n => Number(n, Fix.FromInt(8), Fix.FromInt(32))) ||
                room["allow_rotation"] is JsonValue rotation && !rotation.TryGetValue<bool>(out _)) return false;
            var portals = JsonData.A(room, "portals"); if (portals.Count == 0 || portals.Count > 8) return false;
            var portIds = new StableSet<string>(); var frames = new List<PreparationGeometry.Port>();
            foreach (var next in portals)
            {
                // Each portal needs a unique non-empty id, an integer edge from 0 to 3, and
                // position, width_ratio and angle within the ranges checked here.
                if (next is not JsonObject p || JsonData.S(p, "id") == "" || !portIds.Add(JsonData.S(p, "id")) || !Number(p["edge"], 0, Fix.FromInt(3), true) ||
                    !Number(p["position"], -1, Fix.One) || !Number(p["width_ratio"], new(6554), Fix.One) || !Number(p["angle"], Fix.FromInt(-360), Fix.FromInt(360))) return false;
                var frame = PreparationGeometry.Portal(room, p, default, default);
                // Rejects portals whose computed frame falls under the raw thresholds for
                // projection, width or available space.
                if (frame.Projection < new Fix(13107) || frame.Width < Fix.One || frame.Available < new Fix(-66)) return false;
                // Two portals on the same edge must be farther apart than half their combined
                // openings plus a raw margin.
                if (frames.Any(other => other.Edge == frame.Edge && Fix.Abs(other.Offset - frame.Offset) < (other.Opening + frame.Opening) * PreparationGeometry.Half + new Fix(6554))) return false;
                frames.Add(frame);
            }
        }
        var pool = JsonData.A(policy, "room_pool"); if (pool.Count == 0 || pool.Count > 64 || !JsonData.Strings(pool).All(ids.Contains)) return false;
        // Keeping the role count at or below the minimum room count lets every drawn count hold
        // all roles.
        var roles = JsonData.A(policy, "roles"); if (roles.Count < 2 || roles.Count > FixedNode.Number(counts[0])) return false;
        var roleIds = new StableSet<string>(); int starts = 0, objectives = 0;
        foreach (var role in roles)
        {
            if (role is not JsonObject r || JsonData.S(r, "id") == "" || !roleIds.Add(JsonData.S(r, "id")) ||
                !new[] { "start", "combat", "objective" }.Contains(JsonData.S(r, "role"), StringComparer.Ordinal)) return false;
            if (JsonData.A(r, "room_pool").Count == 0 || !JsonData.Strings(JsonData.A(r, "room_pool")).All(ids.Contains)) return false;
            if (JsonData.S(r, "role") == "start") starts++; if (JsonData.S(r, "role") == "objective") objectives++;
        }
        // Exactly one start and one objective are allowed, with at most eight routes.
        if (starts != 1 || objectives != 1 || JsonData.A(policy, "routes").Count > 8) return false;
        var routeIds = new StableSet<string>();
        foreach (var route in JsonData.A(policy, "routes"))
        {
            if (route is not JsonObject r || JsonData.S(r, "id") == "" || !routeIds.Add(JsonData.S(r, "id")) || JsonData.A(r, "roles").Count < 2 ||
                !JsonData.Strings(JsonData.A(r, "roles")).Concat(JsonData.Strings(JsonData.A(r, "avoid"))).All(roleIds.Contains)) return false;
            // A route may not name a role twice or list the same role in both roles and avoid.
            var aimed = new StableSet<string>(); foreach (var id in JsonData.Strings(JsonData.A(r, "roles"))) if (!aimed.Add(id) || JsonData.Strings(JsonData.A(r, "avoid")).Contains(id, StringComparer.Ordinal)) return false;
        }
        return true;
    }
}
