/*
 * Connects the combat world to a progress-rules engine built from JSON, in which objective devices
 * belong to instances and move through named states. Configuration rebuilds the lists of moving
 * and cargo devices, and each tick the rules are advanced twice around a pass that walks device
 * routes, follows carried cargo and reads back the tick's events. Allied actors hold at most one
 * device each in _progressAssignments, taken either on request or by nearest-device search when
 * automation is on. ProgressOrders then turns each assignment into attack, move or interaction
 * commands. The same partial class also moves projectile and dash effect objects and applies area
 * damage to terrain.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace Protocol1401.Combat;
public sealed partial class CombatWorld
{
    /// <summary>
    /// Resolves the ability's progress profile, binds it to an anchor actor and dispatches the
    /// owner rule for the event that matches the ability's use. Throws CombatInputException when
    /// the ability has no profile or no anchor can be found.
    /// </summary>
    void ExecuteProgressEffect(string abilityId, long anchorActorId, V3d position)
    {
        if (!_progressProfiles.TryGetValue(abilityId, out int profile))
            throw new CombatInputException("Unknown progress ability: " + abilityId, ResultCode.InvalidInput);
        ActorState anchor;
        // A nonzero id that names a live actor takes priority. Otherwise the anchor registered at
        // exactly this position is used, and if that lookup fails the input is rejected.
        if (anchorActorId != 0 && TryActor(anchorActorId, out ActorState selected)) anchor = selected;
        else if (!_progressAnchors.TryGetValue(position, out anchor))
            throw new CombatInputException("Missing progress anchor", ResultCode.InvalidInput);
        // The returned binding indexes _abilities and is used for both the context and the
        // dispatch below.
        int binding = BindAbility(anchor, profile);
        var context = Context(_abilities[binding], 0, position, 0);
        context.Position = position;
        var hooks = _abilities[binding].Program;
        // Skill maps to Cast, Periodic to Period, and anything else to Attack.
        DispatchOwnerRule(_abilities[binding], hooks.Use == AbilityUse.Skill ? EffectEvent.Cast
            : hooks.Use == AbilityUse.Periodic ? EffectEvent.Period : EffectEvent.Attack, context);
    }

    /// <summary>
    /// Turns a rules notice into a Progress event, with all strings replaced by ids from the rules'
    /// string table. The alarm and spawn side effects run before the operation name is checked
    /// against ProgressRules.Operations.
    /// </summary>
    void EmitProgressNotice(ProgressRules.Notice notice)
    {
        if (notice.op == "alarm") BattleAlarm(notice.owner, new V3d(notice.x, (Fix)0, notice.z));
        if (notice.op == "spawn") SpawnProgressGroup(notice.group, new V3d(notice.x, (Fix)0, notice.z));
        // The opcode is the notice's position in ProgressRules.Operations, and it is packed into
        // the flags below.
        int opcode = Array.IndexOf(ProgressRules.Operations, notice.op);
        if (opcode < 0) throw new CombatInputException("Unknown progress notice: " + notice.op, ResultCode.InvalidInput);
        // The string payload depends on the operation: notify carries its text, spawn its group
        // name, and every other operation its key.
        string text = notice.op == "notify" ? notice.text : notice.op == "spawn" ? notice.group : notice.key;
        // Packing: the opcode starts at bit 40, enabled sets bit 32, protected sets bit 33, and
        // the state's string id fills the low 32 bits. The uint cast stops the id from
        // sign-extending into the flag bits. Example: opcode 2, enabled, state id 5 gives (2 <<
        // 40) | (1 << 32) | 5.
        long flags = (long)opcode << 40 | (notice.enabled ? 1L << 32 : 0) | (notice.@protected ? 1L << 33 : 0)
            | (uint)_progress.StringId(notice.state);
        Emit(EventKind.Progress, notice.owner, _progress.StringId(notice.entity), _progress.StringId(notice.instance),
            _progress.StringId(text), new V3d(notice.x, (Fix)0, notice.z), notice.value, flags, notice.count);
    }

    /// <summary>
    /// Replaces any earlier rules, so it is allowed only while idle. The rules receive callbacks
    /// for device changes, ability execution and actions, and Start runs only after the motion and
    /// cargo lists have been rebuilt.
    /// </summary>
    public void ConfigureProgress(string json)
    {
        EnsureIdle();
        _progress = new ProgressRules(json, ApplyProgressDevice, ExecuteProgressAbility, PlayAction);
        _ = ProgressAbilityExecutor;
        _progressAssignments.EnsureCapacity(_actors.Count);
        _progressCandidates.EnsureCapacity(_actors.Count);
        PrepareProgressEffects();
        ConfigureProgressDevices();
        // Clearing both maps stops any actor from keeping a device or a search revision that
        // belonged to the replaced rules.
        _progressAssignments.Clear();
        _progressCandidates.Clear();
        _progress.Start();
    }

    /// <summary>
    /// Requires idle. The call is silently dropped when no rules are configured or the battle has
    /// finished.
    /// </summary>
    public void PublishProgress(string instance, string eventName, string entity, string state, string key, Fix value)
    {
        EnsureIdle();
        if (!_finished) _progress?.Publish(instance, eventName, entity, state, key, value);
    }
    /// <summary>
    /// Unlike PublishProgress, this returns quietly when there are no rules or the world is
    /// finished or disposed, instead of requiring idle.
    /// </summary>
    public void EmitProgressSignal(string signalId, Fix value = default, long sourceActorId = 0)
    {
        if (_progress == null || _finished || _disposed) return;
        _progress.AtTick(_tick);
        var sourceDevice = _progress.ByActor(sourceActorId);
        // A source actor that maps to a device and is an Installation sends the signal only to
        // that device's instance, naming the device as entity. Every other case broadcasts to all
        // instances with an empty entity.
        if (sourceDevice != null && TryActor(sourceActorId, out ActorState sourceActor)
            && _definitions.Actors[sourceActor.DefinitionId].Installation)
            _progress.Publish(sourceDevice.Instance.Id, "signal", sourceDevice.Id, "", signalId, value);
        else foreach (var instance in _progress.Instances)
            _progress.Publish(instance.Id, "signal", "", "", signalId, value);
    }
    /// <summary>
    /// Explicit overloads that stand in for the defaults: value zero and no source actor.
    /// </summary>
    public void EmitProgressSignal(string signalId) => EmitProgressSignal(signalId, (Fix)0, 0);
    public void EmitProgressSignal(string signalId, Fix value) => EmitProgressSignal(signalId, value, 0);
    public string[] ProgressStrings { get => _progress?.Strings ?? Array.Empty<string>(); }
    public void SetProgressAutomation(bool enabled)
    {
        // The candidate cache is cleared only on a real change, so every ally searches for a
        // device again on its next ProgressOrders pass.
        if (_progressAuto != enabled) _progressCandidates.Clear();
        _progressAuto = enabled;
    }

    /// <summary>
    /// Before the rules drop the instance, installation actors of its devices are disabled.
    /// Afterwards their motion tracking and any ally assignments to the instance's devices are
    /// released.
    /// </summary>
    public void RemoveProgress(string instance)
    {
        if (_progress != null) foreach (var current in _progress.Instances)
            if (current.Id == instance)
                foreach (var device in current.Devices.Values)
                    if (TryActor(device.ActorId, out ActorState trigger)
                            && _definitions.Actors[trigger.DefinitionId].Installation)
                        SetFlags(trigger, trigger.Flags & ~ActorFlags.Enabled);
        _progress?.Remove(instance);
        foreach (var motion in _deviceMotions)
            if (motion.Device.Instance.Id == instance) _progressMotionActors.Remove(motion.Device.ActorId);
        // Ids are collected first because CancelProgress removes entries from
        // _progressAssignments, which cannot change while it is being enumerated.
        var removed = new List<long>();
        foreach (var p in _progressAssignments) if (p.Value.Instance.Id == instance) removed.Add(p.Key);
        foreach (long actor in removed) CancelProgress(actor);
    }

    /// <summary>
    /// Callback from the rules: rebuilds the actor's Enabled, Protected, Invulnerable and
    /// Targetable flags from the device and leaves all other flags alone.
    /// </summary>
    void ApplyProgressDevice(ProgressRules.Device device, string action)
    {
        if (device.ActorId != 0 && TryActor(device.ActorId, out ActorState actor))
        {
            ActorFlags flags = actor.Flags & ~(ActorFlags.Enabled | ActorFlags.Protected | ActorFlags.Invulnerable | ActorFlags.Targetable);
            if (device.Enabled) flags |= ActorFlags.Enabled;
            if (device.Protected) flags |= ActorFlags.Protected;
            if (!device.Attackable) flags |= ActorFlags.Invulnerable;
            // Targetable requires an attackable, unprotected device in state active or disabled.
            // For example, a protected device gets Protected but never Targetable, and a
            // non-attackable one becomes Invulnerable.
            bool targetable = device.Attackable && !device.Protected && device.State is "active" or "disabled";
            if (targetable) flags |= ActorFlags.Targetable;
            SetFlags(actor, flags);
        }
        // Opening a device that is linked to terrain breaks that terrain, but only if it is still
        // active.
        if (action == "open" && device.TerrainId != 0)
        {
            var terrain = _geometry.Terrain(device.TerrainId);
            if (terrain != null && terrain.Active) PatchTerrain(terrain, TerrainOperation.Break);
        }
    }

    /// <summary>
    /// Devices with a receiver go to the cargo list. Devices whose definition has a motion section
    /// get a DeviceMotion built from the binding's path of [x, z] pairs on the ground plane,
    /// starting activation_delay after the current tick. Overflow of the start tick throws.
    /// </summary>
    void ConfigureProgressDevices()
    {
        _deviceMotions.Clear();
        _progressMotionActors.Clear();
        _cargoDevices.Clear();
        foreach (var instance in _progress.Instances) foreach (var device in instance.Devices.Values)
        {
            if (device.Receiver.Length > 0) _cargoDevices.Add(device);
            if (!device.Definition.TryGetProperty("motion", out JsonElement motion)) continue;
            var route = new List<V3d>();
            if (device.Binding.TryGetProperty("path", out JsonElement path))
                foreach (var point in path.EnumerateArray())
                    route.Add(new V3d(FixedJson.ReadFix(point[0]), (Fix)0, FixedJson.ReadFix(point[1])));
            _progressMotionActors.Add(device.ActorId);
            _deviceMotions.Add(new DeviceMotion { Device = device, Route = route.ToArray(),
                Profile = (int)ProgressSource.Number(device.Binding, "attack_profile"),
                Starts = checked(_tick + ReadTicks(motion, "activation_delay")),
                Target = ProgressSource.Text(motion, "target", "") });
        }
    }

    /// <summary>
    /// Order matters. The rules advance, and every event already in _events is consumed. Then
    /// motions and cargo run, which may add events. Dead actors are removed if a new hit killed
    /// someone. Finally the rules advance again and only the events after the cursor are read, so
    /// each event is consumed once per call.
    /// </summary>
    void AdvanceProgress()
    {
        if (_progress == null) return;
        _progress.Advance(_tick, _events);
        int cursor = 0; ConsumeProgressEvents(ref cursor);
        foreach (var motion in _deviceMotions)
        {
            var device = motion.Device;
            if (device.Removed || device.Instance.Removed || !device.Enabled || device.State != "active"
                || !TryActor(device.ActorId, out ActorState actor) || !actor.Alive) continue;
            var definition = device.Definition.GetProperty("motion");
            // Keeps the device position synced to its actor, since later searches and range checks
            // read device.Position.
            device.Position = actor.Position;
            // On the first tick the mover is visible to allies, every ally's candidate cache is
            // cleared. This lets a mover that was skipped while hidden be chosen now; the route
            // index is passed as the value.
            if (actor.VisibleToAllies && !motion.Observed)
            {
                motion.Observed = true;
                _progressCandidates.Clear();
                _progress.Notify(device, "observed", (Fix)motion.Index);
            }
            // Waits until the start tick. With seen_required, it also waits for the mover to be
            // seen, but only until the motion has begun.
            if (_tick < motion.Starts || definition.TryGetProperty("seen_required", out JsonElement required)
                && required.GetBoolean() && !actor.VisibleToAllies && !motion.Begun) continue;
            // Starting pushes the start tick back by warning_seconds. Movement therefore begins
            // after the activation delay plus the warning time, preceded by a noise and a warning
            // notice.
            if (!motion.Begun)
            {
                motion.Begun = true;
                motion.Starts = checked(_tick + ReadTicks(definition, "warning_seconds"));
                EmitActorNoise(actor, ProgressSource.Number(definition, "warning_noise_radius"));
                _progress.Notify(device, "motion_warning", Numeric.Seconds(ReadTicks(definition, "warning_seconds")));
            }
            // A motion with an empty route waits forever, so escape and assault never trigger for
            // it.
            if (_tick < motion.Starts || motion.Route.Length == 0) continue;
            bool final = motion.Index == motion.Route.Length - 1;
            // Only the last waypoint of an assault uses the definition's arrival_range. Every
            // other waypoint uses a fixed constant.
            Fix arrivalRange = final && ProgressSource.TextIs(definition, "kind", "assault"u8)
                ? ProgressSource.Number(definition, "arrival_range") : new Fix(19661);
            var destination = motion.Route[motion.Index];
            // A fixed slack beyond the arrival range counts as arrived. The move command is
            // reissued only when none was issued for this waypoint or the actor has lost its goal,
            // so an ongoing move is not restarted each tick.
            if ((actor.Position.XZ - destination.XZ).Length > arrivalRange + new Fix(3277))
            {
                if (!motion.Issued || !actor.HasGoal)
                {
                    SetCommand(actor, new Command { Kind = CommandKind.Move, ActorId = actor.Id,
                        Flags = CombatAbi.MoveSpeedFlag, Payload = new CommandPayload {
                        Goal = destination, Range = arrivalRange, Amount = ProgressSource.Number(definition, "speed"),
                        Issuer = CommandIssuer.Ai } }, CommandGoalSpace.GroundDestination);
                    motion.Issued = true;
                }
                continue;
            }
            // Reaching an intermediate waypoint advances the index and clears Issued, so the next
            // tick orders a move to the next point.
            if (!final) { motion.Index++; motion.Issued = false; continue; }
            if (ProgressSource.TextIs(definition, "kind", "escape"u8))
            {
                _progress.Change(device.Instance, device, "escaped");
                RemoveActor(actor, false, 0);
                continue;
            }
            // An assault needs the target device named in the motion, from the same instance, with
            // a live actor. Otherwise it waits at the final waypoint.
            if (!device.Instance.Devices.TryGetValue(motion.Target, out ProgressRules.Device targetDevice)
                || !TryActor(targetDevice.ActorId, out ActorState enemy) || !enemy.Alive) continue;
            // A negative Windup marks the windup as not yet scheduled. It is set once, with a
            // warning notice.
            if (motion.Windup < 0)
            { motion.Windup = checked(_tick + ReadTicks(definition, "windup_seconds")); _progress.Notify(device, "windup_warning", Numeric.Seconds(ReadTicks(definition, "windup_seconds"))); }
            // Attacked makes the attack a single attempt. The device detonates when a Hit from it
            // is consumed in ConsumeProgressEvents.
            if (_tick < motion.Windup || motion.Attacked) continue;
            motion.Attacked = true;
            if (ApplyAttackCommand(new Command { Kind = CommandKind.Attack, ActorId = actor.Id, TargetId = enemy.Id,
                DefinitionId = motion.Profile }) is ResultCode.Ok or ResultCode.Pending) continue;
            // A rejected attack command clears the flag so the attempt is repeated next tick.
            motion.Attacked = false;
        }
        foreach (var cargo in _cargoDevices)
        {
            // Only carried cargo is tracked. If the carrier is gone or dead, ownership is cleared
            // and the cargo returns to available.
            if (cargo.Removed || cargo.Instance.Removed || cargo.State != "carried") continue;
            if (!TryActor(cargo.Owner, out ActorState carrier) || !carrier.Alive) { cargo.Owner = 0; _progress.Change(cargo.Instance, cargo, "available"); continue; }
            cargo.Position = carrier.Position;
            // Cargo waits while its receiver is missing or destroyed.
            if (!cargo.Instance.Devices.TryGetValue(cargo.Receiver, out ProgressRules.Device receiver)
                || receiver.State == "destroyed") continue;
            var receipt = receiver.Definition.GetProperty("receiver");
            Fix range = ProgressSource.Number(receipt, "range");
            // Range is measured on the horizontal plane. Delivery also needs a receiver actor and
            // line of sight between the two torso-height points.
            if ((carrier.Position.XZ - receiver.Position.XZ).Length > range) continue;
            if (TryActor(receiver.ActorId, out ActorState receiverActor) && _geometry.LineOfSight(
                    carrier.Position + carrier.SurfaceUp * CombatAbi.TorsoHeight, receiverActor.Position + receiverActor.SurfaceUp * CombatAbi.TorsoHeight))
                _progress.Deposit(cargo, receiver);
        }
        // Only events added after the first consume are scanned. One lethal hit is enough to
        // trigger a single RemoveDead call.
        for (int index = cursor; index < _events.Count; index++)
            if (_events[index].Kind == EventKind.Hit && TryActor(_events[index].TargetId, out ActorState target)
                && !target.Alive)
            { RemoveDead(); break; }
        _progress.Advance(_tick, _events);
        ConsumeProgressEvents(ref cursor);
    }

    /// <summary>
    /// The cursor is passed by reference so the caller can resume after the events already read.
    /// </summary>
    void ConsumeProgressEvents(ref int cursor)
    {
        for (; cursor < _events.Count; cursor++)
        {
            var e = _events[cursor];
            if (e.Kind == EventKind.Died) CancelProgress(e.TargetId);
            // When a device actor is subdued, its current owner loses the assignment unless the
            // assignment was explicit.
            if (e.Kind == EventKind.Subdued) { var owner = _progress.ByActor(e.TargetId); if (owner != null && !owner.ExplicitAssignment) CancelProgress(owner.Owner); }
            // A terrain change opens the linked device only when the terrain is no longer active.
            if (e.Kind == EventKind.TerrainChanged && _progress.ByTerrain(e.TargetId) is { } device && _geometry.Terrain(e.TargetId)?.Active != true)
                _progress.Change(device.Instance, device, "opened");
            if (e.Kind == EventKind.Moved && _progress.ByActor(e.SourceId) is { } progress)
                progress.Position = e.Position;
            // Movement by allies and summons is reported to the rules.
            if (e.Kind == EventKind.Moved && TryActor(e.SourceId, out ActorState mover)
                    && mover.Team is Team.Allies or Team.Summons)
                _progress.ObserveMovement(mover.Id, mover.Position);
            // A hit from a motion device that has attacked while still active detonates it and
            // removes its actor.
            if (e.Kind == EventKind.Hit) foreach (var motion in _deviceMotions)
                if (motion.Attacked && motion.Device.ActorId == e.SourceId && motion.Device.State == "active")
                {
                    _progress.Change(motion.Device.Instance, motion.Device, "detonated");
                    if (TryActor(e.SourceId, out ActorState mine)) RemoveActor(mine, false, 0);
                }
        }
    }

    /// <summary>
    /// Converts a numeric seconds field into ticks.
    /// </summary>
    static long ReadTicks(JsonElement element, string field) => Numeric.Ticks(ProgressSource.Number(element, field));

    /// <summary>
    /// Assigns the first device, across instances in enumeration order, whose key matches, that is
    /// available and that is unowned or already owned by this actor. Returns false when there are
    /// no rules, the actor is missing or dead, or nothing matches.
    /// </summary>
    public bool AssignProgress(long actorId, string key)
    {
        if (_progress == null || !TryActor(actorId, out ActorState actor) || !actor.Alive) return false;
        foreach (var instance in _progress.Instances) foreach (var device in instance.Devices.Values)
            if (device.Key == key && ProgressAvailable(device) && (device.Owner == 0 || device.Owner == actorId))
            { AssignProgress(actor, device, true); return true; }
        return false;
    }

    void AssignProgress(ActorState actor, ProgressRules.Device device, bool explicitAssignment)
    {
        // Any earlier assignment is cancelled first, so each actor holds at most one device.
        CancelProgress(actor.Id);
        _progressAssignments[actor.Id] = device;
        device.Owner = actor.Id; device.ExplicitAssignment = explicitAssignment;
        _progress.Notify(device, "assigned");
    }

    /// <summary>
    /// Does nothing for an actor with no assignment. A carried device is dropped back to available;
    /// any other device only gets an unassigned notice.
    /// </summary>
    public void CancelProgress(long actorId)
    {
        if (!_progressAssignments.Remove(actorId, out ProgressRules.Device device)) return;
        if (TryActor(actorId, out ActorState actor)) CancelInteraction(actor, ResultCode.Cancelled);
        device.Owner = 0;
        if (device.State == "carried") _progress.Change(device.Instance, device, "available");
        else _progress.Notify(device, "unassigned");
    }

    /// <summary>
    /// The first section the definition has decides the result. Devices linked to terrain are never
    /// available, and a device with none of the sections qualifies only as an attackable,
    /// unprotected, active body whose kind is destroy.
    /// </summary>
    static bool ProgressAvailable(ProgressRules.Device device)
    {
        if (device.Removed || device.Instance.Removed || !device.Enabled || device.TerrainId != 0) return false;
        if (device.Definition.TryGetProperty("capture", out _)) return device.State is "active" or "subdued";
        if (device.Definition.TryGetProperty("cargo", out _)) return device.State == "available";
        if (device.Definition.TryGetProperty("interaction", out _)) return device.State == "active";
        if (device.Definition.TryGetProperty("motion", out _)) return device.State == "active";
        return device.Attackable && !device.Protected && device.State == "active"
               && device.Definition.TryGetProperty("body", out JsonElement body)
               && ProgressSource.TextIs(body, "kind", "destroy"u8);
    }

    /// <summary>
    /// True only while the actor is directly attacking the live actor of its assigned device.
    /// </summary>
    bool ProgressAttackTarget(ActorState actor, out ActorState target)
    {
        target = null;
        return actor.CommandKind == CommandKind.Attack
               && _progressAssignments.TryGetValue(actor.Id, out ProgressRules.Device device)
               && device.ActorId == actor.DirectTargetId
               && TryActor(device.ActorId, out target) && target.Alive;
    }

    void ProgressOrders()
    {
        // Without rules, every living ally falls back to ObjectiveOrders.
        if (_progress == null) { foreach (var actor in _actors) if (actor.Team == Team.Allies && actor.Alive) ObjectiveOrders(actor); return; }
        foreach (var actor in _actors)
        {
            if (actor.Team != Team.Allies || !actor.Alive) continue;
            _progressAssignments.TryGetValue(actor.Id, out ProgressRules.Device device);
            // Unassigned allies that are not under autonomous movement are left alone.
            if (device == null && !AutonomousMovement(actor)) continue;
            // Releases an assignment whose device was removed or has become unavailable. Carried
            // devices are exempt from the availability check because ProgressAvailable never
            // accepts the carried state.
            if (device != null && (device.Removed || device.Instance.Removed || (device.State != "carried" && !ProgressAvailable(device))))
            { _progressAssignments.Remove(actor.Id); CancelInteraction(actor, ResultCode.Cancelled); device.Owner = 0; _progress.Notify(device, "unassigned"); device = null; }
            // The search runs only with automation on, for actors that have an issuer or have
            // never had a command. It also needs the rules revision to differ from the one cached
            // for this actor; -1 means never searched.
            if (device == null && _progressAuto
                && (actor.Issuer != 0 || actor.CommandGeneration == 0)
                && _progressCandidates.GetValueOrDefault(actor.Id, -1) != _progress.Revision)
            {
                // Caching the revision means a fruitless search is not repeated until the rules
                // change or the cache is cleared.
                _progressCandidates[actor.Id] = _progress.Revision;
                // The nearest device wins by squared horizontal distance. On a tie the device
                // found first is kept.
                Fix best = Fix.MaxValue;
                foreach (var instance in _progress.Instances) foreach (var candidate in instance.Devices.Values)
                {
                    if (!candidate.Automatic || candidate.Owner != 0 || !ProgressAvailable(candidate)) continue;
                    // A subdued capture device is reserved for the closest eligible ally, so only
                    // one actor heads for it.
                    if (candidate.State == "subdued" && ClosestCaptureActor(candidate) != actor.Id) continue;
                    // Active motion devices are skipped while their actor is hidden from allies.
                    if (candidate.State == "active" && candidate.Definition.TryGetProperty("motion", out JsonElement motion)
                            && TryActor(candidate.ActorId, out ActorState target) && !target.VisibleToAllies) continue;
                    Fix distance = (candidate.Position.XZ - actor.Position.XZ).LengthSquared;
                    if (distance >= best) continue;
                    best = distance; device = candidate;
                }
                if (device != null) AssignProgress(actor, device, false);
            }
            if (device == null) { ObjectiveOrders(actor); continue; }
            // While carrying, the actor only moves toward the receiver device's position and
            // issues no interaction.
            if (device.State == "carried")
            {
                // Carrying is genuine mobility over terrain: the receiver
                // (container or machine) is a destination, not a body to strike.
                if (device.Instance.Devices.TryGetValue(device.Receiver, out var destinationDevice))
                    ProgressMove(actor, destinationDevice.Position, new Fix(72090));
                continue;
            }
            bool interaction = device.Definition.TryGetProperty("interaction", out JsonElement action);
            bool pickup = device.Definition.TryGetProperty("cargo", out _);
            bool capture = device.State == "subdued" && device.Definition.TryGetProperty("capture", out _);
            // A device with no interaction, cargo or capture section is attacked. The command is
            // set only when the actor is not already attacking that target.
            if (!interaction && !pickup && !capture)
            {
                if (!TryActor(device.ActorId, out ActorState target) || !target.Alive) continue;
                if (actor.CommandKind != CommandKind.Attack || actor.DirectTargetId != target.Id)
                    SetCommand(actor, new Command { Kind = CommandKind.Attack, ActorId = actor.Id, TargetId = target.Id,
                        Payload = new CommandPayload { Issuer = CommandIssuer.Ai } }, CommandGoalSpace.GroundDestination);
                continue;
            }
            // An interaction that is already running is not restarted.
            if (actor.InteractionToken != 0) continue;
            if (capture) action = device.Definition.GetProperty("capture");
            // Pickups use a fixed range. Captures and interactions read range from their own
            // section.
            var range = pickup ? new Fix(78643) : ProgressSource.Number(action, "range");
            bool remote = interaction && action.TryGetProperty("remote", out var remoteValue) && remoteValue.GetBoolean();
            V3d destination = device.Position;
            if (TryActor(device.ActorId, out ActorState deviceActor))
            {
                // A pickup's actor is first snapped to the ground below the device position.
                if (pickup) SetPosition(deviceActor, _geometry.GroundPosition(device.Position), V3d.Up);
                destination = deviceActor.Position;
            }
            // The approach range is a fixed margin inside the interaction range, with a fixed
            // floor. Measuring it in three dimensions makes the actor stop where the interaction
            // range check will pass.
            if (!remote && (actor.Position - destination).Length > range)
            { ProgressMove(actor, destination, FixMath.Max(new Fix(3277), range - new Fix(6554)), true); continue; }
            var policy = interaction && ProgressSource.TextIs(action, "damage_policy", "pause"u8) ? DamagePolicy.PauseOnHit
                : interaction && ProgressSource.TextIs(action, "damage_policy", "cancel"u8) ? DamagePolicy.CancelOnHit : DamagePolicy.Ignore;
            // Remaining work, when non-negative, resumes a partly finished job. Otherwise a pickup
            // takes one tick and everything else at least one tick.
            long durationTicks = device.WorkLeft >= 0 ? device.WorkLeft : pickup ? 1 : FixMath.Max(1, ReadTicks(action, "seconds"));
            // Token example: actor 7 at tick 41 gets 7 * 100000 + 42 = 700042.
            var command = new Command { Kind = CommandKind.Interact, ActorId = actor.Id, TargetId = device.ActorId,
                Payload = new CommandPayload { Interaction = InteractionOperation.Start, Token = actor.Id * 100_000 + checked(_tick + 1),
                    Range = range, Remote = remote, DurationTicks = FixMath.Max(1, durationTicks),
                    Amount = interaction ? ProgressSource.Number(action, "pause_seconds") : (Fix)0, DamagePolicy = policy,
                    ResumeGraceSeconds = interaction ? ProgressSource.Number(action, "resume_grace_seconds") : (Fix)0,
                    Issuer = CommandIssuer.Ai } };
            // A rejected interaction drops the assignment. An accepted or pending one notifies the
            // rules with its duration.
            if (ApplyInteraction(actor, command) is not ResultCode.Ok and not ResultCode.Pending) CancelProgress(actor.Id);
            else _progress.Notify(device, "interaction_started", Numeric.Seconds(durationTicks));
        }
    }

    /// <summary>
    /// Uses the same eligibility as the automatic search in ProgressOrders: alive, enabled,
    /// autonomous, unassigned allies. Returns 0 when no ally qualifies.
    /// </summary>
    long ClosestCaptureActor(ProgressRules.Device device)
    {
        long best = 0; Fix bestDistance = Fix.MaxValue;
        foreach (var actor in _actors)
        {
            if (actor.Team != Team.Allies || !actor.Alive || !actor.Enabled
                    || !AutonomousMovement(actor) || _progressAssignments.ContainsKey(actor.Id)
                    || (actor.Issuer == 0 && actor.CommandGeneration != 0)) continue;
            Fix distance = (actor.Position.XZ - device.Position.XZ).LengthSquared;
            if (distance >= bestDistance) continue;
            bestDistance = distance; best = actor.Id;
        }
        return best;
    }

    /// <summary>
    /// Orders a ground move unless an equivalent goal already exists.
    /// </summary>
    void ProgressMove(ActorState actor, V3d destination, Fix range, bool spatialRange = false)
    {
        // For grounded actors a 3D range becomes a horizontal one: sqrt(range² − height²), clamped
        // at zero. Example: range 5 and height difference 3 give 4.
        if (spatialRange && (actor.Flags & ActorFlags.Airborne) == 0)
        {
            Fix height = destination.Y - actor.Position.Y;
            range = FixMath.Sqrt(FixMath.Max((Fix)0, range * range - height * height));
        }
        // The command is skipped when the current goal is near the destination and has the same
        // range. For spatial ranges, a tighter existing range also counts, which avoids reissuing
        // the move every tick.
        if (actor.HasGoal && (actor.Goal - destination).LengthSquared < new Fix(655)
                && (actor.GoalRange == range || spatialRange && actor.GoalRange < range)) return;
        SetCommand(actor, new Command { Kind = CommandKind.Move, ActorId = actor.Id, Payload = new CommandPayload {
            Goal = destination, Range = range, Issuer = CommandIssuer.Ai } }, CommandGoalSpace.GroundDestination);
    }

    /// <summary>
    /// Gives the unit launch direction for the lower ballistic arc, using tan θ = (v² − sqrt(v⁴ −
    /// g(g·x² + 2y·v²))) / (g·x). Example: v = 10, g = 10, x = 10, y = 0 gives a discriminant of 0,
    /// slope 1 and a 45° launch. It falls back to the straight direction when speed or gravity is
    /// not positive, when the target is almost directly above or below, or when it is out of reach.
    /// </summary>
    static V3d BallisticDirection(V3d origin, V3d target, Fix speed, Fix gravity)
    {
        V3d delta = target - origin;
        if (speed <= (Fix)0 || gravity <= (Fix)0) return delta.Normalized;
        Fix horizontal = delta.XZ.Length;
        Fix speed2 = speed * speed;
        Fix discriminant = speed2 * speed2 - gravity * (gravity * horizontal * horizontal
            + (Fix)2 * delta.Y * speed2);
        if (horizontal < new Fix(1) || discriminant < (Fix)0) return delta.Normalized;
        Fix slope = (speed2 - FixMath.Sqrt(discriminant)) / (gravity * horizontal);
        Fix inverse = (Fix)1 / FixMath.Sqrt((Fix)1 + slope * slope);
        return new V3d(delta.X / horizontal * inverse, slope * inverse, delta.Z / horizontal * inverse);
    }

    /// <summary>
    /// Projectiles are advanced through the general effect tick.
    /// </summary>
    void AdvanceProjectiles() => TickEffects();

    void TickEffectProjectile(EffectObject slot)
    {
        var action = slot.Action;
        // An effect whose owner cannot be resolved is freed at once.
        if (!EffectOwner(slot.Context, out ActorState owner)) { FreeEffect(slot, true); return; }
        V3d start = slot.Position;
        // This tick's segment adds a gravity drop on top of the velocity step, and the velocity
        // then loses one tick of gravity.
        V3d end = start + slot.Velocity * (Fix.One / (Fix)CombatAbi.TickRate) - V3d.Up * (action.Gravity / (Fix)1800);
        slot.Velocity -= V3d.Up * (action.Gravity / (Fix)CombatAbi.TickRate);
        // The exclusion set is rebuilt each tick from the owner, unless the effect targets self,
        // and from the recorded hits.
        slot.Excluded.Clear();
        if (action.Team != RelativeTeam.Self) slot.Excluded.Add(slot.Context.Owner);
        for (int index = 0; index < slot.HitCount; index++) slot.Excluded.Add(slot.Hits[index]);
        // With any team relation set, all teams are traced and RelativeMatch filters hits later.
        // The default relation uses the owner's target teams.
        TeamMask mask = action.Team != default ? TeamMask.All
            : TargetTeams(owner);
        // At most 65 traces per tick. Each filtered entity is excluded, and the trace is repeated
        // from the same start.
        for (int guard = 0; guard < 65; guard++)
        {
            ShotTrace hit = TraceShot(start, end, FixMath.Max(new Fix(66), action.Radius),
                action.Team == RelativeTeam.Self ? 0 : slot.Context.Owner, mask, slot.Excluded);
            if (!hit.Hit) { slot.Position = end; break; }
            slot.Position = hit.Position;
            Emit(EventKind.Hit, slot.Context.Owner, hit.EntityId, slot.Context.Seq, slot.Context.Profile, hit.Position, default,
                hit.TerrainId == 0 ? 0L : 1L, slot.Serial);
            if (hit.EntityId != 0)
            {
                if (!TryActor(hit.EntityId, out ActorState target) || (target.Layer & action.Layers) == 0
                        || !RelativeMatch(action.Team, owner, target))
                { slot.Excluded.Add(hit.EntityId); continue; }
                DispatchObject(slot, EffectEvent.Hit, hit.EntityId, hit.Position);
                // Hits are recorded up to AbilityObjectLimit. Beyond that, only this tick's
                // exclusion prevents a repeat hit.
                if (slot.HitCount < AbilityObjectLimit) slot.Hits[slot.HitCount++] = hit.EntityId;
                slot.Excluded.Add(hit.EntityId);
                // Penetration is post-decremented, so a value of 2 passes through two targets and
                // stops on the third.
                if (slot.Penetration-- > 0) continue;
                // A fuse projectile stops where it is and stays alive; any other projectile is
                // freed.
                if (slot.Action.Attach == "fuse") { slot.Velocity = default; }
                else FreeEffect(slot, true);
                return;
            }
            DispatchObject(slot, EffectEvent.TerrainHit, 0, hit.Position, hit.TerrainId);
            // A bounce reflects the velocity about the surface normal and scales it by
            // restitution. The projectile is pushed off by Guard, and the tick ends after a single
            // bounce.
            if (slot.Bounces > 0)
            {
                slot.Bounces--;
                slot.Velocity = (slot.Velocity - hit.Normal * ((Fix)2 * slot.Velocity.Dot(hit.Normal))) * action.Restitution;
                slot.Position += hit.Normal * CombatAbi.Guard;
                DispatchObject(slot, EffectEvent.Bounce, 0, slot.Position);
                return;
            }
            if (slot.Action.Attach == "fuse") { slot.Velocity = default; }
            else FreeEffect(slot, true);
            return;
        }
        slot.Travelled += (slot.Position - start).Length;
        // The travel limit applies only when FlightSeconds is zero. It comes from the action's
        // length or, if that is not positive, from the attack profile's range.
        Fix limit = action.Length > (Fix)0 ? action.Length : _attackProfiles[slot.Context.Profile].Range;
        if (action.FlightSeconds == (Fix)0 && slot.Travelled >= limit)
        {
            if (slot.Action.Attach == "fuse") slot.Velocity = default;
            else FreeEffect(slot, true);
        }
    }

    /// <summary>
    /// Moves the owner itself by speed/TickRate each tick, capped by the remaining length. The dash
    /// ends when the owner is missing, disabled or anchored, when the sweep is blocked, or when the
    /// full length is covered.
    /// </summary>
    void TickEffectDash(EffectObject slot)
    {
        if (!TryActor(slot.Context.Owner, out ActorState actor) || !actor.Enabled || (actor.Flags & ActorFlags.Anchored) != 0)
            { FreeEffect(slot, true); return; }
        Fix step = FixMath.Min(slot.Action.Speed / (Fix)CombatAbi.TickRate, slot.Action.Length - slot.Travelled);
        V3d start = actor.Position;
        SweepResult sweep = SweepBody(actor, start, start + slot.Direction * FixMath.Max((Fix)0, step),
            dynamicBodies: true, excludeActorId: 0);
        SetPosition(actor, sweep.Position, actor.SurfaceUp);
        // Velocity comes from the swept displacement at CombatAbi.TickRate ticks per second, so a blocked dash
        // reports the smaller speed.
        actor.Velocity = (sweep.Position - start) * (Fix)CombatAbi.TickRate;
        slot.Position = actor.Position;
        slot.Travelled += (actor.Position - start).Length;
        // Only a hostile body that stops the sweep triggers a Hit dispatch.
        if (sweep.BodyId > 0 && TryActor(sweep.BodyId, out ActorState blocker) && Hostile(actor, blocker))
            DispatchObject(slot, EffectEvent.Hit, blocker.Id, actor.Position);
        if (!sweep.Open || slot.Travelled >= slot.Action.Length) FreeEffect(slot, true);
    }

    /// <summary>
    /// Candidates come from the square around the circle and are then filtered by true distance to
    /// their shape. Nothing happens for a non-positive radius or damage.
    /// </summary>
    void AreaTerrainDamage(V3d center, Fix radius, Fix damage, long sourceId, long commandSeq)
    {
        if (radius <= (Fix)0 || damage <= (Fix)0) return;
        foreach (var terrain in _geometry.TerrainNear(new Bounds2d(center.X - radius, center.Z - radius,
            center.X + radius, center.Z + radius)))
        {
            if (terrain.SolidBoundary) continue;
            Fix distance = CombatGeometry.PointShapeDistance(center, terrain.Shape);
            if (distance > radius) continue;
            // The damage point is the nearest point on the shape. When the center lies on or
            // inside the shape, the center itself is used.
            V3d point = distance > (Fix)0
                ? center - CombatGeometry.ShapeNormal(terrain.Shape, center) * distance : center;
            ShotTrace blocker = _geometry.TraceShot(center, point);
            // Another piece of terrain between the center and the point shields this one. A clear
            // trace, or one that hits this same terrain, lets the damage through.
            if (blocker.Hit && blocker.TerrainId != terrain.Id) continue;
            DamageTerrain(terrain.Id, damage, sourceId, commandSeq, point);
        }
    }
}
