/*
 * Runs the attack and cast lifecycle, knockback pushes and timed combat statuses for the combat
 * world. ApplyAttackCommand validates a command and either queues it on the actor or hands it to
 * StartAttack. StartAttack records a PreparedAttack in three collections at once: _preparedAttacks
 * keyed by (actor, channel), _attackOrder and _attacksByActor. FinishPrepared removes it from all
 * three and returns it to _preparedPool. Fire runs each tick: it retries attacks still waiting to
 * turn, ends prepared attacks that have expired, then starts automatic basic attacks. StartPush
 * stores push state in the per-actor StatusState, which ResolveContacts advances tick by tick and
 * removes once every timer and modifier on it has lapsed.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Text.Json;
using System.Linq;
using System.Numerics;

namespace Protocol1401.Combat
{
    public sealed partial class CombatWorld : IDisposable
    {
        private JsonElement _battleWorld;
        private JsonElement _periodic;
        private JsonElement _battlePhase;
        private long _battleLimit, _reinforcementNext, _pressureNext, _lastContact;
        private int _reinforcementSerial, _reinforcementWaves, _reinforcementDeferred;
        private V3d _objectiveCenter;
        private bool _battleConfigured;
        private long _shootRevealTicks;
        private Fix _formationRadius, _formationClumpDistance;
        private Fix _alarmActiveRatio;
        private Fix _fogCellSize;
        private int _dropCapacity;
        private long _dropRevision;
        private int _dropKillCount;
        private long _selectedActorId;
        private long _formationLeaderId;
        private SquadMovementMode _movementMode;
        private const int EffectPoolSize = 1024, AbilityObjectLimit = 64;
        public const long EffectVisualFlag = 1L << 42;
        private long _effectSerial;
        private bool _effectsStarted;
        private int _activeStatusObjects;
        private int _fogWidth, _fogHeight;
        private long _fogRevision;
        private ulong _fogStamp;
        private const int FogRefreshTicks = 3;
        private int _fogDirtyRows;
        private Fix _fogMilliseconds;
        private ProgressRules _progress;
        private Action<string,long,V3d> _progressAbilityExecutor;
        private bool _progressAuto;
        private Fix _maximumAssistRadius;
        private long _hitSeq;
        private long _smokeRevision;
        internal Pcg32 _rng;
        /// <summary>
        /// _tick is the current simulation tick; every ready, end and until value in this file is
        /// an absolute tick compared against it.
        /// </summary>
        internal long _tick, _epoch, _lastCommandSeq, _eventSeq;
        internal bool _finished;
        private FinishKind _finishKind;
        private bool _initialized, _stepping, _disposed;
        private Action<ProgressRules.Notice> _progressNoticeEmitter;
        private static bool _stepCodePrepared;
        /// <summary>
        /// Nothing is emitted for a negative action or for a target that is missing or dead, and
        /// the caller is not told.
        /// </summary>
        public void PlayAction(long target, int action, Fix seconds = default) { if (action >= 0 && TryActor(target, out var actor) && actor.Alive) Emit(EventKind.ActionPlayed, target, 0, 0, action, actor.Position, seconds, 0, 0, ResultCode.Ok); }
        /// <summary>
        /// A two-argument call binds to this overload rather than the optional-parameter one, and
        /// this overload forwards with a default duration.
        /// </summary>
        public void PlayAction(long target, int action) { PlayAction(target, action, default); }
        /// <summary>
        /// When an actor has no entry, the shared EmptyAttacks list is returned, so callers only
        /// read the result and never add to it.
        /// </summary>
        private List<PreparedAttack> AttacksFor(long actorId) { return _attacksByActor.TryGetValue(actorId, out var list) ? list : EmptyAttacks; }
        /// <summary>
        /// Counts as body preparation any prepared attack on channel 0 or below, or an owned Timer
        /// effect in its Prepare or Recover step. Fire uses this to hold back automatic attacks.
        /// Every call scans the whole effect pool.
        /// </summary>
        private bool HasBodyPreparation(long actorId)
        {
            var attacks = AttacksFor(actorId);
            for (int i = 0; i < attacks.Count; i++) if (attacks[i].ChannelId <= 0) return true;
            for (int i = 0; i < _effectPool.Length; i++)
            {
                var binding = _effectPool[i];
                if (binding.Kind == ObjectKind.Timer && binding.Context.Owner == actorId && (binding.Action.Op == EffectOp.Prepare || binding.Action.Op == EffectOp.Recover)) return true;
            }
            return false;
        }
        /// <summary>
        /// Narrower than HasBodyPreparation: a body attack holds movement only if its profile is
        /// not a MovingPlatform, a Timer only if its action is not Moving, while any owned Dash
        /// always holds it.
        /// </summary>
        private bool BodyAttackMovementHeld(long actorId) {
            var attacks = AttacksFor(actorId); for (int i = 0; i < attacks.Count; i++) { var prepared = attacks[i]; if (prepared.ChannelId <= 0 && !_attackProfiles[prepared.ProfileId].MovingPlatform) return true; }
            for (int i = 0; i < _effectPool.Length; i++) { var binding = _effectPool[i]; if (binding.Context.Owner == actorId && (binding.Kind == ObjectKind.Dash || (binding.Kind == ObjectKind.Timer && (binding.Action.Op == EffectOp.Prepare || binding.Action.Op == EffectOp.Recover) && !binding.Action.Moving))) return true; }
            return false;
        }
        /// <summary>
        /// Creates the entry on first access. ResolveContacts drops entries with nothing active, so
        /// an entry created just for reading may be gone after the next pass.
        /// </summary>
        private StatusState Status(long actorId) { if (!_statuses.TryGetValue(actorId, out var state)) _statuses.Add(actorId, state = new StatusState()); return state; }
        internal Fix CombatMoveScale(ActorState actor)
        {
            return EffectStatusScale(actor.Id, 0, DamageType.Piercing);
        }
        /// <summary>
        /// Movement is held while equipment or a body attack holds it, or while a push is still
        /// running.
        /// </summary>
        internal bool CombatMovementHeld(ActorState actor)
        {
            return EquipmentMovementHeld(actor.Id) || BodyAttackMovementHeld(actor.Id) || (_statuses.TryGetValue(actor.Id, out var state) && state.PushUntil > _tick);
        }
        /// <summary>
        /// The removal by (actor, channel) key acts as the guard: if nothing is stored under that
        /// key, the lists are left alone and nothing is returned to the pool. Objects in the pool
        /// are reused by StartAttack, so references to a finished attack should not be kept.
        /// </summary>
        private void FinishPrepared(PreparedAttack prepared, ResultCode result = ResultCode.Ok)
        {
            if (!_preparedAttacks.Remove((prepared.ActorId, prepared.ChannelId))) return;
            _attackOrder.Remove(prepared);
            if (_attacksByActor.TryGetValue(prepared.ActorId, out var list)) list.Remove(prepared);
            TraitSchedulingEnded(prepared.TraitGroupId, result);
            _preparedPool.Push(prepared);
        }
        /// <summary>
        /// A ChannelStarted of -1 is what GetAttackStateViews reads as having no channel. Beams and
        /// dashes owned by the actor are always freed. Timers and owner events are freed only if
        /// they cancel with their owner and have not been committed.
        /// </summary>
        private void CancelPrepared(long actorId, ResultCode result = ResultCode.Cancelled)
        {
            var enumeratedBindings = _abilities;
            for (int bindingIndex = 0; bindingIndex < enumeratedBindings.Count; bindingIndex++) { var binding = enumeratedBindings[bindingIndex];
                if (binding.Owner == actorId) binding.ChannelStarted = -1;
            }
            // The loop runs backwards because FinishPrepared removes the entry from _attackOrder.
            for (int i = _attackOrder.Count - 1; i >= 0; i--) if (_attackOrder[i].ActorId == actorId) FinishPrepared(_attackOrder[i], result);
            for (int i = 0; i < _effectPool.Length; i++) { var binding = _effectPool[i];
                if (binding.Context.Owner == actorId && ((binding.Kind == ObjectKind.Beam || binding.Kind == ObjectKind.Dash) || (((binding.Kind == ObjectKind.Timer || binding.Kind == ObjectKind.OwnerEvent) && binding.Context.CancelOnOwner && !binding.Context.Committed)))) FreeEffect(binding, false);
            }
        }
        /// <summary>
        /// Same as CancelPrepared but for every actor, and every slot in the effect pool is freed
        /// whatever its kind.
        /// </summary>
        internal void CancelAllCombatActions(ResultCode result)
        {
            var enumeratedBindings = _abilities;
            for (int bindingIndex = 0; bindingIndex < enumeratedBindings.Count; bindingIndex++) { var binding = enumeratedBindings[bindingIndex]; binding.ChannelStarted = -1; }
            while (_attackOrder.Count > 0) FinishPrepared(_attackOrder[_attackOrder.Count - 1], result);
            for (int i = 0; i < _effectPool.Length; i++) FreeEffect(_effectPool[i], false);
        }
        internal void RejectCombatCommand(Command command, ResultCode result) { }
        /// <summary>
        /// Removes the credit as it reads it, so a second call for the same actor returns (0, 0).
        /// </summary>
        internal (long, long) TakeDeathAttribution(long actorId) { return _deathCredits.Remove(actorId, out var credit) ? (credit.SourceId, credit.CommandSeq) : (0, 0); }
        /// <summary>
        /// Clears the queued attack and reports its outcome to the issuer as a CommandResult
        /// carrying the given result.
        /// </summary>
        private void CancelPendingAttack(ActorState actor, ResultCode result)
        { if (!actor.PendingAttack.HasValue) return; var command = actor.PendingAttack.Value; actor.PendingAttack = null; actor.PendingAttackGeneration = 0;
          Emit(EventKind.CommandResult, actor.Id, command.TargetId, command.Seq, command.DefinitionId, actor.Position, default, 0, 0, result);
        }
        /// <summary>
        /// Retries attacks that AimBody left Pending. A queued command is dropped as Cancelled if
        /// the actor was disabled or has taken a newer command since, which shows as a changed
        /// CommandGeneration. Any result other than Pending, Ok included, ends the wait and is
        /// reported.
        /// </summary>
        private void RetryTurningAttacks()
        { for (int i = 0; i < _actors.Count; i++) { var actor = _actors[i]; if (!actor.PendingAttack.HasValue) continue;
              var command = actor.PendingAttack.Value;
              if (!actor.Enabled || actor.PendingAttackGeneration != actor.CommandGeneration) { CancelPendingAttack(actor, ResultCode.Cancelled); continue; }
              var result = ApplyAttackCommand(command); if (result != ResultCode.Pending) CancelPendingAttack(actor, result);
            }
        }
        private ResultCode ApplyAttackCommand(Command command)
        {
            // Cast commands may set only flag bit 0, and every other kind must have no flags.
            if ((command.Kind == CommandKind.Cast && (command.Flags & ~1L) != 0) || (command.Kind != CommandKind.Cast && command.Flags != 0) || !TryActor(command.ActorId, out var source) || !source.Enabled) return ResultCode.InvalidInput;
            // A negative DefinitionId selects the actor's own attack profile. The unsigned
            // comparison below also rejects indexes past the end of the table.
            int definition = command.DefinitionId < 0 ? source.AttackProfileId : command.DefinitionId;
            if ((uint)definition >= _attackProfiles.Length) return ResultCode.InvalidInput;
            var profile = _attackProfiles[definition];
            if (!profile.Enabled || profile.Program == null || EffectStatusFlag(source.Id, 0)) return ResultCode.Cancelled;
            bool cast = command.Kind == CommandKind.Cast; long channel = command.Payload.Token;
            // Readiness comes from one of three clocks: the per-(actor, profile) channel tick when
            // a channel token is given, SkillReadyTick for casts, and AttackReadyTick otherwise.
            bool ready = _tick >= (channel > 0 ? _channelReady.GetValueOrDefault((source.Id, definition)) : cast ? source.SkillReadyTick : source.AttackReadyTick);
            // An attack that is not ready fails only for casts, channels and AI commands. A
            // player's basic attack goes on to the range check and is stored by SetCommand at the
            // not-ready step below.
            if (!ready && (cast || channel > 0 || command.Payload.Issuer == CommandIssuer.Ai)) return ResultCode.Cancelled;
            ActorState target = null; V3d point = command.Payload.Goal;
            if (command.TargetId != 0)
            {   if (!TryActor(command.TargetId, out target) || !target.Alive) return ResultCode.Dead;
                // A player's plain basic attack whose target is out of range or not observed is
                // stored with SetCommand and reported as Ok instead of failing. Every other
                // permission failure is returned as it is.
                if (profile.Program.Team == RelativeTeam.Opponent) { var permission = AttackPermission(source, target, profile); if (!cast && channel == 0 && command.Payload.Issuer == CommandIssuer.Player && (permission == ResultCode.OutOfRange || permission == ResultCode.NotObserved)) { SetCommand(source, command, CombatWorld.CommandGoalSpace.GroundDestination); return ResultCode.Ok; } if (permission != ResultCode.Ok) return permission; }
                point = Aim(target);
            }
            var release = Muzzle(source, profile);
            // The distance is measured from the muzzle point, not from the actor's position.
            if ((point - release).Length > profile.Range + new Fix(1)) return ResultCode.OutOfRange;
            if (!ready) { SetCommand(source, command, CombatWorld.CommandGoalSpace.GroundDestination); return ResultCode.Ok; }
            if (profile.Program.Team == RelativeTeam.Own && channel == 0)
            { var align = AimBody(source, point, profile);
              // While the body is still turning, the command is kept as PendingAttack with the
              // current generation so that RetryTurningAttacks can try again next tick. The check
              // on Seq keeps a retry from storing the command a second time.
              if (align == ResultCode.Pending) { if (source.PendingAttack?.Seq != command.Seq) { if (!cast || command.Payload.Issuer != CommandIssuer.Ai) SetCommand(source, command, CombatWorld.CommandGoalSpace.GroundDestination); source.PendingAttack = command; source.PendingAttackGeneration = source.CommandGeneration; } return align; }
              if (align != ResultCode.Ok) return align;
            }
            if (source.PendingAttack?.Seq != command.Seq && channel == 0 && (!cast || command.Payload.Issuer != CommandIssuer.Ai)) SetCommand(source, command, CombatWorld.CommandGoalSpace.GroundDestination);
            // The payload End becomes the event origin when flag bit 0 is set or End is not the
            // default value; otherwise the context keeps its own position.
            StartAttack(source, target, point, definition, cast, command.Seq, channel, (command.Flags & 1L) != 0 || command.Payload.End != default(V3d) ? command.Payload.End : (V3d?)null);
            return ResultCode.Ok;
        }
        /// <summary>
        /// If BindAbility fails, nothing changes: no cooldown is set and nothing is recorded. The
        /// cooldown is divided by the actor's status scale, floored at new Fix(655L) so that a zero
        /// scale cannot divide by zero. Basic attacks are also multiplied by BasicIntervalScale.
        /// The wait is always at least one tick.
        /// </summary>
        private void StartAttack(ActorState source, ActorState target, V3d point, int profileId, bool cast, long commandSeq, long channelId = 0, V3d? eventOrigin = null)
        {
            var profile = _attackProfiles[profileId];
            int bindingIndex = BindAbility(source, profileId); if (bindingIndex < 0) return;
            var binding = _abilities[bindingIndex]; var wait = FixMath.Max(1L, Numeric.Ticks(profile.CooldownSeconds / FixMath.Max(new Fix(655L), EffectStatusScale(source.Id, 2, DamageType.Piercing)) * (cast ? (Fix)1 : BasicIntervalScale(source))));
            // The checked additions throw instead of wrapping if a tick would overflow.
            if (channelId > 0) _channelReady[(source.Id, profileId)] = checked(_tick + wait); else if (cast) source.SkillReadyTick = checked(_tick + wait); else source.AttackReadyTick = checked(_tick + wait);
            source.Revision++;
            // The existing attack on the same (actor, channel) key has to be finished first, or
            // the dictionary Add below would throw on the duplicate key.
            if (_preparedAttacks.TryGetValue((source.Id, channelId), out var existing)) FinishPrepared(existing, ResultCode.Ok);
            var release = Muzzle(source, profile);
            // Every field is assigned below, so nothing from a pooled object's earlier use carries
            // over.
            var prepared = _preparedPool.Count > 0 ? _preparedPool.Pop() : new PreparedAttack();
            prepared.ActorId = source.Id;
            prepared.TargetId = target?.Id ?? 0;
            prepared.Generation = source.CommandGeneration;
            prepared.CommandSeq = commandSeq;
            prepared.Started = _tick;
            // End is at least one tick after start, so the expiry check in Fire cannot end an
            // attack on the tick it began.
            prepared.End = checked(_tick + FixMath.Max(1L, Numeric.Ticks(binding.Program.HoldSeconds)));
            prepared.ChannelId = channelId;
            prepared.ProfileId = profileId;
            prepared.Position = source.Position;
            prepared.Direction = (point - release).Normalized;
            prepared.AimPoint = point;
            prepared.ReleaseOrigin = release;
            prepared.ReleaseEnd = point;
            prepared.Cast = cast;
            prepared.HasReleased = true;
            prepared.LastReleaseTick = _tick;
            prepared.TraitGroupId = BeginTraitGroup(source, target?.Id ?? 0, profileId, cast, channelId);
            _preparedAttacks.Add((source.Id, channelId), prepared); _attackOrder.Add(prepared);
            if (!_attacksByActor.TryGetValue(source.Id, out var list)) _attacksByActor[source.Id] = list = new List<PreparedAttack>();
            list.Add(prepared);
            var context = Context(binding, target?.Id ?? 0, point, commandSeq);
            if (eventOrigin.HasValue) context.Position = eventOrigin.Value;
            DispatchOwnerRule(binding, cast ? EffectEvent.Cast : EffectEvent.Attack, context);
            Emit(EventKind.Presentation, source.Id, target?.Id ?? 0, commandSeq, profileId, point, default, CombatAbi.AttackStartedFlag, 0, ResultCode.Ok);
        }
        /// <summary>
        /// The steps run in a fixed order. Pending turns are retried first, then expired or
        /// orphaned attacks are ended, and only then are new basic attacks started, so a slot freed
        /// this tick can be reused at once.
        /// </summary>
        private void Fire()
        {
            BeginCombatTick();
            RetryTurningAttacks();
            for (int i = _attackOrder.Count - 1; i >= 0; i--) { var prepared = _attackOrder[i];
                if (_tick >= prepared.End || !TryActor(prepared.ActorId, out var source) || !source.Enabled) FinishPrepared(prepared, ResultCode.Ok);
            }
            // The count is read once, so actors added during the loop are not considered until the
            // next tick.
            for (int i = 0, count = _actors.Count; i < count; i++) { var source = _actors[i];
                // Automatic attacks are skipped for actors that are busy, stunned by status flag
                // 0, waiting to turn or on cooldown, and for teams other than Allies, Enemies and
                // Summons.
                if (_progressMotionActors.Contains(source.Id) || !source.Enabled || source.PendingAttack.HasValue || EquipmentMovementHeld(source.Id) || EffectStatusFlag(source.Id, 0) || (source.Team != Team.Allies && source.Team != Team.Enemies && source.Team != Team.Summons) || HasBodyPreparation(source.Id) || _tick < source.AttackReadyTick) continue;
                // An actor with no behavior program fires only under an AI-issued Attack command.
                // One with a program needs a player override or a Basic behavior.
                if (Behavior(source).Program == null ? source.Issuer != CommandIssuer.Ai || source.CommandKind != CommandKind.Attack : !PlayerBehaviorOverride(source) && !Behavior(source).Basic) continue;
                if (!TryActor(source.TargetId, out var target)) continue; var profile = _attackProfiles[source.AttackProfileId];
                // Only profiles whose use is Basic fire automatically.
                if (!profile.Enabled || profile.Program?.Use != AbilityUse.Basic) continue;
                // A basic attack that still needs to turn is simply skipped here rather than
                // queued.
                if (AimBody(source, Aim(target), profile) != ResultCode.Ok || AttackPermission(source, target, profile) != ResultCode.Ok) continue;
                StartAttack(source, target, Aim(target), source.AttackProfileId, false, 0);
            }
        }
        private ResultCode CancelAttackChannel(Command command)
        {
            // A token of 0 cancels every prepared attack of the actor; otherwise only the matching
            // channel is cancelled. Ok is returned even when nothing matched.
            for (int i = _attackOrder.Count - 1; i >= 0; i--) if (_attackOrder[i].ActorId == command.ActorId && (command.Payload.Token == 0 || command.Payload.Token == _attackOrder[i].ChannelId)) FinishPrepared(_attackOrder[i], ResultCode.Cancelled);
            return ResultCode.Ok;
        }
        /// <summary>
        /// _attackStateViews is cleared and refilled on each call, so callers should read the
        /// returned slice before calling again.
        /// </summary>
        private FrameSlice<AttackStateView> GetAttackStateViews()
        {
            _attackStateViews.Clear();
            for (int i = 0; i < _attackOrder.Count; i++)
            { var prepared = _attackOrder[i]; _attackStateViews.Add(new AttackStateView(prepared.ActorId, prepared.TargetId, prepared.CommandSeq, prepared.ProfileId, prepared.ChannelId, prepared.Started, prepared.Started, prepared.LastReleaseTick, prepared.End, AttackPhase.Active, prepared.ReleaseOrigin, prepared.ReleaseEnd, prepared.Direction)); }
            var enumeratedBindings = _abilities;
            // Channels are skipped if they were cancelled (ChannelStarted below zero), are past
            // ChannelUntil, or have a disabled owner.
            for (int bindingIndex = 0; bindingIndex < enumeratedBindings.Count; bindingIndex++) { var binding = enumeratedBindings[bindingIndex]; if (binding.ChannelStarted < 0 || binding.ChannelUntil < _tick || !binding.OwnerState.Enabled) continue;
                // Profile + 1 stands in as the channel id, so it is always positive. The phase is
                // Preparing and the last release is 0 until ChannelRelease is reached.
                _attackStateViews.Add(new AttackStateView(binding.Owner, binding.ChannelTarget, 0, binding.Profile, binding.Profile + 1, binding.ChannelStarted, binding.ChannelRelease, _tick >= binding.ChannelRelease ? binding.ChannelRelease : 0, binding.ChannelUntil, _tick < binding.ChannelRelease ? AttackPhase.Preparing : AttackPhase.Active, binding.ChannelOrigin, binding.ChannelAim, (binding.ChannelAim - binding.ChannelOrigin).Normalized));
            }
            return _attackStateViews.View;
        }
        private bool StartPush(ActorState target, V3d origin, Fix distance, Fix seconds, Fix immunity)
        {
            // Disabled actors, Devices, Terrain and anything on the Surface layer cannot be
            // pushed.
            if (!target.Enabled || target.Team == Team.Devices || target.Team == Team.Terrain || (target.Layer & LayerMask.Surface) != 0) return false;
            var scale = _definitions.Actors[target.DefinitionId].KnockbackMultiplier * EffectStatusScale(target.Id, 4, DamageType.Piercing);
            // The one scale multiplies both distance and duration, so speed is unchanged and a
            // scale of zero makes the push fail.
            distance *= scale; seconds *= scale;
            if (seconds <= (Fix)0 || distance == (Fix)0) return false;
            var state = Status(target.Id);
            if (_tick < state.PushImmuneUntil) return false;
            var fromTarget = target.Position.XZ - origin.XZ;
            // A target almost on top of the origin is rejected, because the horizontal direction
            // could not be normalized.
            if (fromTarget.LengthSquared <= new Fix(1)) return false;
            CancelEquipmentFor(target.Id);
            // The push is horizontal only: Y is zeroed and X and Z are divided by their own
            // length.
            state.PushDirection = new V3d(fromTarget.X, (Fix)0, fromTarget.Z) * ((Fix)1 / fromTarget.Length);
            var duration = FixMath.Max(1L, Numeric.Ticks(seconds));
            // The immunity window starts now and is not scaled, so an immunity shorter than the
            // push ends before the push does.
            state.PushUntil = checked(_tick + duration); state.PushImmuneUntil = checked(_tick + Numeric.Ticks(immunity));
            // The factor CombatAbi.TickRate cancels the division by CombatAbi.TickRate in ResolveContacts, so each tick moves
            // distance / duration. For example, distance 3 over 15 ticks gives PushSpeed 6 and a
            // step of 0.2 per tick, which adds up to 3.
            state.PushSpeed = distance * (Fix)CombatAbi.TickRate / (Fix)duration;
            Emit(EventKind.PoseSnapped, 0, target.Id, 0, -1, target.Position, default, 0, 0, ResultCode.Ok);
            var attacks = AttacksFor(target.Id);
            // Only body attacks (channel 0 or below) are cancelled; channeled attacks keep
            // running.
            for (int i = attacks.Count - 1; i >= 0; i--) if (attacks[i].ChannelId <= 0) FinishPrepared(attacks[i], ResultCode.Cancelled);
            return true;
        }
        private void ResolveContacts()
        {
            // Rescues advance even when there are no statuses.
            AdvanceRescues();
            if (_statuses.Count == 0) return;
            // OrderedActors gives a fixed visiting order, so the sweeps come out the same each
            // run.
            foreach (var actor in OrderedActors()) {
                if (!_statuses.TryGetValue(actor.Id, out var status)) continue;
                if (!actor.Enabled) { CancelCombatActor(actor.Id); continue; }
                // Each tick moves PushSpeed / TickRate along the direction. A blocked sweep sets
                // PushUntil to now, which ends the push and lets the removal check below drop the
                // status in the same pass.
                if (status.PushUntil > _tick) { var next = actor.Position + status.PushDirection * (status.PushSpeed / (Fix)CombatAbi.TickRate); var swept = SweepBody(actor, actor.Position, next, true, 0L); SetPosition(actor, swept.Position, actor.SurfaceUp); if (!swept.Open) status.PushUntil = _tick; }
                if (status.AcquisitionUntil > 0 && status.AcquisitionUntil <= _tick) { status.AcquisitionUntil = 0; status.AllowedTargets.Clear(); InvalidateSensor(actor); }
                // The entry is removed only when the push, its immunity and target acquisition
                // have all lapsed and there is no shield and no damage scale.
                if (status.PushUntil <= _tick && status.PushImmuneUntil <= _tick && status.AcquisitionUntil <= _tick && status.ShieldUntil == 0 && status.DamageScales.Count == 0) _statuses.Remove(actor.Id);
            }
        }
        /// <summary>
        /// Expired shields take their remaining amount off the actor's shield. Expired damage
        /// scales are gathered into _expiredDamageScales first, because removing keys from a
        /// dictionary while enumerating it throws.
        /// </summary>
        private void ExpireCombatEffects()
        {
            foreach (var entry in _statuses)
            {
                var state = entry.Value;
                if (state.ShieldUntil > 0 && state.ShieldUntil <= _tick)
                {
                    state.ShieldUntil = 0;
                    if (TryActor(entry.Key, out var target)) SetHealth(target, target.Hp, target.Shield - state.ShieldRemaining, false);
                    state.ShieldRemaining = (Fix)0;
                }
                _expiredDamageScales.Clear();
                foreach (var scale in state.DamageScales) if (scale.Value.Until <= _tick) _expiredDamageScales.Add(scale.Key);
                foreach (var expired in _expiredDamageScales)
                {
                    state.DamageScales.Remove(expired);
                    // The revisions wrap instead of throwing, since only changes in their values
                    // matter.
                    if (TryActor(entry.Key, out var target)) { unchecked { target.HealthRevision++; target.Revision++; } }
                }
            }
        }
        /// <summary>
        /// Multiplies the active factors while keeping mantissa and binary exponent apart, so no
        /// partial product overflows or underflows. Any zero factor returns 0 at once. For example,
        /// 0.5 gives mantissa 1 with exponent -1 and 4 gives mantissa 1 with exponent 2, so the
        /// result is ScaleB(1, 1) = 2.
        /// </summary>
        private Fix DamageTakenScale(ActorState actor)
        {
            if (!_statuses.TryGetValue(actor.Id, out var state)) return (Fix)1;
            var product = (Fix)1L;
            int exponent = 0;
            foreach (var entry in state.DamageScales)
            {
                if (entry.Value.Until <= _tick) continue;
                var factor = entry.Value.Factor;
                if (factor == (Fix)0) return (Fix)0;
                var factorExponent = FixMath.ILogB(factor);
                product *= FixMath.ScaleB(factor, -factorExponent); exponent += factorExponent;
                var productExponent = FixMath.ILogB(product);
                product = FixMath.ScaleB(product, -productExponent);
                exponent += productExponent;
            }
            // The result is capped at MaximumDamageTakenScale, and an exponent below -1074 comes
            // out as 0.
            if (exponent >= FixMath.ILogB(MaximumDamageTakenScale)) return MaximumDamageTakenScale;
            return exponent < -1074 ? (Fix)0L : FixMath.ScaleB(product, exponent);
        }
        /// <summary>
        /// The order of the checks sets which failure is reported: Dead, then OutOfRange for the
        /// team bit or layer, then Protected, then the elevation windows of the source and the
        /// profile. A null source skips the elevation checks altogether.
        /// </summary>
        private ResultCode EffectTargetPermission(ActorState source, ActorState target, Command command) {
            var payload = command.Payload;
            if (!target.Alive || target.Hp <= (Fix)0) return ResultCode.Dead;
            // Each team is a bit position: 1 shifted by the team value is tested against the
            // payload's Teams mask.
            if (((1 << (int)target.Team) & (int)payload.Teams) == 0 || (target.Layer & payload.EffectLayers) == 0) return ResultCode.OutOfRange;
            if ((target.Flags & (ActorFlags.Protected | ActorFlags.Subdued | ActorFlags.Invulnerable)) != 0 || (target.Flags & ActorFlags.Targetable) == 0) return ResultCode.Protected;
            if (source != null) { if (!source.Enabled) return ResultCode.Dead; var elevation = target.Position.Y - source.Position.Y; if (elevation < payload.EffectMinElevation || elevation > payload.EffectMaxElevation) return ResultCode.OutOfRange;
                if (command.DefinitionId >= 0) { var profile = _attackProfiles[command.DefinitionId]; if (!profile.Enabled || (profile.TargetLayers & target.Layer) == 0 || elevation < profile.MinElevation || elevation > profile.MaxElevation) return ResultCode.OutOfRange; }
            }
            return ResultCode.Ok;
        }
        /// <summary>
        /// Uses the actor's shape when it has one. Otherwise it measures to the capsule axis set by
        /// the movement profile along SurfaceUp and subtracts the radius, clamping at 0 for centers
        /// inside the body.
        /// </summary>
        private Fix EffectBodyDistance(V3d center, ActorState target) {
            var shape = ActorShape(target);
            if (shape != null) return CombatGeometry.PointShapeDistance(center, shape);
            var profile = _movementProfiles[target.MoveProfileId];
            CombatGeometry.CapsuleAxis(target.Position, target.SurfaceUp, profile, out var a, out var b);
            return FixMath.Max((Fix)0, FixedGeometry.RawDistance(FixedGeometry.SegmentDistanceSquaredRaw(center, a, b)) - profile.Radius);
        }
    }
}
