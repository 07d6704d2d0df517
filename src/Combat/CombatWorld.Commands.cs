/*
 * Validates and executes queued commands against the combat world's actors, runs per-tick timer,
 * interaction and removal bookkeeping, and builds the frame snapshot handed to callers.
 * ValidateCommand gates each command and resolves its issuing actor, and ExecuteCommand then
 * dispatches on the kind, mostly into helpers that change shared state such as _actors, _byId,
 * _actorIndex, _terrainExpiry and the interaction fields on ActorState. Interactions begin in
 * ApplyInteraction, advance each time ResolveInteractions runs, and end through CancelInteraction,
 * which emits the result event. Actors enter through AddActor, optionally screened first by
 * SpawnPermission, and leave through RemoveActor, which keeps the id map, spatial index and other
 * actors' target and owner links consistent.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
namespace Protocol1401.Combat;

public sealed partial class CombatWorld : IDisposable
{
    /// <summary>
    /// Returns Ok with actor resolved, or the first rejection code in a fixed order: finished
    /// world, actorless kinds, the environmental-effect exception, revision and generation checks,
    /// AI restrictions, then target existence. For actorless commands actor stays null, and
    /// ExecuteCommand receives that null.
    /// </summary>
    private ResultCode ValidateCommand(Command c, out ActorState actor)
    {
        actor = null;
        // After a finish, only a Success world still accepts Attack, Cast, Interact and Squad;
        // every other kind, and every kind after any other finish, is Cancelled.
        if (_finished && !(_finishKind == FinishKind.Success &&
            c.Kind is CommandKind.Attack or CommandKind.Cast or CommandKind.Interact or CommandKind.Squad)) return ResultCode.Cancelled;
        // ActorId 0 is accepted only for world-level kinds, and then a nonzero TargetId must name
        // an existing actor; every other kind without an actor is MissingActor.
        if (c.ActorId == 0)
        {
            if (c.Kind is CommandKind.Spawn or CommandKind.ApplyEffect or CommandKind.TerrainPatch
                or CommandKind.Finish or CommandKind.Noise or CommandKind.Squad)
                return c.TargetId != 0 && !TryActor(c.TargetId, out _) ? ResultCode.MissingActor : ResultCode.Ok;
            return ResultCode.MissingActor;
        }
        // A zero-duration DamageTakenScale effect may come from a missing or dead actor, so the
        // actor lookup and Alive check are bypassed for it.
        bool environmentalEffect = c.Kind == CommandKind.ApplyEffect && c.Payload.Effect == EffectKind.DamageTakenScale && c.Payload.DurationTicks == 0;
        if (!TryActor(c.ActorId, out actor))
        {
            if (!environmentalEffect) return ResultCode.MissingActor;
        }
        else if (!actor.Alive && !environmentalEffect) return ResultCode.Dead;
        // Environmental effects return here, before any revision check, because actor may be null;
        // they only need an existing target.
        if (environmentalEffect) return c.TargetId != 0 && TryActor(c.TargetId, out _) ? ResultCode.Ok : ResultCode.MissingActor;
        // Zero disables the check; for example ExpectedRevision 5 against actor.Revision 6 gives
        // StaleRevision.
        if (c.ExpectedRevision != 0 && c.ExpectedRevision != actor.Revision) return ResultCode.StaleRevision;
        // SetFlags touching Anchored must match the generation even when Generation is 0, which
        // the next line would let through; Generation 0 against CommandGeneration 3 is stale here.
        if (c.Kind == CommandKind.SetFlags && (c.Payload.FlagMask & ActorFlags.Anchored) != 0 && c.Payload.Generation != actor.CommandGeneration) return ResultCode.StaleRevision;
        if (c.Payload.Generation != 0 && c.Payload.Generation != actor.CommandGeneration) return ResultCode.StaleRevision;
        // Ambient AI may not override rescue holds or anchors with its
        // ordinary movement/combat commands.
        if ((RescueHeld(actor.Id) || _anchors.ContainsKey(actor.Id)) && c.Payload.Issuer == CommandIssuer.Ai &&
            c.Kind is CommandKind.Move or CommandKind.Attack) return ResultCode.Cancelled;
        // AI cannot stop an actor that is following a leader.
        if (FollowingLeader(actor) && c.Payload.Issuer == CommandIssuer.Ai && c.Kind == CommandKind.Stop) return ResultCode.Cancelled;
        // Actors without autonomous movement take Move and Attack only from non-AI issuers.
        if (!AutonomousMovement(actor) && c.Payload.Issuer == CommandIssuer.Ai &&
            c.Kind is CommandKind.Move or CommandKind.Attack) return ResultCode.Cancelled;
        // The target only has to exist at this point; whether it is alive is left to the executing
        // helpers.
        if (c.TargetId != 0 && !TryActor(c.TargetId, out _)) return ResultCode.MissingActor;
        return ResultCode.Ok;
    }
    /// <summary>
    /// Runs only after ValidateCommand returned Ok, so a is null for actorless kinds and those
    /// branches must not touch it. Any kind without a case falls through to InvalidInput.
    /// </summary>
    private ResultCode ExecuteCommand(Command c, ActorState a)
    {
        CommandPayload p = c.Payload;
        switch (c.Kind)
        {
            case CommandKind.Spawn:
                // Rejects when the id space is exhausted, the actor cap is reached, or any flag
                // other than bit 1 is set.
                if (p.Spawn is null || _nextId == long.MaxValue || _actors.Count >= _init.Limits.MaxActors ||
                    (c.Flags & ~1L) != 0) return ResultCode.InvalidInput;
                try { ValidateActor(p.Spawn, _definitions); }
                catch (CombatInputException) { return ResultCode.InvalidInput; }
                ResultCode permission = SpawnPermission(p.Spawn, c);
                if (permission != ResultCode.Ok) return permission;
                // EntityId is zeroed, so the spawned actor always takes _nextId, the same id
                // SpawnPermission tested against.
                AddActor(p.Spawn with { EntityId = 0 }, c.Seq, false);
                return ResultCode.Ok;
            case CommandKind.Despawn:
                RemoveActor(a, false, c.Seq);
                return ResultCode.Ok;
            case CommandKind.Anchor:
                return ApplyAnchor(c, a);
            case CommandKind.Rescue:
                return ApplyRescue(c, a);
            case CommandKind.Move:
                // Bits 1, 2 and 4 are the only flags allowed. With CombatAbi.MoveSpeedFlag set, Amount must lie
                // between 0 and 1,000,000.
                if ((c.Flags & ~(1L | CombatAbi.MoveSpeedFlag | CombatAbi.AttackMoveFlag)) != 0 || ((c.Flags & CombatAbi.MoveSpeedFlag) != 0 && (p.Amount < (Fix)0 || p.Amount > (Fix)1_000_000))) return ResultCode.InvalidInput;
                // Bit 1 marks an AI-only move, cancelled while the actor is in a current fight or
                // still remembers a target, that is while MemoryUntil lies after the current tick.
                if ((c.Flags & 1L) != 0)
                {
                    if (p.Issuer != CommandIssuer.Ai) return ResultCode.InvalidInput;
                    if (CurrentFight(a, out _) || (_targetStates.TryGetValue(a.Id, out TargetState search) && search.MemoryUntil > _tick))
                        return ResultCode.Cancelled;
                }
                // The goal must fit inside the world bounds after allowing for the movement
                // profile's radius.
                if (!_geometry.WithinBounds(p.Goal.XZ, _movementProfiles[a.MoveProfileId].Radius)) return ResultCode.Blocked;
                // When FoldAnchorForCommand reports true the command is not set now and Pending is
                // returned instead.
                if (FoldAnchorForCommand(a, c)) return ResultCode.Pending;
                SetCommand(a, c, CommandGoalSpace.GroundDestination);
                return ResultCode.Ok;
            case CommandKind.Stop:
                if (FoldAnchorForCommand(a, c)) return ResultCode.Pending;
                SetCommand(a, c, CommandGoalSpace.GroundDestination);
                return ResultCode.Ok;
            case CommandKind.Attack:
            case CommandKind.Cast:
                return ApplyAttackCommand(c);
            case CommandKind.ApplyEffect:
                return ApplyEffect(c);
            case CommandKind.CancelChannel:
                return CancelAttackChannel(c);
            case CommandKind.Noise:
                return ApplyNoise(c);
            case CommandKind.Squad:
                return SetSquad(c);
            case CommandKind.Alert:
                WakeSenses(a);
                // Alert wakes the actor's senses and writes the goal into its target memory as a
                // freshly seen position.
                TargetState known = TargetMemory(a);
                known.MemoryPosition = p.Goal; known.MemoryTick = _tick;
                // Memory lasts at least one tick and investigation three; at _tick 100 with
                // DurationTicks 0, MemoryUntil is 101 and InvestigationUntil 103. The checked
                // additions throw on overflow.
                known.MemoryUntil = checked(_tick + FixMath.Max(1, p.DurationTicks)); known.InvestigationUntil = checked(_tick + 3);
                return ResultCode.Ok;
            case CommandKind.Flight: return ChangeFlight(a, c);
            case CommandKind.Look:
            {
                if (!a.Enabled) return ResultCode.Cancelled;
                V2d d = p.Goal.XZ - a.Position.XZ;
                // Facing changes only when the goal lies more than one unit away horizontally, so
                // a goal at or beside the actor leaves facing as it is while still returning Ok.
                if (d.LengthSquared > new Fix(1))
                {
                    a.LookActive = true;
                    a.DesiredFacing = FixMath.Atan2(d.Z, d.X);
                }
                return ResultCode.Ok;
            }
            case CommandKind.SetFlags:
                return ApplyFlagsCommand(a, c);
            case CommandKind.TerrainPatch:
                if (p.Terrain is null) return ResultCode.InvalidInput;
                // Only installing a movement-blocking wall is checked for placement, using the
                // issuer's id, which may be 0, and the command Range.
                if (p.TerrainOperation == TerrainOperation.Install && p.Terrain.BlocksMovement &&
                    p.Terrain.Shape?.Kind == ShapeKind.Wall)
                {
                    ResultCode placement = WallPlacementCode(c.ActorId, p.Terrain, p.Range);
                    if (placement != ResultCode.Ok) return placement;
                }
                try
                {
                    PatchTerrain(p.Terrain, p.TerrainOperation);
                    // Any earlier expiry for this terrain id is dropped first, so a removal, or an
                    // install with no duration, leaves no scheduled removal; an install with a
                    // duration is removed later by TickTimers.
                    _terrainExpiry.Remove(p.Terrain.Id);
                    if (p.TerrainOperation == TerrainOperation.Install && p.DurationTicks > 0)
                        _terrainExpiry[p.Terrain.Id] = checked(_tick + p.DurationTicks);
                }
                catch (CombatInputException) { return ResultCode.InvalidInput; }
                return ResultCode.Ok;
            case CommandKind.Interact:
                return ApplyInteraction(a, c);
            case CommandKind.Progress:
                // Flags equal to 1 cancels progress; otherwise DefinitionId indexes
                // ProgressStrings, and an out-of-range index or a failed assignment gives
                // NotObserved.
                if (c.Flags == 1) { CancelProgress(a.Id); return ResultCode.Ok; }
                return c.DefinitionId >= 0 && c.DefinitionId < ProgressStrings.Length &&
                       AssignProgress(a.Id, ProgressStrings[c.DefinitionId])
                    ? ResultCode.Ok : ResultCode.NotObserved;
            case CommandKind.CameraHack: return ApplyCameraHack(a, c);
            case CommandKind.Finish:
                // Finishing runs in order: mark finished, stop navigation and combat actions,
                // remove summons (and enemies on Defeat), cancel and flush progress, clear combat
                // state, release anchors and interactions, then emit Finished last.
                _finished = true; _finishKind = p.Finish;
                CancelAllNavigation(); CancelAllCombatActions(ResultCode.Cancelled);
                // Iterates a snapshot because RemoveActor removes entries from _actors.
                foreach (ActorState l in _actors.ToArray())
                    if (l.Team == Team.Summons || (p.Finish == FinishKind.Defeat && l.Team == Team.Enemies))
                        RemoveActor(l, false, c.Seq);
                foreach (ActorState l in _actors) CancelProgress(l.Id);
                if (_progress is not null)
                {
                    // Pending progress notices are flushed before the instances are removed; the
                    // emitter delegate is created once and cached.
                    _progress.Flush(_progressNoticeEmitter ??= EmitProgressNotice);
                    foreach (ProgressRules.Instance instance in _progress.Instances) _progress.Remove(instance.Id);
                }
                ClearCombatState();
                foreach (ActorState l in _actors)
                {
                    ReleaseAnchor(l, true);
                    CancelInteraction(l, ResultCode.Cancelled);
                    // On Defeat, players without a behaviour override are given an AI Stop so
                    // they stand still.
                    if (p.Finish == FinishKind.Defeat && l.Team == Team.Allies && !PlayerBehaviorOverride(l))
                        SetCommand(l, new Command { Kind = CommandKind.Stop, ActorId = l.Id,
                            Payload = new CommandPayload { Issuer = CommandIssuer.Ai } },
                            CommandGoalSpace.GroundDestination);
                }
                // The finish kind travels as the event's numeric payload.
                Emit(EventKind.Finished, 0, 0, c.Seq, -1, default, default, (long)p.Finish);
                return ResultCode.Ok;
        }
        return ResultCode.InvalidInput;
    }
    /// <summary>
    /// Collects expired terrain ids into a scratch list before removing them, since _terrainExpiry
    /// cannot change while it is enumerated. An id no longer present in the geometry is simply
    /// unscheduled.
    /// </summary>
    private void TickTimers()
    {
        _expiredTerrain.Clear();
        foreach (KeyValuePair<long, long> e in _terrainExpiry) if (e.Value <= _tick) _expiredTerrain.Add(e.Key);
        foreach (long id in _expiredTerrain)
        {
            TerrainBody body = _geometry.Terrain(id);
            if (body is not null) PatchTerrain(body, TerrainOperation.Remove);
            _terrainExpiry.Remove(id);
        }
        // A DisabledUntil of 0 means the camera is not disabled; once its tick is reached the
        // camera actor is enabled again and the timer reset.
        foreach (KeyValuePair<long, CameraSight> item in _cameras)
        {
            if (item.Value.DisabledUntil != 0 && item.Value.DisabledUntil <= _tick &&
                TryActor(item.Key, out ActorState camera))
            {
                item.Value.DisabledUntil = 0;
                SetFlags(camera, camera.Flags | ActorFlags.Enabled);
            }
        }
        foreach (ActorState a in _actors)
        {
            // Velocity is reset every tick. An anchor is released when the actor's command
            // generation has moved on or a nonzero AnchorUntilTick has passed.
            a.Velocity = default;
            if ((a.Flags & ActorFlags.Anchored) != 0 && (a.AnchorGeneration != a.CommandGeneration ||
                (a.AnchorUntilTick != 0 && a.AnchorUntilTick <= _tick))) ReleaseAnchor(a, false);
            // A missing or dead target is dropped and CommandRevision bumped so observers see the
            // command changed.
            if (a.TargetId != 0 && (!TryActor(a.TargetId, out ActorState target) || !target.Alive))
            { SetTarget(a, 0); a.CommandRevision++; }
        }
    }
    /// <summary>
    /// Handles three cases: Cancel ends the current interaction, Start begins a new one, and any
    /// other operation requests completion of the running one.
    /// </summary>
    private ResultCode ApplyInteraction(ActorState a, Command c)
    {
        CommandPayload p = c.Payload;
        if (p.Interaction == InteractionOperation.Cancel) { CancelInteraction(a, ResultCode.Cancelled); return ResultCode.Ok; }
        if (p.Interaction == InteractionOperation.Start)
        {
            // The token must be positive because a token of 0 marks an actor with no interaction.
            if (p.Token <= 0 || !TryActor(c.TargetId, out ActorState target) || !target.Alive) return ResultCode.MissingActor;
            // Remote interactions skip the distance limit, but line of sight between the two torso
            // points is always required.
            if (!p.Remote && (a.Position - target.Position).Length > p.Range) return ResultCode.OutOfRange;
            if (!_geometry.LineOfSight(a.Position + a.SurfaceUp * CombatAbi.TorsoHeight,
                target.Position + target.SurfaceUp * CombatAbi.TorsoHeight)) return ResultCode.Blocked;
            if (p.HitRevision != 0 && p.HitRevision != a.HitRevision) return ResultCode.StaleRevision;
            SetCommand(a, c, CommandGoalSpace.GroundDestination);
            a.InteractionOrigin = a.Position; a.InteractionToken = p.Token; a.InteractionTarget = c.TargetId;
            a.InteractionStartHit = a.HitRevision; a.InteractionGeneration = a.CommandGeneration; a.InteractionRange = p.Range;
            a.InteractionRemote = p.Remote; a.InteractionDamagePolicy = p.DamagePolicy;
            a.InteractionCommandSeq = c.Seq; a.InteractionTicksLeft = p.DurationTicks;
            // A positive duration makes the interaction automatic, counting down one tick per
            // resolve; otherwise it waits for a completion command. Amount is the pause after a
            // hit, in seconds converted to ticks.
            a.InteractionAutomatic = p.DurationTicks > 0; a.InteractionPauseTicks = Numeric.Ticks(p.Amount);
            a.InteractionResumeGraceSeconds = p.ResumeGraceSeconds; a.InteractionPauseUntil = a.InteractionGraceUntil = 0;
            // Pending, because the outcome is reported later by an InteractionResult event.
            return ResultCode.Pending;
        }
        // Completion must match both the token and the command generation recorded at start;
        // ResolveInteractions then finishes it.
        if (a.InteractionToken != p.Token) return ResultCode.StaleRevision;
        if (a.InteractionGeneration != a.CommandGeneration) return ResultCode.StaleRevision;
        a.InteractionComplete = true;
        a.InteractionCommandSeq = c.Seq;
        return ResultCode.Pending;
    }
    /// <summary>
    /// Visits actors in OrderedActors order, and the first failing check decides the outcome: Dead,
    /// Cancelled for a hackable device whose hacker moved horizontally beyond HackMoveTolerance
    /// from the origin, Cancelled for a new command or a hit under CancelOnHit, then OutOfRange,
    /// then Blocked.
    /// </summary>
    private void ResolveInteractions()
    {
        foreach (ActorState a in OrderedActors())
        {
            if (a.InteractionToken == 0) continue;
            ResultCode result = ResultCode.Ok;
            if (!a.Alive || !TryActor(a.InteractionTarget, out ActorState target) || !target.Alive) result = ResultCode.Dead;
            else if (_battleActors.TryGetValue(a.InteractionTarget, out BattleActor device) &&
                _definitions.Actors[target.DefinitionId].Hackable && (a.Position.XZ - a.InteractionOrigin.XZ).Length > device.HackMoveTolerance)
                result = ResultCode.Cancelled;
            else if (a.CommandGeneration != a.InteractionGeneration ||
                (a.InteractionDamagePolicy == DamagePolicy.CancelOnHit && a.HitRevision != a.InteractionStartHit)) result = ResultCode.Cancelled;
            else if (!a.InteractionRemote && (a.Position - target.Position).Length > a.InteractionRange) result = ResultCode.OutOfRange;
            else if (!_geometry.LineOfSight(a.Position + a.SurfaceUp * CombatAbi.TorsoHeight,
                target.Position + target.SurfaceUp * CombatAbi.TorsoHeight)) result = ResultCode.Blocked;
            else if (a.InteractionDamagePolicy == DamagePolicy.PauseOnHit && a.InteractionStartHit != a.HitRevision)
            {
                // Under PauseOnHit the hit is acknowledged and completion reset. An automatic
                // interaction starts a pause only when neither pause nor grace is running: at
                // _tick 50 with 10 pause ticks, PauseUntil is 60 and GraceUntil is 60 plus the
                // grace seconds in ticks.
                a.InteractionStartHit = a.HitRevision; a.InteractionComplete = false;
                if (a.InteractionAutomatic && _tick >= a.InteractionPauseUntil && _tick >= a.InteractionGraceUntil)
                {
                    a.InteractionPauseUntil = checked(_tick + a.InteractionPauseTicks);
                    a.InteractionGraceUntil = a.InteractionPauseUntil + Numeric.Ticks(a.InteractionResumeGraceSeconds);
                }
                // A manual interaction reports Pending and stays active, waiting for a fresh
                // completion command.
                if (!a.InteractionAutomatic) { Emit(EventKind.InteractionResult, a.Id, a.InteractionTarget, a.InteractionCommandSeq, -1,
                    default, default, a.InteractionToken, a.HitRevision, ResultCode.Pending); continue; }
            }
            if (result == ResultCode.Ok && a.InteractionAutomatic && _tick >= a.InteractionPauseUntil)
            {
                // Counts down one tick while not paused and completes at zero or below; a matching
                // progress device gets the owner and remaining work, and is notified in seconds.
                --a.InteractionTicksLeft;
                a.InteractionComplete = a.InteractionTicksLeft <= 0;
                ProgressRules.Device progressDevice = _progress?.ByActor(a.InteractionTarget);
                if (progressDevice is not null)
                {
                    progressDevice.Owner = a.Id; progressDevice.WorkLeft = a.InteractionTicksLeft;
                    _progress.Notify(progressDevice, "interaction_progress", Numeric.Seconds(a.InteractionTicksLeft));
                }
            }
            if (result == ResultCode.Ok && a.InteractionComplete)
            {
                // Completing a hackable battle device disables it until _tick + 1 +
                // DisabledSeconds in ticks, clears its exposure, mirrors the deadline onto its
                // camera and clears the Enabled flag; TickTimers re-enables the camera later.
                // Other targets complete through the progress rules.
                if (_battleActors.TryGetValue(a.InteractionTarget, out BattleActor disabledDevice) &&
                    TryActor(a.InteractionTarget, out ActorState disabled) && _definitions.Actors[disabled.DefinitionId].Hackable)
                {
                    disabledDevice.DisabledUntil = checked(_tick + 1 + Numeric.Ticks(disabledDevice.DisabledSeconds));
                    if (_cameras.TryGetValue(disabled.Id, out CameraSight camera))
                    {
                        camera.DisabledUntil = disabledDevice.DisabledUntil;
                        camera.Exposure.Clear();
                    }
                    disabled.Exposure = (Fix)0;
                    SetFlags(disabled, disabled.Flags & ~ActorFlags.Enabled);
                }
                else
                    _progress?.CompleteInteraction(a.Id, a.InteractionTarget);
            }
            // Failure or completion ends the interaction through CancelInteraction, which reports
            // result, Ok on success.
            if (result != ResultCode.Ok || a.InteractionComplete) CancelInteraction(a, result);
        }
    }
    /// <summary>
    /// No-op when no interaction runs. On any non-Ok code the progress device is released and keeps
    /// its remaining work, unless its definition sets interaction.preserve_progress to false, which
    /// resets WorkLeft to -1; GetBoolean throws if that value is not a JSON boolean.
    /// </summary>
    private void CancelInteraction(ActorState a, ResultCode code)
    {
        if (a.InteractionToken == 0) return;
        Emit(EventKind.InteractionResult, a.Id, a.InteractionTarget, a.InteractionCommandSeq,
            -1, a.Position, default, a.InteractionToken, a.Revision, code);
        if (code != ResultCode.Ok && _progress?.ByActor(a.InteractionTarget) is ProgressRules.Device device)
        {
            device.Owner = 0; device.WorkLeft = a.InteractionTicksLeft;
            if (device.Definition.TryGetProperty("interaction", out JsonElement interaction) &&
                interaction.TryGetProperty("preserve_progress", out JsonElement preserve) && !preserve.GetBoolean())
                device.WorkLeft = -1;
            _progress.Notify(device, "interaction_cancelled", Numeric.Seconds(a.InteractionTicksLeft));
            _progressAssignments.Remove(a.Id);
        }
        // Only token, completion and automatic flags are reset; a zero token alone marks the actor
        // idle.
        a.InteractionToken = 0; a.InteractionComplete = false; a.InteractionAutomatic = false;
    }
    private void RemoveDead()
    {
        // The index advances only past living actors, because RemoveActor takes the current
        // element out and shifts the next one into its slot.
        for (int i = 0; i < _actors.Count;)
            if (_actors[i].Alive) ++i;
            else RemoveActor(_actors[i], true, 0);
    }
    /// <summary>
    /// For deaths, the battle death is recorded and the attacker and command sequence come from
    /// death attribution, replacing commandSeq. Cleanup runs before the actor leaves the maps, and
    /// the Died or Removed event is emitted last.
    /// </summary>
    private void RemoveActor(ActorState a, bool died, long commandSeq)
    {
        long attacker = 0;
        if (died)
        {
            BattleDeath(a);
            (attacker, commandSeq) = TakeDeathAttribution(a.Id);
        }
        InstallationActivation(a, false);
        CancelNavigation(a.Id);
        CancelCombatActor(a.Id); CancelInteraction(a, ResultCode.Cancelled);
        _actorIndex.Remove(a.Id); _byId.Remove(a.Id); _actors.Remove(a); _behaviors.Remove(a.Id);
        a.Flags |= ActorFlags.Removed;
        // Actors targeting the removed one lose their target with a CommandRevision bump; owned
        // actors lose their owner with a Revision bump.
        foreach (ActorState other in _actors)
        {
            if (other.TargetId == a.Id) { SetTarget(other, 0); other.CommandRevision++; }
            if (other.OwnerId == a.Id) { other.OwnerId = 0; other.Revision++; }
        }
        Emit(died ? EventKind.Died : EventKind.Removed, attacker, a.Id, commandSeq, -1, a.Position, default, 0, a.Revision);
    }
    /// <summary>
    /// Builds an unregistered state from the init. Ground-relative positions are placed on the
    /// ground, SurfaceUp is normalized, and the checked cast of FacingPhase throws for negative
    /// values or values beyond uint.
    /// </summary>
    private ActorState SpawnState(ActorInit init, long id) => new()
    {
        Id = id, DefinitionId = init.DefinitionId, Team = init.Team, RosterOrdinal = init.RosterOrdinal,
        OwnerId = init.OwnerId, Position = init.GroundRelativePosition ? _geometry.GroundPosition(init.Position) : init.Position,
        SurfaceUp = init.SurfaceUp.Normalized, FacingPhase = checked((uint)init.FacingPhase),
        DesiredFacing = init.Facing, Hp = init.Hp, MaxHp = init.MaxHp, Shield = init.Shield,
        AttackReadyTick = init.AttackReadyTick, SkillReadyTick = init.SkillReadyTick,
        MoveProfileId = init.MoveProfileId, SensorProfileId = init.SensorProfileId,
        AttackProfileId = init.AttackProfileId, Flags = init.Flags
    };
    /// <summary>
    /// Tests a trial state at _nextId without registering it: the owner must exist, and the
    /// position must be open with a clear body sweep.
    /// </summary>
    private ResultCode SpawnPermission(ActorInit init, Command command)
    {
        ActorState state = SpawnState(init, _nextId);
        if (state.OwnerId != 0 && !TryActor(state.OwnerId, out _)) return ResultCode.MissingActor;
        if (!_geometry.PointOpen(state.Position, _movementProfiles[state.MoveProfileId],
            (state.Flags & ActorFlags.Airborne) != 0, false, state.SurfaceUp) ||
            !SweepBody(state, state.Position, state.Position).Open) return ResultCode.Blocked;
        // With flag bit 1 set, the spawn must be at least Range away from every enabled ally or
        // summon and must not be observed by them; for each of them the distance test is applied
        // before the observation test.
        if ((command.Flags & 1) != 0)
        {
            foreach (ActorState other in OrderedActors())
            {
                if (!other.Enabled || other.Team is not (Team.Allies or Team.Summons)) continue;
                if ((other.Position - state.Position).Length < command.Payload.Range) return ResultCode.OutOfRange;
                if (ObservePoint(other, state.Position, Aim(state), state.Layer, 0)) return ResultCode.NotObserved;
            }
        }
        return ResultCode.Ok;
    }
    /// <summary>
    /// Throws CombatInputException on bad input. Registration in _actors, _byId and _actorIndex
    /// happens before effects, behaviour and camera setup and before the Spawned event.
    /// </summary>
    private void AddActor(ActorInit init, long seq = 0, bool initial = false)
    {
        long id = _nextId;
        // Initial actors with a positive EntityId must match the next id, so roster order fixes
        // their ids.
        if (initial && init.EntityId > 0 && init.EntityId != id)
            throw new CombatInputException("Initial actor ID does not match frozen roster order",
                ResultCode.InvalidInput);
        if (_byId.ContainsKey(id) || id <= 0 || id == long.MaxValue)
            throw new CombatInputException("Duplicate actor ID", ResultCode.InvalidInput);
        ActorState state = SpawnState(init, id);
        // An AttackReadyTick of 0 is replaced by the program's first delay plus a random share of
        // its jitter; the generator is drawn only when jitter is positive.
        if (init.AttackReadyTick == 0 && _attackProfiles[state.AttackProfileId].Program is EffectProgram first)
            state.AttackReadyTick = checked(_tick + Numeric.Ticks(first.FirstDelay +
                (first.Jitter > (Fix)0 ? _rng.NextFraction() * first.Jitter : (Fix)0)));
        if (!_geometry.PointOpen(state.Position, _movementProfiles[state.MoveProfileId],
            (state.Flags & ActorFlags.Airborne) != 0, false, state.SurfaceUp))
            throw new CombatInputException("Actor starts in blocked geometry", ResultCode.InvalidInput);
        // The overlap sweep runs only for definitions without a Body.
        if (_definitions.Actors[state.DefinitionId].Body is null)
        {
            SweepResult overlap = SweepBody(state, state.Position, state.Position);
            if (!overlap.Open)
                throw new CombatInputException(FormattableString.Invariant(
                    $"Actor overlaps an existing body: actor={state.Id}, definition={state.DefinitionId}({_definitions.Actors[state.DefinitionId].Id}), position=({state.Position.X},{state.Position.Y},{state.Position.Z}), body={overlap.BodyId}, fraction={overlap.Fraction}"),
                    ResultCode.InvalidInput);
        }
        // Records elevation above the ground and a landing point directly below the actor.
        Fix groundY = _geometry.HeightAt(state.Position.XZ);
        state.RelativeElevation = state.Position.Y - groundY;
        state.SafeLanding = state.Position with { Y = groundY };
        MovementProfile movement = _movementProfiles[state.MoveProfileId];
        // Airborne actors whose profile has a hover duration get a flight deadline.
        if ((state.Flags & ActorFlags.Airborne) != 0 && movement.HoverDurationSeconds > (Fix)0)
            state.FlightUntilTick = checked(_tick + Numeric.Ticks(movement.HoverDurationSeconds));
        // Max keeps _nextId from moving backwards; the checked add throws at long.MaxValue.
        _nextId = FixMath.Max(_nextId, checked(id + 1));
        _actors.Add(state);
        _byId.Add(id, state);
        _actorIndex.Upsert(id, ActorBounds(state));
        state.Variables = _definitions.Actors[state.DefinitionId].Behavior is { Declarations.Length: > 0 } behavior
            ? new(behavior) : ActorVariables.Empty;
        BindActorEffects(state);
        PrepareBehavior(state);
        // Cameras are prepared here only for actors added after setup.
        if (!initial) PrepareCamera(state);
        Emit(EventKind.Spawned, 0, id, seq, state.DefinitionId, state.Position, default, 0, state.Revision);
    }
    /// <summary>
    /// Presizes scratch collections. maxActors is the actor limit capped at the initial roster plus
    /// 16, never below 16: 10 initial actors with a limit of 64 give 26, so observations reserve
    /// 676. The entries below sized from _actors.Count depend on the actors present when called.
    /// </summary>
    private void PrepareOutputBuffers()
    {
        int maxActors = FixMath.Min(_init.Limits.MaxActors, FixMath.Max(16, _init.Actors.Length + 16));
        CombatQueryBuffers.Prepare(_actorQueryIds, maxActors);
        CombatQueryBuffers.Prepare(_actorQueryBuffers, maxActors);
        _observations.EnsureCapacity(checked(maxActors * maxActors));
        _fightTokens.EnsureCapacity(maxActors);
        _targetStates.EnsureCapacity(maxActors);
        _hearing.EnsureCapacity(FixMath.Min(_init.Limits.MaxCommands, checked(maxActors * 8)));
        _latestHearing.EnsureCapacity(maxActors);
        _hearingObservers.EnsureCapacity(maxActors);
        _noiseContacts.EnsureCapacity(maxActors);
        _noiseUpdated.EnsureCapacity(maxActors);
        _expiredHearing.EnsureCapacity(maxActors);
        _commands.EnsureCapacity(maxActors * 2);
        _hitScratch.EnsureCapacity(maxActors * 4);
        _reactionResponders.EnsureCapacity(maxActors);
        _deathCredits.EnsureCapacity(maxActors);
        _cameraUpdates.EnsureCapacity(maxActors);
        _cameraViews.Reserve(maxActors);
        _pathRequests.EnsureCapacity(maxActors);
        _blockedPaths.EnsureCapacity(maxActors);
        _actorIndex.Reserve(_geometry.Bounds.Grow((Fix)2), maxActors);
        _actorViews.Reserve(maxActors);
        _battleActorViews.Reserve(maxActors);
        _battleGroupViews.Reserve(8);
        _eventViews.Reserve(FixMath.Max(256, _init.Actors.Length * 8));
        _projectileViews.Reserve(EffectPoolSize);
        _attackStateViews.Reserve(_init.Actors.Length * 4);
        _hearingViews.Reserve(FixMath.Max(128, _init.Actors.Length * 8));
        _poseViews.Reserve(_init.Actors.Length + 16);
        _events.EnsureCapacity(FixMath.Max(256, _actors.Count * 8));
        _attackOrder.EnsureCapacity(_actors.Count * 4);
        _preparedAttacks.EnsureCapacity(_actors.Count * 4);
        foreach (ActorState actor in _actors)
        {
            TargetMemory(actor).Attackers.EnsureCapacity(maxActors);
            ActorShape(actor);
            actor.RouteBuffer.Reserve(32);
            if (!_attacksByActor.ContainsKey(actor.Id)) _attacksByActor.Add(actor.Id, new(4));
        }
        // Tops the prepared pool up to four entries per actor.
        for (int i = _preparedPool.Count; i < _actors.Count * 4; i++) _preparedPool.Push(new());
    }
    /// <summary>
    /// Fog is updated before projection, actor views are rebuilt in _actors order, and events and
    /// geometry results are copied into the frame.
    /// </summary>
    internal FrameOutput BuildFrame()
    {
        UpdateFog();
        _actorViews.Clear();
        foreach (ActorState a in _actors) _actorViews.Add(ProjectActor(a));
        return new(_epoch, _tick, _actorViews.View, GetProjectileViews(), _eventViews.Copy(_events), _geometryViews.Copy(_geometryResults), _diagnostics)
        {
            Fog = _fog, FogWidth = _fogWidth, FogHeight = _fogHeight, FogRevision = _fogRevision,
            FogMilliseconds = _fogMilliseconds, FogBounds = _init.Terrain.Bounds,
            PickupDistance = _pickupRange, Drops = _dropView,
            BattleActors = GetBattleActors(), BattleGroups = GetBattleGroups(),
            Reinforcements = new(_reinforcementSerial, _reinforcementWaves, _reinforcementDeferred), Poses = GetPoseViews(), Traits = GetTraitViews(),
            Equipment = GetEquipmentViews(), AttackStates = GetAttackStateViews(), Flight = GetFlightViews(),
            Hearing = GetHearingViews(), Cameras = _cameraViews.Copy(_cameraUpdates), Terrain = _geometry.GetTerrainViews(),
            TerrainPublicationVersion = _geometry.TerrainPublicationVersion
        };
    }
    /// <summary>
    /// Cooldowns become remaining seconds clamped at zero; AttackReadyTick 130 at _tick 100 gives
    /// the seconds for 30 ticks.
    /// </summary>
    private ActorView ProjectActor(ActorState a)
    {
        Fix attack = Numeric.Seconds(FixMath.Max(0, a.AttackReadyTick - _tick));
        Fix skill = Numeric.Seconds(FixMath.Max(0, a.SkillReadyTick - _tick));
        return new(a.Id, a.DefinitionId, a.Team, a.Flags, a.CommandKind, a.CommandGeneration, a.TargetId,
            a.PoseRevision, a.SensorRevision, a.HealthRevision, a.HitRevision, a.Revision,
            a.Position, a.Velocity, a.SurfaceUp, a.Facing, a.Hp, a.MaxHp, a.Shield, attack, skill,
            a.RelativeElevation, a.Goal, a.MoveSpeed, a.VisibleToAllies, a.Exposure) { FacingPhase = a.FacingPhase };
    }
    /// <summary>
    /// Guards operations that need a live world that is not mid-step.
    /// </summary>
    private void EnsureIdle()
    {
        if (_disposed) throw new ObjectDisposedException(nameof(CombatWorld));
        if (_stepping) throw new InvalidOperationException("World is stepping");
    }
    /// <summary>
    /// Repeated calls return early, a call during a step throws, and the world is marked
    /// uninitialized after clearing its state.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        if (_stepping) throw new InvalidOperationException("World is stepping");
        ClearBattle();
        ClearCombatState(); CancelAllNavigation();
        _geometry?.Dispose(); _actors.Clear(); _byId.Clear(); _actorIndex.Clear();
        _selectedActorId = _formationLeaderId = 0; _movementMode = SquadMovementMode.Auto;
        _commands.Clear(); _terrainExpiry.Clear(); _events.Clear(); _geometryResults.Clear();
        _progress = null; _progressAssignments.Clear(); _progressCandidates.Clear(); _deviceMotions.Clear();
        _progressMotionActors.Clear(); _cargoDevices.Clear();
        _disposed = true; _initialized = false;
    }
}
