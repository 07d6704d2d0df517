/*
 * Turns Godot dictionary packets of flat integer and fixed-point tables into combat inputs, and
 * writes result tables back into Godot dictionaries. ReadInit decodes shapes first, then
 * definitions, mechanism bindings, search rooms, patrol routes, actors, terrain and limits.
 * ReadTick decodes per-tick commands and geometry requests into instance scratch buffers that each
 * call with commands clears and refills. MeasurePreparedCore drives the worker one tick at a time
 * and reports timing and allocation statistics. PrepareTerrainProjection compares terrain views
 * with the last published set and flattens only the changed or removed bodies into reusable
 * arrays. Malformed input raises CombatInputException with ResultCode.InvalidInput.
 */
using Godot;
using System;
using System.Diagnostics;
using System.Reflection;
using System.Text.Json;
using Protocol1401.Presentation;
using Godot.Collections;
using Godot.NativeInterop;
using System.Collections.Generic;
using System.Linq;

namespace Protocol1401.Combat;

public partial class CombatBridge : RefCounted
{
    /// <summary>
    /// Builds the definition table. When previous is given, its actors and attack profiles are
    /// copied as a prefix and only the rows after them are decoded, so a packet may add definitions
    /// but never drop prepared ones.
    /// </summary>
    private static DefinitionTable ReadDefinitions(Dictionary packet, Dictionary tables, ShapeDefinition[] shapes, DefinitionTable? previous = null)
    {
        var rows = new Rows(tables, "definitions");
        // Count takes the integer stride, then the fixed-value stride: each actor row holds 13
        // integers and 30 fixed values.
        var actorCount = rows.Count(13, 30);
        using var idsRaw = ReadOwnedValue(packet, "definition_ids", Variant.Type.PackedStringArray, "Missing definition IDs");
        var ids = idsRaw.AsStringArray();
        // IDs pair one-to-one with actor rows, so definition n gets ids[n].
        if (ids.Length != actorCount) throw new CombatInputException("Definition ID count", ResultCode.InvalidInput);
        var actors = new ActorDefinition[actorCount];
        int preparedActors = previous?.Actors.Length ?? 0;
        // A previous table with more actors than this packet would lose prepared definitions, so
        // it is rejected before anything is copied.
        if (preparedActors > actorCount) throw new CombatInputException("Prepared definitions were removed", ResultCode.InvalidInput);
        if (previous is not null) System.Array.Copy(previous.Actors, actors, preparedActors);
        // Hit parts are optional. An empty array means no actor gets HitParts; otherwise entries
        // are read by definition index.
        var hitParts = packet.TryGetValue("hit_parts_json", out var hitPartsRaw) ? hitPartsRaw.AsStringArray() : System.Array.Empty<string>();
        var behaviors = packet.ContainsKey("behavior_json") ? packet["behavior_json"].AsStringArray() : System.Array.Empty<string>();
        // Behaviors must be either absent or exactly one string per actor.
        if (behaviors.Length != 0 && behaviors.Length != actorCount) throw new CombatInputException("Behavior definition count", ResultCode.InvalidInput);
        for (int definition = preparedActors; definition < actorCount; definition++)
        {
            // Row offsets into the flat columns. Definition 2 starts at integer 26 and fixed value
            // 60.
            int row = definition * 13;
            int floatRow = definition * 30;
            // A negative body shape index (integer column 4) means the actor has no body;
            // otherwise At resolves it into shapes.
            var actor = new ActorDefinition
            {
                Id = ids[definition],
                Body = rows.Int(row + 4) < 0 ? null : At(shapes, rows.Int(row + 4)),
            };
            // A name's position in this list is its column offset in the row: Type is row+0 and
            // MoveProfileId is row+1. BodyShapeIndex at row+4 is skipped because Body already
            // consumed it.
            var integerNames = "Type MoveProfileId SensorProfileId AttackProfileId BodyShapeIndex DefenseClass CrossfeedMaxStacks Installation Destructible BlocksMovement Boss Hackable GuardFrontHalfPhase".Split(' ');
            for (int index = 0; index < integerNames.Length; index++)
                if (integerNames[index] != "BodyShapeIndex") SetScalar(actor, integerNames[index], rows.I[row + index], true);
            // Thirty names, matching the fixed-value stride: Armor is floatRow+0 and
            // ShotNoiseRadius is floatRow+29. The last SetScalar argument is false here and true
            // for the integer columns.
            var floatNames = "Armor AssistRadius GuardFrontScale GuardSideScale GuardRearScale CrossfeedStep CrossfeedTimeoutSeconds AnchorAttackScale AnchorDeploySeconds AnchorDurationSeconds AnchorRecoverySeconds WinchRange WinchSpeed WinchDistance WinchDurationSeconds WinchStopDistance WinchMaxWeight Weight DriveSideScale DriveForwardScale DriveTurnRate KnockbackMultiplier TurnSpeedRadians FireAngleToleranceRadians CameraRotationSeconds CameraRotationRadians CameraExposureSeconds CameraDecayPerSecond MovementNoiseRadius ShotNoiseRadius".Split(' ');
            for (int index = 0; index < floatNames.Length; index++)
                SetScalar(actor, floatNames[index], rows.F[floatRow + index], false);
            if (hitParts.Length != 0)
            {
                // Each entry is a JSON array of objects with a fixed-point weight and a
                // defense_class name. Enum.Parse matches the name case-insensitively and throws if
                // no member matches.
                using var doc = JsonDocument.Parse(hitParts[definition]);
                actor = actor with { HitParts = doc.RootElement.EnumerateArray().Select(part => new PartDefense(FixedJson.ReadFix(part.GetProperty("weight")), Enum.Parse<DefenseClass>(part.GetProperty("defense_class").GetString()!, true))).ToArray() };
            }
            // An empty behavior string leaves Behavior unset; otherwise the string is compiled
            // into the actor.
            actors[definition] = behaviors.Length == 0 || behaviors[definition].Length <= 0 ? actor : actor with { Behavior = BehaviorProgram.Compile(behaviors[definition]) };
        }
        // Ability programs extend the previous attack profiles the same way actors do: the
        // prepared prefix is copied, then each new program is read into a profile.
        using var programsRaw = ReadOwnedValue(packet, "ability_programs", Variant.Type.PackedStringArray, "Missing ability programs");
        var programs = programsRaw.AsStringArray();
        int preparedAttacks = previous?.Attacks.Length ?? 0;
        if (preparedAttacks > programs.Length) throw new CombatInputException("Prepared attacks were removed", ResultCode.InvalidInput);
        var attacks = new AttackProfile[programs.Length];
        if (previous is not null) System.Array.Copy(previous.Attacks, attacks, preparedAttacks);
        for (int attack = preparedAttacks; attack < programs.Length; attack++) attacks[attack] = EffectProgram.ReadProfile(programs[attack]);
        // Binding rows hold two integers: owner definition index, then ability index. The uint
        // casts reject negative values together with values past the end.
        var abilityRows = new Rows(tables, "ability_bindings");
        var bindings = new List<int>[actors.Length];
        for (int definition = 0; definition < actors.Length; definition++) bindings[definition] = new List<int>();
        for (int binding = 0; binding < abilityRows.Count(2, 0); binding++)
        {
            int owner = abilityRows.Int(binding * 2), ability = abilityRows.Int(binding * 2 + 1);
            if ((uint)owner >= actors.Length || (uint)ability >= attacks.Length) throw new CombatInputException("Invalid ability binding", ResultCode.InvalidInput);
            // Bindings are bounds-checked for every row. They are collected only for new
            // definitions, because prepared actors keep the Abilities they already have.
            if (owner >= preparedActors) bindings[owner].Add(ability);
        }
        // Ability order follows binding row order. A repeated row adds the same ability twice.
        for (int definition = preparedActors; definition < actors.Length; definition++) actors[definition] = actors[definition] with { Abilities = bindings[definition].ToArray() };
        // The damage matrix is taken as the fixed-value column of its table, without a stride.
        var matrix = new Rows(tables, "damage_matrix").F;
        // Sensor records take five integer fields and twelve fixed fields by name from the sensors
        // table.
        return new DefinitionTable
        {
            ArmorConstant = new Fix(packet["armor_constant"].AsInt64()), Actors = actors,
            DamageMultipliers = matrix, Movement = ReadMovement(tables), Sensors = ReadRecords<SensorProfile>(new Rows(tables, "sensors"),
                "Layers SeeThroughSmoke IgnoreCover Camera ConePhase",
                "Range EyeHeight HearingRange AssistRadius RevealRange MinElevation MaxElevation CloseRange RetentionRange HearingMemorySeconds HearingUncertainty InvestigationHoldSeconds"), Attacks = attacks,
        };
    }

    /// <summary>
    /// Shapes are read once and shared by definitions and geometry. Geometry also needs the
    /// movement profiles taken from the decoded definitions.
    /// </summary>
    internal static InitPacket ReadInit(Dictionary packet)
    {
        using var tables = Tables(packet);
        var shapes = ReadShapes(tables);
        DefinitionTable definitions = ReadDefinitions(packet, tables, shapes);
        var bindingsRows = new Rows(tables, "mechanism_bindings");
        // Mechanism bindings use three integer columns per row and no fixed values.
        var bindings = new MechanismBinding[bindingsRows.Count(3, 0)];
        for (int i = 0; i < bindings.Length; i++)
        {
            var row = i * 3;
            bindings[i] = new MechanismBinding(bindingsRows.I[row], bindingsRows.I[row + 1], bindingsRows.Int(row + 2));
        }
        // The core version must equal CombatAbi.CoreVersion exactly. The check runs after
        // definitions and bindings have been decoded.
        if (Integer(packet, "core_version") != CombatAbi.CoreVersion) throw new CombatInputException("Unsupported core version", ResultCode.InvalidInput);
        var movement = definitions.Movement;
        var searchRows = new Rows(tables, "search_rooms");
        // Search rooms have no integer columns and four fixed values per room, which become the
        // Bounds2d arguments in order.
        var searchRooms = new Bounds2d[searchRows.Count(0, 4)];
        for (int i = 0; i < searchRooms.Length; i++)
        {
            int offset = i * 4;
            searchRooms[i] = new Bounds2d(searchRows.F[offset], searchRows.F[offset + 1], searchRows.F[offset + 2], searchRows.F[offset + 3]);
        }
        var patrolRows = new Rows(tables, "patrol");
        // Each patrol point has one integer (the actor) and three fixed coordinates. Rows for
        // actors 7, 7, 9 give a two-point route for 7 and a one-point route for 9, each keeping
        // row order.
        int patrolCount = patrolRows.Count(1, 3);
        var routeMap = new StableMap<long, List<V3d>>();
        for (int point = 0; point < patrolCount; point++)
        {
            long actor = patrolRows.I[point];
            if (!routeMap.TryGetValue(actor, out var route)) routeMap[actor] = route = new List<V3d>();
            route.Add(new V3d(patrolRows.F[point * 3], patrolRows.F[point * 3 + 1], patrolRows.F[point * 3 + 2]));
        }
        // Round goes through a checked conversion, so a negative value or one above uint.MaxValue
        // throws OverflowException. Seed is cast without a check, so its bits are kept as is.
        return new InitPacket
        {
            BattlePolicyJson = packet["battle_policy_json"].AsString(), SearchRooms = searchRooms, PatrolRoutes = routeMap.Select(r => new PatrolRoute(r.Key, r.Value.ToArray())).ToArray(),
            WorldEpoch = Integer(packet, "world_epoch"), Seed = (ulong)Integer(packet, "seed"), Round = checked((uint)Integer(packet, "round")),
            ContentDigest = ReadDigest(packet, "content_digest"), RosterDigest = ReadDigest(packet, "roster_digest"),
            Definitions = definitions,
            Actors = ReadRecords<ActorInit>(new Rows(tables, "actor_init"), InputMetadata.ActorIntegers, InputMetadata.ActorFloats), Terrain = ReadGeometry(packet, tables, shapes, movement), MechanismBindings = bindings, Limits = ReadLimits(packet),
        };
    }

    /// <summary>
    /// Starts from the defaults of a new WorldLimits and overrides only the names listed in the
    /// optional limits dictionary.
    /// </summary>
    private static WorldLimits ReadLimits(Dictionary packet)
    {
        var limits = new WorldLimits();
        // With no limits entry, every limit keeps its default.
        if (!TryReadOwnedValue(packet, "limits", out var raw)) return limits;
        using (raw)
        {
            if (raw.VariantType != Variant.Type.Dictionary) throw new CombatInputException("Expected limits dictionary", ResultCode.InvalidInput);
            using var dict = raw.AsGodotDictionary();
            var keys = dict.Keys;
            // The key collection and each key variant are disposed after use because they hold
            // native Godot values.
            using (keys as IDisposable)
            {
                foreach (var key in keys)
                {
                    using var owned = key;
                    if (key.VariantType is not (Variant.Type.String or Variant.Type.StringName)) throw new CombatInputException("Expected limit name", ResultCode.InvalidInput);
                    string name = key.AsString();
                    // A key must name a public property of WorldLimits whose type is int. Any
                    // other name is reported as unknown.
                    PropertyInfo property = typeof(WorldLimits).GetProperty(name) ?? throw new CombatInputException("Unknown limit " + name, ResultCode.InvalidInput);
                    if (property.PropertyType != typeof(int)) throw new CombatInputException("Unknown limit " + name, ResultCode.InvalidInput);
                    // The value is read again through Integer by name and must be in
                    // 1..int.MaxValue. Zero or a negative value is rejected.
                    long value = Integer(dict, name);
                    if (value <= 0 || value > int.MaxValue) throw new CombatInputException("Invalid limit " + name, ResultCode.InvalidInput);
                    SetScalar(limits, name, value, true);
                }
            }
        }
        return limits;
    }

    /// <summary>
    /// Instance method because it reuses the decoded-command buffer and the range lists stored on
    /// the bridge.
    /// </summary>
    private TickInput ReadTick(Dictionary packet)
    {
        using var tables = Tables(packet);
        var commandRows = new Rows(tables, "commands", this);
        var commandPayload = new Rows(tables, "command_payload", this);
        int count = commandRows.Count(12, 0);
        // Payload rows use 20 integer slots and 15 fixed slots per command. The returned count is
        // not used here.
        commandPayload.Count(20, 15);
        // A tick with no commands skips actor and terrain decoding and leaves Commands unset, but
        // still reads geometry requests.
        if (count == 0) return new TickInput { WorldEpoch = Integer(packet, "world_epoch"), ExpectedTick = Integer(packet, "tick"), GeometryRequests = ReadGeometryRequests(tables) };
        var actors = ReadRecords<ActorInit>(new Rows(tables, "actor_init"), InputMetadata.ActorIntegers, InputMetadata.ActorFloats);
        var terrain = ReadTerrain(tables, ReadShapes(tables));
        // The shared command buffer and range lists are emptied before decoding, so commands from
        // the previous tick never carry over.
        _decodedCommands.Clear();
        _decodedCommands.Reserve(count);
        var integerRanges = _commandIntegerRanges;
        var floatRanges = _commandFloatRanges;
        integerRanges.Clear();
        floatRanges.Clear();
        for (int command = 0; command < count; command++)
        {
            // Each command row has 12 integers: columns 0 to 7 are header fields, and 8 to 11 give
            // an offset and length into the integer and fixed payload arrays.
            int row = command * 12;
            // The uint cast turns -1 into 4294967295, so a single comparison rejects both negative
            // kinds and kinds above 20.
            if ((uint)commandRows.Int(row + 2) > 20u) throw new CombatInputException("Invalid command kind", ResultCode.InvalidInput);
            // ClaimRange records each command's integer and fixed slices in the range lists and is
            // given each payload array's length.
            ClaimRange(integerRanges, commandRows.I[row + 8], commandRows.I[row + 9], commandPayload.I.Length);
            ClaimRange(floatRanges, commandRows.I[row + 10], commandRows.I[row + 11], commandPayload.F.Length);
            // The checked expression makes the narrowing casts throw on overflow. AsSpan throws if
            // the offset and length fall outside the array.
            var i = checked(commandPayload.I.AsSpan((int)commandRows.I[row + 8], (int)commandRows.I[row + 9]));
            var f = checked(commandPayload.F.AsSpan((int)commandRows.I[row + 10], (int)commandRows.I[row + 11]));
            // A slice must be exactly one payload stride of 20 integers and 15 fixed values, or
            // the fixed slot indices would read the wrong values.
            if (i.Length != 20 || f.Length != 15) throw new CombatInputException("Invalid command payload stride", ResultCode.InvalidInput);
            CommandPayload payload = ReadCommandPayload(i, f, actors, terrain);
            _decodedCommands.Add(new Command
            {
                Seq = commandRows.I[row], ApplyTick = commandRows.I[row + 1],
                Kind = (CommandKind)commandRows.Int(row + 2), ActorId = commandRows.I[row + 3],
                TargetId = commandRows.I[row + 4], DefinitionId = commandRows.Int(row + 5),
                ExpectedRevision = commandRows.I[row + 6], Flags = commandRows.I[row + 7],
                Payload = payload,
            });
        }
        return new TickInput { WorldEpoch = Integer(packet, "world_epoch"), ExpectedTick = Integer(packet, "tick"), Commands = _decodedCommands.View, GeometryRequests = ReadGeometryRequests(tables) };
    }

    /// <summary>
    /// Rejects any bit outside the mask of defined ActorFlags, then casts the value unchanged.
    /// </summary>
    private static ActorFlags PayloadActorFlags(long value)
    {
        InputMetadata.TryFlagMask(typeof(ActorFlags), out long mask);
        if ((value & ~mask) != 0) throw new CombatInputException("Invalid actor flag bits", ResultCode.InvalidInput);
        return (ActorFlags)value;
    }

    /// <summary>
    /// Only 0 and 1 are accepted; any other value throws instead of being read as true.
    /// </summary>
    private static bool PayloadBool(long value) => value switch { 0 => false, 1 => true, _ => throw new CombatInputException("Expected boolean", ResultCode.InvalidInput) };

    /// <summary>
    /// Slot positions come from PayloadSlots. A negative spawn or terrain index means none;
    /// otherwise it indexes this tick's actor_init or terrain arrays. Enum fields are cast through
    /// checked int conversions, while flags and booleans are validated by the helpers above.
    /// </summary>
    private static CommandPayload ReadCommandPayload(ReadOnlySpan<long> i, ReadOnlySpan<Fix> f, ActorInit[] actors, TerrainBody[] terrain) => new()
    {
        Spawn = i[PayloadSlots.SpawnIndex] < 0 ? null : At(actors, checked((int)i[PayloadSlots.SpawnIndex])), Terrain = i[PayloadSlots.TerrainIndex] < 0 ? null : At(terrain, checked((int)i[PayloadSlots.TerrainIndex])), Goal = new V3d(f[PayloadSlots.GoalX], f[PayloadSlots.GoalY], f[PayloadSlots.GoalZ]), End = new V3d(f[PayloadSlots.EndX], f[PayloadSlots.EndY], f[PayloadSlots.EndZ]),
        Generation = i[PayloadSlots.Generation], Token = i[PayloadSlots.Token], HitRevision = i[PayloadSlots.HitRevision], Issuer = (CommandIssuer)checked((int)i[PayloadSlots.Issuer]), Effect = (EffectKind)checked((int)i[PayloadSlots.Effect]), Teams = (TeamMask)checked((int)i[PayloadSlots.Teams]), FlagMask = PayloadActorFlags(i[PayloadSlots.FlagMask]), FlagValue = PayloadActorFlags(i[PayloadSlots.FlagValue]), Airborne = PayloadBool(i[PayloadSlots.Airborne]), TerrainOperation = (TerrainOperation)checked((int)i[PayloadSlots.TerrainOperation]), Interaction = (InteractionOperation)checked((int)i[PayloadSlots.Interaction]), DamagePolicy = (DamagePolicy)checked((int)i[PayloadSlots.DamagePolicy]), Remote = PayloadBool(i[PayloadSlots.Remote]),
        Finish = (FinishKind)checked((int)i[PayloadSlots.Finish]), DurationTicks = i[PayloadSlots.DurationTicks], EffectLayers = (LayerMask)checked((int)i[PayloadSlots.EffectLayers]), EquipmentOperation = (EquipmentOperation)checked((int)i[PayloadSlots.EquipmentOperation]), DamageType = (DamageType)checked((int)i[PayloadSlots.DamageType]), ResumeGraceSeconds = f[PayloadSlots.ResumeGraceSeconds],
        Range = f[PayloadSlots.Range], Amount = f[PayloadSlots.Amount], Radius = f[PayloadSlots.Radius], EffectMinElevation = f[PayloadSlots.EffectMinElevation], EffectMaxElevation = f[PayloadSlots.EffectMaxElevation], RelationGround = f[PayloadSlots.RelationGround], RelationHover = f[PayloadSlots.RelationHover], RelationFlight = f[PayloadSlots.RelationFlight],
    };

    /// <summary>
    /// Each request row has eight integers: id, kind, actor, target, profile, point offset, point
    /// length and a ground-relative flag. Points are sliced from the fixed column of
    /// geometry_points.
    /// </summary>
    private GeometryRequest[] ReadGeometryRequests(Dictionary tables)
    {
        var rows = new Rows(tables, "geometry_requests", this);
        var pointRows = new Rows(tables, "geometry_points", this);
        Fix[] points = pointRows.F;
        int count = rows.Count(8, 0);
        // With no requests, the shared empty array is returned instead of allocating one.
        if (count == 0) return System.Array.Empty<GeometryRequest>();
        var requests = new GeometryRequest[count];
        for (int i = 0; i < count; i++)
        {
            int row = i * 8;
            // The kind must be a defined GeometryKind value; undefined numbers are rejected before
            // the cast.
            if (!Enum.IsDefined(typeof(GeometryKind), rows.Int(row + 1))) throw new CombatInputException("Invalid geometry kind", ResultCode.InvalidInput);
            requests[i] = new GeometryRequest { RequestId = rows.I[row], Kind = (GeometryKind)rows.Int(row + 1), ActorId = rows.I[row + 2], TargetId = rows.I[row + 3], ProfileId = rows.Int(row + 4), Points = Points(points, rows.I[row + 5], rows.I[row + 6]), GroundRelativePoints = rows.Bool(row + 7) };
        }
        return requests;
    }

    /// <summary>
    /// Runs a prepared world that has not stepped yet for up to maximumTicks ticks. It stops early
    /// when a Finished event appears and returns timing, allocation and outcome statistics.
    /// </summary>
    public Dictionary MeasurePreparedCore(int maximumTicks)
    {
        if (maximumTicks < 1) throw new ArgumentOutOfRangeException(nameof(maximumTicks));
        // Only a world at tick 0 with no pending step is accepted, so every sample starts from the
        // same fresh state.
        if (_stepPending || _worker.Invoke(world => world.Tick) != 0) throw new InvalidOperationException("Measure a fresh isolated world");
        long epoch = _worker.Invoke(world => world.WorldEpoch);
        _worker.MeasureSteps = true;
        var samples = new double[maximumTicks];
        double total = 0, first = 0; long bytes = 0, maxBytes = 0; int count = 0, kills = 0, worstTick = 0; bool finished = false, success = false;
        double worst = 0; string firstDiagnostics = "", worstDiagnostics = "";
        var snapshotOptions = new JsonSerializerOptions { IncludeFields = true };
        for (int tick = 0; tick < maximumTicks; tick++)
        {
            // Each submission is an empty input for the next tick, so the world advances without
            // any commands.
            _worker.Submit(new TickInput { WorldEpoch = epoch, ExpectedTick = tick + 1 });
            if (!_worker.Take(true, out var output, out _, out var timing)) throw new InvalidOperationException("Missing worker publication");
            // Converts Stopwatch ticks to milliseconds. With a frequency of 10,000,000, a span of
            // 25,000 ticks gives 2.5 ms.
            double ms = (timing.Completed - timing.Started) * (1000.0 / Stopwatch.Frequency);
            if (tick == 0)
            {
                first = ms;
                // Diagnostics are serialized with fields included for the first tick and for the
                // slowest tick seen so far.
                firstDiagnostics = JsonSerializer.Serialize(output.Diagnostics, snapshotOptions);
            }
            if (ms > worst)
            {
                worst = ms; worstTick = tick + 1; worstDiagnostics = JsonSerializer.Serialize(output.Diagnostics, snapshotOptions);
            }
            samples[count++] = ms; total += ms; bytes += timing.AllocatedBytes; maxBytes = Math.Max(maxBytes, timing.AllocatedBytes);
            var drops = output.Drops;
            // kills holds the drop count of the latest output that has drops; it is overwritten
            // each tick, not summed.
            if (drops is not null) kills = drops.Count;
            // Success means the Finished event carried zero flags.
            foreach (var e in output.Events) if (e.Kind == EventKind.Finished) { finished = true; success = e.Flags == 0; }
            if (finished) break;
        }
        // Only the filled prefix is sorted, because an early finish leaves unused zeros after
        // count.
        System.Array.Sort(samples, 0, count); _worker.MeasureSteps = false;
        // p95 is the nearest-rank element: with 20 samples, (1900 + 99) / 100 - 1 = 18, the 19th
        // smallest. With one sample the index is 0.
        return new()
        {
            ["samples"] = count, ["first_ms"] = first, ["mean_ms"] = total / count, ["p95_ms"] = samples[((long)count * 95 + 99) / 100 - 1], ["max_ms"] = samples[count - 1],
            ["allocated_bytes_per_tick"] = bytes / (double)count, ["max_allocated_bytes"] = maxBytes, ["finished"] = finished, ["success"] = success, ["kills"] = kills,
            ["worst_tick"] = worstTick, ["first_diagnostics"] = firstDiagnostics, ["worst_diagnostics"] = worstDiagnostics,
        };
    }

    /// <summary>
    /// Packs integers into "i", raw fixed values into "r" and bytes into "b". If any insertion
    /// throws, the partly built dictionary is disposed before the exception is rethrown.
    /// </summary>
    private static Dictionary Table(System.Span<long> integers, System.Span<long> floats, System.Span<byte> bytes = default)
    {
        var table = new Dictionary();
        try
        {
            SetOwnedValue(table, "i", Variant.CreateFrom(integers));
            SetOwnedValue(table, "r", Variant.CreateFrom(floats));
            SetOwnedValue(table, "b", Variant.CreateFrom(bytes));
            return table;
        }
        catch
        {
            table.Dispose();
            throw;
        }
    }
    /// <summary>
    /// Output tables are cached by name. The first request creates the table, registers it in
    /// _outputTables and gives it the shared empty byte array, so "b" is always present.
    /// </summary>
    private Dictionary OutputTable(string name)
    {
        if (_tableBuffers.TryGetValue(name, out var table)) return table;
        table = new Dictionary();
        _tableBuffers.Add(name, table);
        SetOwnedValue(_outputTables, name, table);
        table[PacketKeys.Values["b"]] = PacketKeys.EmptyBytes;
        return table;
    }

    /// <summary>
    /// Writes "i" and "r" into the cached table through native dictionary calls. Each native key
    /// and value is released by its own nested finally, so values created earlier are released even
    /// when a later step throws.
    /// </summary>
    private void WriteOutputTable(string name, System.Span<long> integers, System.Span<long> floats)
    {
        var table = OutputTable(name);
        using var tableVariant = VariantUtils.CreateFromDictionary(table);
        godot_dictionary dictionary = tableVariant.Dictionary;
        godot_variant iKey = PacketKeys.Values["i"].CopyNativeVariant();
        try
        {
            godot_variant rKey = PacketKeys.Values["r"].CopyNativeVariant();
            try
            {
                godot_variant iValue = VariantUtils.CreateFromPackedInt64Array(integers);
                try
                {
                    godot_variant rValue = VariantUtils.CreateFromPackedInt64Array(floats);
                    try
                    {
                        NativeFuncs.godotsharp_dictionary_set_value(ref dictionary, ref iKey, ref iValue);
                        NativeFuncs.godotsharp_dictionary_set_value(ref dictionary, ref rKey, ref rValue);
                    }
                    finally { rValue.Dispose(); }
                }
                finally { iValue.Dispose(); }
            }
            finally { rKey.Dispose(); }
        }
        finally { iKey.Dispose(); }
    }
    /// <summary>
    /// Grows to the largest of the requested length, 16 and twice the old size, so length 5 on an
    /// empty array allocates 16 and length 40 on 16 allocates 40. Old contents are not copied, and
    /// the span has exactly the requested length.
    /// </summary>
    private static System.Span<T> Resize<T>(ref T[] values, int length)
    {
        if (values.Length < length) values = new T[Math.Max(length, Math.Max(16, values.Length * 2))];
        return values.AsSpan(0, length);
    }

    /// <summary>
    /// When the version matches the last prepared one, both counts are set to zero so nothing is
    /// republished.
    /// </summary>
    private void PrepareTerrainProjection(ReadOnlyMemory<TerrainView> terrain, long version)
    {
        if (_terrainProjectionReady && _terrainProjectionVersion == version)
        {
            _terrainProjectionCount = _terrainVertexCount = 0;
            return;
        }
        _terrainChanges.Clear();
        _liveTerrainIds.Clear();
        var views = terrain.Span;
        for (int i = 0; i < views.Length; i++)
        {
            var current = views[i];
            // A body is emitted when its id is new or its view differs from the one published last
            // time.
            if (!_publishedTerrain.TryGetValue(current.Id, out var previous) || previous != current) _terrainChanges.Add(current);
            _publishedTerrain[current.Id] = current;
            _liveTerrainIds.Add(current.Id);
        }
        _removedTerrainIds.Clear();
        // Published bodies missing from this frame are emitted once as inactive with zero HP, then
        // forgotten. Ids are collected first because removing entries while enumerating the
        // dictionary would throw.
        foreach (var old in _publishedTerrain) if (!_liveTerrainIds.Contains(old.Key))
        {
            _terrainChanges.Add(old.Value with { Active = false, Hp = (Fix)0 });
            _removedTerrainIds.Add(old.Key);
        }
        foreach (long id in _removedTerrainIds) _publishedTerrain.Remove(id);
        _terrainProjectionCount = _terrainChanges.Count;
        // Each changed body takes 12 integers and 11 raw fixed values.
        var integers = Resize(ref _terrainProjectionIntegers, checked(_terrainProjectionCount * 12));
        var floats = Resize(ref _terrainProjectionFloats, checked(_terrainProjectionCount * 11));
        var vertices = _terrainVerticesScratch; vertices.Clear();
        for (int i = 0; i < _terrainProjectionCount; i++)
        {
            var view = _terrainChanges[i];
            int integerOffset = i * 12, floatOffset = i * 11;
            integers[integerOffset] = view.Id;
            integers[integerOffset + 1] = view.Active ? 1 : 0;
            integers[integerOffset + 2] = view.Static ? 1 : 0;
            integers[integerOffset + 3] = view.BlocksMovement ? 1 : 0;
            integers[integerOffset + 4] = view.BlocksSight ? 1 : 0;
            integers[integerOffset + 5] = view.BlocksShots ? 1 : 0;
            integers[integerOffset + 6] = view.SolidBoundary ? 1 : 0;
            integers[integerOffset + 7] = view.Climbable ? 1 : 0;
            integers[integerOffset + 8] = view.HoverCrossable ? 1 : 0;
            integers[integerOffset + 9] = (long)view.Kind;
            // Columns 10 and 11 give the body's offset and length in the shared vertex list. A
            // body with 3 vertices after one with 4 gets offset 8 and length 6, since each vertex
            // adds X and Z.
            integers[integerOffset + 10] = vertices.Count;
            integers[integerOffset + 11] = checked(view.Vertices.Length * 2);
            var points = view.Vertices.Span;
            for (int p = 0; p < points.Length; p++) { vertices.Add(points[p].X.Raw); vertices.Add(points[p].Z.Raw); }
            floats[floatOffset] = view.Hp.Raw;
            floats[floatOffset + 1] = view.Center.X.Raw;
            floats[floatOffset + 2] = view.Center.Z.Raw;
            floats[floatOffset + 3] = view.Size.X.Raw;
            floats[floatOffset + 4] = view.Size.Z.Raw;
            floats[floatOffset + 5] = view.Rotation.Raw;
            floats[floatOffset + 6] = view.End.X.Raw;
            floats[floatOffset + 7] = view.End.Z.Raw;
            floats[floatOffset + 8] = view.Radius.Raw;
            floats[floatOffset + 9] = view.BaseHeight.Raw;
            floats[floatOffset + 10] = view.Height.Raw;
        }
        _terrainProjectionVersion = version;
        _terrainVertexCount = vertices.Count;
        var projectedVertices = Resize(ref _terrainProjectionVertices, _terrainVertexCount);
        // Vertices are copied from the scratch list into the reusable array that is published.
        for (int i = 0; i < projectedVertices.Length; i++) projectedVertices[i] = vertices[i];
        _terrainProjectionReady = true;
    }

    /// <summary>
    /// Exposes the bridge's current presentation frame.
    /// </summary>
    internal Protocol1401.Presentation.PresentationFrame Presentation => _presentation;
}
