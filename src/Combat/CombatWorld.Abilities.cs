/*
 * Runs the leaf tests and actions of actor behavior trees, and manages the ability bindings and
 * pooled effect objects that carry ability programs. Behavior tests reduce to one number that is
 * compared with a threshold. Movement actions go through BehaviorGoal, which stores a goal on the
 * BehaviorState and reports Running until the actor is within range. BindAbility keeps one binding
 * per owner and profile. StartActorEffects, OwnerEvent and DispatchOwnerRule feed events into
 * those bindings, either running rules at once or queuing them as pooled objects for the next
 * tick. RentEffect and FreeEffect share the fixed _effectPool and keep per-binding and status
 * object counts in step.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace Protocol1401.Combat
{
    public sealed partial class CombatWorld : IDisposable
    {
        /// <summary>
        /// Each test produces a number in current, and node.Compare checks it against the threshold
        /// read from node.Value. Yes/no tests give 0 or 1, so Target with Equal and threshold 1
        /// passes only when a target exists. A test not listed leaves current at 0, and an unlisted
        /// comparison falls back to not-equal.
        /// </summary>
        private bool BehaviorCondition(ActorState actor, BehaviorState state, BehaviorNode node)
        {
            // A target that cannot be resolved or is disabled counts as no target for every test
            // below.
            ActorState? target = TryActor(actor.TargetId, out var actorTarget) && actorTarget.Enabled ? actorTarget : null;
            Fix current = 0, threshold = node.Value.Read(state.Variables);
            switch (node.Test)
            {
                case BehaviorTest.Target:
                    current = target is null ? 0 : 1;
                    break;
                case BehaviorTest.Visible:
                    current = target is not null && CanObserve(actor, target) ? 1 : 0;
                    break;
                case BehaviorTest.Distance:
                    // Distance fails outright without a target, so a test like "distance greater
                    // than x" can never pass by comparing 0.
                    if (target is null) return false;
                    current = (target.Position.XZ - actor.Position.XZ).Length;
                    break;
                case BehaviorTest.Hp:
                    // A fraction of maximum health: Hp 30 with MaxHp 120 gives 0.25, so thresholds
                    // here are fractions, not raw health.
                    current = actor.Hp / actor.MaxHp;
                    break;
                case BehaviorTest.Exposed:
                    current = target is not null && CameraReady(actor, target) ? 1 : 0;
                    break;
                case BehaviorTest.Alert:
                    current = (actor.Flags & ActorFlags.Activated) != 0 ? 1 : 0;
                    break;
                case BehaviorTest.Ready:
                    int readyProfile = BehaviorAbilityProfile(actor, node.Slot);
                    // Basic programs are gated by AttackReadyTick and every other program by
                    // SkillReadyTick. A slot that resolves to no profile (-1) always yields 0.
                    current = readyProfile >= 0 && _tick >= (_attackProfiles[readyProfile].Program?.Use == AbilityUse.Basic ? actor.AttackReadyTick : actor.SkillReadyTick) ? 1 : 0;
                    break;
                case BehaviorTest.Status:
                    // status may be null, so the Pushed and AcquisitionBlocked cases check it
                    // before reading timers.
                    _statuses.TryGetValue(actor.Id, out var status);
                    // Named statuses have their own checks. Any other non-negative value is used
                    // directly as an ActorFlags bit mask, and negative values are never active.
                    bool active = node.Status switch
                    {
                        BehaviorStatus.Slow => EffectStatusScale(actor.Id, 0, DamageType.Piercing) < 1,
                        BehaviorStatus.Pushed => status is not null && status.PushUntil > _tick,
                        BehaviorStatus.AcquisitionBlocked => status is not null && status.AcquisitionUntil > _tick,
                        BehaviorStatus.Shielded => actor.Shield > 0,
                        BehaviorStatus.DamageScaled => HasDamageScale(actor),
                        _ => node.Status >= 0 && (actor.Flags & (ActorFlags)node.Status) != 0
                    };
                    current = active ? 1 : 0;
                    break;
                case BehaviorTest.Pickup:
                    // Uses node.Max as the search radius and only asks whether a pickup goal
                    // exists, throwing the goal away.
                    current = TryPickupGoal(actor, node.Max.Read(state.Variables), out _) ? 1 : 0;
                    break;
                case BehaviorTest.Elapsed:
                    // Elapsed is total time derived from _tick, not time since this node started.
                    current = Numeric.Seconds(_tick);
                    break;
                case BehaviorTest.Variable:
                    // Both operands come from node inputs: Min is read as the current value and
                    // compared with Value.
                    current = node.Min.Read(state.Variables);
                    break;
                case BehaviorTest.Allies:
                case BehaviorTest.Enemies:
                    // Counts nearby actors, with the radius taken from node.Max. The
                    // squared-length test avoids a square root: a radius of 4 accepts squared
                    // distances up to 16. Only the XZ plane is used.
                    Fix radius = node.Max.Read(state.Variables);
                    foreach (var other in _actors)
                    {
                        // Allies means the same team, while Enemies defers to Hostile rather than
                        // simply a different team.
                        if (other.Id != actor.Id && other.Enabled && (other.Position.XZ - actor.Position.XZ).LengthSquared <= radius * radius &&
                            (node.Test == BehaviorTest.Allies ? other.Team == actor.Team : Hostile(actor, other))) current += 1;
                    }
                    break;
            }
            return node.Compare switch
            {
                BehaviorComparison.Less => current < threshold,
                BehaviorComparison.LessEqual => current <= threshold,
                BehaviorComparison.Equal => current == threshold,
                BehaviorComparison.GreaterEqual => current >= threshold,
                BehaviorComparison.Greater => current > threshold,
                _ => current != threshold
            };
        }

        /// <summary>
        /// Returns Failure under a player override. It returns Success as soon as the XZ distance
        /// is within range, with the boundary included and height ignored, and in that case the
        /// stored goal is left untouched. Otherwise it records the goal and range and returns
        /// Running. For example, range 2 with the goal 1.5 away succeeds at once.
        /// </summary>
        private BehaviorResult BehaviorGoal(ActorState actor, BehaviorState state, V3d goal, Fix range)
        {
            if (PlayerBehaviorOverride(actor)) return BehaviorResult.Failure;
            if ((goal.XZ - actor.Position.XZ).LengthSquared <= range * range) return BehaviorResult.Success;
            state.Goal = goal;
            state.Range = range;
            state.HasGoal = true;
            return BehaviorResult.Running;
        }

        /// <summary>
        /// Reads Min, Max and Value once from the node's variables, then maps each action to a
        /// result. Most movement actions end in BehaviorGoal, so a Running result usually means a
        /// goal was written to state.
        /// </summary>
        private BehaviorResult BehaviorLeaf(ActorState actor, BehaviorState state, BehaviorNode node, int index)
        {
            ActorState? target = TryActor(actor.TargetId, out var actorTarget) && actorTarget.Enabled ? actorTarget : null;
            Fix minimum = node.Min.Read(state.Variables), maximum = node.Max.Read(state.Variables), value = node.Value.Read(state.Variables);
            AttackProfile attack = _attackProfiles[actor.AttackProfileId];
            // With RangeRatio, Min and Max are multiples of the attack range. Min 0.5 and Max 1
            // with range 10 become 5 and 10. Value is not scaled.
            if (node.RangeRatio) { minimum *= attack.Range; maximum *= attack.Range; }
            switch (node.Action)
            {
                case BehaviorAction.Approach:
                    return target is null ? BehaviorResult.Failure : BehaviorGoal(actor, state, target.Position, maximum);
                case BehaviorAction.KeepDistance:
                    if (target is null) return BehaviorResult.Failure;
                    Fix keepDistance = (target.Position.XZ - actor.Position.XZ).Length;
                    // When too close, the retreat distance is maximum minus the current distance,
                    // aiming to end near the outer bound. With Min 4, Max 8 and distance 3, the
                    // actor retreats 5 units.
                    if (keepDistance < minimum) return RetreatBehavior(actor, state, target, maximum - keepDistance);
                    // The extra margin above maximum gives a band where the actor neither retreats
                    // nor approaches, so Success is returned anywhere between minimum and maximum
                    // plus the margin.
                    if (keepDistance > maximum + new Fix(32768)) return BehaviorGoal(actor, state, target.Position, maximum);
                    return BehaviorResult.Success;
                case BehaviorAction.Retreat:
                    if (target is null) return BehaviorResult.Failure;
                    // Taken by ref so that HasPoint and Point persist in state.Nodes across
                    // evaluations. The retreat point is chosen once and then held, instead of
                    // being recomputed as the target moves.
                    ref var retreat = ref state.Nodes[index];
                    if (!retreat.HasPoint)
                    {
                        // Called for its side effect on state.Goal, which is read back as the
                        // fixed retreat point. Its own result is ignored.
                        RetreatBehavior(actor, state, target, maximum, node.Direction);
                        retreat.Point = state.Goal;
                        retreat.HasPoint = true;
                    }
                    return BehaviorGoal(actor, state, retreat.Point, new Fix(13107));
                case BehaviorAction.FiringPosition:
                    if (target is null) return BehaviorResult.Failure;
                    // The actor turns toward the aim point whenever a facing can be solved, even
                    // if it then has to move.
                    if (TryAimFacing(actor, attack, Aim(target), actor.Position, out Fix facing)) SetFacing(actor, facing);
                    if (AttackPermission(actor, target, attack) == ResultCode.Ok) return BehaviorResult.Success;
                    // If no firing position is found the node stays Running, so it retries on the
                    // next evaluation instead of failing the branch.
                    return TryAttackPosition(actor, target, attack, out V3d firingPosition)
                        ? BehaviorGoal(actor, state, firingPosition, new Fix(1638))
                        : BehaviorResult.Running;
                case BehaviorAction.Patrol:
                    return TryPatrolGoal(actor, out V3d patrolGoal, out Fix patrolRange)
                        ? BehaviorGoal(actor, state, patrolGoal, patrolRange)
                        : BehaviorResult.Failure;
                case BehaviorAction.Sweep:
                    if (_cameras.TryGetValue(actor.Id, out var camera))
                    {
                        var definition = _definitions.Actors[actor.DefinitionId];
                        // Oscillates the camera's facing sinusoidally around BaseFacing. The
                        // period is CameraRotationSeconds, floored by a constant so it cannot
                        // divide by zero, and the amplitude is CameraRotationRadians. With an 8
                        // second period, at 2 seconds the phase is Tau/4 and the facing reaches
                        // full amplitude.
                        SetFacing(actor, camera.BaseFacing + FixMath.Sin(Numeric.Seconds(_tick) / FixMath.Max(new Fix(6554), definition.CameraRotationSeconds) * FixMath.Tau) * definition.CameraRotationRadians);
                    }
                    return BehaviorResult.Running;
                case BehaviorAction.Guard:
                    // Value is a turn rate per second multiplied by the frame delta. Zero leaves
                    // the facing alone, and the node never completes.
                    if (value != 0) SetFacing(actor, actor.Facing + value * state.DeltaSeconds);
                    return BehaviorResult.Running;
                case BehaviorAction.Follow:
                    ActorState? leader = FollowTarget(actor, maximum);
                    // Searches for a leader within Max, then moves until within Min of it.
                    return leader is null ? BehaviorResult.Failure : BehaviorGoal(actor, state, leader.Position, minimum);
                case BehaviorAction.PlayAction:
                    // The "target" slot plays on the current target when there is one, and
                    // otherwise on the actor itself.
                    PlayAction(node.Slot == "target" && target is not null ? target.Id : actor.Id, node.ActionIndex, node.Duration.Read(state.Variables));
                    return BehaviorResult.Success;
                case BehaviorAction.Ability:
                    return UseBehaviorAbility(actor, state, node, target);
                case BehaviorAction.State:
                    // A positive value wakes the senses. Any other value clears activation in both
                    // the target memory and the actor flags, so the two stay consistent.
                    if (value > 0) WakeSenses(actor);
                    else { TargetMemory(actor).Activated = false; SetFlags(actor, actor.Flags & ~ActorFlags.Activated); }
                    return BehaviorResult.Success;
                case BehaviorAction.Pickup:
                    return TryPickupGoal(actor, maximum, out V3d pickupGoal) ? BehaviorGoal(actor, state, pickupGoal, new Fix(19661)) : BehaviorResult.Failure;
                case BehaviorAction.Pursue:
                    return TryPursuitGoal(actor, out V3d pursuitGoal, out Fix pursuitRange)
                        ? BehaviorGoal(actor, state, pursuitGoal, pursuitRange)
                        : BehaviorResult.Failure;
                default:
                    return BehaviorResult.Failure;
            }
        }

        /// <summary>
        /// The default direction is a unit vector from the target to the actor. When the two nearly
        /// coincide, it falls back to the reverse of the actor's facing. Other modes ignore the
        /// target and use the facing direction itself. The distance is floored so very short
        /// retreats still move. The goal height is snapped to the terrain.
        /// </summary>
        private BehaviorResult RetreatBehavior(ActorState actor, BehaviorState state, ActorState target, Fix distance, BehaviorDirection mode = BehaviorDirection.Away)
        {
            V2d outward = actor.Position.XZ - target.Position.XZ;
            V2d direction = outward.Length > new Fix(1) ? outward * ((Fix)1 / outward.Length)
                : new V2d(-FixTrig.Cos(actor.FacingPhase), -FixTrig.Sin(actor.FacingPhase));
            if (mode != BehaviorDirection.Away)
            {
                // Any mode other than Away or Forward moves backward along the facing (sign -1).
                Fix sign = (Fix)(mode == BehaviorDirection.Forward ? 1 : -1);
                direction = new V2d(FixTrig.Cos(actor.FacingPhase) * sign, FixTrig.Sin(actor.FacingPhase) * sign);
            }
            V2d position = actor.Position.XZ + direction * FixMath.Max(new Fix(32768), distance);
            return BehaviorGoal(actor, state, new V3d(position.X, _geometry.HeightAt(position), position.Z), new Fix(13107));
        }

        /// <summary>
        /// Resolves a slot name to an attack profile index. "basic" or the id of the actor's own
        /// program returns the actor's attack profile. "special" prefers the battle skill. "skillN"
        /// picks the Nth Skill program in the definition's ability list. Any other name matches a
        /// program id. Returns -1 when nothing matches.
        /// </summary>
        private int BehaviorAbilityProfile(ActorState actor, string slot)
        {
            if (slot == "basic" || _attackProfiles[actor.AttackProfileId].Program?.Id == slot) return actor.AttackProfileId;
            if (slot == "special" && _battleActors.TryGetValue(actor.Id, out var battle) && battle.Skill >= 0) return battle.Skill;
            // "skill2" parses to 2. "skill", "skill0" and non-numeric suffixes give 0, which never
            // matches because the counter is pre-incremented and starts at 1.
            int requestedSkill = slot.StartsWith("skill", StringComparison.Ordinal) && int.TryParse(slot.AsSpan(5), out int parsedSkill) ? parsedSkill : 0;
            int skill = 0;
            foreach (int profileIndex in _definitions.Actors[actor.DefinitionId].Abilities)
            {
                EffectProgram? program = _attackProfiles[profileIndex].Program;
                if (program?.Use is not (AbilityUse.Basic or AbilityUse.Skill)) continue;
                if (program.Id == slot) return profileIndex;
                // Without a battle skill, "special" falls back to the first Skill program in the
                // list.
                if (program.Use == AbilityUse.Skill && (++skill == requestedSkill || slot == "special")) return profileIndex;
            }
            return -1;
        }

        /// <summary>
        /// Basic abilities are not started here. They set state.Basic and succeed only when there
        /// is a target. Skills must pass every gate below (cooldown, no pending attack, no
        /// interaction, no progress assignment, status flag 0 clear, automatic use allowed) before
        /// StartAttack runs.
        /// </summary>
        private BehaviorResult UseBehaviorAbility(ActorState actor, BehaviorState state, BehaviorNode node, ActorState? target)
        {
            int profileIndex = BehaviorAbilityProfile(actor, node.Slot);
            if (profileIndex >= 0 && _attackProfiles[profileIndex].Program?.Use == AbilityUse.Basic)
            {
                if (PlayerBehaviorOverride(actor)) return BehaviorResult.Failure;
                state.Basic = true;
                return target is null ? BehaviorResult.Failure : BehaviorResult.Success;
            }
            if (profileIndex < 0 || _tick < actor.SkillReadyTick || actor.PendingAttack.HasValue ||
                actor.InteractionToken != 0 || _progressAssignments.ContainsKey(actor.Id) || EffectStatusFlag(actor.Id, 0)) return BehaviorResult.Failure;
            if (!AutomaticAbilityAllowed(actor, profileIndex)) return BehaviorResult.Failure;
            EffectProgram program = _attackProfiles[profileIndex].Program!;
            // Own-team programs choose their target through the profile's period selector, which
            // needs a binding to build a context. The first selected effect target replaces any
            // behavior target.
            if (program.Team == RelativeTeam.Own)
            {
                int bindingForTargeting = BindAbility(actor, profileIndex);
                if (SelectEffectTargets(_periodSelectors[profileIndex], Context(_abilities[bindingForTargeting]), actor.Position) == 0) return BehaviorResult.Failure;
                target = _effectTargets[0];
            }
            // Opponent programs need a target and an Ok attack permission before the attack
            // starts.
            if (target is null && program.Team == RelativeTeam.Opponent) return BehaviorResult.Failure;
            V3d aim = target is not null ? Aim(target) : actor.Position;
            if (program.Team == RelativeTeam.Opponent && AttackPermission(actor, target!, _attackProfiles[profileIndex]) != ResultCode.Ok) return BehaviorResult.Failure;
            StartAttack(actor, target!, aim, profileIndex, true, 0);
            return BehaviorResult.Success;
        }

        /// <summary>
        /// Finds the nearest enabled teammate strictly inside range. This uses full 3D squared
        /// distance, unlike the XZ checks elsewhere. Because the comparison is strict, ties keep
        /// the earlier actor in _actors.
        /// </summary>
        private ActorState? FollowTarget(ActorState source, Fix range)
        {
            ActorState? found = null;
            Fix best = range * range;
            foreach (var candidate in _actors)
            {
                Fix distance = (candidate.Position - source.Position).LengthSquared;
                if (candidate.Id == source.Id || !candidate.Enabled || candidate.Team != source.Team || distance >= best) continue;
                best = distance;
                found = candidate;
            }
            return found;
        }

        /// <summary>
        /// Uses the first route listed for this actor that has points. When the actor is within the
        /// arrival threshold of the current point, the index advances with wraparound: with 3
        /// points, index 2 goes back to 0. PressureOnly actors never patrol.
        /// </summary>
        private bool TryPatrolGoal(ActorState actor, out V3d goal, out Fix range)
        {
            goal = default;
            range = new Fix(19661);
            if ((actor.Flags & ActorFlags.PressureOnly) != 0) return false;
            foreach (var route in _init.PatrolRoutes)
            {
                if (route.ActorId != actor.Id || route.Points.Length == 0) continue;
                var state = Behavior(actor);
                // PatrolIndex is assumed to be within the route's point count.
                V3d point = route.Points[state.PatrolIndex];
                if ((point.XZ - actor.Position.XZ).LengthSquared <= new Fix(16384))
                {
                    state.PatrolIndex = (state.PatrolIndex + 1) % route.Points.Length;
                    point = route.Points[state.PatrolIndex];
                }
                // The stored point's height is replaced with ground height at its XZ position.
                goal = point with { Y = _geometry.HeightAt(point.XZ) };
                return true;
            }
            return false;
        }

        /// <summary>
        /// Builds a JSON snapshot for an editor. For each living actor it lists position, facing,
        /// sensor range and cone, the remaining route from RouteCursor onward, and the action nodes
        /// visited in the latest evaluation (Visit equal to Evaluation) with their last results.
        /// </summary>
        internal string EditorView()
        {
            var actors = new List<object>();
            foreach (var actor in _actors)
            {
                if (!actor.Alive) continue;
                var route = new List<Fix[]>();
                for (int i = actor.RouteCursor; i < actor.Route.Length; i++) route.Add(new[] { actor.Route[i].X, actor.Route[i].Y, actor.Route[i].Z });
                var nodes = new List<object>();
                if (_behaviors.TryGetValue(actor.Id, out var behavior) && behavior.Program is not null)
                {
                    for (int i = 0; i < behavior.Nodes.Length; i++)
                        if (behavior.Nodes[i].Visit == behavior.Evaluation && behavior.Program.Nodes[i].Op == BehaviorOp.Action)
                            nodes.Add(new { index = i, action = behavior.Program.Nodes[i].Action.ToString(), state = behavior.Nodes[i].Result.ToString() });
                }
                var sensor = _sensorProfiles[actor.SensorProfileId];
                actors.Add(new { id = actor.Id, position = new[] { actor.Position.X, actor.Position.Y, actor.Position.Z }, facing = actor.Facing, sensorRange = sensor.Range, coneRadians = sensor.ConeRadians, route, behavior = nodes });
            }
            return JsonSerializer.Serialize(actors);
        }

        /// <summary>
        /// Every pooled slot shares _effectSchedule. The ability list and index reserve four
        /// entries per maximum actor as a capacity hint.
        /// </summary>
        private void PrepareEffects()
        {
            _activeStatusObjects = 0;
            _effectPool = new EffectObject[EffectPoolSize];
            for (int i = 0; i < _effectPool.Length; i++) _effectPool[i] = new EffectObject { Schedule = _effectSchedule };
            _abilities = new List<AbilityBinding>(_init.Limits.MaxActors * 4);
            _abilityIndex = new StableMap<(long, int), int>(_init.Limits.MaxActors * 4);
        }

        /// <summary>
        /// Returns the existing index for an owner and profile pair, so repeated calls are
        /// harmless. A profile without a program returns -1 and is not recorded. A new binding is
        /// appended, so its index equals its position in _abilities.
        /// </summary>
        private int BindAbility(ActorState owner, int profile)
        {
            if (_abilityIndex.TryGetValue((owner.Id, profile), out int existing)) return existing;
            var program = _attackProfiles[profile].Program;
            if (program is null) return -1;
            int index = _abilities.Count;
            var binding = new AbilityBinding { Index = index, Owner = owner.Id, OwnerState = owner, Profile = profile, Program = program, Variables = owner.Variables };
            _ = binding.Variables.GetValueOrDefault(program.IntervalVariable);
            _ = binding.Variables.GetValueOrDefault(program.RangeVariable);
            // Every event's rule list is validated against the binding before the binding is
            // added.
            foreach (var rules in program.Events) ValidateUiRules(rules, ref binding);
            _abilities.Add(binding);
            _abilityIndex.Add((owner.Id, profile), index);
            return index;
        }

        /// <summary>
        /// Binds the actor's attack profile and every definition ability; duplicates collapse
        /// through BindAbility. If effects have already started, the actor's effects start right
        /// away.
        /// </summary>
        private void BindActorEffects(ActorState actor)
        {
            BindAbility(actor, actor.AttackProfileId);
            foreach (int profile in _definitions.Actors[actor.DefinitionId].Abilities) BindAbility(actor, profile);
            if (_effectsStarted) StartActorEffects(actor);
        }

        /// <summary>
        /// The origin is the owner's muzzle. Direction points from there to the aim, and when the
        /// aim equals the origin it uses the owner's facing (angle 0 without an owner). A negative
        /// _executingChain is clamped to chain 0.
        /// </summary>
        private EffectContext Context(AbilityBinding b, long target = 0, V3d aim = default, long seq = 0)
        {
            ActorState? owner = b.OwnerState;
            var origin = owner is null ? default : Muzzle(owner, _attackProfiles[b.Profile]);
            return new EffectContext
            {
                Chain = Math.Max(0, _executingChain), OwnerState = owner, Owner = b.Owner, Target = target, Seq = seq, Profile = b.Profile,
                Binding = b.Index, Aim = aim, Position = origin, Direction = aim != origin ? (aim - origin).Normalized : new V3d(FixMath.Cos(owner?.Facing ?? 0), 0, FixMath.Sin(owner?.Facing ?? 0))
            };
        }

        /// <summary>
        /// Installation actors first raise Activated. Then each of this actor's bindings receives
        /// BattleStart, and periodic programs rent an object due at least one tick later:
        /// FirstDelay 0 gives _tick + 1.
        /// </summary>
        private void StartActorEffects(ActorState actor)
        {
            if (actor.Enabled && _definitions.Actors[actor.DefinitionId].Installation) OwnerEvent(actor.Id, EffectEvent.Activated, 0, actor.Position);
            for (int bi = 0; bi < _abilities.Count; bi++)
            {
                var b = _abilities[bi];
                if (b.Owner != actor.Id) continue;
                var context = Context(b);
                DispatchOwnerRule(b, EffectEvent.BattleStart, context);
                if (b.Program.Use == AbilityUse.Periodic)
                {
                    var periodic = RentEffect(context, ObjectKind.Periodic);
                    if (periodic is not null) periodic.Due = checked(_tick + FixMath.Max(1L, Numeric.Ticks(b.Program.FirstDelay)));
                }
            }
        }

        /// <summary>
        /// The uint cast rejects negative binding indexes as well as ones past the end. Bindings
        /// already at AbilityObjectLimit get nothing. The first Free slot in a linear scan is reset
        /// in full, so no state leaks from its previous use. Returns null when every slot is taken.
        /// </summary>
        private EffectObject? RentEffect(EffectContext context, ObjectKind kind)
        {
            if ((uint)context.Binding >= _abilities.Count || _abilities[context.Binding].Objects >= AbilityObjectLimit) return null;
            foreach (var slot in _effectPool)
            {
                if (slot.Kind != ObjectKind.Free) continue;
                slot.Kind = kind;
                slot.Ending = false;
                if (kind == ObjectKind.Status) _activeStatusObjects++;
                slot.Context = context;
                // The serial increments on every rent and throws on overflow. FreeEffect relies on
                // it to detect reuse.
                slot.Serial = checked(++_effectSerial);
                slot.Born = _tick;
                slot.End = slot.Due = long.MaxValue;
                slot.Terrain = slot.Actor = 0;
                slot.Count = slot.Penetration = slot.Bounces = slot.HitCount = 0;
                slot.Travelled = slot.ShieldRemaining = 0;
                slot.Position = context.Position;
                slot.Direction = context.Direction;
                slot.Velocity = default;
                slot.Actions = Array.Empty<EffectAction>();
                slot.Action = null;
                _abilities[context.Binding].Objects++;
                return slot;
            }
            return null;
        }

        /// <summary>
        /// Ending blocks re-entry while End handlers run. Cleanup depends on the kind: terrain
        /// patches removed, spawned actors removed, status shields withdrawn. It also decrements
        /// the counts RentEffect raised and unschedules the slot.
        /// </summary>
        private void FreeEffect(EffectObject slot, bool dispatch = true)
        {
            if (slot.Kind == ObjectKind.Free || slot.Ending) return;
            slot.Ending = true;
            long serial = slot.Serial;
            if (slot.Kind == ObjectKind.Area && slot.Action.Smoke) _smokeRevision++;
            if (dispatch && slot.Action is not null) DispatchObject(slot, EffectEvent.End, slot.Context.Target, slot.Position, 0);
            // If End handlers freed the slot, or freed it and rented it again with a new serial,
            // stop so the new occupant is not cleaned up.
            if (serial != slot.Serial || slot.Kind == ObjectKind.Free) return;
            if (slot.Kind == ObjectKind.Installation && slot.Terrain != 0 && _geometry.Terrain(slot.Terrain) is { } terrain) PatchTerrain(terrain, TerrainOperation.Remove);
            if (slot.Kind is ObjectKind.Summon or ObjectKind.Installation && TryActor(slot.Actor, out var hazard) && hazard.Alive) RemoveActor(hazard, false, 0);
            if (slot.Kind == ObjectKind.Status && TryActor(slot.Actor, out var affected))
            {
                // Removes only the part of the granted shield still unused.
                if (slot.ShieldRemaining > 0) SetHealth(affected, affected.Hp, affected.Shield - slot.ShieldRemaining, false);
                InvalidateSensor(affected);
            }
            if (slot.Kind is ObjectKind.Area or ObjectKind.Installation or ObjectKind.Status) Emit(EventKind.EffectEnded, slot.Context.Owner, 0, slot.Context.Seq, slot.Context.Profile, slot.Position, default, 0, slot.Serial, ResultCode.Ok);
            _abilities[slot.Context.Binding].Objects--;
            if (slot.Kind == ObjectKind.Status) _activeStatusObjects--;
            slot.Schedule.Remove(slot.ScheduleKey);
            slot.Kind = ObjectKind.Free;
        }

        /// <summary>
        /// An unknown operator string is treated as equality.
        /// </summary>
        private static bool Compare(Fix left, string op, Fix right) => op switch
        {
            "lt" => left < right, "le" => left <= right, "gt" => left > right, "ge" => left >= right, "ne" => left != right, _ => left == right
        };

        /// <summary>
        /// Evaluates a condition tree. An unknown op is false. "all" with no children is true,
        /// "any" with none is false, and "not" needs exactly one child.
        /// </summary>
        private bool Condition(EffectCondition c, EffectContext context)
        {
            EffectOwner(context, out var owner); TryActor(context.Target, out var target);
            switch (c.Op)
            {
                case "always": return true;
                // Passes when the random fraction is below Value, so 0.25 passes about a quarter
                // of the time.
                case "chance": return _rng.NextFraction() < c.Value;
                case "hp_below": return owner is object && owner.Hp / owner.MaxHp <= c.Value;
                case "moving": return owner is object && owner.Velocity.LengthSquared > new Fix(1);
                // Defense class and damage type are enums compared as integer values held in a
                // Fix.
                case "defense": return target is object && (Fix)(int)_definitions.Actors[target.DefinitionId].DefenseClass == c.Value;
                // Value is used as a layer bit mask, so it passes if any bit is shared.
                case "layer": return target is object && ((int)target.Layer & (int)c.Value) != 0;
                case "damage_type": return (Fix)(int)context.Incoming == c.Value;
                case "repeat": return Compare(context.Repeat, c.Compare, c.Value);
                case "variable": return Compare(_abilities[context.Binding].Variables.GetValueOrDefault(c.Key), c.Compare, c.Value);
                case "all": foreach (var child in c.Children) if (!Condition(child, context)) return false; return true;
                case "any": foreach (var child in c.Children) if (Condition(child, context)) return true; return false;
                case "not": return c.Children.Length == 1 && !Condition(c.Children[0], context);
            }
            return false;
        }

        /// <summary>
        /// Runs a binding's rules for one event. If a chain is already executing, it queues an
        /// OwnerEvent object for the next tick instead.
        /// </summary>
        private void DispatchOwnerRule(AbilityBinding b, EffectEvent ev, EffectContext context, Fix beforeHp, Fix? afterHp = null)
        {
            var rules = b.Program.Events[(int)ev];
            if (rules.Length == 0) return;
            // CancelOnOwner is set for Activated, HpBelow and Period, and ActivationLifetime adds
            // to any value already on the context.
            context.CancelOnOwner = ev is EffectEvent.Activated or EffectEvent.HpBelow or EffectEvent.Period;
            context.ActivationLifetime |= ev == EffectEvent.Activated || (b.Owner > 0 && _definitions.Actors[b.OwnerState.DefinitionId].Installation && ev is EffectEvent.Activated or EffectEvent.HpBelow or EffectEvent.Period);
            // Nested dispatch is deferred with the chain depth raised by one. Beyond
            // EventChainLimit it is dropped: with a limit of 8 and chain 8 executing, depth 9 is
            // discarded.
            if (_executingChain >= 0)
            {
                int chain = Math.Max(context.Chain, _executingChain) + 1;
                if (chain > EventChainLimit) return;
                context.Chain = chain;
                var queued = RentEffect(context, ObjectKind.OwnerEvent);
                if (queued is not null)
                {
                    queued.Event = ev;
                    queued.BeforeHp = beforeHp;
                    // For HpBelow, the after value defaults to the owner's current health
                    // fraction. Other events use 1.
                    queued.AfterHp = afterHp ?? (ev == EffectEvent.HpBelow ? b.OwnerState.Hp / b.OwnerState.MaxHp : 1);
                    queued.Due = checked(_tick + 1);
                }
                return;
            }
            for (int i = 0; i < rules.Length; i++)
            {
                // Fired flags are indexed by event times AbilityObjectLimit plus the rule index,
                // and rules past the end of the array are skipped.
                var rule = rules[i]; int slot = (int)ev * AbilityObjectLimit + i;
                // HpBelow fires only on a crossing, from above the threshold to at or below it.
                // With threshold 0.5, going from 0.6 to 0.45 fires, while going from 0.4 to 0.3
                // does not.
                if (slot >= b.Fired.Length || b.Fired[slot] || ev == EffectEvent.HpBelow &&
                    !(beforeHp > rule.Threshold && TryActor(b.Owner, out var afterState) && (afterHp ?? afterState.Hp / afterState.MaxHp) <= rule.Threshold)) continue;
                if (!Condition(rule.Condition, context)) continue;
                // Once rules and every HpBelow rule are marked fired, so they never run again on
                // this binding.
                if (rule.Once || ev == EffectEvent.HpBelow) b.Fired[slot] = true;
                // Opens a channel at most once per tick per binding. If the first action is a
                // Delay or Prepare, release waits that many seconds.
                if (ev == EffectEvent.Period && b.Program.HasChannel && b.ChannelStarted != _tick)
                {
                    b.ChannelStarted = _tick;
                    b.ChannelUntil = checked(_tick + FixMath.Max(1L, Numeric.Ticks(b.Program.HoldSeconds)));
                    var first = rule.Actions.Length > 0 ? rule.Actions[0] : null;
                    b.ChannelRelease = first?.Op is EffectOp.Delay or EffectOp.Prepare ? checked(_tick + Numeric.Ticks(first.Seconds)) : _tick;
                    b.ChannelTarget = context.Target; b.ChannelOrigin = context.Position; b.ChannelAim = context.Aim;
                }
                ExecuteEffects(rule.Actions, context);
            }
        }

        /// <summary>
        /// Dispatches with a before-health value of 1 and no after value.
        /// </summary>
        private void DispatchOwnerRule(AbilityBinding b, EffectEvent ev, EffectContext context) => DispatchOwnerRule(b, ev, context, 1);

        /// <summary>
        /// Sends an event to every binding this owner has that holds rules for it. The context
        /// position is overwritten with point, which is the zero vector when omitted, instead of
        /// the muzzle. beforeHp defaults to 1.
        /// </summary>
        private void OwnerEvent(long ownerId, EffectEvent ev, long target = 0, V3d point = default, Fix? beforeHp = null, DamageType incoming = DamageType.Piercing)
        {
            for (int i = 0; i < _abilities.Count; i++)
            {
                var binding = _abilities[i];
                if (binding.Owner != ownerId || binding.Program.Events[(int)ev].Length == 0) continue;
                var context = Context(binding, target, point);
                context.Position = point;
                context.Incoming = incoming;
                DispatchOwnerRule(binding, ev, context, beforeHp ?? 1);
            }
        }

        /// <summary>
        /// These overloads fill in defaults: before-health 1 and Piercing.
        /// </summary>
        private void OwnerEvent(long ownerId, EffectEvent ev) => OwnerEvent(ownerId, ev, 0, default, (Fix)1, DamageType.Piercing);

        private void OwnerEvent(long ownerId, EffectEvent ev, long target) => OwnerEvent(ownerId, ev, target, default, (Fix)1, DamageType.Piercing);

        private void OwnerEvent(long ownerId, EffectEvent ev, long target, V3d point) => OwnerEvent(ownerId, ev, target, point, (Fix)1, DamageType.Piercing);

        private void OwnerEvent(long ownerId, EffectEvent ev, long target, V3d point, Fix beforeHp) => OwnerEvent(ownerId, ev, target, point, (Fix?)beforeHp, DamageType.Piercing);
    }
}
