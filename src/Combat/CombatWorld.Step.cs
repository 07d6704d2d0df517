/*
 * Builds a combat world from an init packet and then advances it one tick at a time.
 * CreateCandidate validates the packet, adopts or builds geometry, freezes the definitions,
 * precomputes per-attack tick counts and selectors, seeds the random generator and adds the
 * initial actors; if any step fails, the partial world is disposed. Step checks the epoch and tick
 * continuity, applies the commands that are due, and runs a fixed phase sequence chosen by whether
 * the battle has finished and how, then returns a frame. The helpers change actor state by bumping
 * its revision counters and updating the actor index, and Emit appends numbered events while also
 * raising reveals and noise.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace Protocol1401.Combat;

public sealed partial class CombatWorld : IDisposable
{
    static CombatWorld CreateCandidate(InitPacket packet, CombatGeometry? prepared)
    {
        // Before a world exists, a failed validation disposes the caller's prepared geometry here,
        // so the geometry passed in never outlives a failed creation.
        try { ValidateInit(packet); }
        catch { prepared?.Dispose(); throw; }
        var world = new CombatWorld();
        PreparationCounters.Increment(PreparationCounters.Kind.CoreCreation);
        try
        {
            // Packet masks replace the terrain's own masks only when the packet supplies at least
            // one.
            world._geometry = prepared ?? new CombatGeometry(packet.Terrain with { Masks = packet.Masks.Length == 0 ? packet.Terrain.Masks : packet.Masks, Profiles = packet.Definitions.Movement, MaxCells = packet.Limits.MaxGeometryCells });
            // Geometry prepared elsewhere is bound here to this packet's epoch, movement profiles
            // and cell limit, which the fresh-geometry branch instead receives through its
            // constructor.
            if (prepared is not null) prepared.BindCombatProfiles(packet.WorldEpoch, packet.Definitions.Movement, packet.Limits.MaxGeometryCells);
            world._init = Freeze(packet, world._geometry.InitialInput);
            world._epoch = packet.WorldEpoch;
            world._definitions = world._init.Definitions;
            world._movementProfiles = world._definitions.Movement;
            world._sensorProfiles = world._definitions.Sensors;
            // Keeps the largest AssistRadius across all sensor profiles.
            foreach (var profile in world._sensorProfiles) world._maximumAssistRadius = FixMath.Max(world._maximumAssistRadius, profile.AssistRadius);
            world._attackProfiles = world._definitions.Attacks;
            // Cooldown and preparation times are converted from seconds to ticks once, in arrays
            // indexed by attack profile id.
            world._attackCooldownTicks = [.. world._attackProfiles.Select(p => Numeric.Ticks(p.CooldownSeconds))];
            world._attackPreparationTicks = [.. world._attackProfiles.Select(p => Numeric.Ticks(p.PreparationSeconds))];
            // Seeding from Seed and Round makes the random sequence repeat exactly for the same
            // packet.
            world._rng = new Pcg32(packet.Seed, packet.Round);
            world.PrepareEffects();
            // Builds one circle selector per attack profile, with a radius equal to the profile's
            // range. The team comes from the profile's program and defaults to Opponent, and
            // LowestHp is set only when the program targets the actor's own team.
            world._periodSelectors = [.. world._attackProfiles.Select(p => new EffectAction { Shape = EffectShape.Circle, Radius = p.Range, Team = p.Program?.Team ?? RelativeTeam.Opponent, LowestHp = p.Program?.Team == RelativeTeam.Own })];
            foreach (var a in world._init.Actors) world.AddActor(a, 0, true);
            // The owner check runs only after every actor is added, so an owner may appear later
            // in the list than the actors it owns. An OwnerId of 0 means the actor has no owner.
            foreach (var actor in world._actors) if (actor.OwnerId != 0 && !world._byId.ContainsKey(actor.OwnerId)) throw new CombatInputException("Missing actor owner", ResultCode.InvalidInput);
            world.PrepareInitialCombatQueries();
            // Set last, so Step rejects a world whose creation did not complete.
            world._initialized = true;
            return world;
        }
        catch
        {
            // Disposes the partially built world on any failure, then rethrows the original
            // exception.
            world.Dispose();
            throw;
        }
    }

    [SuppressMessage("Maintainability", "CA1502", Justification = "A full combat tick has one deterministic phase sequence.")]
    public FrameOutput Step(TickInput input)
    {
        EnsureIdle();
        if (!_initialized) throw new CombatInputException("World is not initialized", ResultCode.InvalidInput);
        if (input.WorldEpoch != _epoch) throw new CombatInputException("Stale world epoch", ResultCode.StaleEpoch);
        // Ticks must be consecutive: when _tick is 10, only an ExpectedTick of 11 is accepted.
        if (input.ExpectedTick != _tick + 1) throw new CombatInputException("Expected next tick", ResultCode.InvalidInput);
        ValidatePacket(input);
        // Set only after every check has passed, and cleared in the finally block even when a
        // phase throws.
        _stepping = true;
        try
        {
            // Events and geometry results hold only the current frame's output.
            _events.Clear();
            _geometryResults.Clear();
            // The tick advances before commands are applied, so a command whose ApplyTick equals
            // the new tick runs in this step.
            _tick = input.ExpectedTick;
            BeginCombatTick();
            ApplyCommands(input);
            TickTimers();
            TickPoses();
            // _finished is checked again before the combat phases, so a finish recorded by
            // ProgressOrders or TickPressure skips them in the same tick.
            if (!_finished)
            {
                ProgressOrders();
                TickPressure();
            }
            if (!_finished)
            {
                // Allies acquire targets and move before enemies do, so enemy targeting sees the
                // allies' positions after their movement.
                AcquireTargets(Team.Allies);
                MoveActors(Team.Allies);
                AcquireTargets(Team.Enemies);
                MoveActors(Team.Enemies);
                ValidateTargets();
                Fire();
                AdvanceProjectiles();
                ResolveContacts();
                FlushReactions();
                ResolveInteractions();
                RemoveDead();
                AdvanceProgress();
                _progress?.Flush(_progressNoticeEmitter ??= EmitProgressNotice);
                CheckBattleResult();
                PlanNavigation(_tick);
                AdvanceNavigation();
            }
            else if (_finishKind == FinishKind.Success)
            {
                // After a successful finish, only allied recovery movement, interactions and
                // navigation continue. Any other finish kind goes straight to the shared tail
                // below.
                RecoveryOrders();
                MoveActors(Team.Allies);
                ResolveInteractions();
                PlanNavigation(_tick);
                AdvanceNavigation();
            }
            // These last phases run on every tick, whether or not the battle has finished.
            _geometry.AdvanceReachUpdates();
            CollectDrops();
            ProcessGeometry(input);
            return BuildFrame();
        }
        finally { _stepping = false; }
    }

    internal bool TryActor(long id, [NotNullWhen(true)] out ActorState? actor) => _byId.TryGetValue(id, out actor);
    /// <summary>
    /// Returns the live _actors list, not a copy, so callers must not add or remove actors while
    /// iterating it.
    /// </summary>
    internal List<ActorState> OrderedActors() => _actors;

    /// <summary>
    /// Reveal and noise side effects apply only when sourceId resolves to an actor. Movement noise
    /// needs a fixed minimum speed and is limited per actor: after noise at tick 100, the next can
    /// come at tick 112 at the earliest.
    /// </summary>
    internal void Emit(EventKind kind, long sourceId = 0, long targetId = 0, long commandSeq = 0, int definitionId = -1, V3d position = default, Fix amount = default, long flags = 0, long revision = 0, ResultCode resultCode = ResultCode.Ok)
    {
        if (TryActor(sourceId, out var source))
        {
            if (kind == EventKind.Shot) RevealActor(source, _shootRevealTicks);
            else if (kind == EventKind.Moved && source.Velocity.XZ.Length > _movementRevealSpeed) RevealActor(source, _movementRevealTicks);
            if (kind == EventKind.Shot) EmitActorNoise(source, _definitions.Actors[source.DefinitionId].ShotNoiseRadius);
            else if (kind == EventKind.Moved && source.Velocity.XZ.Length > new Fix(16_384L) && _tick - source.LastMovementNoiseTick >= 12)
            {
                source.LastMovementNoiseTick = _tick;
                EmitActorNoise(source, _definitions.Actors[source.DefinitionId].MovementNoiseRadius);
            }
        }
        // Death positions are snapped to the terrain height at their XZ position.
        if (kind == EventKind.Died) { position = position with { Y = _geometry.HeightAt(position.XZ) }; }
        // _lastContact records the latest tick that had a shot or a death.
        if (kind is EventKind.Shot or EventKind.Died) _lastContact = _tick;
        // _eventSeq is pre-incremented and never reset here, so event numbers keep rising across
        // frames even though _events is cleared on each step.
        _events.Add(new CombatEvent(_tick, ++_eventSeq, kind, sourceId, targetId, commandSeq, definitionId, position, amount, flags, revision, resultCode));
    }

    internal void SetPosition(ActorState a, V3d p, V3d up)
    {
        // Normalising before the comparison means an unnormalised copy of the same direction does
        // not count as a change.
        up = up.Normalized;
        if (p == a.Position && up == a.SurfaceUp) return;
        a.Position = p;
        a.SurfaceUp = up;
        a.PoseRevision++;
        a.Revision++;
        // The actor index is refreshed only when the position or the up vector actually changed.
        _actorIndex.Upsert(a.Id, ActorBounds(a));
    }

    bool BodyRecoveryHeld(ActorState actor)
    {
        // An actor is held while a body attack (ChannelId <= 0) has released but not yet reached
        // its End, unless that profile is a MovingPlatform. AdvanceFacing stops turning while this
        // is true.
        foreach (var attack in AttacksFor(actor.Id)) if (attack.ChannelId <= 0 && attack.HasReleased && _tick < attack.End && !_attackProfiles[attack.ProfileId].MovingPlatform) return true;
        return false;
    }

    bool BodyPreparationActive(long actorId)
    {
        // True for any unfinished body attack, whether or not it has released.
        foreach (var attack in AttacksFor(actorId)) if (attack.ChannelId <= 0 && _tick < attack.End) return true;
        return false;
    }

    internal void SetFacing(ActorState a, Fix angle)
    {
        // While LookActive is set, the requested angle is ignored, and only the existing
        // DesiredFacing keeps advancing.
        if (!a.LookActive) a.DesiredFacing = Numeric.AngleDelta(Fix.Zero, angle);
        AdvanceFacing(a);
    }
    void AdvanceFacing(ActorState a)
    {
        if (!a.Enabled || BodyRecoveryHeld(a)) return;
        // The first call in a tick resets TurnSpent, which starts that tick's turn budget.
        if (a.TurnTick != _tick)
        {
            a.TurnTick = _tick;
            a.TurnSpent = Fix.Zero;
        }
        // The per-tick turn budget is TurnSpeedRadians / CombatAbi.TickRate, shared by every call in the same tick
        // through TurnSpent. With a speed of 3 the budget is 0.1; if SetFacing already turned 0.04
        // this tick, TickPoses can turn only 0.06 more.
        var turnBudget = FixMath.Max(Fix.Zero, _definitions.Actors[a.DefinitionId].TurnSpeedRadians / (Fix)CombatAbi.TickRate - a.TurnSpent);
        var delta = Numeric.AngleDelta(a.Facing, a.DesiredFacing);
        var step = FixMath.Min(FixMath.Abs(delta), turnBudget);
        // Steps toward the desired facing by at most the remaining budget, then wraps the result
        // through AngleDelta.
        var next = Numeric.AngleDelta(Fix.Zero, a.Facing + (Fix)FixMath.Sign(delta) * step);
        if (a.Facing == next) return;
        // Counts the wrapped angular change actually made, so later calls in the same tick see a
        // smaller budget.
        a.TurnSpent += FixMath.Abs(Numeric.AngleDelta(a.Facing, next));
        a.Facing = next;
        a.PoseRevision++;
        a.SensorRevision++;
        a.Revision++;
        // Bounds are re-upserted after a turn only for definitions that have a Body.
        if (_definitions.Actors[a.DefinitionId].Body is not null)
        {
            _actorIndex.Upsert(a.Id, ActorBounds(a));
        }
    }
    void TickPoses()
    {
        foreach (var a in OrderedActors()) { AdvanceFacing(a); }

    }
    bool BodyShotAligned(ActorState source, V3d offset, V3d point, V3d position, Fix facing)
    {
        // A shot counts as aligned when the target is within Fix(1L) of the muzzle horizontally,
        // or when it lies ahead of the aim direction and within FireAngleToleranceRadians plus a
        // Fix(1L) slack.
        var toTarget = point.XZ - MuzzleAt(source, offset, position, facing).XZ;
        var aim = new V2d(FixMath.Cos(facing), FixMath.Sin(facing));
        return toTarget.LengthSquared <= new Fix(1L) * new Fix(1L) || (toTarget.Dot(aim) > new Fix(1L) && FixMath.Abs(Numeric.AngleDelta(facing, FixMath.Atan2(toTarget.Z, toTarget.X))) <= _definitions.Actors[source.DefinitionId].FireAngleToleranceRadians + new Fix(1L));
    }

    bool TryAimFacing(ActorState source, AttackProfile profile, V3d point, V3d position, out Fix facing)
    {
        facing = source.Facing;
        var flat = point.XZ - position.XZ;
        var distance = flat.Length;
        // For a target almost directly above or below, the current facing is kept, and aiming
        // succeeds only for a muzzle with no horizontal offset.
        if (distance <= new Fix(1L)) return profile.Muzzle.XZ.LengthSquared <= new Fix(1L) * new Fix(1L) && BodyShotAligned(source, profile.Muzzle, point, position, facing);
        var bearing = FixMath.Atan2(flat.Z, flat.X);
        // The socket count is half the pivot entries when pivots exist, and otherwise the number
        // of offsets, with a minimum of 1.
        var sockets = profile.MuzzlePivots.Length != 0 ? profile.MuzzlePivots.Length / 2 : FixMath.Max(1, profile.MuzzleOffsets.Length);
        for (var socket = 0; socket < sockets; socket++)
        {
            var bodyFacing = bearing;
            // Iterates the body facing so that a muzzle set off to the side still points at the
            // target. With a muzzle 0.5 to the left and a target 10 away, cross is 0.5, and the
            // body turns about asin(0.05) ≈ 0.05 rad to the right of the bearing. The loop runs at
            // most 16 times.
            for (var iteration = 0; iteration < 16; iteration++)
            {
                var iterationOffset = AttackSocketOffset(source, profile, point, (point - position).Normalized, socket, position, bodyFacing);
                var iterationMuzzle = MuzzleAt(source, iterationOffset, position, bodyFacing);
                var local = iterationMuzzle.XZ - position.XZ;
                var heading = new V2d(FixMath.Cos(bodyFacing), FixMath.Sin(bodyFacing));
                var left = new V2d(-heading.Z, heading.X);
                var cross = local.Dot(left);
                var along = local.Dot(heading);
                // Stops when the sideways offset is at least as large as the distance, leaving no
                // solution, or when the target is no longer ahead of the muzzle. The last estimate
                // is kept, and the checks below reject it if it is unusable.
                if (FixMath.Abs(cross) >= distance || FixMath.Sqrt(FixMath.Max(Fix.Zero, distance * distance - cross * cross)) <= along + new Fix(1L)) break;
                var bodyBearing = Numeric.AngleDelta(Fix.Zero, bearing - FixMath.Asin(cross / distance));
                // Converges once the correction is within Fix(1L).
                if (FixMath.Abs(Numeric.AngleDelta(bodyFacing, bodyBearing)) <= new Fix(1L)) { bodyFacing = bodyBearing; break; }
                bodyFacing = bodyBearing;
            }
            var sourceOffset = AttackSocketOffset(source, profile, point, (point - position).Normalized, socket, position, bodyFacing);
            var target = point - MuzzleAt(source, sourceOffset, position, bodyFacing);
            // A socket qualifies only if it is aligned, lies between MinRange and Range from its
            // muzzle, and is within MaxAimRadians of elevation. The first socket that qualifies
            // wins.
            if (!BodyShotAligned(source, sourceOffset, point, position, bodyFacing)
                || target.Length < profile.MinRange || target.Length > profile.Range
                || FixMath.Abs(FixMath.Atan2(target.Y, target.XZ.Length)) > profile.MaxAimRadians) continue;
            facing = bodyFacing; return true;
        }
        return false;
    }
    ResultCode AimBody(ActorState source, V3d point, AttackProfile profile)
    {
        // SetFacing may turn only part of the way because of the per-tick budget, so alignment is
        // checked again at the facing actually reached.
        if (!TryAimFacing(source, profile, point, source.Position, out var bearing)) return ResultCode.OutOfRange;
        SetFacing(source, bearing);
        var solutions = profile.MuzzlePivots.Length != 0 ? profile.MuzzlePivots.Length / 2 : FixMath.Max(1, profile.MuzzleOffsets.Length);
        for (var socket = 0; socket < solutions; socket++)
        {
            var offset = AttackSocketOffset(source, profile, point, (point - source.Position).Normalized, socket, source.Position, source.Facing);
            if (BodyShotAligned(source, offset, point, source.Position, source.Facing)) return ResultCode.Ok;
        }
        // Pending means the actor is still turning, and a later call can return Ok.
        return ResultCode.Pending;
    }
    FrameSlice<ActorPoseView> GetPoseViews()
    {
        _poseViews.Clear();
        for (var index = 0; index < _actors.Count; index++)
        {
            var actor = _actors[index];
            // The default muzzle comes from the profile. It is replaced by the release origin of a
            // body attack released this tick, so views show where the shot actually left.
            var muzzle = Muzzle(actor, _attackProfiles[actor.AttackProfileId]);
            foreach (var attack in AttacksFor(actor.Id))
                if (attack.ChannelId <= 0 && attack.LastReleaseTick == _tick && attack.HasReleased) { muzzle = attack.ReleaseOrigin; break; }
            // The actor is reported as turning when its facing differs from the desired facing by
            // more than Fix(1L).
            _poseViews.Add(new(actor.Id, FixMath.Abs(Numeric.AngleDelta(actor.Facing, actor.DesiredFacing)) > new Fix(1L), actor.HasGoal, actor.CommandSeq, actor.DirectControl, actor.DesiredFacing, muzzle));
        }
        return _poseViews.View;
    }

    internal void SetHealth(ActorState a, Fix hp, Fix shield, bool hit = false)
    {
        // Health is clamped to [0, MaxHp] and shield to at least 0.
        hp = FixMath.Clamp(hp, Fix.Zero, a.MaxHp); shield = FixMath.Max(Fix.Zero, shield);
        // Subduing happens only when a Nonlethal, not-yet-subdued actor reaches 0 hp. Such an
        // actor is marked Subdued and untargetable instead of taking the death path.
        var subdue = hp == Fix.Zero && (a.Flags & ActorFlags.Nonlethal) != 0 && (a.Flags & ActorFlags.Subdued) == 0;
        // A hit bumps the revisions even when neither value changed. The non-short-circuit |
        // evaluates both sides.
        if ((a.Hp != hp || a.Shield != shield) | hit)
        {
            a.Hp = hp; a.Shield = shield; a.HealthRevision++; a.Revision++; if (hit) a.HitRevision++;
            // An actor that is not alive after the update, and not being subdued, loses navigation
            // and gets its sensor invalidated.
            if (!subdue && !a.Alive) { a.SensorRevision++; CancelNavigation(a.Id); }
        }
        if (subdue)
        {
            SetFlags(a, (a.Flags | ActorFlags.Subdued) & ~ActorFlags.Targetable);
            Emit(EventKind.Subdued, targetId: a.Id, position: a.Position, revision: a.Revision);
        }
    }
    internal void InvalidateSensor(ActorState a) { a.SensorRevision++; a.Revision++; }
    internal void SetFlags(ActorState a, ActorFlags flags)
    {
        // Any real change bumps SensorRevision and Revision. Setting identical flags is a no-op.
        if (a.Flags == flags) return;
        var old = a.Flags;
        a.Flags = flags;
        a.SensorRevision++;
        a.Revision++;
        // Clearing Anchored drops the token and expiry and ties the anchor to the current command
        // generation.
        if ((old & ActorFlags.Anchored) != 0 && (flags & ActorFlags.Anchored) == 0) { a.AnchorToken = 0; a.AnchorUntilTick = 0; a.AnchorGeneration = a.CommandGeneration; }
        // Setting Anchored cancels navigation and discards the current route.
        if ((old & ActorFlags.Anchored) == 0 && (flags & ActorFlags.Anchored) != 0) { CancelNavigation(a.Id); a.Route = Array.Empty<V3d>(); a.RouteCursor = 0; }
        // Runs on every real flag change while the actor is disabled, not only when it becomes
        // disabled.
        if (!a.Enabled) { CancelNavigation(a.Id); CancelCombatActor(a.Id); }
        // Installation activation reruns only when the Enabled bit actually flips.
        if (((old ^ flags) & ActorFlags.Enabled) != 0) InstallationActivation(a, a.Enabled);
    }
    void ReleaseAnchor(ActorState a, bool resetToken = false)
    {
        SetFlags(a, a.Flags & ~ActorFlags.Anchored);
        // These resets also run when Anchored was already clear and SetFlags returned early.
        a.AnchorToken = 0;
        a.AnchorUntilTick = 0;
        a.AnchorGeneration = a.CommandGeneration;
        // With resetToken, LastAnchorToken returns to 0, so any positive token is accepted again.
        if (resetToken) a.LastAnchorToken = 0;
    }
    ResultCode ApplyFlagsCommand(ActorState a, Command c)
    {
        var p = c.Payload;
        // Masks that touch any flag outside the supported set are rejected.
        if ((p.FlagMask & ~(ActorFlags.Enabled | ActorFlags.Targetable | ActorFlags.Protected | ActorFlags.Nonlethal | ActorFlags.Subdued | ActorFlags.Airborne | ActorFlags.Anchored)) != 0) return ResultCode.InvalidInput;
        var anchor = (p.FlagMask & ActorFlags.Anchored) != 0;
        if (anchor)
        {
            // An actor with an equipment entry in _anchors cannot have its anchor changed by this
            // command.
            if (_anchors.ContainsKey(a.Id)) return ResultCode.Cancelled;
            if (p.Generation != a.CommandGeneration) return ResultCode.StaleRevision;
            if ((p.FlagValue & ActorFlags.Anchored) != 0)
            {
                if (p.Token <= 0) return ResultCode.InvalidInput;
                // Tokens must strictly increase: after token 5, a repeat of 5 is stale and 6 is
                // accepted.
                if (p.Token <= a.LastAnchorToken) return ResultCode.StaleRevision;
                a.AnchorGeneration = a.CommandGeneration;
                a.AnchorToken = p.Token;
                a.LastAnchorToken = p.Token;
                // A duration of 0 means no expiry. Otherwise the checked addition throws on
                // overflow.
                a.AnchorUntilTick = p.DurationTicks == 0 ? 0 : checked(_tick + p.DurationTicks);
            }
            else
            {
                // Clearing the anchor needs it to be set already, with both its generation and its
                // token matching.
                if ((a.Flags & ActorFlags.Anchored) == 0) return ResultCode.Cancelled;
                if (a.AnchorGeneration != p.Generation || a.AnchorToken != p.Token) return ResultCode.StaleRevision;
            }
            a.Revision++;
        }
        var alreadyIncapacitated = (a.Flags & ActorFlags.Subdued) != 0;
        // Bits outside the mask are kept, and bits inside it are taken from the value. With
        // Enabled|Targetable, a mask of Targetable and a value of 0, the result is Enabled.
        SetFlags(a, a.Flags & ~p.FlagMask | p.FlagValue & p.FlagMask);
        // Subdued is emitted only on the transition into Subdued, never for an actor already
        // subdued.
        if (!alreadyIncapacitated && (a.Flags & ActorFlags.Subdued) != 0) Emit(EventKind.Subdued, targetId: a.Id, position: a.Position, revision: a.Revision);
        return ResultCode.Ok;
    }

    internal bool DamageTerrain(long id, Fix amount, long sourceId, long commandSeq = 0, V3d? contactPosition = null)
    {
        // Non-finite or negative damage is an input error, not an ignored hit.
        if (!Numeric.Finite(amount) || amount < Fix.Zero) throw new CombatInputException("Invalid terrain damage", ResultCode.InvalidInput);
        var device = _progress?.ByTerrain(id);
        // Terrain tied to a protected, unremoved progress device takes no damage.
        if (device is not null && device.Protected && !device.Removed && !device.Instance.Removed) return false;
        var terrainBefore = _geometry.Terrain(id);
        var hpBefore = terrainBefore?.Hp ?? Fix.Zero;
        if (!_geometry.DamageTerrain(id, amount, out var connectivity)) return false;
        // The damage dealt is measured as the hp drop, so a call that changes nothing returns
        // false and emits no event.
        var dealt = hpBefore - (_geometry.Terrain(id)?.Hp ?? Fix.Zero);
        if (dealt <= Fix.Zero) return false;
        // The Hit event carries the terrain revision from before any connectivity change.
        Emit(EventKind.Hit, sourceId, id, commandSeq, position: contactPosition ?? default, amount: dealt, revision: _terrainRevision);
        if (connectivity)
        {
            // A connectivity change invalidates every route: all navigation is cancelled and every
            // actor's route is cleared.
            _terrainRevision = _geometry.Revision;
            CancelAllNavigation();
            if (terrainBefore is not null) InvalidateCameraTerrain(terrainBefore.Shape);
            foreach (var actor in _actors) { actor.Route = Array.Empty<V3d>(); actor.RouteCursor = 0; }
            Emit(EventKind.TerrainChanged, sourceId, id, commandSeq, position: contactPosition ?? default, revision: _terrainRevision);
        }
        return true;
    }

    internal void SetSensor(ActorState a, int profileId)
    {
        // The unsigned cast rejects negative ids in the same comparison, because -1 becomes a huge
        // value.
        if (unchecked((uint)profileId) >= (uint)_sensorProfiles.Length) throw new CombatInputException("Invalid sensor profile", ResultCode.InvalidInput);
        if (a.SensorProfileId == profileId) return;
        // Matching keys are collected first because the dictionary cannot be changed while it is
        // being enumerated. Switching profiles drops everything this observer had heard.
        _expiredHearing.Clear();
        foreach (var key in _hearing.Keys) if (key.ObserverId == a.Id) _expiredHearing.Add(key);
        foreach (var key in _expiredHearing) _hearing.Remove(key);
        a.SensorProfileId = profileId;
        a.SensorRevision++;
        a.Revision++;
    }
    internal void SetCommand(ActorState a, Command command, CommandGoalSpace goalSpace = CommandGoalSpace.GroundDestination)
    {
        if (command.Payload.Issuer == CommandIssuer.Player) CancelProgress(a.Id);
        a.MoveGroup = 0;
        a.GroupArrived = false;
        a.DirectControl = a.Id == _selectedActorId;
        a.DirectTargetId = command.Kind == CommandKind.Attack ? command.TargetId : 0;
        // Equipment is preserved only for an Attack command on an actor whose equipment is not
        // folding. This must be decided before the anchor release below.
        var preserveEquipment = command.Kind == CommandKind.Attack && _anchors.TryGetValue(a.Id, out var equipment) && equipment.Phase != EquipmentPhase.Fold;
        if (!preserveEquipment) CancelEquipmentFor(a.Id);
        CancelPendingAttack(a, ResultCode.Cancelled);
        a.LookActive = false;
        if (command.Kind != CommandKind.Attack) ResetCrossfeed(a, true);
        if (!preserveEquipment) ReleaseAnchor(a, true);
        CancelNavigation(a.Id);
        CancelCombatCommand(a.Id);
        CancelInteraction(a, ResultCode.Cancelled);
        // The generation is bumped after all cancellations. Preserved equipment is moved to the
        // new generation so it still matches.
        a.CommandGeneration++;
        a.AnchorGeneration = a.CommandGeneration;
        if (preserveEquipment) _anchors[a.Id].Generation = a.CommandGeneration;
        a.CommandRevision++; a.Revision++;
        a.CommandKind = command.Kind;
        a.CommandSeq = command.Seq;
        a.Issuer = command.Payload.Issuer;
        TargetMemory(a).NextSenseTick = _tick;
        a.HasGoal = command.Kind == CommandKind.Move;
        a.ChangingAltitude = false;
        a.Landing = false;
        a.CommandAttackMove = a.HasGoal && (command.Flags & CombatAbi.AttackMoveFlag) != 0;
        // CombatAbi.AttackMoveFlag marks attack-move and CombatAbi.MoveSpeedFlag a speed override; -1 means no override.
        a.CommandMoveSpeed = a.HasGoal && (command.Flags & CombatAbi.MoveSpeedFlag) != 0 ? command.Payload.Amount : (Fix)(-1);
        var destination = command.Payload.Goal;
        // Ground goals for non-airborne actors are snapped to a reachable movement destination.
        if (goalSpace == CommandGoalSpace.GroundDestination && a.HasGoal && (a.Flags & ActorFlags.Airborne) == 0) destination = _geometry.MovementDestination(destination, _movementProfiles[a.MoveProfileId]);
        a.Goal = destination;
        a.GoalRange = command.Payload.Range;
        // The route is cleared so navigation plans again toward the new goal.
        a.Route = Array.Empty<V3d>();
        a.RouteCursor = 0;
        if (a.Id == _formationLeaderId && _movementMode == SquadMovementMode.Follow) BeginFormation(a, command);
    }
    internal void PatchTerrain(TerrainBody body, TerrainOperation operation)
    {
        var before = _geometry.Terrain(body.Id);
        _geometry.PatchTerrain(body, operation);
        _terrainRevision = _geometry.Revision;
        InvalidateCameraTerrain(body.Shape);
        if (before is not null) InvalidateCameraTerrain(before.Shape);
        foreach (var a in _actors) { a.Route = Array.Empty<V3d>(); a.RouteCursor = 0; }
        CancelAllNavigation();
        Emit(EventKind.TerrainChanged, targetId: body.Id, revision: _terrainRevision);
    }
    void ApplyCommands(TickInput input)
    {
        // Incoming commands join the queue of pending commands. _lastCommandSeq ends up holding
        // the last command in the input.
        foreach (var c in input.Commands) { _commands.Add(FreezeCommand(c)); _lastCommandSeq = c.Seq; }
        if (_commands.Count == 0) return;
        // Compacts the queue in place and keeps order. With [A@5, B@7, C@5] at tick 5, A and C
        // run, B moves to index 0, and RemoveRange(1, 2) trims the rest.
        int write = 0, count = _commands.Count;
        for (var read = 0; read < count; read++)
        {
            var c = _commands[read];
            if (c.ApplyTick > _tick) { _commands[write++] = c; continue; }
            var result = ValidateCommand(c, out var actor);
            if (result == ResultCode.Ok) result = ExecuteCommand(c, actor);
            Emit(EventKind.CommandResult, c.ActorId, c.TargetId, c.Seq, c.DefinitionId, actor?.Position ?? c.Payload.Goal, revision: actor?.Revision ?? 0, resultCode: result);
            // Failed Attack and Anchor commands are rejected, except a Pending result whose
            // command is still the actor's pending attack.
            if (result != ResultCode.Ok && !(result == ResultCode.Pending && actor?.PendingAttack?.Seq == c.Seq) &&
                c.Kind is CommandKind.Attack or CommandKind.Anchor) RejectCombatCommand(c, result);
        }
        _commands.RemoveRange(write, count - write);
        if (!_finished) return;
        // After a finish, queued commands are cancelled. A successful finish keeps Move, Stop,
        // Interact and Squad commands. ToArray takes a snapshot so that Remove is allowed inside
        // the loop.
        foreach (var c in _commands.Where(c => _finishKind != FinishKind.Success || c.Kind is not
                (CommandKind.Move or CommandKind.Stop or CommandKind.Interact or CommandKind.Squad)).ToArray())
        {
            Emit(EventKind.CommandResult, c.ActorId, c.TargetId, c.Seq, c.DefinitionId, c.Payload.Goal, resultCode: ResultCode.Cancelled);
            if (c.Kind is CommandKind.Attack or CommandKind.Anchor) RejectCombatCommand(c, ResultCode.Cancelled);
            _commands.Remove(c);
        }
    }
}
