/*
 * Converts between Godot dictionary packets and the combat geometry service. Incoming packets
 * carry an ABI version, a "tables" dictionary of flat integer and float column arrays, and handle
 * fields. These are validated and parsed into shapes, terrain, height regions, covers, masks and
 * movement profiles before they reach _geometry. Responses are Godot dictionaries with "ok",
 * "world_epoch" and "id", or flat column tables for batch results. Geometry is addressed by a
 * world epoch plus id pair, and batch calls reject packets whose epoch differs from the handle's.
 * Variants read from dictionaries are disposed once converted.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Protocol1401.Combat;

public partial class CombatBridge : RefCounted {
    /// <summary>
    /// Uses the canonical key from PacketKeys.Values when one exists, otherwise a temporary Variant
    /// built from the string. The using disposes the passed-in value after the dictionary has been
    /// assigned, so callers hand over a Variant they no longer need.
    /// </summary>
    static void SetOwnedValue(Godot.Collections.Dictionary target, string key, Godot.Variant value) {
        using var ownedValue = value;
        if (CombatBridge.PacketKeys.Values.TryGetValue(key, out var canonicalKey)) target[canonicalKey] = value;
        else { using Godot.Variant dynamicKey = key; target[dynamicKey] = value; }
    }
    /// <summary>
    /// The temporary key Variant is disposed in finally on both hit and miss. The value that comes
    /// out belongs to the caller, who must dispose it.
    /// </summary>
    static bool TryReadOwnedValue(Godot.Collections.Dictionary source, string key, out Godot.Variant value) {
        if (CombatBridge.PacketKeys.Values.TryGetValue(key, out var canonicalKey)) return source.TryGetValue(canonicalKey, out value);
        Godot.Variant dynamicKey = key;
        try { return source.TryGetValue(dynamicKey, out value); } finally { dynamicKey.Dispose(); }
    }

    /// <summary>
    /// Reads an owned Godot Variant and throws <c>CombatInputException</c>
    /// if it is missing or its type does not match; a mismatched value is disposed.
    /// </summary>
    static Godot.Variant ReadOwnedValue(Godot.Collections.Dictionary source, string key, Godot.Variant.Type type, string detail, Godot.Variant.Type? alternate = null, string? detailSuffix = null) {
        // Both the missing case and the wrong-type case throw the same message, detail followed by
        // detailSuffix. For example, Integer(packet, "id") throws "Expected integer id".
        if (!TryReadOwnedValue(source, key, out var value))
            throw new CombatInputException($"{detail}{detailSuffix}");
        // When alternate is null, no VariantType compares equal to it, so only the exact type
        // passes.
        if (value.VariantType != type && value.VariantType != alternate) {
            value.Dispose();
            throw new CombatInputException($"{detail}{detailSuffix}");
        }
        return value;
    }
    /// <summary>
    /// Encodes each result as five integer columns and three float columns. The integers are
    /// request id, result code, reachable as 0 or 1, start offset into points, and count of point
    /// longs. The floats are the raw BlockedAt coordinates. Every result's points go into one
    /// shared flat XYZ array. Example: two results with 2 and 1 points give columns[3]=0,
    /// columns[4]=6, columns[8]=6, columns[9]=3, and 9 point longs.
    /// </summary>
    static Godot.Collections.Dictionary WriteGeometry(FrameSlice<GeometryResult> results) {
        // An empty input still yields a table carrying an empty "points" array, so readers find
        // the same keys either way.
        if (results.Length == 0) {
            var empty = Table([], [], default);
            SetOwnedValue(empty, "points", Array.Empty<long>());
            return empty;
        }
        var columns = new long[results.Length * 5]; var floats = new long[results.Length * 3]; var points = new List<long>();
        for (int i = 0; i < results.Length; i++) {
            var result = results[i];
            int c = i * 5, f = i * 3;
            columns[c] = result.RequestId; columns[c + 1] = (int)result.ResultCode; columns[c + 2] = result.Reachable ? 1 : 0;
            // points.Count is read before this result's points are appended, so it marks where
            // they start.
            columns[c + 3] = points.Count; columns[c + 4] = result.Points.Length * 3;
            floats[f] = result.BlockedAt.X.Raw; floats[f + 1] = result.BlockedAt.Y.Raw; floats[f + 2] = result.BlockedAt.Z.Raw;
            foreach (var p in result.Points) { points.Add(p.X.Raw); points.Add(p.Y.Raw); points.Add(p.Z.Raw); }
        }
        var tables = Table(columns, floats, default);
        // If attaching points throws, the table already built is disposed before the exception is
        // rethrown.
        try {
            SetOwnedValue(tables, "points", points.ToArray());
            return tables;
        } catch {
            tables.Dispose();
            throw;
        }
    }

    /// <summary>Move prepared pathing into no-view combat-decision mode before first step.</summary>
    public Godot.Collections.Dictionary TakeUnstartedGeometry(CombatBridge source) => Boundary(() => {
            // A transfer needs both bridges undisposed, no combat worker on this bridge, no
            // pending step on the source, and two distinct bridge instances.
            if (_disposed || source._disposed || _combatWorker != null || source._stepPending ||
                ReferenceEquals(this, source)) throw new CombatInputException("Invalid geometry transfer owner");
            // The prepared geometry is taken out on the source's worker and then adopted by this
            // bridge's _geometry, which issues the handle that is returned.
            var taken = source._worker.Invoke(world => world.TakeUnstartedGeometry());
            var handle = _geometry.AdoptPrepared(taken);
            return new Godot.Collections.Dictionary { ["ok"] = true, ["world_epoch"] = handle.WorldEpoch, ["id"] = handle.Id };
        });

    /// <summary>
    /// CombatInputException keeps its own code. ArgumentException and OverflowException, which the
    /// checked casts in the readers can raise, become InvalidInput. Either way a Failure dictionary
    /// is returned instead of an exception.
    /// </summary>
    public Godot.Collections.Dictionary PrepareGeometry(Godot.Collections.Dictionary packet) {
        try {
            if (_disposed) throw new CombatInputException("Disposed bridge");
            // Tables checks abi_version before any table is parsed, and the tables dictionary is
            // disposed after ReadGeometry finishes.
            using var tables = Tables(packet); var handle = _geometry.PrepareGeometry(ReadGeometry(packet, tables));
            return new Godot.Collections.Dictionary { ["ok"] = true, ["world_epoch"] = handle.WorldEpoch, ["id"] = handle.Id };
        } catch (CombatInputException error) { return Failure(error.Code, error.Message); }
        catch (ArgumentException error) { return Failure(ResultCode.InvalidInput, error.Message); }
        catch (OverflowException error) { return Failure(ResultCode.InvalidInput, error.Message); }
    }

    /// <summary>Attach mover-specific token, speed, and cost values to a prepared field.</summary>
    public Godot.Collections.Dictionary RegisterGeometryProfile(Godot.Collections.Dictionary handle, Godot.Collections.Dictionary packet) => Boundary(() => {
            if (_disposed) throw new CombatInputException("Disposed bridge");
            using var tables = Tables(packet);
            // The handle is rebuilt from its two integer fields. The response reports the handle
            // that RegisterProfiles returns, not the one passed in.
            var prepared = _geometry.RegisterProfiles(new GeometryHandle(Integer(handle, "world_epoch"), Integer(handle, "id")), ReadMovement(tables));
            return new Godot.Collections.Dictionary { ["ok"] = true, ["world_epoch"] = prepared.WorldEpoch, ["id"] = prepared.Id };
        });
    public Godot.Collections.Dictionary GeometryPreparationDiagnostics(Godot.Collections.Dictionary handle) {
        return new Godot.Collections.Dictionary();
    }
    public int PreparedGeometryCount() => _geometry.PreparedCount;
    public int GeometryLeaseCount() => _geometry.LeaseCount;

    /// <summary>Run immutable query jobs on the per-world executor without command mutation.</summary>
    public Godot.Collections.Dictionary GeometryBatch(Godot.Collections.Dictionary handle, Godot.Collections.Dictionary packet) {
        try {
            if (_disposed) throw new CombatInputException("Disposed bridge");
            // Handle fields are read first, so a malformed handle fails before the packet is
            // examined.
            var prepared = new GeometryHandle(Integer(handle, "world_epoch"), Integer(handle, "id"));
            // The epoch check runs before tables are read. A packet built for another world epoch
            // fails with StaleEpoch and does no work.
            if (Integer(packet, "world_epoch") != prepared.WorldEpoch) throw new CombatInputException("Stale geometry epoch", ResultCode.StaleEpoch);
            using var tables = Tables(packet); var requests = ReadGeometryRequests(tables);
            // Reach requests go to ReachBatch and every other kind goes to GeometryBatch, so
            // results arrive grouped by kind rather than in request order.
            var reach = requests.Where(r => r.Kind == GeometryKind.Reach).ToArray(); var geometry = requests.Where(r => r.Kind != GeometryKind.Reach).ToArray();
            var results = _geometry.ReachBatch(prepared, reach).Concat(_geometry.GeometryBatch(prepared, geometry)).ToArray();
            // The id lookup restores the caller's request order. Results that share a RequestId
            // make ToDictionary throw ArgumentException, which is returned as InvalidInput.
            var indexed = results.ToDictionary(r => r.RequestId); var ordered = requests.Select(r => indexed[r.RequestId]).ToArray();
            // geometryTable and packetTables are disposed at scope end, after they have been
            // stored into their parent dictionaries.
            using var geometryTable = WriteGeometry(ordered); using var packetTables = new Godot.Collections.Dictionary();
            SetOwnedValue(packetTables, "geometry_results", geometryTable);
            var root = new Godot.Collections.Dictionary();
            // If any insertion into root throws, root is disposed before the rethrow, so no partly
            // filled response escapes.
            try {
                SetOwnedValue(root, "ok", true);
                SetOwnedValue(root, "world_epoch", prepared.WorldEpoch);
                SetOwnedValue(root, "tables", packetTables);
                return root;
            } catch {
                root.Dispose();
                throw;
            }
        } catch (CombatInputException error) { return Failure(error.Code, error.Message); }
        catch (ArgumentException error) { return Failure(ResultCode.InvalidInput, error.Message); }
        catch (OverflowException error) { return Failure(ResultCode.InvalidInput, error.Message); }
    }

    /// <summary>
    /// Uses the same handle and epoch checks as GeometryBatch. All requests, whatever their kind,
    /// go to AllReachable, which yields a single boolean.
    /// </summary>
    public Godot.Collections.Dictionary GeometryAllReachable(Godot.Collections.Dictionary handle, Godot.Collections.Dictionary packet) => Boundary(() => {
            if (_disposed) throw new CombatInputException("Disposed bridge");
            var prepared = new GeometryHandle(Integer(handle, "world_epoch"), Integer(handle, "id"));
            if (Integer(packet, "world_epoch") != prepared.WorldEpoch) throw new CombatInputException("Stale geometry epoch", ResultCode.StaleEpoch);
            using var tables = Tables(packet);
            var value = _geometry.AllReachable(prepared, ReadGeometryRequests(tables));
            return new Godot.Collections.Dictionary { ["ok"] = true, ["reachable"] = value };
        });
    /// <summary>
    /// This call has no Boundary or try wrapper, so an exception raised while reading the handle
    /// propagates to the caller.
    /// </summary>
    public void ReleaseGeometry(Godot.Collections.Dictionary handle) => _geometry.ReleaseGeometry(new GeometryHandle(Integer(handle, "world_epoch"), Integer(handle, "id")));
    void DisposeGeometry() => _geometry.Dispose();
    static long Integer(Godot.Collections.Dictionary packet, string key) {
        // Only Variant.Type.Int is accepted, and the temporary Variant is disposed after AsInt64.
        using var value = ReadOwnedValue(packet, key, Variant.Type.Int, "Expected integer ", detailSuffix: key);
        return value.AsInt64();
    }

    static Godot.Collections.Dictionary Tables(Godot.Collections.Dictionary packet) {
        // Only ABI version CombatAbi.Version is accepted. This check runs before any table is read.
        if (Integer(packet, "abi_version") != CombatAbi.Version) throw new CombatInputException("Unsupported ABI");
        // The tables Variant is disposed after the dictionary has been extracted from it.
        using var tables = ReadOwnedValue(packet, "tables", Variant.Type.Dictionary, "Missing tables");
        return tables.AsGodotDictionary();
    }

    // Constant names deliberately form the machine-readable ABI manifest.
    public Godot.Collections.Dictionary Schema() {
        // Only string fields whose names end in "Columns" are exported, along with every int and
        // long constant. Fix fields are exported as their raw value.
        var constants = new Godot.Collections.Dictionary();
        foreach (var field in typeof(CombatAbi).GetFields(BindingFlags.Public | BindingFlags.Static)) {
            if (field.FieldType == typeof(string) && field.Name.EndsWith("Columns", StringComparison.Ordinal)) constants[field.Name] = (string)field.GetRawConstantValue()!;
            else if (field.FieldType == typeof(int)) constants[field.Name] = (int)field.GetRawConstantValue()!;
            else if (field.FieldType == typeof(long)) constants[field.Name] = (long)field.GetRawConstantValue()!;
            else if (field.FieldType == typeof(Fix)) constants[field.Name] = ((Fix)field.GetValue(null)!).Raw;
        }
        var defaults = new Godot.Collections.Dictionary();
        // Each listed record type is created with its parameterless constructor, and every
        // supported property is written out. Booleans become 1 or 0 and enums become longs. A V3d
        // splits into X, Y and Z suffixed entries, a V2d into X and Z only, and any other property
        // type is skipped.
        foreach (var type in new[] { typeof(ActorInit), typeof(ActorDefinition), typeof(MovementProfile), typeof(SensorProfile), typeof(AttackProfile), typeof(ShapeDefinition), typeof(TerrainBody), typeof(HeightRegion), typeof(CommandPayload), typeof(WorldLimits) }) {
            object record = Activator.CreateInstance(type)!; var row = new Godot.Collections.Dictionary();
            foreach (var property in type.GetProperties()) {
                var value = property.GetValue(record);
                if (value is bool bool_) row[property.Name] = bool_ ? 1L : 0L;
                else if (value is Enum enum_) row[property.Name] = Convert.ToInt64(enum_);
                else if (value is int int_) row[property.Name] = int_;
                else if (value is long long_) row[property.Name] = long_;
                else if (value is uint unsigned) row[property.Name] = (long)unsigned;
                else if (value is Fix fix) row[property.Name] = fix;
                else if (value is V3d point) {
                    row[property.Name + "X"] = point.X; row[property.Name + "Y"] = point.Y; row[property.Name + "Z"] = point.Z;
                } else if (value is V2d point2d) { row[property.Name + "X"] = point2d.X; row[property.Name + "Z"] = point2d.Z; }
            }
            defaults[type.Name] = row;
        }
        var enums = new Godot.Collections.Dictionary();
        // Every enum in CombatAbi's namespace is listed as a map from member name to long value.
        foreach (var type in typeof(CombatAbi).Assembly.GetTypes().Where(t => t.IsEnum && t.Namespace == typeof(CombatAbi).Namespace)) {
            var values = new Godot.Collections.Dictionary();
            foreach (var value in Enum.GetValues(type)) values[value.ToString()!] = Convert.ToInt64(value);
            enums[type.Name] = values;
        }
        // "defaults" and "enums" share the same dictionary as the constants, so a constant with
        // either name would be overwritten.
        constants["defaults"] = defaults; constants["enums"] = enums;
        return constants;
    }
    /// <summary>
    /// Column lists are space-separated property names, and StringSplitOptions.RemoveEmptyEntries
    /// tolerates repeated spaces.
    /// </summary>
    static T[] ReadRecords<T>(Rows rows, string integerColumns, string floatColumns) where T : new() =>
        ReadRecords<T>(rows, integerColumns.Split(' ', StringSplitOptions.RemoveEmptyEntries), floatColumns.Split(' ', StringSplitOptions.RemoveEmptyEntries));

    static T[] ReadRecords<T>(Rows rows, string[] integerColumns, string[] floatColumns) where T : new() {
        // Rows are flat: row i's integers start at i*integerColumns.Length and its floats at i*floatColumns.Length.
        int count = rows.Count(integerColumns.Length, floatColumns.Length); if (count == 0) return []; var result = new T[count];
        for (int i = 0; i < count; i++) {
            // Holding the record as object boxes struct types, so the reflection writes in
            // SetScalar land on that box before it is unboxed into the array.
            object record = new T();
            for (int c = 0; c < integerColumns.Length; c++) SetScalar(record, integerColumns[c], rows.I[i * integerColumns.Length + c], true);
            for (int c = 0; c < floatColumns.Length; c++) SetScalar(record, floatColumns[c], rows.F[i * floatColumns.Length + c], false);
            result[i] = (T)record;
        }
        return result;
    }
    /// <summary>
    /// Maps a column name to a property of the same name and converts the value to the property's
    /// type. Flag enums must stay inside their mask. Other enums must be a defined value after a
    /// checked int cast, so out-of-range numbers raise OverflowException. Booleans accept only 0 or
    /// 1, Fix is built from a raw long, and everything else goes through invariant-culture
    /// ChangeType.
    /// </summary>
    static void SetScalar(object record, string column, object value, bool integer) {
        Type type = record.GetType(); var property = type.GetProperty(column);
        if (property != null) {
            Type target = property.PropertyType; object converted;
            if (target.IsEnum) {
                long raw = (long)value;
                if (InputMetadata.TryFlagMask(target, out var flags)) {
                    if ((raw & ~flags) != 0) throw new CombatInputException($"Invalid flag bits {column}");
                }
                else if (!Enum.IsDefined(target, checked((int)raw))) throw new CombatInputException($"Invalid enum {column}");
                converted = Enum.ToObject(target, raw);
            }
            else if (target == typeof(bool)) {
                long number = (long)value; converted = number switch { 0 => false, 1 => true, _ => throw new CombatInputException($"Expected boolean {column}") };
            }
            else if (target == typeof(Fix)) converted = value is Fix f ? f : new Fix((long)value);
            else converted = Convert.ChangeType(value, target, System.Globalization.CultureInfo.InvariantCulture);
            property.SetValue(record, converted);
        } else if (!integer && column.Length > 1 && type.GetProperty(column[..^1])?.PropertyType == typeof(V3d)) {
            var point = (V3d)type.GetProperty(column[..^1])!.GetValue(record)!; Fix fixedValue = (Fix)value;
            var vectorProperty = type.GetProperty(column[..^1])!;
            V3d updated = column[^1] switch {
                'X' => point with { X = fixedValue },
                'Y' => point with { Y = fixedValue },
                'Z' => point with { Z = fixedValue },
                _ => throw new CombatInputException("Invalid component")
            };
            vectorProperty.SetValue(record, updated);
        } else throw new CombatInputException($"Unknown shared column {column}");
    }
    /// <summary>
    /// Casting to uint rejects negative indexes and indexes past the end in one comparison, because
    /// -1 becomes a huge unsigned value.
    /// </summary>
    static T At<T>(T[] rows, int index) { if ((uint)index >= (uint)rows.Length) throw new CombatInputException("Invalid table reference"); return rows[index]; }
    static Fix[] Slice(Fix[] values, long offset, long count) {
        // Testing count against length minus offset, instead of adding offset and count, keeps the
        // check free of long overflow.
        if (offset < 0 || count < 0 || offset > values.Length || count > values.Length - offset) throw new CombatInputException("Invalid array range");
        return values.AsSpan(checked((int)offset), checked((int)count)).ToArray();
    }
    /// <summary>
    /// Ranges are half-open, and a zero-length range passes without being recorded. Example: after
    /// (0,4), the range (3,2) overlaps because 3&lt;4 and 0&lt;5, while (4,2) is accepted.
    /// </summary>
    static void ClaimRange(List<(long Offset, long Count)> ranges, long offset, long count, long length) {
        if (offset < 0 || count < 0 || offset > length || count > length - offset) throw new CombatInputException("Invalid payload range");
        if (count == 0) return;
        foreach (var used in ranges) if (offset < used.Offset + used.Count && used.Offset < offset + count) throw new CombatInputException("Overlapping payload ranges");
        ranges.Add((offset, count));
    }
    static V3d[] Points(Fix[] values, long offset, long count) {
        // Coordinates come in XYZ triples, so the slice length must be a multiple of three.
        var raw = Slice(values, offset, count); if (raw.Length % 3 != 0) throw new CombatInputException("Invalid point array");
        if (raw.Length == 0) return [];
        var points = new V3d[raw.Length / 3];
        for (int i = 0; i < points.Length; i++) points[i] = new(raw[i * 3], raw[i * 3 + 1], raw[i * 3 + 2]);
        return points;
    }

    static ShapeDefinition[] ReadShapes(Godot.Collections.Dictionary tables) {
        // Each shape row has 4 ints (kind, vertex offset, vertex count, rotation phase) and 9
        // floats. Vertices are flat pairs that become V2d points, so a vertex count of 6 gives 3
        // points.
        var rows = new Rows(tables, "shapes"); var vertices = new Rows(tables, "vertices").F; int count = rows.Count(4, 9);
        if (count == 0) return Array.Empty<ShapeDefinition>(); var shapes = new ShapeDefinition[count];
        for (int i = 0; i < count; i++) {
            int iOffset = i * 4, fOffset = i * 9;
            var points = Slice(vertices, rows.I[iOffset + 1], rows.I[iOffset + 2]);
            // The kind is validated only after the vertex range has been sliced, so a bad range
            // reports "Invalid array range" first.
            if (points.Length % 2 != 0 || !Enum.IsDefined(typeof(ShapeKind), rows.Int(iOffset))) throw new CombatInputException("Invalid shape");
            var polygon = new V2d[points.Length / 2]; for (int p = 0; p < polygon.Length; p++) polygon[p] = new(points[p * 2], points[p * 2 + 1]);
            // The checked uint cast makes a negative rotation phase raise OverflowException.
            shapes[i] = new ShapeDefinition { Kind = (ShapeKind)rows.Int(iOffset), Vertices = polygon, Center = new(rows.F[fOffset], rows.F[fOffset + 1]), Size = new(rows.F[fOffset + 2], rows.F[fOffset + 3]), RotationPhase = checked((uint)rows.I[iOffset + 3]), End = new(rows.F[fOffset + 4], rows.F[fOffset + 5]), Radius = rows.F[fOffset + 6], BaseHeight = rows.F[fOffset + 7], Height = rows.F[fOffset + 8] };
        }
        return shapes;
    }
    static TerrainBody[] ReadTerrain(Godot.Collections.Dictionary tables, ShapeDefinition[] shapes) {
        // Each terrain row has 11 ints (id, shape index, then nine flags in property order) and a
        // single float, so Hp for row i sits at F[i].
        var rows = new Rows(tables, "terrain"); int count = rows.Count(11, 1); if (count == 0) return Array.Empty<TerrainBody>(); var result = new TerrainBody[count];
        for (int i = 0; i < count; i++) { int o = i * 11; result[i] = new TerrainBody { Id = rows.I[o + 0], Shape = At(shapes, rows.Int(o + 1)), Hp = rows.F[i], Active = rows.Bool(o + 2), Static = rows.Bool(o + 3), BlocksMovement = rows.Bool(o + 4), BlocksSight = rows.Bool(o + 5), BlocksShots = rows.Bool(o + 6), SolidBoundary = rows.Bool(o + 7), Climbable = rows.Bool(o + 8), HoverCrossable = rows.Bool(o + 9), Invulnerable = rows.Bool(o + 10) }; }
        return result;
    }
    static TerrainMask[] ReadMasks(Godot.Collections.Dictionary tables) {
        // Each mask row has 9 ints: width, height, locomotion mask, then offset and count pairs
        // into mask_values for speed, concealment and smoke. Its 4 floats form the bounds.
        var rows = new Rows(tables, "masks"); var values = new Rows(tables, "mask_values").F; int count = rows.Count(9, 4); var masks = new TerrainMask[count];
        for (int i = 0; i < count; i++) { int o = i * 9, f = i * 4; masks[i] = new TerrainMask { Width = rows.Int(o), Height = rows.Int(o + 1), LocomotionMask = rows.Int(o + 2), Bounds = new Bounds2d(rows.F[f], rows.F[f + 1], rows.F[f + 2], rows.F[f + 3]), Speed = Slice(values, rows.I[o + 3], rows.I[o + 4]), Concealment = Slice(values, rows.I[o + 5], rows.I[o + 6]), Smoke = Slice(values, rows.I[o + 7], rows.I[o + 8]) }; }
        return masks;
    }
    /// <summary>
    /// The first string lists the integer columns and the second lists the float columns, all
    /// resolved by SetScalar through property names.
    /// </summary>
    static MovementProfile[] ReadMovement(Godot.Collections.Dictionary tables) =>
        ReadRecords<MovementProfile>(new Rows(tables, "movement"), "Kind TerrainFollow",
            "Speed Radius Height MaxStep MaxSlope Altitude Ceiling ClimbHeight TerrainSpeed ClimbSpeed ClimbClearance HoverDurationSeconds HoverCooldownSeconds");
    /// <summary>
    /// Callers can pass shapes or movement they have already parsed, and those skip re-reading the
    /// matching tables.
    /// </summary>
    static GeometryInit ReadGeometry(Godot.Collections.Dictionary packet, Godot.Collections.Dictionary tables, ShapeDefinition[]? shapes = null, MovementProfile[]? movement = null) {
        shapes ??= ReadShapes(tables);
        var rows = new Rows(tables, "regions"); int count = rows.Count(3, 3); var heights = new HeightRegion[count];
        // Each region row has 3 ints (shape index, ramp axis, layer) and 3 floats (height, ramp
        // start, ceiling). The ramp axis must be a defined RampAxis value.
        for (int i = 0; i < count; i++) { int io = i * 3, fo = i * 3; if (!Enum.IsDefined(typeof(RampAxis), rows.Int(io + 1))) throw new CombatInputException("Invalid ramp axis"); heights[i] = new HeightRegion { Shape = At(shapes, rows.Int(io)), RampAxis = (RampAxis)rows.Int(io + 1), Layer = rows.Int(io + 2), Height = rows.F[fo], RampFrom = rows.F[fo + 1], Ceiling = rows.F[fo + 2] }; }
        var coverRows = new Rows(tables, "covers"); int coverCount = coverRows.Count(1, 3); var covers = new CoverRegion[coverCount];
        // Each cover row has a single int, the shape index, so the int offset is simply i.
        for (int i = 0; i < coverCount; i++) { int io = i, fo = i * 3; covers[i] = new CoverRegion { Shape = At(shapes, coverRows.Int(io)), DetectionRange = coverRows.F[fo], RevealRange = coverRows.F[fo + 1], CloseRange = coverRows.F[fo + 2] }; }
        using var boundsVariant = ReadOwnedValue(packet, "bounds", Variant.Type.PackedInt64Array, "Missing bounds");
        var boundsValue = boundsVariant.AsInt64Array().Select(v => new Fix(v)).ToArray();
        // Bounds must be exactly four finite raw Fix values, in the order Bounds2d receives them.
        if (boundsValue.Length != 4 || boundsValue.Any(v => !Fix.IsFinite(v))) throw new CombatInputException("Invalid bounds");
        var digestVariant = ReadOwnedValue(packet, "geometry_digest", Variant.Type.String, "Missing digest");
        var ceilingPresent = TryReadOwnedValue(packet, "ceiling", out var ceilingVariant);
        // The ceiling is optional and defaults to (Fix)8 when absent. Both optional-read Variants
        // are disposed once the init has been built.
        using (digestVariant) using (ceilingVariant)
        return new GeometryInit { WorldEpoch = Integer(packet, "world_epoch"), Digest = digestVariant.AsString(), Bounds = new Bounds2d(boundsValue[0], boundsValue[1], boundsValue[2], boundsValue[3]), Bodies = ReadTerrain(tables, shapes), Regions = heights, Covers = covers, Masks = ReadMasks(tables), Profiles = movement ?? ReadMovement(tables), Ceiling = ceilingPresent ? new Fix(ceilingVariant.AsInt64()) : (Fix)8 };
    }
}
