/*
 * Runs the battle layer of the combat world: reinforcement pressure, view snapshots for the UI,
 * camera hacking, win and loss checks, pickup and objective movement for allies, and per-actor
 * behavior trees. TickPressure works in one of two modes. Without periodic settings it sends one
 * existing actor toward the pressure focus. With them it sends waves of reserves and spawns new
 * enemies from templates. Behavior state is created by PrepareBehavior and read through Behavior,
 * which indexes the dictionary directly, so PrepareBehavior must run for an actor before
 * TickBehavior or ObjectiveOrders touch it. ClearBattle resets every piece of battle state set up
 * here.
 */
using System;
using System.Text.Json;
namespace Protocol1401.Combat
{
public sealed partial class CombatWorld : IDisposable
{
    /// <summary>
    /// Acts only in configured defend or destroy battles whose reinforcement_pressure block is
    /// enabled.
    /// </summary>
    void TickPressure()
    {
        if (!_battleConfigured || (_battleKind != "defend" && _battleKind != "destroy")) return;
        var pressure = Field(_battleWorld, "reinforcement_pressure");
        if (!Boolean(pressure, "enabled")) return;
        var focus = PressureDestination();
        if (_periodic.ValueKind != JsonValueKind.Object)
        {
            // Waits for the pressure interval to pass, then for quiet_seconds (default 5) since
            // the last contact. It also needs fewer active pressure actors than active_limit
            // (default 5).
            if (_tick < _pressureNext || _tick - _lastContact < Numeric.Ticks(Number(pressure, "quiet_seconds", (Fix)5)) || (Fix)ActivePressure() >= Number(pressure, "active_limit", (Fix)5)) return;
            ActorState chosen = null; var bestDistance = Fix.MaxValue;
            // Candidates are either unactivated reserves whose group still has call budget, or
            // idle guards and patrols with no target and an expired alarm. The second kind counts
            // only in defend battles with recall_idle_guards set.
            foreach (var actor in _actors) if (actor.Enabled && _battleActors.TryGetValue(actor.Id, out var state) && !state.Pressure && _battleGroups.TryGetValue(state.Group, out var group)
                && ((state.Duty == "reserve" && (actor.Flags & ActorFlags.Activated) == 0 && group.Called < group.Limit)
                || (_battleKind == "defend" && Boolean(pressure, "recall_idle_guards") && (state.Duty == "guard" || state.Duty == "patrol") && actor.TargetId == 0 && state.AlarmUntil <= _tick)))
            {
                // Squared XZ distance keeps the ordering without a square root; strict less-than
                // keeps the earliest actor on ties.
                var distance = (actor.Position.XZ - focus.XZ).LengthSquared; if (distance < bestDistance) { bestDistance = distance; chosen = actor; }
            }
            if (chosen == null) return;
            // Only reserves use up their group's Called budget; recalled guards do not.
            var chosenState = _battleActors[chosen.Id]; if (chosenState.Duty == "reserve") _battleGroups[chosenState.Group].Called++;
            // Orders at most one actor per interval (default 8 s); checked throws rather than
            // wrapping the tick.
            OrderPressure(chosen, focus, true); _pressureNext = checked(_tick + Numeric.Ticks(Number(pressure, "interval_seconds", (Fix)8)));
            return;
        }
        if (_tick < _reinforcementNext) return;
        // Wave size is capped by the remaining headroom under active_limit. For example, wave_size
        // 4, active_limit 6 and 3 active gives count 3.
        var count = FixMath.Min((int)Number(_periodic, "wave_size"), (int)Number(_periodic, "active_limit") - ActivePressure());
        // The timer advances only when a wave actually fires, so a saturated field retries on the
        // next tick.
        if (count <= 0) return; _reinforcementNext = checked(_tick + Numeric.Ticks(Number(_periodic, "interval_seconds")));
        // initialSerial fixes the pool rotation base for the whole wave even as
        // _reinforcementSerial grows during spawning.
        int assigned = 0, initialSerial = _reinforcementSerial;
        // Existing unactivated reserves use up the wave count before any new actor is spawned.
        foreach (var actor in _actors)
        {
            if (count <= 0) break;
            if (!actor.Enabled || !_battleActors.TryGetValue(actor.Id, out var state) || state.Duty != "reserve" || (actor.Flags & ActorFlags.Activated) != 0) continue;
            OrderPressure(actor, focus, true); count--; assigned++;
        }
        var entries = Field(_battleWorld, "reinforcement_entries");
        var pool = Field(_battleWorld, "reinforcement_pool");
        var schedule = Field(_battleWorld, "reinforcement_schedule");
        // A fixed schedule allows at most one spawn per wave.
        if (schedule.ValueKind == JsonValueKind.Array) count = FixMath.Min(count, 1);
        if (entries.ValueKind == JsonValueKind.Array && pool.ValueKind == JsonValueKind.Array && pool.GetArrayLength() > 0)
        {
            // Each entry point gets at most one spawn attempt per wave.
            for (int opening = 0; opening < entries.GetArrayLength() && count > 0; opening++)
            {
                // Spawning stops for this wave at the lifetime total_limit or at the global actor
                // cap.
                if ((Fix)_reinforcementSerial >= Number(_periodic, "total_limit") || _actors.Count >= _init.Limits.MaxActors) break;
                // Counts every living enemy actor except cameras.
                int live = 0; foreach (var actor in _actors) if (actor.Team == Team.Enemies && actor.Alive && !_cameras.ContainsKey(actor.Id)) live++;
                if ((Fix)live >= Number(_periodic, "live_limit")) break;
                // Once every scheduled enemy has been spawned, the schedule is exhausted and no
                // more spawns happen.
                if (schedule.ValueKind == JsonValueKind.Array && _reinforcementSerial >= schedule.GetArrayLength()) break;
                // Entry points rotate by wave number. With 3 entries, wave 4 and opening 0, the
                // index is 4 % 3 = 1.
                var entryPoint = entries[(_reinforcementWaves + opening) % entries.GetArrayLength()];
                // A schedule picks by serial. Otherwise the pool is picked at random or
                // round-robin from initialSerial plus the opening.
                var enemy = schedule.ValueKind == JsonValueKind.Array ? schedule[_reinforcementSerial].GetString() : pool[_candidateSelection == "random" ? (int)(_rng.NextUInt() % (uint)pool.GetArrayLength()) : (initialSerial + opening) % pool.GetArrayLength()].GetString()!;
                // An enemy with no templates skips this opening without advancing the serial.
                int matches = 0; foreach (var item in _reinforcementTemplates) if (item.Target == enemy) matches++; if (matches == 0) continue;
                // Picks which matching template variant to use. With round_robin, 3 matches and
                // serial 7, it picks the second match (7 % 3 = 1).
                int selected = _variantSelection switch { "first" => 0, "round_robin" => _reinforcementSerial % matches, _ => (int)(_rng.NextUInt() % (uint)matches) };
                // The post-decrement finds the selected-th matching template in list order.
                ActorInit template = null; foreach (var item in _reinforcementTemplates) if (item.Target == enemy && selected-- == 0) { template = item.Init; break; }
                if (template == null) continue;
                // Keeps the template's height and takes X and Z from the entry point.
                var aim = Point(Field(entryPoint, "p")); template = template with { Position = new V3d(aim.X, template.Position.Y, aim.Z) };
                var entry = template.GroundRelativePosition ? _geometry.GroundPosition(template.Position) : template.Position;
                // Skips entry points the battle camera can see, and entries from which the focus
                // is unreachable for this movement profile.
                if (!OutsideBattleCamera(aim) || _geometry.Reach(entry, _geometry.MovementDestination(focus, _movementProfiles[template.MoveProfileId]), template.MoveProfileId, false) != ResultCode.Ok) continue;
                // The spawn command carries safe_distance as its range for the permission check.
                var command = new Command { Kind = CommandKind.Spawn, Flags = 1, Payload = new CommandPayload { Spawn = template, Range = Number(_periodic, "safe_distance") } };
                if (SpawnPermission(template, command) != ResultCode.Ok) continue;
                // The id is read from _nextId before AddActor and then used to find the new actor.
                // Table is copied from the first battle actor of the same enemy, or left empty.
                var actorId = _nextId; AddActor(template); string table = ""; foreach (var item in _battleActors.Values) if (item.Enemy == enemy) { table = item.Table; break; }
                // New arrivals are registered as reserve pressure actors in the entry point's
                // group, then ordered toward the focus.
                _battleActors[actorId] = new BattleActor { Enemy = enemy, Table = table, Group = Text(entryPoint, "group_id"), Duty = "reserve", Pressure = true }; OrderPressure(_byId[actorId], focus, true);
                _reinforcementSerial++; count--; assigned++; EmitProgressSignal("reinforcements_arrived", (Fix)1);
            }
        }
        // The wave counter advances on every fired wave; waves that assigned no actor are also
        // counted as deferred.
        _reinforcementWaves++; if (assigned == 0) _reinforcementDeferred++;
    }
    /// <summary>
    /// Refills the reused _battleActorViews buffer on each call and returns its view.
    /// </summary>
    FrameSlice<BattleActorView> GetBattleActors()
    {
        _battleActorViews.Clear();
        foreach (var actor in _actors)
        {
            if (!_battleActors.TryGetValue(actor.Id, out var state)) continue;
            bool ownCamera = _cameras.TryGetValue(actor.Id, out var camera);
            // Discovered latches: once an actor is visible to allies it stays discovered.
            if (actor.VisibleToAllies) state.Discovered = true;
            // Phase precedence is combat, then investigate (pressure or active alarm), then
            // unactivated reserve, then guard.
            string phase = actor.TargetId != 0 ? "combat" : state.Pressure || state.AlarmUntil > _tick ? "investigate" : state.Duty == "reserve" && (actor.Flags & ActorFlags.Activated) == 0 ? "reserve" : "guard";
            long interactor = 0, remaining = 0;
            // For hackable actors, reports the first actor whose interaction targets it and the
            // ticks that interaction has left.
            if (_definitions.Actors[actor.DefinitionId].Hackable) foreach (var other in _actors) if (other.InteractionToken != 0 && other.InteractionTarget == actor.Id) { interactor = other.Id; remaining = other.InteractionTicksLeft; break; }
            // Cameras replace the earlier phase entirely, based on their own disable timer and
            // exposure.
            if (ownCamera) phase = camera.DisabledUntil > _tick ? "disabled" : actor.Exposure > (Fix)0 ? "suspicious" : "guard";
            if (ownCamera && phase != "disabled" && _battleGroups.TryGetValue(state.Group, out var contactGroup)
                && contactGroup.Last >= 0 && _tick - contactGroup.Last < contactGroup.Memory)
                phase = (Fix)(_tick - contactGroup.Last) < (Fix)contactGroup.Memory * _alarmActiveRatio ? "alarm" : "search";
            // A disable on the battle actor overrides every other phase, including a camera's.
            if (state.DisabledUntil > _tick) phase = "disabled";
            // Cameras report the later of their two disable deadlines.
            _battleActorViews.Add(new(actor.Id, phase, state.Discovered, ownCamera ? FixMath.Max(state.DisabledUntil, camera.DisabledUntil) : state.DisabledUntil, interactor, remaining));
        }
        return _battleActorViews.View;
    }
    FrameSlice<BattleGroupView> GetBattleGroups()
    {
        // Uses the same alarm and search split as cameras; a negative Last means the group has had
        // no contact.
        _battleGroupViews.Clear(); foreach (var group in _battleGroups.Values) _battleGroupViews.Add(new(group.Id, group.Last < 0 || _tick - group.Last >= group.Memory ? "guard" : (Fix)(_tick - group.Last) < (Fix)group.Memory * _alarmActiveRatio ? "alarm" : "search")); return _battleGroupViews.View;
    }
    /// <summary>
    /// Flags 1 cancels this actor's hack on the target; flags 0 starts one, and any other value is
    /// refused.
    /// </summary>
    ResultCode ApplyCameraHack(ActorState actor, Command command)
    {
        if (!_battleActors.TryGetValue(command.TargetId, out var state) || !TryActor(command.TargetId, out var target) || !target.Alive || !_definitions.Actors[target.DefinitionId].Hackable) return ResultCode.MissingActor;
        if (command.Flags == 1) { if (actor.InteractionTarget != target.Id) return ResultCode.Cancelled; CancelInteraction(actor, ResultCode.Cancelled); return ResultCode.Ok; }
        // Starting needs the target discovered or currently visible, and not already disabled.
        if (command.Flags != 0 || (!state.Discovered && !target.VisibleToAllies) || state.DisabledUntil > _tick) return ResultCode.Cancelled;
        // A target can be hacked by only one interactor at a time.
        foreach (var busy in _actors) if (busy.InteractionToken != 0 && busy.InteractionTarget == target.Id) return ResultCode.Cancelled;
        // Rewrites the command as a remote interaction tokened by the command's sequence, lasting
        // at least one tick and cancelled by damage.
        CancelProgress(actor.Id); command = command with { Kind = CommandKind.Interact, Payload = new CommandPayload { Interaction = InteractionOperation.Start, Token = command.Seq, Range = state.HackRange, Remote = true, DurationTicks = FixMath.Max(1L, Numeric.Ticks(state.HackSeconds)), DamagePolicy = DamagePolicy.CancelOnHit } };
        return ApplyInteraction(actor, command);
    }
    /// <summary>
    /// Clones every initial actor of the group into a grid three columns wide around center. For
    /// example, ordinal 4 lands at column 1, row 1.
    /// </summary>
    void SpawnProgressGroup(string group, V3d center)
    {
        int ordinal = 0;
        foreach (var entry in _init.Actors)
        {
            if (!_battleActors.TryGetValue(entry.EntityId, out var state) || state.Group != group || _actors.Count >= _init.Limits.MaxActors) continue;
            // Spacing is the largest footprint in the group (twice the radius plus twice the guard
            // margin), so no two clones overlap.
            Fix spacing = (Fix)0; foreach (var candidate in _init.Actors) if (_battleActors.TryGetValue(candidate.EntityId, out var other) && other.Group == group) spacing = FixMath.Max(spacing, _movementProfiles[candidate.MoveProfileId].Radius * (Fix)2 + CombatAbi.Guard * (Fix)2);
            var position = center + new V3d((Fix)(ordinal % 3) * spacing, (Fix)0, (Fix)(ordinal / 3) * spacing); ordinal++;
            // EntityId 0 and ground-relative placement let AddActor create a fresh actor on the
            // ground.
            var actor = entry with { EntityId = 0, Position = position, GroundRelativePosition = true };
            if (SpawnPermission(actor, new()) != ResultCode.Ok) continue;
            long entityId = _nextId; AddActor(actor);
            // Clones copy enemy and table, keep the default duty, and are marked as pressure
            // actors.
            _battleActors.Add(entityId, new BattleActor { Enemy = state.Enemy, Table = state.Table, Group = group, Pressure = true });
        }
    }
    /// <summary>
    /// Restores every battle field to its default, then publishes drops so listeners see the
    /// emptied drop state.
    /// </summary>
    void ClearBattle()
    {
        _battleActors.Clear(); _battleGroups.Clear(); _reinforcementTemplates.Clear(); _collectedDrops.Clear(); _flyingDrops.Clear(); _dropKills.Clear(); _dropSchedule.Clear(); _battleConfigured = false; _battleWorld = default; _periodic = default; _battlePhase = default; _dropKillCount = 0; _pickupPoints = []; _wallPreviews.Clear(); _pressureNext = _lastContact = 0L; _reinforcementSerial = 0; _reinforcementNext = 0; _reinforcementWaves = 0; _reinforcementDeferred = 0; _autoSkills = true; _progressAuto = false; _battleKind = _phaseKind = ""; _objectiveCenter = default; _formationRadius = _formationClumpDistance = _alarmActiveRatio = _fogCellSize = (Fix)0; _pickupRange = new Fix(117965); _pickupHeight = new Fix(98304); _formationClump = new Fix(13107); _formationClearance = new Fix(9830); _heightDetectionScale = new Fix(75366); _heightDetectionThreshold = new Fix(98304); _movementRevealSpeed = new Fix(98304); _movementRevealTicks = 24; _shootRevealTicks = 0; PublishDrops();
    }
    void CheckBattleResult()
    {
        // The check runs only once: after a finish has been recorded, nothing here runs again.
        if (!_battleConfigured || _battlePhase.ValueKind != JsonValueKind.Object || _finished) return;
        bool alliesAlive = false, required = false, enemiesAlive = false;
        foreach (var actor in _actors)
        {
            if (actor.Team == Team.Allies && actor.Hp > (Fix)0) alliesAlive = true;
            // Cameras never count as living enemies for required targets or for clearing
            // attackers.
            if (actor.Team == Team.Enemies && actor.Hp > (Fix)0 && !_cameras.ContainsKey(actor.Id))
            {
                enemiesAlive = true;
                if (_battleActors.TryGetValue(actor.Id, out var state) && state.Required) required = true;
            }
        }
        // Defeat is set when no ally has HP left or when the battle time limit is reached.
        bool completed = false, failed = !alliesAlive || _tick >= _battleLimit;
        bool staged = false;
        if (_progress != null) foreach (var instance in _progress.Instances)
        {
            if (instance.Objective == null) continue; staged = true; failed |= instance.Result == "failed"; completed |= instance.Result == "success";
            // A survival objective completes once its duration has elapsed, or early when
            // FinishWhenAttackersCleared is set and no enemies remain.
            if (instance.Objective.SurviveSeconds > (Fix)0 && instance.Result != "failed"
                && (_tick >= Numeric.Ticks(instance.Objective.SurviveSeconds) || instance.Objective.FinishWhenAttackersCleared && !enemiesAlive))
            { _progress.CompleteSurvival(instance); completed = true; }
        }
        // Without staged objectives, non-defend and non-destroy phases succeed once no required
        // enemy is alive.
        if (!staged && _phaseKind is not ("defend" or "destroy")) completed = !required;
        // The notice emitter delegate is cached in a field so it is created only once.
        _progress?.Flush(_progressNoticeEmitter ??= EmitProgressNotice);
        // Defeat takes priority when both failure and success are true on the same tick.
        if (failed || completed) ExecuteCommand(new Command { Kind = CommandKind.Finish, Payload = new CommandPayload { Finish = failed ? FinishKind.Defeat : FinishKind.Success } }, null);
    }
    public void SetPickupPoints(V3d[] points) { EnsureIdle(); UpdatePickupPoints(points); }
    void UpdatePickupPoints(V3d[] points)
    {
        // An identical point list is a no-op. A change wakes every enabled ally that has a
        // behavior by moving its NextTick to now.
        if (_pickupPoints.AsSpan().SequenceEqual(points)) return;
        _pickupPoints = points;
        foreach (var actor in _actors) if (actor.Enabled && actor.Team == Team.Allies && _behaviors.TryGetValue(actor.Id, out var behavior)) behavior.NextTick = _tick;
    }
    /// <summary>
    /// Finds the nearest pickup point inside radius that the ally can reach; a radius of zero or
    /// less means no limit.
    /// </summary>
    bool TryPickupGoal(ActorState actor, Fix radius, out V3d goal)
    {
        goal = default; if (actor.Team != Team.Allies || !AutonomousMovement(actor) || PlayerMovementPending(actor)) return false;
        var maximum = radius > (Fix)0 ? radius * radius : Fix.MaxValue; bool found = false;
        foreach (var point in _pickupPoints)
        {
            var distance = (point.XZ - actor.Position.XZ).LengthSquared; if (distance >= maximum) continue;
            var candidate = _geometry.MovementDestination(point, _movementProfiles[actor.MoveProfileId]);
            // Rejects points whose snapped destination is more than _pickupHeight away vertically,
            // or that cannot be reached.
            if (FixMath.Abs(point.Y - candidate.Y) > _pickupHeight || _geometry.Reach(actor.Position, candidate, actor.MoveProfileId, false) != ResultCode.Ok) continue;
            // Shrinking maximum to each accepted distance is what makes the final goal the nearest
            // one.
            goal = candidate; maximum = distance; found = true;
        }
        return found;
    }
    /// <summary>
    /// Staggers first evaluations by roster ordinal. Ordinal 13 asleep gives 1 + 13 % (6 + 3) = 5.
    /// </summary>
    void PrepareBehavior(ActorState actor)
    {
        bool awake = (actor.Flags & ActorFlags.Activated) != 0 || actor.TargetId != 0;
        var state = new BehaviorState(_definitions.Actors[actor.DefinitionId].Behavior, actor.Variables, 1 + actor.RosterOrdinal % (awake ? 3 : 6 + actor.RosterOrdinal % 10)) { Generation = actor.CommandGeneration, TargetId = actor.TargetId, Awake = awake }; _behaviors.Add(actor.Id, state);
        // Both dictionaries use Add, so preparing the same actor twice throws.
        _attackPositions.Add(actor.Id, state.FiringPlan);
    }
    BehaviorState Behavior(ActorState actor) => _behaviors[actor.Id];
    bool PlayerBehaviorOverride(ActorState actor) => !AutonomousMovement(actor) || PlayerMovementPending(actor);
    /// <summary>
    /// Sends idle, autonomous actors toward the objective once no live non-camera enemy remains.
    /// </summary>
    void ObjectiveOrders(ActorState actor)
    {
        var state = Behavior(actor);
        bool eligible = _progressAuto && actor.Enabled && !PlayerBehaviorOverride(actor) && !CombatMovementHeld(actor) && actor.InteractionToken == 0
            && !_progressAssignments.ContainsKey(actor.Id) && actor.TargetId == 0 && !(actor.Issuer == CommandIssuer.Ai && actor.CommandGeneration > 0
                && actor.CommandKind is CommandKind.Move or CommandKind.Flight or CommandKind.Interact);
        foreach (var other in _actors) if (other.Team == Team.Enemies && other.Alive && !_cameras.ContainsKey(other.Id)) eligible = false;
        var objective = Field(_battlePhase, "objective");
        var center = Field(objective, "p").ValueKind == JsonValueKind.Array ? Point(Field(objective, "p")) : _objectiveCenter;
        // Defend battles always have a target point. Other battles head for the nearest available
        // progress device.
        bool defend = _battleKind == "defend"; bool found = defend; Fix distance = Fix.MaxValue;
        if (!defend && _progress != null) foreach (var instance in _progress.Instances) foreach (var device in instance.Devices.Values)
        {
            if (!ProgressAvailable(device)) continue; var deviceDistance = (device.Position.XZ - actor.Position.XZ).LengthSquared;
            if (deviceDistance >= distance) continue; distance = deviceDistance; center = device.Position; found = true;
        }
        // An objective move is stopped only if it is still the actor's current command, so newer
        // orders are left alone.
        if (!eligible || !found) { if (state.ObjectiveActive && state.ObjectiveGeneration == actor.CommandGeneration) SetCommand(actor, new Command { Kind = CommandKind.Stop, ActorId = actor.Id, Payload = new CommandPayload { Issuer = CommandIssuer.Ai } }, CommandGoalSpace.GroundDestination); state.ObjectiveActive = false; return; }
        // A change in center, mode or terrain revision restarts the probe sequence immediately.
        if (!state.ObjectiveActive || state.ObjectiveCenter != center || state.ObjectiveDefend != defend || state.ObjectiveTerrain != _terrainRevision)
        { state.ObjectiveCenter = center; state.ObjectiveDefend = defend; state.ObjectiveCursor = 0; state.ObjectiveRetry = _tick; state.ObjectiveActive = true; state.ObjectiveGeneration = -1; state.ObjectiveTerrain = _terrainRevision; }
        // A generation match means the issued move is still current, so nothing is reissued.
        if (state.ObjectiveGeneration == actor.CommandGeneration || _tick < state.ObjectiveRetry) return;
        // A rejected candidate returns early but has already advanced the cursor, so the next call
        // tries the next position.
        int attempt = state.ObjectiveCursor++; int attempts = defend ? 9 : 10;
        // After every probe fails, waits 30 ticks and starts over.
        if (attempt >= attempts) { state.ObjectiveCursor = 0; state.ObjectiveRetry = checked(_tick + 30); return; }
        V3d candidate = center;
        if (defend || attempt > 0)
        {
            // Outside defend, attempt 0 is the center itself and rings start at attempt 1.
            int ring = attempt - (defend ? 0 : 1);
            var radius = FixMath.Max(new Fix(104858), _movementProfiles[actor.MoveProfileId].Radius * (Fix)2 + new Fix(32768))
                * ((Fix)1 + (Fix)(ring / 3) * new Fix(16384));
            // Actors spread over three sectors by id. Each group of three rings tries 0°, +35° and
            // −35°, and the radius grows every third ring. For example, ring 4 is +35° on the
            // second radius step.
            var angle = FixMath.PI + (Fix)(actor.Id % 3) * FixMath.Tau / (Fix)3
                + (Fix)(ring % 3 == 1 ? 35 : ring % 3 == 2 ? -35 : 0) * FixMath.PI / (Fix)180;
            candidate = center + new V3d(FixMath.Cos(angle) * radius, (Fix)0, FixMath.Sin(angle) * radius);
        }
        var profile = NavigationProfile(actor);
        candidate = _geometry.MovementDestination(candidate, profile);
        if (!_geometry.PointOpen(candidate, profile, (actor.Flags & ActorFlags.Airborne) != 0) || _geometry.Reach(actor.Position, candidate, actor.MoveProfileId, false) != ResultCode.Ok) return;
        SetCommand(actor, new Command { Kind = CommandKind.Move, ActorId = actor.Id, Flags = 1, Payload = new CommandPayload { Goal = candidate, Range = new Fix(22938), Issuer = CommandIssuer.Ai } }, CommandGoalSpace.GroundDestination);
        // Records the generation after SetCommand so the check above recognizes this move as
        // current.
        state.ObjectiveGeneration = actor.CommandGeneration;
    }
    void RecoveryOrders()
    {
        if (!_progressAuto) return;
        foreach (var actor in _actors)
        {
            // Skips actors under player control or carrying a player-issued move or flight; &&
            // binds before ||.
            if (!actor.Enabled || actor.Team != Team.Allies || PlayerBehaviorOverride(actor) || actor.Issuer == CommandIssuer.Player
                && actor.CommandKind is CommandKind.Move or CommandKind.Flight) continue;
            // Zero radius means the nearest reachable pickup at any distance.
            if (TryPickupGoal(actor, (Fix)0, out var goal)) ProgressMove(actor, goal, new Fix(19661), false);
        }
    }
    void TickBehavior(ActorState actor)
    {
        var state = Behavior(actor); if (state.Program == null) return;
        bool active = actor.TargetId != 0 || (actor.Flags & ActorFlags.Activated) != 0;
        // Waking forces an immediate evaluation instead of waiting out the idle interval.
        if (active && !state.Awake) state.NextTick = _tick; state.Awake = active;
        if (_tick < state.NextTick && state.Generation == actor.CommandGeneration) return;
        // A new command or target wipes all node state, cooldowns included.
        if (state.Generation != actor.CommandGeneration || state.TargetId != actor.TargetId) { Array.Clear(state.Nodes); state.Generation = actor.CommandGeneration; state.TargetId = actor.TargetId; }
        // Active actors re-evaluate every 3 ticks. Idle ones wait 6 to 15 ticks depending on
        // roster ordinal.
        state.NextTick = checked(_tick + (active ? 3 : 6 + actor.RosterOrdinal % 10));
        state.DeltaSeconds = Numeric.Seconds(_tick - state.LastTick); state.LastTick = _tick;
        state.Evaluation++; state.HasGoal = state.Basic = false; EvaluateBehavior(actor, state, 0);
        // Nodes not visited in this pass are reset, but their cooldown Ready times are kept.
        for (int i = 0; i < state.Nodes.Length; i++) if (state.Nodes[i].Visit != state.Evaluation) { var ready = state.Nodes[i].Ready; state.Nodes[i] = default; state.Nodes[i].Ready = ready; }
    }
    /// <summary>
    /// A subtree occupies the contiguous node range from first up to its End.
    /// </summary>
    void ResetBehaviorBranch(BehaviorState state, int first)
    {
        for (int i = first; i < state.Program.Nodes[first].End; i++)
        {
            var ready = state.Nodes[i].Ready; int visit = state.Nodes[i].Visit;
            // Ready and Visit survive so cooldowns persist and the post-pass sweep still sees the
            // visit.
            state.Nodes[i] = default; state.Nodes[i].Ready = ready; state.Nodes[i].Visit = visit;
        }
    }
    /// <summary>
    /// Walks the flattened tree recursively; each child's End jumps over its whole subtree to the
    /// next sibling.
    /// </summary>
    BehaviorResult EvaluateBehavior(ActorState actor, BehaviorState state, int index)
    {
        var node = state.Program.Nodes[index]; ref var nodeState = ref state.Nodes[index];
        nodeState.Visit = state.Evaluation;
        var parameter = node.Value.Read(state.Variables);
        BehaviorResult result;
        switch (node.Op)
        {
            case BehaviorOp.Selector:
                result = BehaviorResult.Failure;
                // Stops at the first child that did not fail; an empty selector fails.
                for (int child = node.Child; child < node.End; child = state.Program.Nodes[child].End) { result = EvaluateBehavior(actor, state, child); if (result != BehaviorResult.Failure) break; }
                break;
            case BehaviorOp.Sequence:
                result = BehaviorResult.Success;
                // Resumes at the child that last did not succeed. Cursor 0 means start, which is
                // safe because a child's index is always above 0.
                for (int child = nodeState.Cursor > 0 ? nodeState.Cursor : node.Child; child < node.End; child = state.Program.Nodes[child].End) { result = EvaluateBehavior(actor, state, child); if (result != BehaviorResult.Success) { nodeState.Cursor = child; break; } }
                break;
            case BehaviorOp.Parallel:
                result = BehaviorResult.Success;
                for (int child = node.Child; child < node.End; child = state.Program.Nodes[child].End)
                {
                    var childResult = EvaluateBehavior(actor, state, child);
                    // Parallel fails on the first failure, reports running if any child runs, and
                    // otherwise succeeds.
                    if (childResult == BehaviorResult.Failure) { result = childResult; break; }
                    if (childResult == BehaviorResult.Running) result = childResult;
                }
                break;
            case BehaviorOp.Check: result = BehaviorCondition(actor, state, node) ? BehaviorResult.Success : BehaviorResult.Failure; break;
            case BehaviorOp.Action: result = BehaviorLeaf(actor, state, node, index); break;
            case BehaviorOp.Condition: result = BehaviorCondition(actor, state, node) ? EvaluateBehavior(actor, state, node.Child) : BehaviorResult.Failure; break;
            case BehaviorOp.Invert:
                result = EvaluateBehavior(actor, state, node.Child);
                if (result != BehaviorResult.Running) result = result == BehaviorResult.Success ? BehaviorResult.Failure : BehaviorResult.Success;
                break;
            case BehaviorOp.Cooldown:
                // Returns before the visit bookkeeping below, so a cooling node keeps its state.
                if (_tick < nodeState.Ready) return BehaviorResult.Failure;
                result = EvaluateBehavior(actor, state, node.Child);
                if (result == BehaviorResult.Success) nodeState.Ready = checked(_tick + Numeric.Ticks(parameter));
                break;
            case BehaviorOp.Timeout:
                // The start tick is taken on first entry; Active stays true until a finished
                // result resets the branch.
                if (!nodeState.Active) nodeState.Started = _tick;
                result = _tick - nodeState.Started >= Numeric.Ticks(parameter) ? BehaviorResult.Failure : EvaluateBehavior(actor, state, node.Child);
                break;
            case BehaviorOp.Repeat:
                result = EvaluateBehavior(actor, state, node.Child);
                // With parameter 3, the first two successes report Running and the third reports
                // Success.
                if (result == BehaviorResult.Success && ++nodeState.Count < (int)parameter) result = BehaviorResult.Running;
                break;
            default: throw new InvalidOperationException();
        }
        // A finished result resets the whole branch, including Cursor, Count and Started, and then
        // restores this node's Result.
        nodeState.Active = true; nodeState.Result = result; if (result != BehaviorResult.Running) { ResetBehaviorBranch(state, index); nodeState.Result = result; } return result;
    }
}
}
