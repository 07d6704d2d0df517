/*
 * Converts a simulation frame into a reused Godot dictionary packet of flat integer and float
 * tables, and relays pickup and progress requests to the world through a worker. WriteFrame
 * publishes the frame and keeps a stable table row for each actor across frames. It then packs
 * every frame collection into paired long arrays with a fixed width per table and passes each pair
 * to WriteOutputTable. Tick 0 clears the actor slot maps and terrain state and attaches the tables
 * dictionary to the packet; later ticks refill the same packet and tables in place. The remaining
 * methods either post work to the world with no result, or invoke it and return what the world
 * produced.
 */
using System;
using Godot;

namespace Protocol1401.Combat;

public partial class CombatBridge : RefCounted
{
    /// <summary>
    /// Returns the same _outputPacket dictionary on every call, so a caller that keeps the packet
    /// sees it overwritten by the next frame.
    /// </summary>
    Godot.Collections.Dictionary WriteFrame(FrameOutput frame)
    {
        _presentation.Publish(frame);
        // Only on tick 0 is the bridge stored in the packet under the presentation key.
        if (frame.Tick == 0)
            _outputPacket[PacketKeys.Values["presentation"]] = this;
        if (frame.Tick == 0)
        {
            // A tick-0 frame starts a new battle, so slot numbering restarts at 0 and the terrain
            // projection is rebuilt rather than carried over from the previous battle.
            _actorSlots.Clear(); _liveActorIds.Clear(); _freeActorSlots.Clear(); _actorSlotCount = 0;
            _publishedTerrain.Clear(); _terrainProjectionReady = false;
            // Presizing keeps headroom over the starting roster: 10 actors give 26 combatants, and
            // projectileCapacity is max(256, 208) = 256.
            int combatants = Math.Max(16, frame.Actors.Length + 16);
            int projectileCapacity = Math.Max(256, combatants * 8);
            _decodedCommands.Reserve(combatants * 2);
            _commandIntegerRanges.EnsureCapacity(combatants * 2);
            _commandFloatRanges.EnsureCapacity(combatants * 2);
            Resize(ref _projectileIntegers, 256 * 20);
            Resize(ref _projectileFloats, 256 * 32);
            Resize(ref _eventIntegers, projectileCapacity * 10);
            Resize(ref _eventFloats, projectileCapacity * 4);
            Resize(ref _attackIntegers, combatants * 4 * 10);
            Resize(ref _attackFloats, combatants * 4 * 9);
        }
        // The live set is rebuilt from scratch each frame, so an actor counts as live only if it
        // appears in this frame.
        _liveActorIds.Clear();
        foreach (var actor in frame.Actors)
            _liveActorIds.Add(actor.Id);
        // Retired ids are gathered first and removed afterwards, because removing keys from
        // _actorSlots while enumerating it would throw.
        _retiredActorIds.Clear();
        foreach (var pair in _actorSlots)
            if (!_liveActorIds.Contains(pair.Key))
                _retiredActorIds.Add(pair.Key);
        foreach (long id in _retiredActorIds)
        {
            // The freed slot goes on a stack, so the most recently freed row is the first one
            // handed out again.
            _freeActorSlots.Push(_actorSlots[id]);
            _actorSlots.Remove(id);
        }
        // WriteBattleFrame runs after departed actors have released their slots but before new
        // actors are given one.
        WriteBattleFrame(frame);
        foreach (var actor in frame.Actors)
            if (!_actorSlots.ContainsKey(actor.Id)) _actorSlots.Add(actor.Id, _freeActorSlots.Count > 0 ? _freeActorSlots.Pop() : _actorSlotCount++);
        // The table has as many rows as the highest slot count reached since tick 0, not as many
        // as there are live actors; 13 integer and 21 float cells per row. The checked
        // multiplication throws on overflow.
        int actorCapacity = checked(_actorSlotCount * 13);
        int scalarCapacity = checked(_actorSlotCount * 21);
        // The arrays are reallocated only when the row count changes, so for a steady roster the
        // same arrays are reused every frame.
        if (_actorProjectionIntegers.Length != actorCapacity) _actorProjectionIntegers = new long[actorCapacity];
        if (_actorProjectionFloats.Length != scalarCapacity) _actorProjectionFloats = new long[scalarCapacity];
        var actorIntegers = _actorProjectionIntegers;
        var actorFloats = _actorProjectionFloats;
        // The id cell of every row is cleared first, so rows of freed slots read as id 0. Live
        // rows are overwritten in the loop below.
        for (int row = 0; row < _actorSlotCount; row++) actorIntegers[row * 13] = 0;
        for (int index = 0; index < frame.Actors.Length; index++)
        {
            var actor = frame.Actors[index];
            // The row index comes from the slot map, not from the actor's position in
            // frame.Actors, so an actor keeps its row from frame to frame.
            int row = _actorSlots[actor.Id];
            int i = row * 13;
            int j = row * 21;
            actorIntegers[i] = actor.Id;
            actorIntegers[i + 1] = actor.DefinitionId;
            actorIntegers[i + 2] = (int)actor.Team;
            actorIntegers[i + 3] = (long)actor.Flags;
            actorIntegers[i + 4] = (int)actor.CommandKind;
            actorIntegers[i + 5] = actor.CommandGeneration;
            actorIntegers[i + 6] = actor.TargetId;
            actorIntegers[i + 7] = actor.PoseRevision; actorIntegers[i + 8] = actor.SensorRevision; actorIntegers[i + 9] = actor.HealthRevision; actorIntegers[i + 10] = actor.HitRevision; actorIntegers[i + 11] = actor.ActorRevision;
            // Float columns hold the Raw integer of each Fix value in a long, not a floating-point
            // number.
            actorFloats[j] = actor.Position.X.Raw; actorFloats[j + 1] = actor.Position.Y.Raw; actorFloats[j + 2] = actor.Position.Z.Raw; actorFloats[j + 3] = actor.Velocity.X.Raw; actorFloats[j + 4] = actor.Velocity.Y.Raw; actorFloats[j + 5] = actor.Velocity.Z.Raw;
            actorFloats[j + 6] = actor.SurfaceUp.X.Raw; actorFloats[j + 7] = actor.SurfaceUp.Y.Raw; actorFloats[j + 8] = actor.SurfaceUp.Z.Raw;
            // FacingPhase takes the last integer column, 12, after the revision counters.
            actorIntegers[i + 12] = actor.FacingPhase;
            actorFloats[j + 9] = actor.Hp.Raw; actorFloats[j + 10] = actor.MaxHp.Raw; actorFloats[j + 11] = actor.Shield.Raw; actorFloats[j + 12] = actor.AttackSecondsLeft.Raw; actorFloats[j + 13] = actor.SkillSecondsLeft.Raw;
            // The VisibleToAllies boolean is stored in the float table as 1 or 0.
            actorFloats[j + 14] = actor.RelativeElevation.Raw; actorFloats[j + 15] = actor.Goal.X.Raw; actorFloats[j + 16] = actor.Goal.Y.Raw; actorFloats[j + 17] = actor.Goal.Z.Raw; actorFloats[j + 18] = actor.MoveSpeed.Raw; actorFloats[j + 19] = actor.VisibleToAllies ? 1 : 0; actorFloats[j + 20] = actor.Exposure.Raw;
        }

        // Projectile rows follow the projectile's position in this frame, unlike actor rows, so a
        // row index is not stable across frames. Each row has 5 integer and 8 float cells.
        var projectileIntegers = Resize(ref _projectileIntegers, checked(frame.Projectiles.Length * 5));
        var projectileFloats = Resize(ref _projectileFloats, checked(frame.Projectiles.Length * 8));
        for (int index = 0; index < frame.Projectiles.Length; index++)
        {
            var projectile = frame.Projectiles[index];
            int i = index * 5;
            int j = index * 8;
            projectileIntegers[i] = projectile.Id;
            projectileIntegers[i + 1] = projectile.SourceId;
            projectileIntegers[i + 2] = projectile.TargetId;
            projectileIntegers[i + 3] = projectile.DefinitionId;
            projectileIntegers[i + 4] = projectile.Flags;
            projectileFloats[j] = projectile.Position.X.Raw;
            projectileFloats[j + 1] = projectile.Position.Y.Raw;
            projectileFloats[j + 2] = projectile.Position.Z.Raw;
            projectileFloats[j + 3] = projectile.Velocity.X.Raw;
            projectileFloats[j + 4] = projectile.Velocity.Y.Raw;
            projectileFloats[j + 5] = projectile.Velocity.Z.Raw;
            projectileFloats[j + 6] = projectile.Radius.Raw;
            projectileFloats[j + 7] = projectile.RemainingSeconds.Raw;
        }

        // Events use 10 integer cells (tick, sequence, kind, ids, command, definition, flags,
        // revision, result) and 4 float cells (position and amount).
        var eventIntegers = Resize(ref _eventIntegers, checked(frame.Events.Length * 10));
        var eventFloats = Resize(ref _eventFloats, checked(frame.Events.Length * 4));
        for (int index = 0; index < frame.Events.Length; index++)
        {
            CombatEvent native = frame.Events[index];
            int i = index * 10;
            int j = index * 4;
            eventIntegers[i] = native.Tick;
            eventIntegers[i + 1] = native.Seq;
            eventIntegers[i + 2] = (int)native.Kind;
            eventIntegers[i + 3] = native.SourceId;
            eventIntegers[i + 4] = native.TargetId;
            eventIntegers[i + 5] = native.CommandSeq;
            eventIntegers[i + 6] = native.DefinitionId;
            eventIntegers[i + 7] = native.Flags;
            eventIntegers[i + 8] = native.Revision;
            eventIntegers[i + 9] = (int)native.ResultCode;
            eventFloats[j] = native.Position.X.Raw;
            eventFloats[j + 1] = native.Position.Y.Raw;
            eventFloats[j + 2] = native.Position.Z.Raw;
            eventFloats[j + 3] = native.Amount.Raw;
        }

        // Each hearing record has 4 cells in both tables: observer, source, heard tick and expiry
        // tick, then position and uncertainty.
        var hearingIntegers = Resize(ref _hearingIntegers, checked(frame.Hearing.Length * 4));
        var hearingFloats = Resize(ref _hearingFloats, checked(frame.Hearing.Length * 4));
        for (int index = 0; index < frame.Hearing.Length; index++)
        {
            var native = frame.Hearing[index];
            int i = index * 4, j = index * 4;
            hearingIntegers[i] = native.ObserverId; hearingIntegers[i + 1] = native.SourceId; hearingIntegers[i + 2] = native.HeardTick; hearingIntegers[i + 3] = native.ExpiresTick;
            hearingFloats[j] = native.Position.X.Raw; hearingFloats[j + 1] = native.Position.Y.Raw; hearingFloats[j + 2] = native.Position.Z.Raw; hearingFloats[j + 3] = native.Uncertainty.Raw;
        }

        // PrepareTerrainProjection fills the shared terrain buffers. The spans are cut to the
        // current counts, so cells past them in larger buffers are not published.
        PrepareTerrainProjection(frame.Terrain, frame.TerrainPublicationVersion);
        var terrainIntegers = _terrainProjectionIntegers.AsSpan(0, _terrainProjectionCount * 12);
        var terrainFloats = _terrainProjectionFloats.AsSpan(0, _terrainProjectionCount * 11);
        var terrainVertices = _terrainProjectionVertices.AsSpan(0, _terrainVertexCount);

        // Flight rows store Ascending and Returning as 1 or 0, beside the safe landing point.
        var flightIntegers = Resize(ref _flightIntegers, checked(frame.Flight.Length * 5));
        var flightFloats = Resize(ref _flightFloats, checked(frame.Flight.Length * 3));
        for (int index = 0; index < frame.Flight.Length; index++)
        {
            var state = frame.Flight[index];
            int i = index * 5, j = index * 3;
            flightIntegers[i] = state.ActorId; flightIntegers[i + 1] = state.ExpiresTick; flightIntegers[i + 2] = state.ReadyTick; flightIntegers[i + 3] = state.Ascending ? 1 : 0; flightIntegers[i + 4] = state.Returning ? 1 : 0;
            flightFloats[j] = state.SafeLanding.X.Raw; flightFloats[j + 1] = state.SafeLanding.Y.Raw; flightFloats[j + 2] = state.SafeLanding.Z.Raw;
        }

        // Attack states take 10 integer and 9 float cells: origin, end and direction as three
        // coordinates each.
        var attackIntegers = Resize(ref _attackIntegers, checked(frame.AttackStates.Length * 10));
        var attackFloats = Resize(ref _attackFloats, checked(frame.AttackStates.Length * 9));
        for (int index = 0; index < frame.AttackStates.Length; index++)
        {
            var value = frame.AttackStates[index];
            int i = index * 10, j = index * 9;
            attackIntegers[i] = value.SourceId; attackIntegers[i + 1] = value.TargetId; attackIntegers[i + 2] = value.CommandSeq; attackIntegers[i + 3] = value.ProfileId; attackIntegers[i + 4] = value.ChannelId;
            attackIntegers[i + 5] = value.StartedTick; attackIntegers[i + 6] = value.NextReleaseTick; attackIntegers[i + 7] = value.LastReleaseTick; attackIntegers[i + 8] = value.RecoveryUntilTick; attackIntegers[i + 9] = (int)value.Phase;
            attackFloats[j] = value.Origin.X.Raw; attackFloats[j + 1] = value.Origin.Y.Raw; attackFloats[j + 2] = value.Origin.Z.Raw;
            attackFloats[j + 3] = value.End.X.Raw; attackFloats[j + 4] = value.End.Y.Raw; attackFloats[j + 5] = value.End.Z.Raw;
            attackFloats[j + 6] = value.Direction.X.Raw; attackFloats[j + 7] = value.Direction.Y.Raw; attackFloats[j + 8] = value.Direction.Z.Raw;
        }

        // Only the X and Z components of DriveHeading are packed. HasDriveHeading, as 1 or 0,
        // tells whether those two floats are meaningful.
        var traitIntegers = Resize(ref _traitIntegers, checked(frame.Traits.Length * 9));
        var traitFloats = Resize(ref _traitFloats, checked(frame.Traits.Length * 3));
        for (int index = 0; index < frame.Traits.Length; index++)
        {
            var state = frame.Traits[index];
            int i = index * 9;
            traitIntegers[i] = state.ActorId;
            traitIntegers[i + 1] = state.TargetId;
            traitIntegers[i + 2] = state.Stacks;
            traitIntegers[i + 3] = state.LastGroupId;
            traitIntegers[i + 4] = state.LastContactTick;
            traitIntegers[i + 5] = state.Generation;
            traitIntegers[i + 6] = state.CurrentGroupId;
            traitIntegers[i + 7] = state.LastAttackTick;
            traitIntegers[i + 8] = state.HasDriveHeading ? 1 : 0;
            traitFloats[index * 3] = state.IntervalScale.Raw;
            traitFloats[index * 3 + 1] = state.DriveHeading.X.Raw;
            traitFloats[index * 3 + 2] = state.DriveHeading.Z.Raw;
        }

        var equipmentIntegers = Resize(ref _equipmentIntegers, checked(frame.Equipment.Length * 10));
        var equipmentFloats = Resize(ref _equipmentFloats, checked(frame.Equipment.Length * 6));
        for (int index = 0; index < frame.Equipment.Length; index++)
        {
            var state = frame.Equipment[index];
            int i = index * 10, j = index * 6;
            equipmentIntegers[i] = (int)state.Kind; equipmentIntegers[i + 1] = state.SourceId; equipmentIntegers[i + 2] = state.RecipientId; equipmentIntegers[i + 3] = state.Token;
            equipmentIntegers[i + 4] = state.SourceGeneration; equipmentIntegers[i + 5] = state.RecipientGeneration; equipmentIntegers[i + 6] = state.StartedTick; equipmentIntegers[i + 7] = state.PhaseUntilTick; equipmentIntegers[i + 8] = state.ExpiresTick; equipmentIntegers[i + 9] = (int)state.Phase;
            equipmentFloats[j] = state.Origin.X.Raw; equipmentFloats[j + 1] = state.Origin.Y.Raw; equipmentFloats[j + 2] = state.Origin.Z.Raw; equipmentFloats[j + 3] = state.Goal.X.Raw; equipmentFloats[j + 4] = state.Goal.Y.Raw; equipmentFloats[j + 5] = state.Goal.Z.Raw;
        }

        // FixMath.Phase converts DesiredFacing into an integer phase, which goes into the integer
        // table rather than the float table.
        var poseIntegers = Resize(ref _poseIntegers, checked(frame.Poses.Length * 6));
        var poseFloats = Resize(ref _poseFloats, checked(frame.Poses.Length * 3));
        for (int index = 0; index < frame.Poses.Length; index++)
        {
            var state = frame.Poses[index];
            int i = index * 6;
            poseIntegers[i] = state.ActorId; poseIntegers[i + 1] = state.Turning ? 1 : 0;
            poseIntegers[i + 2] = state.HasGoal ? 1 : 0; poseIntegers[i + 3] = state.CommandSeq;
            poseIntegers[i + 4] = state.DirectControl ? 1 : 0; poseIntegers[i + 5] = FixMath.Phase(state.DesiredFacing);
            poseFloats[index * 3] = state.Muzzle.X.Raw; poseFloats[index * 3 + 1] = state.Muzzle.Y.Raw; poseFloats[index * 3 + 2] = state.Muzzle.Z.Raw;
        }
        Godot.Collections.Dictionary tables = _outputTables;
        // Each camera has 2 integer cells and 20 float cells: facing, eye height, cone and range,
        // then 16 ray distances. The copy loop reads Distances[0] to Distances[15].
        var cameraIntegers = Resize(ref _cameraIntegers, frame.Cameras.Length * 2);
        var cameraFloats = Resize(ref _cameraFloats, frame.Cameras.Length * 20);
        for (int index = 0; index < frame.Cameras.Length; index++)
        {
            var state = frame.Cameras[index];
            int j = index * 20;
            cameraIntegers[index * 2] = state.ActorId; cameraIntegers[index * 2 + 1] = state.Revision;
            cameraFloats[j] = state.Facing.Raw; cameraFloats[j + 1] = state.EyeHeight.Raw; cameraFloats[j + 2] = state.ConeRadians.Raw; cameraFloats[j + 3] = state.Range.Raw;
            for (int ray = 0; ray < 16; ray++) cameraFloats[j + 4 + ray] = state.Distances[ray].Raw;
        }
        WriteOutputTable("cameras", cameraIntegers, cameraFloats);
        WriteOutputTable("actors", actorIntegers, actorFloats);
        WriteOutputTable("projectiles", projectileIntegers, projectileFloats);
        WriteOutputTable("events", eventIntegers, eventFloats);
        WriteOutputTable("attack_states", attackIntegers, attackFloats);
        WriteOutputTable("traits", traitIntegers, traitFloats);
        WriteOutputTable("equipment", equipmentIntegers, equipmentFloats);
        WriteOutputTable("hearing", hearingIntegers, hearingFloats);
        WriteOutputTable("flight", flightIntegers, flightFloats);
        WriteOutputTable("terrain", terrainIntegers, terrainFloats);
        // Terrain vertices are published as a float-only table with an empty integer side.
        WriteOutputTable("terrain_vertices", Span<long>.Empty, terrainVertices);
        // An empty result set still produces a geometry_results table, with its points key set to
        // the shared empty float array.
        if (frame.GeometryResults.Length == 0)
        {
            WriteOutputTable("geometry_results", Span<long>.Empty, Span<long>.Empty);
            var geometry = OutputTable("geometry_results");
            geometry[PacketKeys.Values["points"]] = PacketKeys.EmptyFloats;
            // That empty table is stored in tables only on the frame after one that had results,
            // so consecutive empty frames do not store it again.
            if (_geometryHasResults)
            {
                SetOwnedValue(tables, "geometry_results", geometry);
                _geometryHasResults = false;
            }
        }
        else
        {
            // The geometry dictionary built here is disposed when this branch ends, after
            // SetOwnedValue has stored it in tables.
            using var geometry = WriteGeometry(frame.GeometryResults);
            SetOwnedValue(tables, "geometry_results", geometry);
            _geometryHasResults = true;
        }
        WriteOutputTable("poses", poseIntegers, poseFloats);
        // Header fields are rewritten on every frame, so tick, epoch and terrain revision always
        // describe the latest call.
        Godot.Collections.Dictionary packet = _outputPacket;
        SetOwnedValue(packet, "ok", true);
        SetOwnedValue(packet, "terrain_revision", _terrainRevision);
        SetOwnedValue(packet, "abi_version", CombatAbi.Version);
        SetOwnedValue(packet, "core_version", CombatAbi.CoreVersion);
        SetOwnedValue(packet, "world_epoch", frame.WorldEpoch);
        SetOwnedValue(packet, "tick", frame.Tick);
        // The tables dictionary is attached only on tick 0. Later frames fill the same
        // _outputTables object, which the packet already references.
        if (frame.Tick == 0) SetOwnedValue(packet, "tables", tables);
        return packet;
    }

    /// <summary>
    /// Takes a flat array of raw Fix coordinates and posts them to the world as points.
    /// </summary>
    public void SetPickupPoints(long[] coordinates)
    {
        // The length must be a multiple of 3: 6 values give 2 points, while 7 values throw
        // CombatInputException with ResultCode.InvalidInput before anything is posted.
        if (coordinates.Length % 3 != 0)
            throw new CombatInputException("Expected raw pickup triples", ResultCode.InvalidInput);
        V3d[] native = new V3d[coordinates.Length / 3];
        for (int index = 0; index < native.Length; index++) native[index] = new V3d(new Fix(coordinates[index * 3]), new Fix(coordinates[index * 3 + 1]), new Fix(coordinates[index * 3 + 2]));
        // Post queues the change and returns without waiting for the world to apply it.
        _worker.Post(world => world.SetPickupPoints(native));
    }

    /// <summary>
    /// Invoke returns the value produced by the lambda on the worker, so the caller receives
    /// ProgressStrings as they stand after the configuration has been applied.
    /// </summary>
    public string[] ConfigureProgress(string json) => _worker.Invoke(world =>
    {
        world.ConfigureProgress(json);
        return world.ProgressStrings;
    });

    /// <summary>
    /// Reads ProgressRules.Operations directly, without going through the worker.
    /// </summary>
    public string[] ProgressOperations() => ProgressRules.Operations;
    /// <summary>
    /// The value is wrapped as a raw Fix, not converted from a whole number, so callers must pass
    /// the raw encoding.
    /// </summary>
    public void PublishProgress(string instance, string eventName, string entity, string state, string key, long value) => _worker.Post(world => world.PublishProgress(instance, eventName, entity, state, key, new Fix(value)));
    public void EmitProgressSignal(string signalId, long value) => _worker.Post(world => world.EmitProgressSignal(signalId, new Fix(value)));

    /// <summary>
    /// The cached flag records the last requested state, not a state confirmed by the world.
    /// </summary>
    public void SetProgressAutomation(bool enabled)
    {
        // Repeating the current setting posts nothing, so redundant calls put no work on the
        // worker.
        if (_progressAutomation == enabled) return;
        _progressAutomation = enabled;
        _worker.Post(world => world.SetProgressAutomation(enabled));
    }

    public void RemoveProgress(string instance) => _worker.Post(world => world.RemoveProgress(instance));

    /// <summary>
    /// Runs a no-op through Invoke and discards its true result, as a blocking round trip through
    /// the worker.
    /// </summary>
    public void Synchronize() => _worker.Invoke(_ => true);
}
