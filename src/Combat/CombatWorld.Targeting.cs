/*
 * Sets up and drives a combat world's targeting. Install takes over another world's state,
 * swapping some collections and moving others. ValidateInit, ValidateActor and ValidatePacket
 * reject bad initialization packets and tick input by throwing CombatInputException with
 * InvalidInput. Freeze and FreezeCommand copy incoming data before it is kept. Each tick,
 * AcquireTargets picks one target per actor for one side, using SelectNearest, NearestAttacker and
 * the per-actor TargetState from TargetMemory, then runs TickBehavior. TryCombatGoal and
 * PursuitTarget turn the chosen target into a movement goal.
 */
using System;
using System.Linq;

namespace Protocol1401.Combat;

public sealed partial class CombatWorld : IDisposable
{
    /// <summary>
    /// Takes over c's combat state. The actor, lookup, index and geometry collections are swapped,
    /// so c ends up holding this world's old ones. Definition tables are shared, scalars are
    /// copied, and the four queues are moved out of c.
    /// </summary>
    private void Install(CombatWorld c)
    {
        // Progress, device-motion and cargo tracking are cleared here rather than carried over
        // from c; only the state handled below moves across.
        _progress = null;
        _progressAssignments.Clear();
        _progressCandidates.Clear();
        _deviceMotions.Clear();
        _progressMotionActors.Clear();
        _cargoDevices.Clear();
        ClearBattle();
        _fogEpoch = -1;
        SwapCombatState(c);
        _pathRequests.Clear();
        _blockedPaths.Clear();
        _landedProfiles.Clear();
        (_actors, c._actors) = (c._actors, _actors);
        (_byId, c._byId) = (c._byId, _byId);
        (_actorIndex, c._actorIndex) = (c._actorIndex, _actorIndex);
        (_geometry, c._geometry) = (c._geometry, _geometry);
        // Definition and profile tables are assigned, not swapped, so c keeps references to the
        // same tables.
        _definitions = c._definitions;
        _movementProfiles = c._movementProfiles;
        _sensorProfiles = c._sensorProfiles;
        _attackProfiles = c._attackProfiles;
        _maximumAssistRadius = c._maximumAssistRadius;
        _attackCooldownTicks = c._attackCooldownTicks;
        _attackPreparationTicks = c._attackPreparationTicks;
        // Copying the tick, id, command-sequence and event-sequence counters lets ids and sequence
        // checks continue from where c stopped.
        _tick = c._tick; _epoch = c._epoch; _nextId = c._nextId; _lastCommandSeq = c._lastCommandSeq; _eventSeq = c._eventSeq;
        _rng = c._rng; _terrainRevision = c._terrainRevision; _finished = c._finished; _finishKind = c._finishKind; _init = c._init;
        // Each queue is handed over and c gets a new empty one, so the two worlds do not share
        // these four collections afterwards.
        _commands = c._commands; c._commands = [];
        _terrainExpiry = c._terrainExpiry; c._terrainExpiry = new();
        _events = c._events; c._events = [];
        _geometryResults = c._geometryResults; c._geometryResults = [];
        // This runs after _init has been copied from c, because it reads the policy JSON from
        // _init.
        ConfigureBattlePolicy(_init.BattlePolicyJson);
        _diagnostics = c._diagnostics; _initialized = true;
    }

    /// <summary>
    /// Checks a tick packet and throws on the first violation. No field is changed: sequence
    /// ordering is tracked in a local copy of _lastCommandSeq.
    /// </summary>
    private void ValidatePacket(TickInput input)
    {
        // The limit counts commands already queued plus the incoming ones. For example, with
        // MaxCommands 64 and 60 queued, a packet of 5 gives 65 and is rejected. Geometry requests
        // are capped by the same limit on their own.
        if (input.GeometryRequests is null ||
            input.Commands.Length + _commands.Count > _init.Limits.MaxCommands ||
            input.GeometryRequests.Length > _init.Limits.MaxCommands)
            throw new CombatInputException("Command limit", ResultCode.InvalidInput);
        // Seq values must rise strictly, both within the packet and past the last accepted
        // command. After 10, the sequence 11, 13 passes, but 13, 12 or 11, 11 throws.
        var last = _lastCommandSeq;
        foreach (var c in input.Commands)
        {
            // Casting the kind to uint makes negative enum values wrap to large numbers, so one
            // comparison rejects both negatives and kinds past CameraHack.
            if (c.Seq <= last || c.ApplyTick < input.ExpectedTick || c.ActorId < 0 || c.TargetId < 0 || c.ExpectedRevision < 0 || (uint)c.Kind > (uint)CommandKind.CameraHack)
                throw new CombatInputException("Invalid command envelope", ResultCode.InvalidInput);
            var payload = c.Payload;
            // Non-neutral relations are accepted only when they are valid and the command is
            // ApplyEffect with a Damage, Area or Line effect.
            if (!payload.HasNeutralRelations() &&
                (!payload.HasValidRelations() || c.Kind != CommandKind.ApplyEffect ||
                payload.Effect is not (EffectKind.Damage or EffectKind.Area or EffectKind.Line)))
                throw new CombatInputException("Invalid authored effect relations", ResultCode.InvalidInput);
            // Layers may use only the low four bits and teams only the low five. DurationTicks is
            // capped so that ApplyTick + DurationTicks cannot exceed long.MaxValue; with ApplyTick
            // 100, the limit is long.MaxValue − 100.
            if (!Numeric.Finite(payload.ResumeGraceSeconds) || payload.ResumeGraceSeconds < Fix.Zero ||
                (uint)payload.DamageType > (uint)DamageType.Impact ||
                (payload.EffectLayers & unchecked((LayerMask)~(LayerMask)15)) != 0 ||
                !Numeric.Finite(payload.EffectMinElevation) || !Numeric.Finite(payload.EffectMaxElevation) ||
                payload.EffectMinElevation > payload.EffectMaxElevation ||
                !Numeric.Finite(payload.Goal) || !Numeric.Finite(payload.End) || !Numeric.Finite(payload.Range) ||
                payload.Range < Fix.Zero || !Numeric.Finite(payload.Amount) || payload.Amount < Fix.Zero ||
                !Numeric.Finite(payload.Radius) || payload.Radius < Fix.Zero || (payload.Teams & (~(TeamMask)31)) != 0 ||
                payload.DurationTicks < 0 || payload.DurationTicks > long.MaxValue - c.ApplyTick ||
                payload.Generation < 0 || (uint)payload.Effect > (uint)EffectKind.SurveillanceDisruption ||
                (uint)payload.Issuer > (uint)CommandIssuer.Ai || (uint)payload.TerrainOperation > (uint)TerrainOperation.Remove ||
                (uint)payload.Interaction > (uint)InteractionOperation.Complete ||
                (uint)payload.DamagePolicy > (uint)DamagePolicy.PauseOnHit ||
                (uint)payload.Finish > (uint)FinishKind.Cancel ||
                (uint)payload.EquipmentOperation > (uint)EquipmentOperation.Cancel)
                throw new CombatInputException("Invalid command payload", ResultCode.InvalidInput);
            // Advanced only after the whole command has passed, so the next command is compared
            // with the last accepted Seq.
            last = c.Seq;
        }
        if (input.GeometryRequests.Length == 0) return;
        var requestIds = new StableSet<long>();
        // ProfileId must index _movementProfiles. Ground-relative points are allowed only for line
        // and move previews.
        foreach (var r in input.GeometryRequests)
        {
            // Request ids must be positive and unique within the packet. Cancel carries no points,
            // and every other kind needs at least two.
            if (r is null || r.RequestId <= 0 || !requestIds.Add(r.RequestId) || (uint)r.Kind > (uint)GeometryKind.Cancel ||
                r.Points is null || (uint)r.ProfileId >= (uint)_movementProfiles.Length ||
                (r.Kind is not GeometryKind.Cancel && r.Points.Length < 2) ||
                (r.Kind == GeometryKind.Cancel && r.Points.Length != 0) ||
                (r.GroundRelativePoints && r.Kind is not (GeometryKind.LinePreview or GeometryKind.MovePreview)))
                throw new CombatInputException("Invalid geometry request", ResultCode.InvalidInput);
            // Every point must also be finite. A Cancel request has an empty array, so this loop
            // does nothing for it.
            foreach (var p in r.Points) if (!Numeric.Finite(p)) throw new CombatInputException("Invalid geometry request", ResultCode.InvalidInput);
        }
    }

    /// <summary>
    /// Static check of an initialization packet, in this order: header, limits, arrays, actor
    /// definitions, movement, sensors, damage matrix, attacks, actor roster, mechanism bindings.
    /// The first failure throws.
    /// </summary>
    private static void ValidateInit(InitPacket p)
    {
        // Both version fields must match exactly, the epoch must be positive, and each digest must
        // be exactly 32 bytes.
        if (p is null || p.AbiVersion != CombatAbi.Version || p.CoreVersion != CombatAbi.CoreVersion || p.WorldEpoch <= 0 || p.Definitions is null || p.Actors is null || p.Limits is null || p.Terrain is null || p.ContentDigest is null || p.RosterDigest is null || p.ContentDigest.Length != 32 || p.RosterDigest.Length != 32)
            throw new CombatInputException("Invalid initialization header", ResultCode.InvalidInput);
        // MaxActors must lie between 1 and 1,000,000, and the roster may not be larger than it.
        if (p.Limits.MaxActors <= 0 || p.Limits.MaxActors > 1000000 || p.Actors.Length > p.Limits.MaxActors || p.Limits.MaxCommands <= 0 || p.Limits.MaxGeometryCells <= 0)
            throw new CombatInputException("Invalid limits", ResultCode.InvalidInput);
        if (p.Masks is null || p.MechanismBindings is null) throw new CombatInputException("Missing initialization arrays", ResultCode.InvalidInput);
        var d = p.Definitions;
        if (d.Actors is null || d.Movement is null || d.Sensors is null || d.Attacks is null) throw new CombatInputException("Missing definitions", ResultCode.InvalidInput);
        if (!Numeric.Finite(d.ArmorConstant) || d.ArmorConstant <= Fix.Zero) throw new CombatInputException("Invalid armor constant", ResultCode.InvalidInput);
        // Definitions are keyed by (Type, Id), so the same Id may appear under different types.
        var actorKeys = new StableSet<(int, string)>();
        for (var i = 0; i < d.Actors.Length; i++)
        {
            var a = d.Actors[i];
            // Each part weight must be finite and non-negative, and the total must be positive.
            // Weights 0, 0 are rejected; 0, 1 are accepted.
            if (a is not null && a.HitParts.Length != 0)
            {
                var sum = Fix.Zero;
                foreach (var part in a.HitParts)
                {
                    if (!Numeric.Finite(part.Weight) || part.Weight < Fix.Zero || (uint)part.Class > (uint)DefenseClass.Structure)
                        throw new CombatInputException("Invalid part hit weight", ResultCode.InvalidInput);
                    sum += part.Weight;
                }
                if (sum <= Fix.Zero) throw new CombatInputException("All part hit weights are zero", ResultCode.InvalidInput);
            }
            // Turn speed must lie in [0, 10000] and the fire tolerance in [0, π].
            if (a is not null && (a.TurnSpeedRadians < Fix.Zero || a.TurnSpeedRadians > 10000 ||
                a.FireAngleToleranceRadians < Fix.Zero || a.FireAngleToleranceRadians > FixMath.PI))
                throw new CombatInputException("Invalid pose definition", ResultCode.InvalidInput);
            // The guard half-arc is capped at half of the FixTrig.Full cap used for ConePhase.
            if (a is not null && (a.GuardFrontHalfPhase < 0 || a.GuardFrontHalfPhase > FixTrig.Half))
                throw new CombatInputException("Invalid guard arc", ResultCode.InvalidInput);
            // The knockback multiplier must lie in [0, 1].
            if (a is not null && (a.KnockbackMultiplier < Fix.Zero || a.KnockbackMultiplier > Fix.One))
                throw new CombatInputException("Invalid knockback multiplier", ResultCode.InvalidInput);
            if (a?.Body is not null) CombatGeometry.ValidateShape(a.Body);
            if (a is not null) ValidateEquipmentDefinition(a);
            // A null definition passes the null-guarded checks above and is rejected here. The key
            // is added to the set only after every other condition in this test has passed.
            if (a is null || !Enum.IsDefined(a.DefenseClass) || string.IsNullOrEmpty(a.Id) ||
                !Numeric.Finite(a.Armor) || a.Armor < Fix.Zero || !Numeric.Finite(a.AssistRadius) ||
                a.AssistRadius < Fix.Zero || !actorKeys.Add((a.Type, a.Id)))
                throw new CombatInputException("Definition keys must be unique", ResultCode.InvalidInput);
        }
        foreach (var profile in d.Movement) CombatGeometry.ValidateProfile(profile);
        foreach (var s in d.Sensors)
        {
            if (s is null || !Numeric.Finite(s.Range) || s.Range < Fix.Zero || !Numeric.Finite(s.ConeRadians) ||
                s.ConePhase < 0 || s.ConePhase > FixTrig.Full || !Numeric.Finite(s.HearingRange) ||
                s.HearingRange < Fix.Zero || !Numeric.Finite(s.AssistRadius) ||
                s.AssistRadius < Fix.Zero || !Numeric.Finite(s.MinElevation) || !Numeric.Finite(s.MaxElevation) ||
                s.MinElevation > s.MaxElevation) throw new CombatInputException("Invalid sensor", ResultCode.InvalidInput);
            if (s.CloseRange < Fix.Zero || s.RetentionRange < Fix.Zero || s.HearingUncertainty < Fix.Zero ||
                s.EyeHeight < Fix.Zero)
                throw new CombatInputException("Invalid sensor policy", ResultCode.InvalidInput);
            Numeric.Ticks(s.HearingMemorySeconds);
            Numeric.Ticks(s.InvestigationHoldSeconds);
        }
        // The damage matrix must have exactly 16 entries, each finite and non-negative.
        if (d.DamageMultipliers.Length != 16 || d.DamageMultipliers.Any(v => !Numeric.Finite(v) || v < Fix.Zero)) throw new CombatInputException("Invalid damage matrix", ResultCode.InvalidInput);
        foreach (var a in d.Attacks)
        {
            // Besides the relation check, MinRange may not exceed Range.
            if (a is null || !a.HasValidRelations() || !Numeric.Finite(a.Range) || a.Range < Fix.Zero ||
                !Numeric.Finite(a.MinRange) || a.MinRange < Fix.Zero || a.MinRange > a.Range ||
                !Numeric.Finite(a.Damage) || a.Damage < Fix.Zero || !Numeric.Finite(a.Muzzle))
                throw new CombatInputException("Invalid ability spatial profile", ResultCode.InvalidInput);
            Numeric.Ticks(a.CooldownSeconds);
            Numeric.Ticks(a.PreparationSeconds);
        }
        // Roster ordinals must be unique within a team; the same ordinal can appear on different
        // teams.
        var seen = new StableSet<(Team, int)>();
        foreach (var a in p.Actors)
        {
            ValidateActor(a, d);
            if (!seen.Add((a.Team, a.RosterOrdinal))) throw new CombatInputException("Duplicate roster ordinal", ResultCode.InvalidInput);
        }
        // Token and EntityId must be positive, and DefinitionId must index the actor definitions.
        foreach (var b in p.MechanismBindings) if (b.Token <= 0 || b.EntityId <= 0 || (uint)b.DefinitionId >= (uint)d.Actors.Length) throw new CombatInputException("Invalid mechanism binding", ResultCode.InvalidInput);
    }

    /// <summary>
    /// Each profile and definition index must be in range. SurfaceUp must be unit length within a
    /// small tolerance on its squared length. Hp must lie in [0, MaxHp] with MaxHp positive, and
    /// the ready ticks may not be negative.
    /// </summary>
    private static void ValidateActor(ActorInit a, DefinitionTable d)
    {
        if (a is null || a.RosterOrdinal < 0 || a.EntityId < 0 || !Enum.IsDefined(a.Team) ||
            (uint)a.DefinitionId >= (uint)d.Actors.Length || (uint)a.MoveProfileId >= (uint)d.Movement.Length ||
            (uint)a.SensorProfileId >= (uint)d.Sensors.Length || (uint)a.AttackProfileId >= (uint)d.Attacks.Length ||
            !Numeric.Finite(a.Position) || !Numeric.Finite(a.SurfaceUp) || FixMath.Abs(a.SurfaceUp.LengthSquared - 1) > new Fix(66) ||
            !Numeric.Finite(a.Facing) || !Numeric.Finite(a.Hp) || !Numeric.Finite(a.MaxHp) ||
            a.Hp < Fix.Zero || a.MaxHp <= Fix.Zero || a.Hp > a.MaxHp || !Numeric.Finite(a.Shield) ||
            a.Shield < Fix.Zero || a.AttackReadyTick < 0 || a.SkillReadyTick < 0)
            throw new CombatInputException("Invalid actor", ResultCode.InvalidInput);
    }

    /// <summary>
    /// Returns the same command unless it carries a terrain body; in that case it returns a copy
    /// whose payload holds a CopyBody duplicate.
    /// </summary>
    private static Command FreezeCommand(Command c) => c.Payload.Terrain is null ? c : c with { Payload = c.Payload with { Terrain = CombatGeometry.CopyBody(c.Payload.Terrain) } };

    /// <summary>
    /// Builds the stored copy of the packet. Digests and arrays are cloned, and hit parts, bodies
    /// and muzzle arrays are copied per definition. Actors are sorted by EntityId, and since
    /// OrderBy is stable, equal ids keep their input order. Masks are replaced by an empty array,
    /// and the terrain passed in replaces the packet's own.
    /// </summary>
    private static InitPacket Freeze(InitPacket p, GeometryInit terrain) => p with
    {
        ContentDigest = (byte[])p.ContentDigest.Clone(),
        RosterDigest = (byte[])p.RosterDigest.Clone(),
        Actors = p.Actors.OrderBy(a => a.EntityId).ToArray(),
        MechanismBindings = (MechanismBinding[])p.MechanismBindings.Clone(),
        Masks = [],
        SearchRooms = (Bounds2d[])p.SearchRooms.Clone(),
        PatrolRoutes = p.PatrolRoutes.Select(r => r with { Points = (V3d[])r.Points.Clone() }).ToArray(),
        Definitions = p.Definitions with
        {
            Actors = p.Definitions.Actors.Select(a => a with
                { HitParts = (PartDefense[])a.HitParts.Clone(), Body = a.Body is null ? null : CombatGeometry.CopyShape(a.Body) }).ToArray(),
            Movement = (MovementProfile[])p.Definitions.Movement.Clone(),
            Sensors = (SensorProfile[])p.Definitions.Sensors.Clone(),
            Attacks = p.Definitions.Attacks.Select(a => a with
                { MuzzleOffsets = (V3d[])a.MuzzleOffsets.Clone(), MuzzlePivots = (V3d[])a.MuzzlePivots.Clone() }).ToArray()
        },
        Terrain = terrain
    };

    /// <summary>
    /// Creates target memory on first use. The first sense tick is spread out by roster ordinal.
    /// For example, ordinal 23 gives period 6 + 3 = 9 and NextSenseTick 1 + 23 % 9 = 6. The period
    /// is always between 6 and 15.
    /// </summary>
    private TargetState TargetMemory(ActorState actor)
    {
        if (!_targetStates.TryGetValue(actor.Id, out var s))
        {
            var period = 6 + actor.RosterOrdinal % 10;
            s = new TargetState { Generation = actor.CommandGeneration, NextSenseTick = 1 + actor.RosterOrdinal % period };
            _targetStates.Add(actor.Id, s);
        }
        return s;
    }

    /// <summary>
    /// Finds the nearest hostile, observable target inside the observer's sensor cone, aimed along
    /// direction's XZ heading, and remembers where it was for the given seconds. Distance is full
    /// 3D. Because the comparison is strict, ties keep the earlier actor in _actors.
    /// </summary>
    private void RecordVisiblePosition(ActorState observer, V3d direction, Fix range, Fix seconds)
    {
        ActorState? best = null;
        var bestDistance = Fix.MaxValue;
        var observedAngle = FixMath.Atan2(direction.Z, direction.X);
        foreach (var target in _actors)
        {
            if (!Hostile(observer, target) || !CanObserve(observer, target) ||
                !SenseGeometry.InCone(observer.Position, FixMath.Phase(observedAngle), target.Position, range, Fix.Zero,
                    _sensorProfiles[observer.SensorProfileId].ConePhase))
                continue;
            var distance = (target.Position - observer.Position).LengthSquared;
            if (distance < bestDistance)
            {
                best = target;
                bestDistance = distance;
            }
        }
        // If nothing qualifies, the existing memory is left unchanged.
        if (best is null) return;
        var state = TargetMemory(observer);
        state.MemoryPosition = best.Position;
        state.MemoryTick = _tick;
        state.SourceId = best.Id;
        // checked makes an overflowing expiry throw instead of wrapping to a past tick.
        state.MemoryUntil = checked(_tick + Numeric.Ticks(seconds));
        state.InvestigationUntil = state.MemoryUntil;
    }

    /// <summary>
    /// Checks whether the actor's attack profile can engage the target; hostility is not checked
    /// here. The vertical offset is target minus actor. For example, a target 3 units higher fails
    /// a profile whose MaxElevation is 2.
    /// </summary>
    private bool TargetCompatible(ActorState actor, ActorState target)
    {
        var profile = _attackProfiles[actor.AttackProfileId];
        var height = target.Position.Y - actor.Position.Y;
        // An active acquisition restriction on the actor limits it to its AllowedTargets list
        // until AcquisitionUntil.
        if (EffectStatusFlag(target.Id, 2) ||
            (_statuses.TryGetValue(actor.Id, out var status) && status.AcquisitionUntil > _tick &&
                !status.AllowedTargets.Contains(target.Id)))
            return false;
        return actor.Enabled && target.Enabled && (target.Flags & ActorFlags.Targetable) != 0 &&
            (target.Flags & (ActorFlags.Protected | ActorFlags.Subdued | ActorFlags.Invulnerable)) == 0 &&
            (profile.TargetLayers & target.Layer) != 0 && height >= profile.MinElevation && height <= profile.MaxElevation;
    }

    /// <summary>
    /// Adds hostility and observation to TargetCompatible; CurrentFight uses this to decide whether
    /// the present target still holds.
    /// </summary>
    private bool Viable(ActorState actor, ActorState target) => Hostile(actor, target) && TargetCompatible(actor, target) && CanObserve(actor, target);

    private bool CurrentFight(ActorState actor, out ActorState target) => TryActor(actor.TargetId, out target) && Viable(actor, target);

    /// <summary>
    /// An id of 0 clears the target. A non-zero id that does not resolve, is not hostile or is
    /// incompatible is turned into 0.
    /// </summary>
    private void SetTarget(ActorState actor, long id)
    {
        if (actor.TargetId == id) return;
        if (id != 0 && !(TryActor(id, out var candidate) && Hostile(actor, candidate) &&
            TargetCompatible(actor, candidate))) id = 0;
        // Checked again after the conversion, so clearing an already empty target emits nothing.
        if (actor.TargetId == id) return;
        if (actor.CrossfeedTarget != 0 && actor.CrossfeedTarget != id) ResetCrossfeed(actor, false);
        actor.TargetId = id; actor.Revision++;
        // CommittedTick feeds the commitment hold in SelectNearest. The fight token is dropped
        // because the target changed.
        TargetMemory(actor).CommittedTick = _tick; _fightTokens.Remove(actor.Id);
        Emit(EventKind.TargetChanged, actor.Id, id, revision: actor.Revision);
    }

    /// <summary>
    /// Nearest candidate on the XZ plane within sensor range plus retention range, scaled by the
    /// height factor when it exceeds one. For example, range 20 and retention 5 give 25, compared
    /// as 625 squared. Enemy mode scans hostiles. Ally mode scans non-allies, marks each one it
    /// observes VisibleToAllies, and starts from previous. Ties go to the lower Id.
    /// </summary>
    private ActorState? SelectNearest(ActorState actor, ActorState? previous, bool enemyPolicy)
    {
        var profile = _sensorProfiles[actor.SensorProfileId];
        var range = (profile.Range + profile.RetentionRange) *
            FixMath.Max(Fix.One, Fix.Zero + _heightDetectionScale);
        var committedTarget = !enemyPolicy ? previous : null;
        var best = committedTarget;
        // In ally mode, previous sets the distance to beat, so only a strictly closer candidate,
        // or an equal one with a lower Id, replaces it.
        var bestDistance = best is null ? Fix.MaxValue : (best.Position.XZ - actor.Position.XZ).LengthSquared;
        foreach (var c in _actors)
        {
            if (enemyPolicy ? !Hostile(actor, c) : c.Team is Team.Allies or Team.Summons) continue;
            var distance = (c.Position.XZ - actor.Position.XZ).LengthSquared;
            if (distance > range * range) continue;
            // A candidate already marked visible and farther than the current best can change
            // nothing, so the observation test is skipped.
            if (!enemyPolicy && c.VisibleToAllies && distance > bestDistance) continue;
            if (!CanObserve(actor, c)) continue;
            if (!enemyPolicy) c.VisibleToAllies = true;
            if (!Hostile(actor, c) || !TargetCompatible(actor, c)) continue;
            if (distance < bestDistance || (distance == bestDistance && (best is null || c.Id < best.Id)))
            {
                best = c;
                bestDistance = distance;
            }
        }
        // Enemy commitment: the previous target is kept if it was committed fewer than 36 ticks
        // ago. For example, committed at tick 100, it is still kept at tick 130. It is also kept
        // if the new best is both beyond a fixed fraction of the previous distance and less than
        // one unit closer.
        if (enemyPolicy && previous is not null && best is not null && best.Id != previous.Id)
        {
            var previousDistance = (previous.Position.XZ - actor.Position.XZ).Length;
            var bestDistanceRoot = FixMath.Sqrt(bestDistance);
            if (_tick - TargetMemory(actor).CommittedTick < 36 ||
                (bestDistanceRoot > previousDistance * new Fix(45875) && previousDistance - bestDistanceRoot < Fix.One))
                return previous;
        }
        return best;
    }

    /// <summary>
    /// Runs ally-mode SelectNearest only for its VisibleToAllies marking; the chosen actors are
    /// discarded.
    /// </summary>
    private void PrepareInitialCombatQueries()
    {
        ResetAlliedVisibility();
        foreach (var c in _actors)
            if (c.Enabled && c.Team is Team.Allies or Team.Summons)
                SelectNearest(c, null, false);
        PrepareCameras();
    }

    /// <summary>
    /// Allies and summons start visible; all other actors stay hidden until an ally's SelectNearest
    /// observes them.
    /// </summary>
    private void ResetAlliedVisibility()
    {
        foreach (var c in _actors) c.VisibleToAllies = c.Team is Team.Allies or Team.Summons;
    }

    /// <summary>
    /// Makes the actor sense on the current tick and marks it activated in both its memory and its
    /// flags.
    /// </summary>
    private void WakeSenses(ActorState actor)
    {
        var s = TargetMemory(actor);
        s.NextSenseTick = _tick; s.Activated = true;
        SetFlags(actor, actor.Flags | ActorFlags.Activated);
    }

    /// <summary>
    /// Picks the closest recorded attacker that still resolves, is enabled, hostile and compatible.
    /// Distance is 3D and ties go to the lower Id. Observation is not required.
    /// </summary>
    private ActorState? NearestAttacker(ActorState actor)
    {
        ActorState? best = null; var bestDistance = Fix.MaxValue;
        foreach (var id in TargetMemory(actor).Attackers)
            if (TryActor(id, out var c) && c.Enabled && Hostile(actor, c) && TargetCompatible(actor, c))
            {
                var distance = (c.Position - actor.Position).LengthSquared;
                if (distance < bestDistance || (distance == bestDistance && (best is null || c.Id < best.Id)))
                { best = c; bestDistance = distance; }
            }
        return best;
    }

    /// <summary>
    /// Runs one side's targeting pass: Allies covers allies and summons, and any other team covers
    /// only enemies. Precedence per actor: a disabled camera clears the target, then motion actors
    /// clear, then an AI attack order, then a progress attack target, then the sensing result.
    /// Behaviors tick only after every target is set.
    /// </summary>
    private void AcquireTargets(Team team)
    {
        BeginCombatTick();
        if (team == Team.Allies) { ResetAlliedVisibility(); TickCameras(); }
        foreach (var actor in _actors)
        {
            if (!actor.Enabled || (team == Team.Allies
                ? actor.Team is not (Team.Allies or Team.Summons)
                : actor.Team != Team.Enemies)) continue;
            var profile = _sensorProfiles[actor.SensorProfileId];
            if (profile.Camera && _cameras.TryGetValue(actor.Id, out var sight) && sight.DisabledUntil > _tick)
            {
                SetTarget(actor, 0);
                continue;
            }
            var enemy = actor.Team == Team.Enemies;
            ActorState? current = null;
            ActorState? nearest = null;
            // Allies run SelectNearest before the early exits below, so visibility marking happens
            // even for actors that then take a commanded target.
            if (!enemy)
            {
                current = CurrentFight(actor, out var currentTarget) ? currentTarget : null;
                nearest = SelectNearest(actor, current, false);
            }
            if (_progressMotionActors.Contains(actor.Id)) { SetTarget(actor, 0); continue; }
            if (actor.Issuer == CommandIssuer.Ai && actor.CommandKind == CommandKind.Attack)
            {
                SetTarget(actor, TryActor(actor.DirectTargetId, out var commandedTarget) &&
                    Hostile(actor, commandedTarget) && TargetCompatible(actor, commandedTarget) ? commandedTarget.Id : 0); continue;
            }
            if (ProgressAttackTarget(actor, out var progressTarget) &&
                Hostile(actor, progressTarget) && TargetCompatible(actor, progressTarget))
            { SetTarget(actor, progressTarget.Id); continue; }
            var s = TargetMemory(actor);
            // An enemy skips sensing until NextSenseTick unless it was hit since the last pass or
            // its current target is no longer compatible. An Activated flag that memory has not
            // yet seen forces sensing now.
            if (enemy && _tick < s.NextSenseTick && s.LastHitTick < 0 &&
                (actor.TargetId == 0 || TryActor(actor.TargetId, out var previous) && TargetCompatible(actor, previous)))
            {
                if ((actor.Flags & ActorFlags.Activated) != 0 && !s.Activated) { s.Activated = true; s.NextSenseTick = _tick; }
                else continue;
            }
            if (enemy) current = CurrentFight(actor, out var currentEnemy) ? currentEnemy : null;
            var best = enemy ? SelectNearest(actor, current, true) : nearest;
            s.VisibleTargetId = best?.Id ?? 0;
            // Being hit takes priority: the nearest valid attacker wins over the nearest visible
            // target.
            var attacker = s.LastHitTick >= 0 ? NearestAttacker(actor) : null;
            SetTarget(actor, attacker?.Id ?? best?.Id ?? 0);
            // The hit is consumed here, so it affects only one pass.
            s.LastHitTick = -1;
            if (enemy)
            {
                if (best is not null)
                {
                    WakeSenses(actor);
                    // An AI move order is dropped when an enemy spots a target: it is switched to
                    // Stop and its goal, navigation and route are cleared.
                    if (actor.CommandKind == CommandKind.Move && actor.Issuer == CommandIssuer.Ai)
                    {
                        actor.CommandKind = CommandKind.Stop; actor.HasGoal = false; CancelNavigation(actor.Id);
                        actor.Route = []; actor.RouteCursor = 0;
                    }
                }
                // Activated or targeting enemies sense again in 3 ticks. Idle ones wait 6 +
                // ordinal % 10 ticks, so ordinal 14 waits 10.
                s.NextSenseTick = checked(_tick + (s.Activated || actor.TargetId != 0 ? 3
                    : 6 + actor.RosterOrdinal % 10));
            }
        }
        // The count is captured once, so actors appended during TickBehavior are not ticked in
        // this pass.
        for (int index = 0, count = _actors.Count; index < count; index++)
        {
            var actor = _actors[index];
            if (actor.Enabled && (team == Team.Allies ? actor.Team is Team.Allies or Team.Summons : actor.Team == Team.Enemies))
                TickBehavior(actor);
        }
    }

    /// <summary>
    /// Returns the index of the first room whose bounds contain the point, with edges inclusive, or
    /// −1. Where rooms overlap, the lowest index wins.
    /// </summary>
    private int SearchRoom(V2d point)
    {
        for (var i = 0; i < _init.SearchRooms.Length; i++)
        {
            var r = _init.SearchRooms[i];
            if (point.X >= r.MinX && point.X <= r.MaxX && point.Z >= r.MinZ && point.Z <= r.MaxZ) return i;
        }
        return -1;
    }

    /// <summary>
    /// Chooses a pursuit target, preferring ones in the actor's own room. Terrain, pressure-only
    /// and non-automatic progress actors are excluded. Two actors both outside every room count as
    /// the same room (−1 == −1).
    /// </summary>
    private ActorState? PursuitTarget(ActorState actor)
    {
        var actorRoom = SearchRoom(actor.Position.XZ);
        ActorState? best = null;
        var bestDistance = Fix.MaxValue;
        var bestSameRoom = false;
        foreach (var target in _actors)
        {
            if (!target.Enabled || !Hostile(actor, target) || target.Team == Team.Terrain ||
                !TargetCompatible(actor, target) || (target.Flags & ActorFlags.PressureOnly) != 0 ||
                _progress?.ByActor(target.Id) is { Automatic: false }) continue;
            var room = SearchRoom(target.Position.XZ);
            var sameRoom = room == actorRoom;
            var distance = (target.Position.XZ - actor.Position.XZ).LengthSquared;
            // For a target in a different known room, distance is measured from a point derived
            // from that room's bounds instead of from the target itself.
            if (!sameRoom && room >= 0)
            {
                var bounds = _init.SearchRooms[room];
                var center = new V2d((bounds.MinX + bounds.MaxX) * new Fix(32768),
                    (bounds.MinZ + bounds.MaxZ) * new Fix(32768));
                distance = (center - actor.Position.XZ).LengthSquared;
            }
            // Reads as (sameRoom && !bestSameRoom) || (same class && strictly closer). The first
            // same-room candidate replaces any other-room best; within a class, ties keep the
            // earlier actor.
            if (sameRoom && !bestSameRoom || sameRoom == bestSameRoom && distance < bestDistance)
            { best = target; bestDistance = distance; bestSameRoom = sameRoom; }
        }
        return best;
    }

    /// <summary>
    /// Returns true with a movement goal and arrival range, or false when combat should not move
    /// the actor. A behavior program, unless the player overrides it, supplies the goal. Otherwise
    /// only AI attack orders continue: approach a visible focused target, or fall back to pursuit.
    /// </summary>
    internal bool TryCombatGoal(ActorState actor, out V3d goal, out Fix range)
    {
        goal = default;
        range = Fix.Zero;
        if (!AutonomousMovement(actor) &&
            (actor.CommandKind != CommandKind.Attack || !TryActor(actor.DirectTargetId, out var directTarget) || !directTarget.Enabled))
            return false;
        if (_finished || !actor.Enabled || actor.CommandKind is CommandKind.Move or CommandKind.Interact) return false;
        var behavior = Behavior(actor);
        if (behavior.Program is not null && !PlayerBehaviorOverride(actor))
        { goal = behavior.Goal; range = behavior.Range; return behavior.HasGoal; }
        if (actor.Issuer != CommandIssuer.Ai || actor.CommandKind != CommandKind.Attack)
            return false;
        var focused = TryActor(actor.TargetId, out var focusedTarget) && focusedTarget.Enabled ? focusedTarget : null;
        // Enemies treat the focus as visible only if this tick's sensing recorded it; other actors
        // use a direct observation check.
        if (focused is not null && (actor.Team == Team.Enemies
            ? TargetMemory(actor).VisibleTargetId == focused.Id
            : CanObserve(actor, focused)))
        {
            var profile = _attackProfiles[actor.AttackProfileId];
            var rotated = TryAimFacing(actor, profile, Aim(focused), actor.Position, out var combatFacing);
            if (rotated) SetFacing(actor, combatFacing);
            var permission = rotated ? AttackPermission(actor, focused, profile) : ResultCode.Blocked;
            // When the attack is already permitted, no movement is needed and any stored attack
            // position is discarded.
            if (permission == ResultCode.Ok)
            { _attackPositions.Remove(actor.Id); return false; }
            // If the attack is blocked, or the target is in range but still not permitted, the
            // actor seeks a firing position with a small fixed arrival range.
            if (permission == ResultCode.Blocked ||
                (Aim(focused) - Muzzle(actor, profile)).Length <= EffectRange(actor, profile))
            {
                range = new Fix(1638);
                return TryAttackPosition(actor, focused, profile, out goal);
            }
            goal = focused.Position;
            // Otherwise the actor approaches until it is within effect range minus twice its body
            // radius, floored at zero. For example, range 10 and radius 1.5 give 7.
            range = FixMath.Max(Fix.Zero, EffectRange(actor, profile) -
                _movementProfiles[actor.MoveProfileId].Radius * 2);
            return true;
        }
        return TryPursuitGoal(actor, out goal, out range);
    }
}
