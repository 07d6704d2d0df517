using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Protocol1401.Combat;

namespace Protocol1401.Domain;

/// <summary>
/// Exact plane geometry for map preparation. Points are (x, z), angles are degrees, and JSON points
/// are [x, z] arrays whose elements are numbers or {"$raw": n}.
/// </summary>
public static class PreparationGeometry
{
    /// <summary>
    /// One portal in the frame given to Portal. Opening is the gap length along the edge, Projection
    /// how far the portal faces out of its edge, and Available the free half-length left for its
    /// offset.
    /// </summary>
    public sealed record Port(string Id, int Edge, V2d Position, V2d Direction, Fix Width, Fix Offset, Fix Opening, Fix Projection, Fix Available);
    /// <summary>
    /// An axis-aligned area. Edges belong to the box, as in Bounds2d.
    /// </summary>
    public readonly record struct Box(V2d Min, V2d Max)
    {
        public V2d Size => Max - Min;
        public V2d Center => (Min + Max) * Half;
        internal Bounds2d Area => new(Min.X, Min.Z, Max.X, Max.Z);
        /// <summary>
        /// Every side moves out by d; a negative d shrinks the box.
        /// </summary>
        public Box Grow(Fix d) => From(Area.Grow(d));
        static Box From(Bounds2d b) => new(new V2d(b.MinX, b.MinZ), new V2d(b.MaxX, b.MaxZ));
    }
    public static readonly Fix Half = Fix.Half;
    /// <summary>
    /// A missing or non-array node gives (0, 0), so optional offsets may be left out.
    /// </summary>
    public static V2d Point(JsonNode? node) => node is JsonArray values ? new(FixedNode.Number(values[0]!), FixedNode.Number(values[1]!)) : default;
    public static JsonArray Json(V2d p) => new(FixedNode.Node(p.X), FixedNode.Node(p.Z));
    /// <summary>
    /// Assuming Raw holds 16 fractional bits, as the divisor does, this maps a full turn onto 2^32:
    /// 90 degrees gives 2^30 = 1073741824. Int128 keeps the 32-bit shift from overflowing. The uint
    /// cast wraps, so 360 gives 0 and -90 gives 3221225472.
    /// </summary>
    public static uint Phase(Fix degrees) => (uint)(((Int128)degrees.Raw << 32) / (Int128)(360L * Fix.Scale));
    /// <summary>
    /// Counter-clockwise in (x, z): 90 degrees turns (1, 0) into (0, 1). Quarter turns are exact.
    /// </summary>
    public static V2d Rotate(V2d v, Fix degrees)
    {
        var phase = Phase(degrees); var cos = FixTrig.Cos(phase); var sin = FixTrig.Sin(phase);
        return new V2d(v.X * cos - v.Z * sin, v.X * sin + v.Z * cos);
    }
    public static V2d Transform(V2d point, V2d center, Fix degrees) => center + Rotate(point, degrees);
    /// <summary>
    /// Turns by whole quarter turns in Rotate's direction; any int is folded into 0..3.
    /// </summary>
    public static V2d Quarter(V2d p, int turns) => (((turns % 4) + 4) % 4) switch { 0 => p, 1 => new(-p.Z, p.X), 2 => new(-p.X, -p.Z), _ => new(p.Z, -p.X) };
    /// <summary>
    /// Returns a new copy of the shape moved into the frame: p, from, to and polygon vertices are
    /// transformed, and the frame's angle is added to rotation (0 when absent).
    /// </summary>
    public static JsonObject Transformed(JsonObject shape, V2d center, Fix degrees)
    {
        var result = JsonData.Copy(shape);
        foreach (var key in new[] { "p", "from", "to" }) if (shape[key] is not null) result[key] = Json(Transform(Point(shape[key]), center, degrees));
        if (shape["polygon"] is JsonArray polygon) result["polygon"] = new JsonArray([.. polygon.Select(vertex => (JsonNode)Json(Transform(Point(vertex), center, degrees)))]);
        result["rotation"] = FixedNode.Node(FixedNode.Fixed(shape, "rotation") + degrees);
        return result;
    }
    /// <summary>
    /// Reads one portal of a room placed at center and turned by degrees. The edge comes from
    /// "edge" or "side"; the facing from "angle", or else the edge's outward normal; the width from
    /// "width_ratio" of the usable edge length, or else "width"; the offset along the edge from
    /// "position" of the available length, or else "offset".
    /// </summary>
    public static Port Portal(JsonObject room, JsonObject portal, V2d center, Fix degrees)
    {
        var half = Point(room["size"]) * Half;
        // Edge is wrapped into 0..3, so 5 becomes 1 and -1 becomes 3. An unknown side name gives
        // IndexOf -1, which wraps to 3 (west).
        int edge = portal["edge"] is not null ? JsonData.I(portal, "edge", 0) : Array.IndexOf(new[] { "north", "east", "south", "west" }, JsonData.S(portal, "side", "north")); edge = ((edge % 4) + 4) % 4;
        V2d outward = edge switch { 0 => new(0, -1), 1 => new(1, 0), 2 => new(0, 1), _ => new(-1, 0) }; Fix limit = edge % 2 == 0 ? half.X : half.Z;
        V2d facing = portal["angle"] is not null ? Rotate(new V2d(Fix.One, Fix.Zero), FixedNode.Fixed(portal, "angle")) : outward;
        Fix projection = facing.Dot(outward);
        Fix width = portal["width_ratio"] is not null ? FixedNode.Fixed(portal, "width_ratio") * (limit * 2 - Fix.One) * Fix.Max(projection, Fix.Zero) : FixedNode.Fixed(portal, "width");
        // The divisor is floored at one raw step so a zero or negative projection cannot divide by zero.
        Fix opening = width / Fix.Max(projection, new Fix(1L));
        Fix available = limit - Half - opening * Half;
        // Available is clamped at zero so a doorway too wide for its edge cannot push position past
        // the corner.
        Fix offset = portal["position"] is not null ? FixedNode.Fixed(portal, "position") * Fix.Max(Fix.Zero, available) : FixedNode.Fixed(portal, "offset");
        V2d local = edge % 2 == 0 ? new(offset, outward.Z * half.Z) : new(outward.X * half.X, offset);
        return new Port(JsonData.S(portal, "id"), edge, Transform(local, center, degrees), Rotate(facing, degrees), width, offset, opening, projection, available);
    }
    /// <summary>
    /// Two ports join when they sit at the same point and face each other, both within 4 raw units
    /// per axis. Widths are not compared; a link takes the first port's width.
    /// </summary>
    public static bool Joins(Port a, Port b)
    {
        static bool Near(V2d v) => Fix.Abs(v.X) <= new Fix(4) && Fix.Abs(v.Z) <= new Fix(4);
        return Near(a.Position - b.Position) && Near(a.Direction + b.Direction);
    }
    /// <summary>
    /// A polygon gives the box of its vertices; any other shape the box around its p/size rectangle
    /// turned by rotation. The margin then grows every side.
    /// </summary>
    public static Box Bounds(JsonObject shape, Fix margin = default)
    {
        if (shape["polygon"] is JsonArray polygon)
        {
            var points = polygon.Select(Point).ToArray();
            return new Box(new V2d(points.Min(p => p.X), points.Min(p => p.Z)), new V2d(points.Max(p => p.X), points.Max(p => p.Z))).Grow(margin);
        }
        var center = Point(shape["p"]); var size = Point(shape["size"]) * Half; var phase = Phase(FixedNode.Fixed(shape, "rotation"));
        var cos = Fix.Abs(FixTrig.Cos(phase)); var sin = Fix.Abs(FixTrig.Sin(phase));
        var extent = new V2d(cos * size.X + sin * size.Z, sin * size.X + cos * size.Z);
        return new Box(center - extent, center + extent).Grow(margin);
    }
    /// <summary>
    /// The shape's bounds lie inside the area; touching its edges is allowed.
    /// </summary>
    public static bool Enclosed(JsonObject shape, Box area) { var bounds = Bounds(shape); return area.Area.Contains(bounds.Min) && area.Area.Contains(bounds.Max); }
    /// <summary>
    /// The interiors intersect. Shrinking one side by a raw step turns Bounds2d's touching test into
    /// a strict one, so rooms that only share a wall line do not overlap.
    /// </summary>
    public static bool Overlaps(JsonObject a, JsonObject b) => Bounds(a).Area.Grow(-Fix.Epsilon).Intersects(Bounds(b).Area);
    /// <summary>
    /// The signed shoelace sum; positive means counter-clockwise in (x, z).
    /// </summary>
    public static Fix TwiceArea(IReadOnlyList<V2d> polygon)
    {
        var total = Fix.Zero;
        for (var i = 0; i < polygon.Count; i++) total += polygon[i].Cross(polygon[(i + 1) % polygon.Count]);
        return total;
    }
    /// <summary>
    /// Cuts the extent at every rectangle edge, keeps the cells that are uncovered (complement) or
    /// covered (otherwise), merges them along X and then Z, and returns each result as a new
    /// unrotated {p, size} box.
    /// </summary>
    public static IEnumerable<JsonObject> Partition(IReadOnlyList<JsonObject> rects, Box extent, bool complement)
    {
        var boxes = rects.Select(r => Bounds(r)).ToArray();
        Fix[] Cuts(Func<V2d, Fix> axis) => [.. boxes.SelectMany(b => new[] { axis(b.Min), axis(b.Max) }).Append(axis(extent.Min)).Append(axis(extent.Max)).Where(v => v >= axis(extent.Min) && v <= axis(extent.Max)).Distinct().Order()];
        var xs = Cuts(p => p.X); var zs = Cuts(p => p.Z);
        var result = new List<JsonObject>(); var open = new List<(Fix X0, Fix X1, Fix Z0)>();
        JsonObject Piece(Fix x0, Fix x1, Fix z0, Fix z1) => new() { ["p"] = Json(new V2d((x0 + x1) * Half, (z0 + z1) * Half)), ["size"] = Json(new V2d(x1 - x0, z1 - z0)), ["rotation"] = 0 };
        for (var j = 0; j + 1 < zs.Length; j++)
        {
            // Runs of kept cells in this row; a run continues a rectangle only if it spans the
            // same X range as the row before.
            var runs = new List<(Fix X0, Fix X1)>();
            for (var i = 0; i + 1 < xs.Length; i++)
            {
                bool covered = boxes.Any(b => b.Min.X <= xs[i] && b.Max.X >= xs[i + 1] && b.Min.Z <= zs[j] && b.Max.Z >= zs[j + 1]);
                if (covered == complement) continue;
                if (runs.Count > 0 && runs[^1].X1 == xs[i]) runs[^1] = (runs[^1].X0, xs[i + 1]); else runs.Add((xs[i], xs[i + 1]));
            }
            foreach (var piece in open.Where(o => !runs.Contains((o.X0, o.X1))).ToArray()) { result.Add(Piece(piece.X0, piece.X1, piece.Z0, zs[j])); open.Remove(piece); }
            foreach (var run in runs) if (!open.Any(o => o.X0 == run.X0 && o.X1 == run.X1)) open.Add((run.X0, run.X1, zs[j]));
        }
        foreach (var piece in open) result.Add(Piece(piece.X0, piece.X1, piece.Z0, zs[^1]));
        return result;
    }
    /// <summary>
    /// Checks a pair of RGBA8 terrain weight masks (weights_0 and weights_1, layers 0-3 and 4-7):
    /// equal non-empty whole-texel buffers, 1 to 8 active layers, and no weight on a layer at or
    /// above active. Returns "" when valid, otherwise the first problem.
    /// </summary>
    public static string ValidateTerrainWeights(byte[] first, byte[] second, int active)
    {
        if (active is < 1 or > 8) return "Active terrain layers must be 1 to 8";
        if (first.Length == 0 || first.Length % 4 != 0 || second.Length != first.Length) return "Terrain weight masks must be equal RGBA8 images";
        for (var index = 0; index < first.Length; index++)
            if (index % 4 >= active && first[index] != 0 || index % 4 + 4 >= active && second[index] != 0) return "Inactive terrain layer has weight";
        return "";
    }
}
