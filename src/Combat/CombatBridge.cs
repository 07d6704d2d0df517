/*
 * Adapts a combat worker that runs on its own thread to Godot callers: public methods decode Godot
 * dictionaries into typed input, pass work to the worker through Prepare, Invoke, Post or Submit,
 * and turn the frames it returns into long-lived Godot dictionaries through WriteFrame. A step is
 * split into SubmitStep or SubmitEmptyStep followed by PollStep, and _stepPending allows one step
 * in flight at a time. Battle output is published incrementally: caches of the last published
 * actors, groups, drops, reinforcements and pickup distance let each frame rewrite only changed
 * rows, and a tick-0 frame resets all of them. Most public entry points run inside Boundary, which
 * turns input, argument, overflow and disposal exceptions into a dictionary with ok false, code
 * and detail. Dispose releases the worker, the fog image and texture, and the Godot collections
 * the bridge holds.
 */
using Godot;
using Godot.NativeInterop;
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection.Metadata;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using Protocol1401.Preparation;

namespace Protocol1401.Combat;

/// <summary>Godot-facing adapter over the combat worker.</summary>
public partial class CombatBridge : RefCounted
{
    /// <summary>
    /// Single-channel R8 image built by WriteFog from the latest non-empty fog; it stays null until
    /// then, and FogVisibility returns 0 while it is null.
    /// </summary>
    private Godot.Image? _fogImage;
    private ImageTexture? _fogTexture;
    private Bounds2d _fogBounds;
    /// <summary>
    /// Drop revision last written into the battle dictionary; null makes the next drops payload
    /// publish whatever its revision.
    /// </summary>
    private long? _publishedDrops;
    private BattleReinforcements? _publishedReinforcements;
    private Fix? _publishedPickupDistance;
    /// <summary>
    /// Last automation flags posted to the worker; null means nothing is cached, so the next
    /// SetBattleAutomation call always posts.
    /// </summary>
    private bool? _battleSkills;
    private CombatWorker? _combatWorker;
    private CombatBridge? _preparedSource;
    private DefinitionTable? _preparedDefinitions;
    /// <summary>
    /// Handle recorded by UsePreparedGeometry and read once by InitializeWorld when it takes
    /// geometry from _preparedSource.
    /// </summary>
    private GeometryHandle _preparedHandle;
    private bool _preparedGeometryReused;
    private long _terrainRevision;
    /// <summary>
    /// Set once a step has been handed to the worker, and cleared when PublishStep takes its frame
    /// or Take throws.
    /// </summary>
    private bool _stepPending;
    private bool _disposed;
    private bool _geometryHasResults;
    private int _actorSlotCount;
    private bool _terrainProjectionReady;
    private int _terrainProjectionCount;
    private int _terrainVertexCount;
    /// <summary>
    /// Static, so epochs come from one counter shared by every bridge in the process.
    /// </summary>
    private static long _nextEpoch;
    private bool? _progressAutomation;

    public Texture2D FogTexture() => _fogTexture;

    /// <summary>
    /// Maps world X and Z (point.Y is read as Z) linearly across the fog bounds into a pixel,
    /// clamped to the image edges. With MinX 0, MaxX 100 and width 50, X 30 gives 30/100*50 = 15,
    /// so column 15; X -5 clamps to 0. A byte of 255 returns 1.0.
    /// </summary>
    public double FogVisibility(Vector2 point)
    {
        if (_fogImage == null) return 0;
        var width = _fogImage.GetWidth();
        var height = _fogImage.GetHeight();
        var x = Math.Clamp((int)((point.X - (float)_fogBounds.MinX) / (float)(_fogBounds.MaxX - _fogBounds.MinX) * width), 0, width - 1);
        var y = Math.Clamp((int)((point.Y - (float)_fogBounds.MinZ) / (float)(_fogBounds.MaxZ - _fogBounds.MinZ) * height), 0, height - 1);
        return _fogPixels[(y * width) + x] / 255.0;
    }

    private void WriteFog(FrameOutput frame)
    {
        // An unchanged revision is skipped except on tick 0, because WriteBattleFrame has just
        // cleared _battleRead and the fog timing keys must be written again.
        if (frame.FogRevision == _publishedFog && frame.Tick != 0) return;
        _publishedFog = frame.FogRevision;
        _fogBounds = frame.FogBounds;
        // An empty fog payload still updates the revision and bounds, but keeps the previous
        // pixels and texture and writes no timing keys.
        if (frame.Fog.IsEmpty) return;
        var upload = Stopwatch.GetTimestamp();
        // The pixel buffer is reallocated only when its length changes, so the same array feeds
        // CreateFromData or SetData.
        if (_fogPixels.Length != frame.Fog.Length) _fogPixels = new byte[frame.Fog.Length];
        frame.Fog.Span.CopyTo(_fogPixels);
        // A new image and texture are made only when the dimensions change; otherwise SetData and
        // Update keep the existing texture object, so holders of FogTexture see new pixels without
        // fetching it again.
        if (_fogImage == null || _fogImage.GetWidth() != frame.FogWidth || _fogImage.GetHeight() != frame.FogHeight)
        {
            _fogImage?.Dispose();
            _fogTexture?.Dispose();
            _fogImage = Godot.Image.CreateFromData(frame.FogWidth, frame.FogHeight, false, Godot.Image.Format.R8, _fogPixels);
            _fogTexture = Godot.ImageTexture.CreateFromImage(_fogImage);
        }
        else
        {
            _fogImage.SetData(frame.FogWidth, frame.FogHeight, false, Godot.Image.Format.R8, _fogPixels);
            _fogTexture.Update(_fogImage);
        }
        // The upload time covers only the copy and the image and texture update here; fog_ms is
        // the worker's own figure from the frame.
        _battleRead[PacketKeys.Values["fog_upload_ms"]] = Stopwatch.GetElapsedTime(upload).TotalMilliseconds;
        _battleRead[PacketKeys.Values["fog_ms"]] = frame.FogMilliseconds;
        _battleRead[PacketKeys.Values["fog_revision"]] = frame.FogRevision;
    }

    public void ConfigureBattle(string json)
    {
        // Not wrapped in Boundary, so exceptions from the worker or WriteFrame reach the caller.
        var frame = _worker.Prepare(world => world.ConfigureBattle(json));
        WriteFrame(frame);
    }
    public Godot.Collections.Dictionary ReconfigurePreparedAllies(Godot.Collections.Dictionary packet) => Boundary(() =>
    {
        using var fields = Tables(packet);
        // The current prepared definitions are passed to ReadDefinitions together with the freshly
        // read shapes.
        var definitions = ReadDefinitions(packet, fields, ReadShapes(fields), _preparedDefinitions);
        var rows = ReadRecords<ActorInit>(new Rows(fields, "actor_init"), InputMetadata.ActorIntegers, InputMetadata.ActorFloats);
        var frame = _worker.Invoke(world => world.ReconfigurePreparedAllies(definitions, rows));
        // Stored only after the worker call returns, so a reconfigure that throws leaves the
        // earlier definitions in place.
        _preparedDefinitions = definitions;
        return WriteFrame(frame);
    });
    public Godot.Collections.Dictionary ReconfigurePreparedCarry(long[] ids, long[] health, long[] attackCooldown, long[] skillCooldown) => Boundary(() =>
    {
        return WriteFrame(_worker.Invoke(world => world.ReconfigurePreparedCarry(ids, health, attackCooldown, skillCooldown)));
    });
    public void ConfigureDrops(string json)
    {
        var frame = _worker.Prepare(world => world.ConfigureDrops(json));
        WriteFrame(frame);
    }
    public void SetBattleAutomation(bool enabled, bool skills)
    {
        // Posts only when either flag differs from the last posted pair; Post queues the change
        // without waiting for the worker.
        if (_progressAutomation == enabled && _battleSkills == skills) return;
        _progressAutomation = enabled;
        _battleSkills = skills;
        _worker.Post(world => world.SetBattleAutomation(enabled, skills));
    }

    /// <summary>
    /// Pickup notifications always count, while collected drops count only when collected is true.
    /// </summary>
    public bool HasBattleDeliveries(bool collected) => _pickupInbox.Count != 0 || (collected && _dropInbox.Count != 0);

    public Godot.Collections.Array TakeCollectedDrops()
    {
        var result = new Godot.Collections.Array();
        // Only the inbox is emptied; _deliveredDrops keeps each row so RestoreCollectedDrops can
        // put it back.
        foreach (var value in _dropInbox) result.Add(value.Value);
        _dropInbox.Clear();
        return result;
    }

    public Godot.Collections.Array TakePickupNotifications()
    {
        // The caller receives the array itself and a fresh one takes its place, so later pickups
        // never change the returned array.
        var result = _pickupInbox;
        _pickupInbox = new Godot.Collections.Array();
        return result;
    }

    /// <summary>Restore deliveries which the owning scene did not finish presenting.</summary>
    public void RestoreCollectedDrops(Godot.Collections.Array events)
    {
        // Each event is matched on drop_event_id against _deliveredDrops, and the stored row is
        // restored rather than the passed event. Ids unknown there, for example after a tick-0
        // reset, are ignored, and a repeated id only rewrites the same inbox key.
        foreach (var value in events)
        {
            var row = value.AsGodotDictionary();
            var id = row["drop_event_id"];
            if (_deliveredDrops.TryGetValue(id, out var replicated)) _dropInbox[id] = replicated;
        }
    }

    private void WriteBattleFrame(FrameOutput frame)
    {
        // Tick 0 starts a new battle view: every cache and inbox is cleared, and the actor and
        // group dictionaries are linked back into the emptied _battleRead.
        if (frame.Tick == 0)
        {
            _battleRead.Clear();
            _battleActorRead.Clear();
            _battleGroupRead.Clear();
            _publishedBattleActors.Clear();
            _publishedBattleGroups.Clear();
            _deliveredDrops.Clear();
            _dropInbox.Clear();
            _pickupInbox.Clear();
            _publishedDrops = null;
            _publishedReinforcements = null;
            _publishedPickupDistance = null;
            _battleRead["actors"] = _battleActorRead;
            _battleRead["groups"] = _battleGroupRead;
        }
        WriteFog(frame);
        // Retired ids are removed before this frame's actors are applied, so an id that is both
        // retired and present is written again as a new row.
        foreach (var id in _retiredActorIds)
        {
            _publishedBattleActors.Remove(id);
            _battleActorRead.Remove(id);
        }
        foreach (var actor in frame.BattleActors)
        {
            // An actor equal to its last published value is skipped, so unchanged actors cost no
            // dictionary writes.
            if (_publishedBattleActors.TryGetValue(actor.Id, out var previousActor) && previousActor == actor) continue;
            _publishedBattleActors[actor.Id] = actor;
            // Writes through the native dictionary API: NativeRow finds or creates the row keyed
            // by the integer actor id, and the five fields are set in place, so other keys already
            // in that row remain.
            using var root = VariantUtils.CreateFromDictionary(_battleActorRead);
            var rootNative = root.Dictionary;
            using var idVariant = VariantUtils.CreateFromInt(actor.Id);
            using var row = NativeRow(ref rootNative, idVariant);
            var rowNative = row.Dictionary;
            SetNativeValue(ref rowNative, "state", VariantUtils.CreateFromString(actor.Mode));
            SetNativeValue(ref rowNative, "discovered", VariantUtils.CreateFromBool(actor.Discovered));
            SetNativeValue(ref rowNative, "disabled_until", VariantUtils.CreateFromInt(actor.DisabledUntil));
            SetNativeValue(ref rowNative, "hacker", VariantUtils.CreateFromInt(actor.Hacker));
            SetNativeValue(ref rowNative, "hack_left", VariantUtils.CreateFromInt(actor.HackLeft));
        }
        foreach (var group in frame.BattleGroups)
        {
            // A group is written only when its state differs from the cached state; a group not
            // yet cached is compared with the default value of the state type.
            if (_publishedBattleGroups.GetValueOrDefault(group.Id) == group.State) continue;
            _publishedBattleGroups[group.Id] = group.State;
            _battleGroupRead[group.Id] = new Godot.Collections.Dictionary { ["state"] = group.State };
        }
        // The cached value is compared with the frame's, and the reinforcements dictionary is
        // replaced whole when they differ.
        if (_publishedReinforcements != frame.Reinforcements)
        {
            var reinforcements = frame.Reinforcements;
            _publishedReinforcements = reinforcements;
            _battleRead["reinforcements"] = new Godot.Collections.Dictionary
            {
                ["serial"] = reinforcements.Serial,
                ["waves"] = reinforcements.Waves,
                ["deferred"] = reinforcements.Deferred
            };
        }
        // Nothing is written when the frame has no drops or its revision matches the one already
        // published.
        if (frame.Drops is { } drops && drops.Revision != _publishedDrops)
        {
            _publishedDrops = drops.Revision;
            using var root = VariantUtils.CreateFromDictionary(_battleRead);
            var rootNative = root.Dictionary;
            using var killsKey = PacketKeys.Values["kills"].CopyNativeVariant();
            // Kill counts are set key by key into the existing kills row, so keys absent from this
            // payload keep their earlier counts.
            using var killsRow = NativeRow(ref rootNative, killsKey);
            var killsNative = killsRow.Dictionary;
            foreach (var item in drops.Kills)
            {
                using var key = VariantUtils.CreateFromString(item.Key);
                using var value = VariantUtils.CreateFromInt(item.Value);
                NativeFuncs.godotsharp_dictionary_set_value(ref killsNative, key, value);
            }
            // The list is rebuilt on every new revision, but the same instance is linked into
            // _battleRead only on tick 0, so later revisions update it in place.
            _visibleDrops.Clear();
            foreach (var drop in drops.Flying)
            {
                var row = BuildDropDictionary(drop, true);
                // Destination components are converted to single-precision floats for the Godot
                // Vector3.
                row["fly_to"] = new Vector3((float)drop.Destination.X, (float)drop.Destination.Y, (float)drop.Destination.Z);
                // Ticks since birth divided by CombatAbi.TickRate, so 45 ticks gives 1.5.
                row["flight_age"] = (frame.Tick - drop.BornTick) / (double)CombatAbi.TickRate;
                _visibleDrops.Add(row);
            }
            foreach (var drop in drops.Collected)
            {
                // Collected drops are deduplicated by key against _deliveredDrops, so each one
                // reaches the inbox and the pickup list at most once until a tick-0 reset.
                if (_deliveredDrops.ContainsKey(drop.Key)) continue;
                var row = BuildDropDictionary(drop, false);
                _deliveredDrops[drop.Key] = row;
                _dropInbox[drop.Key] = row;
                _pickupInbox.Add(row);
            }
            SetNativeValue(ref rootNative, "kill_count", VariantUtils.CreateFromInt(drops.Count));
            if (frame.Tick == 0) _battleRead[PacketKeys.Values["visible_drops"]] = _visibleDrops;
            SetNativeValue(ref rootNative, "drop_revision", VariantUtils.CreateFromInt(drops.Revision));
        }
        // The battle dictionary is attached to the output packet only on tick 0; later frames
        // change it in place through the same reference.
        if (frame.Tick == 0) _outputPacket[PacketKeys.Values["battle"]] = _battleRead;
        if (_publishedPickupDistance != frame.PickupDistance)
        {
            _publishedPickupDistance = frame.PickupDistance;
            // Written whenever the value differs from the cached one, including the first frame
            // after a reset, where the cache is null.
            _battleRead["pickup_distance"] = frame.PickupDistance;
        }
    }
    public int RuntimeCoreVersion() => CombatAbi.CoreVersion;

    public string ReadEditorView() => _worker.Invoke(world => world.EditorView());
    /// <summary>
    /// Throws CombatInputException before initialization, which Boundary reports as a failure and
    /// which reaches callers of unwrapped methods directly.
    /// </summary>
    private CombatWorker _worker => _combatWorker ?? throw new CombatInputException("Combat is not initialized", ResultCode.InvalidInput);
    public long NavigationBakeCount() => _worker.Invoke(world => world._geometry.NavigationBakeCount);
    public bool PreparedGeometryReused() => _preparedGeometryReused;
    public bool HasCombatWorker() => _combatWorker != null;

    /// <summary>
    /// Allowed only while this bridge has no worker and the source is another bridge; the handle's
    /// world_epoch and id are read now, but geometry is taken only in InitializeWorld.
    /// </summary>
    public void UsePreparedGeometry(CombatBridge source, Godot.Collections.Dictionary handle)
    {
        if (_disposed || source._disposed) throw new CombatInputException("Disposed bridge", ResultCode.InvalidInput);
        if (_combatWorker != null || ReferenceEquals(this, source)) throw new CombatInputException("Invalid preparation owner", ResultCode.InvalidInput);
        _preparedSource = source;
        _preparedHandle = new GeometryHandle(Integer(handle, "world_epoch"), Integer(handle, "id"));
    }

    private FrameOutput InitializeWorld(InitPacket input)
    {
        CombatCodePreparation.Prepare();
        // Geometry is taken from the source once; _preparedSource is then cleared either way, and
        // _preparedGeometryReused is true only when the source returned geometry.
        var geometry = _preparedSource?._geometry.TakeForCombat(_preparedHandle, input.Terrain);
        _preparedSource = null;
        _preparedGeometryReused = geometry != null;
        // The worker is created on first initialization and reused by later Initialize calls.
        _combatWorker ??= new CombatWorker();
        return _combatWorker.Initialize(input, geometry);
    }
    /// <summary>
    /// Converts the point to fixed coordinates and samples the terrain regions, bounds and index
    /// buffer cached by Initialize.
    /// </summary>
    public double SampleGroundHeight(Vector2 point) => (double)CombatGeometry.SampleGroundHeight(
        _displayHeightRegions, _displayHeightBounds, _displayHeightIndices,
        new V2d(FixedDisplayInput.Coordinate(point.X), FixedDisplayInput.Coordinate(point.Y)));

    public int WorkerThreadId() => _combatWorker?.ThreadId ?? 0;

    /// <summary>
    /// Copies a native PackedInt64Array into a managed array cached per (name, length) and rejects
    /// more than 16777216 elements. The cached array is returned and overwritten by the next read
    /// with the same name and length; an empty column yields the shared empty array. The native
    /// copy is disposed in finally.
    /// </summary>
    private unsafe long[] ReadIntegerColumn(string name, in Variant value)
    {
        using var source = value.CopyNativeVariant();
        var array = NativeFuncs.godotsharp_variant_as_packed_int64_array(source);
        try
        {
            if (array.Size > 16777216) throw new CombatInputException("Invalid integer table size", ResultCode.InvalidInput);
            if (!_inputIntegerColumns.TryGetValue((name, array.Size), out var destination))
                _inputIntegerColumns.Add((name, array.Size), destination = array.Size == 0 ? Array.Empty<long>() : new long[array.Size]);
            new ReadOnlySpan<long>((void*)array.Buffer, array.Size).CopyTo(destination);
            return destination;
        }
        finally { array.Dispose(); }
    }

    /// <summary>Decode a private PackedInt64Array raw-coordinate column into Core's ABI integer representation.</summary>
    private Fix[] ReadRawColumn(string name, in Variant value)
    {
        // The raw: prefix keeps this column's integer cache apart from an ordinary integer column
        // with the same name.
        var raw = ReadIntegerColumn("raw:" + name, value);
        if (!_inputRawColumns.TryGetValue((name, raw.Length), out var destination)) _inputRawColumns[(name, raw.Length)] = destination = new Fix[raw.Length];
        // Each integer is wrapped in Fix as is, with no scaling, and the Fix array is cached per
        // (name, length) like the integer column.
        for (var index = 0; index < raw.Length; index++) destination[index] = new Fix(raw[index]);
        return destination;
    }

    public bool DiagnosticsEnabled()
    {
        return false;
    }
    public long NewEpoch()
    {
        if (_disposed) throw new ObjectDisposedException(nameof(CombatBridge));
        // Epochs are strictly increasing across all bridges and start at 1; a counter that wraps
        // to zero or below throws rather than reusing values.
        var epoch = Interlocked.Increment(ref _nextEpoch);
        if (epoch <= 0) throw new InvalidOperationException("Host epoch space exhausted");
        return epoch;
    }
    public Godot.Collections.Dictionary RuntimeIdentity()
    {
        var assembly = typeof(CombatBridge).Assembly;
        var path = assembly.Location;
        // When the loaded assembly reports no location, the path comes from the environment
        // variable, then Godot's build output path, and falls back to the application base
        // directory whenever the chosen file does not exist.
        if (string.IsNullOrEmpty(path))
        {
            path = System.Environment.GetEnvironmentVariable("P1401_DOMAIN_ASSEMBLY_PATH") ?? "";
            if (string.IsNullOrEmpty(path)) path = ProjectSettings.GlobalizePath("res://.godot/mono/temp/bin/Debug/Protocol1401.dll");
            if (!File.Exists(path)) path = Path.Combine(AppContext.BaseDirectory, "Protocol1401.dll");
        }
        return RuntimeIdentityForFile(path);
    }

    public Godot.Collections.Dictionary RuntimeIdentityForFile(string suppliedPath)
    {
        var assembly = typeof(CombatBridge).Assembly;
        var configuration = assembly.GetCustomAttributes(typeof(System.Reflection.AssemblyConfigurationAttribute), false)
            .OfType<System.Reflection.AssemblyConfigurationAttribute>()
            .SingleOrDefault()?.Configuration ?? "";
        // Starts with ok false, and each failure path returns after adding only a code; ok becomes
        // true only after the checks and hash below succeed.
        var identity = new Godot.Collections.Dictionary
        {
            ["ok"] = false,
            ["name"] = assembly.GetName().Name ?? "",
            ["full_name"] = assembly.FullName ?? "",
            ["configuration"] = configuration,
            ["loaded_location"] = assembly.Location,
            ["mvid"] = assembly.ManifestModule.ModuleVersionId.ToString("D")
        };
        if (string.IsNullOrEmpty(suppliedPath) || !File.Exists(suppliedPath))
        {
            identity["code"] = "ASSEMBLY_IMAGE_REQUIRED";
            return identity;
        }
        try
        {
            var path = Path.GetFullPath(suppliedPath);
            using var stream = File.OpenRead(path);
            // LeaveOpen keeps the stream usable after the reader is disposed, so it can be rewound
            // and hashed.
            using var pe = new System.Reflection.PortableExecutable.PEReader(stream, System.Reflection.PortableExecutable.PEStreamOptions.LeaveOpen);
            var reader = pe.GetMetadataReader();
            var moduleVersion = reader.GetGuid(reader.GetModuleDefinition().Mvid);
            identity["supplied_mvid"] = moduleVersion.ToString("D");
            identity["location"] = path;
            // The file must match the loaded assembly in both module version id and full assembly
            // name.
            if (moduleVersion != assembly.ManifestModule.ModuleVersionId
                || System.Reflection.AssemblyName.GetAssemblyName(path).FullName != assembly.FullName)
            {
                identity["code"] = "ASSEMBLY_IMAGE_MISMATCH";
                return identity;
            }
            // Rewound because reading the metadata moved the stream position, and the hash must
            // cover the whole file.
            stream.Position = 0;
            identity["sha256"] = Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
            identity["image_verification"] = "loaded_mvid_and_full_name";
            identity["ok"] = true;
            return identity;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or BadImageFormatException)
        {
            // Only IO, access and bad-image errors are reported here; other exceptions leave the
            // method.
            identity["code"] = "ASSEMBLY_IMAGE_INVALID";
            identity["detail"] = error.Message;
            return identity;
        }
    }

    public Godot.Collections.Dictionary Initialize(Godot.Collections.Dictionary packet) => Boundary(() =>
    {
        if (_disposed) throw new ObjectDisposedException(nameof(CombatBridge));
        // Metadata is prepared before ReadInit decodes the packet.
        InputMetadata.Prepare();
        var input = ReadInit(packet);
        _preparedDefinitions = input.Definitions;
        _displayHeightRegions = input.Terrain.Regions;
        // One index slot per terrain region, passed with the bounds to each height sample.
        _displayHeightIndices = new long[_displayHeightRegions.Length];
        _displayHeightBounds = _displayHeightRegions.Select(CombatGeometry.GroundBounds).ToArray();
        var frame = InitializeWorld(input);
        // Cleared so the next SetBattleAutomation call posts to the new world even if its flags
        // match the old ones.
        _progressAutomation = null;
        // Taken after initialization so the terrain revision matches the world the worker just
        // built.
        _terrainRevision = _worker.Invoke(world => world.TerrainRevision);
        return WriteFrame(frame);
    });
    /// <summary>
    /// Queues a wall preview on the worker. The packet holds world_epoch, actor, range (raw) and
    /// tables whose first terrain row is the wall. It is decoded here, on the calling thread, and
    /// the answer arrives as a geometry_results row of the next frame.
    /// </summary>
    public Godot.Collections.Dictionary RequestWallPlacement(long requestId, Godot.Collections.Dictionary packet) => Boundary(() =>
    {
        using var tables = Tables(packet);
        var wall = At(ReadTerrain(tables, ReadShapes(tables)), 0);
        long epoch = Integer(packet, "world_epoch"), actor = Integer(packet, "actor");
        var range = new Fix(Integer(packet, "range"));
        // Posted without waiting, so the reply confirms only that the request was queued, with its
        // id for matching the later result.
        _worker.Post(world => world.QueueWallPreview(requestId, epoch, actor, wall, range));
        return new Godot.Collections.Dictionary { ["ok"] = true, ["request_id"] = requestId };
    });

    /// <summary>
    /// The bridge and packet are passed to the lambda as arguments rather than captured, and a
    /// second submit while one is pending is refused.
    /// </summary>
    public Godot.Collections.Dictionary SubmitStep(Godot.Collections.Dictionary packet) => Boundary(this, packet, (bridge, value) =>
    {
        if (bridge._disposed) throw new ObjectDisposedException(nameof(CombatBridge));
        if (bridge._stepPending) throw new CombatInputException("STEP already in flight", ResultCode.InvalidInput);
        return bridge.SubmitDecoded(bridge.ReadTick(value));
    });

    /// <summary>Submit an empty header-only STEP without asking Godot for an empty native dictionary view.</summary>
    public Godot.Collections.Dictionary SubmitEmptyStep(long worldEpoch, long tick) => Boundary(this, (worldEpoch, tick), (bridge, header) =>
    {
        if (bridge._disposed) throw new ObjectDisposedException(nameof(CombatBridge));
        if (bridge._stepPending) throw new CombatInputException("STEP already in flight", ResultCode.InvalidInput);
        // Only the epoch and expected tick are set; the worker receives no other step input.
        return bridge.SubmitDecoded(new TickInput { WorldEpoch = header.worldEpoch, ExpectedTick = header.tick });
    });

    private Godot.Collections.Dictionary SubmitDecoded(TickInput input)
    {
        _worker.Submit(input);
        _stepPending = true;
        // The worker owns the committed frame until Poll. Returning the request-owned dictionary
        // keeps Godot receiving a stable packet instead of viewing a native dictionary across threads.
        return _submittedPacket;
    }

    /// <summary>
    /// Submit and a blocking poll in one call; a refused submit returns its failure dictionary
    /// without polling.
    /// </summary>
    public Godot.Collections.Dictionary Step(Godot.Collections.Dictionary packet)
    {
        var submitted = SubmitStep(packet);
        if (!submitted["ok"].AsBool()) return submitted;
        return PollStep(true);
    }

    public Godot.Collections.Dictionary PollStep(bool wait = false) => Boundary(this, wait, (bridge, blocking) => bridge.PublishStep(blocking));
    private Godot.Collections.Dictionary PublishStep(bool wait)
    {
        if (_disposed) throw new ObjectDisposedException(nameof(CombatBridge));
        FrameOutput frame;
        try
        {
            // When no frame is ready and wait is false, the pending packet is returned and the
            // step stays pending; _terrainRevision is refreshed through the out parameter.
            if (!_worker.Take(wait, out frame, out _terrainRevision, out var timing)) return _pendingPacket;
        }
        catch
        {
            // A failed Take clears the pending flag before rethrowing, so a new step can be
            // submitted.
            _stepPending = false;
            throw;
        }
        _stepPending = false;
        return WriteFrame(frame);
    }

    public new void Dispose() => base.Dispose();

    /// <summary>
    /// A repeated dispose only forwards to the base class; the first marks the bridge disposed
    /// before releasing anything, so later entry points throw ObjectDisposedException.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (_disposed)
        {
            base.Dispose(disposing);
            return;
        }
        _disposed = true;
        _combatWorker?.Dispose();
        _combatWorker = null;
        _preparedSource = null;
        _preparedDefinitions = null;
        _presentation.Clear();
        _fogImage?.Dispose();
        _fogTexture?.Dispose();
        _fogImage = null;
        _fogTexture = null;
        _fogPixels = System.Array.Empty<byte>();
        _battleRead.Dispose();
        _battleActorRead.Dispose();
        _battleGroupRead.Dispose();
        _deliveredDrops.Dispose();
        _dropInbox.Dispose();
        _pickupInbox.Dispose();
        _visibleDrops.Dispose();
        _publishedBattleActors.Clear();
        _publishedBattleGroups.Clear();
        _publishedDrops = null;
        _pendingPacket.Dispose();
        _submittedPacket.Dispose();
        // Table buffers are disposed before the map holding them is cleared.
        foreach (var buffer in _tableBuffers.Values) buffer.Dispose();
        _inputIntegerColumns.Clear();
        _inputRawColumns.Clear();
        _tableBuffers.Clear();
        _outputTables.Dispose();
        _outputPacket.Clear();
        _outputPacket.Dispose();
        _actorSlots.Clear();
        _publishedTerrain.Clear();
        _terrainChanges.Clear();
        // Adapter-owned presentation projection; never lend these arrays to another bridge.
        _actorProjectionIntegers = Array.Empty<long>();
        _actorProjectionFloats = Array.Empty<long>();
        _terrainProjectionReady = false;
        // -1 marks the terrain projection as having no version.
        _terrainProjectionVersion = -1;
        _terrainProjectionIntegers = Array.Empty<long>();
        _terrainProjectionFloats = _terrainProjectionVertices = Array.Empty<long>();
        DisposeGeometry();
        base.Dispose(disposing);
    }

    /// <summary>
    /// Exceptions of any type other than these five propagate to the caller.
    /// </summary>
    private static Godot.Collections.Dictionary Boundary(Func<Godot.Collections.Dictionary> operation)
    {
        try { return operation(); }
        catch (CombatInputException error) { return Failure(error.Code, error.Message); }
        catch (InvalidDataException error) { return Failure(ResultCode.InvalidInput, error.Message); }
        catch (ArgumentException error) { return Failure(ResultCode.InvalidInput, error.Message); }
        catch (OverflowException error) { return Failure(ResultCode.InvalidInput, error.Message); }
        catch (ObjectDisposedException error) { return Failure(ResultCode.InvalidInput, error.Message); }
    }

    private static Godot.Collections.Dictionary Boundary<T>(CombatBridge bridge, T packet, Func<CombatBridge, T, Godot.Collections.Dictionary> operation)
    {
        try { return operation(bridge, packet); }
        catch (CombatInputException error) { return Failure(error.Code, error.Message); }
        catch (InvalidDataException error) { return Failure(ResultCode.InvalidInput, error.Message); }
        catch (ArgumentException error) { return Failure(ResultCode.InvalidInput, error.Message); }
        catch (OverflowException error) { return Failure(ResultCode.InvalidInput, error.Message); }
        catch (ObjectDisposedException error) { return Failure(ResultCode.InvalidInput, error.Message); }
    }

    /// <summary>
    /// The code is the enum member's name as a string.
    /// </summary>
    private static Godot.Collections.Dictionary Failure(ResultCode code, string detail) => new()
    {
        ["ok"] = false,
        ["code"] = code.ToString(),
        ["detail"] = detail
    };

    /// <summary>
    /// Takes ownership of value and disposes it in finally, even when the key lookup or the set
    /// throws.
    /// </summary>
    private static void SetNativeValue(ref godot_dictionary target, string key, godot_variant value)
    {
        try
        {
            using var name = PacketKeys.Values[key].CopyNativeVariant();
            NativeFuncs.godotsharp_dictionary_set_value(ref target, name, value);
        }
        finally { value.Dispose(); }
    }

    /// <summary>
    /// Returns the existing row under key, or inserts and returns a new empty dictionary; the shown
    /// callers dispose the returned variant with using.
    /// </summary>
    private static godot_variant NativeRow(ref godot_dictionary parent, in godot_variant key)
    {
        if (NativeFuncs.godotsharp_dictionary_try_get_value(ref parent, key, out var row).ToBool()) return row;
        using var empty = NativeFuncs.godotsharp_dictionary_new();
        row = VariantUtils.CreateFromDictionary(empty);
        NativeFuncs.godotsharp_dictionary_set_value(ref parent, key, row);
        return row;
    }
}
