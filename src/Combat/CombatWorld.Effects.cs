namespace Protocol1401.Combat;

public sealed partial class CombatWorld {
    /// <summary>
    /// Runs one action of an effect program. When is tested once, before anything else; the action
    /// then runs Count times, except a Repeat, whose timer runs its actions Count times. Random
    /// draws come in a fixed order: the condition, then for each run the target selection, each
    /// target's critical roll and its damage, or the projectile spread.
    /// </summary>
    private void ExecuteEffect(EffectAction a, EffectContext ctx) {
        if (!Condition(a.When, ctx)) return;
        int count = a.Op == EffectOp.Repeat ? 1 : a.Count;
        for (int ordinal = 0; ordinal < count; ordinal++) {
            // The point is taken per run, so each projectile takes the next muzzle socket.
            V3d point = EffectPoint(a, ctx) + a.Offset + ctx.Direction * a.ForwardOffset;
            switch (a.Op) {
                case EffectOp.Damage: case EffectOp.Heal: case EffectOp.Shield: case EffectOp.Push: case EffectOp.Status: case EffectOp.RemoveStatus:
                    ApplyEffectTargets(a, ctx, point); break;
                case EffectOp.Projectile: case EffectOp.Beam: case EffectOp.Area: case EffectOp.Installation: case EffectOp.Summon: case EffectOp.Dash:
                    CreateEffectObject(a, FanContext(a, ctx, ordinal), point, ordinal); break;
                case EffectOp.Delay: case EffectOp.Repeat: case EffectOp.Prepare: case EffectOp.Recover: {
                    // The timer holds the nested actions. Prepare and Recover also hold the owner's
                    // body until it runs.
                    EffectObject? timer = RentEffect(ctx, ObjectKind.Timer); if (timer is null) break;
                    timer.Action = a; timer.Actions = a.Actions; timer.Due = checked(_tick + Numeric.Ticks(a.Seconds));
                    break;
                }
                case EffectOp.PlayAction: PlayAction(a.At == EffectAnchor.Target ? ctx.Target : ctx.Owner, a.ActionIndex, a.Seconds); break;
                case EffectOp.Signal: {
                    // The presentation hears the signal's index; progress rules hear its name.
                    Fix value = EffectAmount(a.Amount, ctx);
                    Emit(EventKind.ProgressSignal, ctx.Owner, ctx.Target, ctx.Seq, ctx.Profile, point, value, 0, SignalIndex(a.Signal));
                    EmitProgressSignal(a.Signal, value, ctx.Owner);
                    break;
                }
                case EffectOp.Ability: {
                    // The link waits out Seconds unscheduled and fires the referenced ability when it
                    // ends. Chains stop at ChainLimit.
                    if (ctx.Chain >= a.ChainLimit) break;
                    EffectObject? link = RentEffect(ctx, ObjectKind.Ability); if (link is null) break;
                    link.Action = a; link.Position = point; link.End = checked(_tick + FixMath.Max(1L, Numeric.Ticks(a.Seconds)));
                    break;
                }
                case EffectOp.SetVariable: _abilities[ctx.Binding].Variables.Set(a.Id, EffectAmount(a.Amount, ctx)); break;
                case EffectOp.Equipment: ExecuteEffectEquipment(a, ctx, point); break;
                case EffectOp.Alarm: BattleAlarm(ctx.Owner, point); break;
                // Visual only: the presentation draws them and makes no impact of them.
                case EffectOp.Reveal: case EffectOp.Mark:
                    if (EffectOwner(ctx, out ActorState marker)) EmitEffectVisual(marker, ctx, a, point, a.Radius, a.Shape, a.HalfAnglePhase);
                    break;
            }
        }
    }

    /// <summary>
    /// Yaw turns every run; SweepStep turns each later run one step further, so run 2 of yaw -10°
    /// and step 10° flies 10° off the aim. The turn is about the vertical axis.
    /// </summary>
    private static EffectContext FanContext(EffectAction a, EffectContext ctx, int ordinal) {
        Fix angle = a.Yaw + a.SweepStep * ordinal;
        if (angle == Fix.Zero) return ctx;
        Fix cos = FixMath.Cos(angle), sin = FixMath.Sin(angle); V3d d = ctx.Direction;
        ctx.Direction = new V3d(d.X * cos - d.Z * sin, d.Y, d.X * sin + d.Z * cos);
        return ctx;
    }

    private void ApplyEffectTargets(EffectAction a, EffectContext ctx, V3d center) {
        if (!EffectOwner(ctx, out ActorState owner)) return;
        EmitEffectVisual(owner, ctx, a, center, a.Shape is EffectShape.Cone or EffectShape.Line ? (a.Length > 0 ? a.Length : _attackProfiles[ctx.Profile].Range) : a.Radius, a.Shape, a.HalfAnglePhase);
        Fix amount = EffectAmount(a.Amount, ctx);
        if (a.Op == EffectOp.Damage) {
            amount *= EffectAttackScale(owner.Id);
            // A single-target hit on terrain (a TerrainHit event) damages that terrain body.
            if (ctx.Terrain != 0 && a.Shape == EffectShape.Single) DamageTerrain(ctx.Terrain, amount, owner.Id, ctx.Seq, center);
            if (a.DamageType == DamageType.Explosive && a.Shape == EffectShape.Circle && amount > 0) EndExplodedAreas(center, a.Radius, a.BlockedByWalls);
        }
        // Copied, because rules run for one target can select targets again.
        ActorState[] targets = _effectTargets.AsSpan(0, SelectEffectTargets(a, ctx, center)).ToArray();
        foreach (ActorState target in targets) {
            switch (a.Op) {
                case EffectOp.Damage: {
                    // The critical roll is drawn only when there is a chance. Falloff scales
                    // circle damage linearly from 1 at the centre to Falloff at the radius.
                    bool critical = a.CritChance > 0 && _rng.NextFraction() < a.CritChance;
                    Fix dealt = critical ? amount * a.CritMultiplier : amount;
                    if (a.Shape == EffectShape.Circle && a.Radius > 0 && a.Falloff != Fix.One) dealt *= Fix.One + (a.Falloff - Fix.One) * FixMath.Min(Fix.One, EffectBodyDistance(center, target) / a.Radius);
                    ApplyDamage(owner, target, dealt, Aim(owner), _attackProfiles[ctx.Profile], ctx.Seq, critical, owner.Id, Aim(target), null, 0, a.DamageType);
                    break;
                }
                case EffectOp.Heal: ApplyEffectToTarget(owner, target, new Command { ActorId = owner.Id, Seq = ctx.Seq, Payload = new() { Effect = EffectKind.Heal, Amount = amount } }, Aim(target), Fix.One); break;
                case EffectOp.Shield: ApplyEffectToTarget(owner, target, new Command { ActorId = owner.Id, Seq = ctx.Seq, Payload = new() { Effect = EffectKind.Shield, Amount = amount, DurationTicks = Numeric.Ticks(a.Seconds) } }, Aim(target), Fix.One); break;
                case EffectOp.Push: StartPush(target, center, amount, a.Seconds, a.Immunity); break;
                case EffectOp.Status: ApplyProgramStatus(a, ctx, target); break;
                case EffectOp.RemoveStatus:
                    foreach (EffectObject status in _effectPool) if (status.Kind == ObjectKind.Status && status.Actor == target.Id && status.Action.Id == a.Id) EndProgramStatus(status);
                    break;
            }
        }
    }

    /// <summary>
    /// Frees a status and tells its bearer's rules, the counterpart of StatusAdded.
    /// </summary>
    private void EndProgramStatus(EffectObject status) {
        long bearer = status.Actor, source = status.Context.Owner; V3d at = status.Position;
        FreeEffect(status, true);
        OwnerEvent(bearer, EffectEvent.StatusRemoved, source, TryActor(bearer, out ActorState actor) ? actor.Position : at);
    }

    /// <summary>
    /// Runs every object due by now, in (Due, Serial) order, then ends every object whose End has
    /// come. The due entries are copied first, so objects made or rescheduled while they run wait
    /// for the next tick; an entry whose object has since moved or been freed is skipped.
    /// </summary>
    private void TickEffects() {
        // The first run starts the effects of every actor there is (BattleStart rules and periodic
        // timers); actors added later start as they are bound.
        if (!_effectsStarted) {
            _effectsStarted = true;
            for (int i = 0, count = _actors.Count; i < count; i++) StartActorEffects(_actors[i]);
        }
        int due = 0;
        foreach (KeyValuePair<(long Due, long Serial), EffectObject> entry in _effectSchedule) {
            if (entry.Key.Due > _tick) break;
            if (due == _effectIteration.Length) System.Array.Resize(ref _effectIteration, due * 2);
            _effectIteration[due++] = (entry.Value, entry.Key.Due);
        }
        for (int i = 0; i < due; i++) {
            (EffectObject slot, long at) = _effectIteration[i];
            _effectIteration[i] = default;
            // A slot cleared without FreeEffect still holds its old entry.
            if (slot.Kind == ObjectKind.Free) { _effectSchedule.Remove(slot.ScheduleKey); continue; }
            if (slot.Due != at) continue;
            long serial = slot.Serial;
            switch (slot.Kind) {
                case ObjectKind.Projectile: TickEffectProjectile(slot); if (slot.Serial == serial && slot.Kind == ObjectKind.Projectile) slot.Due = checked(_tick + 1); break;
                case ObjectKind.Dash: TickEffectDash(slot); if (slot.Serial == serial && slot.Kind == ObjectKind.Dash) slot.Due = checked(_tick + 1); break;
                case ObjectKind.Beam: TickEffectBeam(slot); break;
                case ObjectKind.Area: case ObjectKind.Status: TickEffectField(slot); break;
                case ObjectKind.Timer: {
                    EffectContext context = slot.Context; context.Repeat = slot.Count;
                    EffectAction action = slot.Action;
                    ExecuteEffects(slot.Actions, context);
                    if (slot.Serial != serial || slot.Kind != ObjectKind.Timer) break;
                    // A Repeat runs Count times, Interval apart (at least one tick).
                    if (action.Op == EffectOp.Repeat && ++slot.Count < action.Count) slot.Due = checked(_tick + FixMath.Max(1L, Numeric.Ticks(action.Interval)));
                    else FreeEffect(slot, true);
                    break;
                }
                case ObjectKind.Periodic: {
                    AbilityBinding b = _abilities[slot.Context.Binding];
                    if (!TryActor(b.Owner, out ActorState owner)) { FreeEffect(slot, false); break; }
                    if (owner.Alive && owner.Enabled && !EffectStatusFlag(owner.Id, 0)) {
                        // The target is the first the profile's period selector picks; an
                        // opponent program without one skips this period.
                        ActorState? target = SelectEffectTargets(_periodSelectors[b.Profile], Context(b), owner.Position) > 0 ? _effectTargets[0] : null;
                        if (target is not null || b.Program.Team != RelativeTeam.Opponent) DispatchOwnerRule(b, EffectEvent.Period, Context(b, target?.Id ?? 0, target is not null ? Aim(target) : Muzzle(owner, _attackProfiles[b.Profile])));
                    }
                    if (slot.Serial != serial || slot.Kind != ObjectKind.Periodic) break;
                    // The variable, when named, replaces the interval; jitter is drawn only when
                    // positive.
                    Fix interval = b.Variables.GetValueOrDefault(b.Program.IntervalVariable, b.Program.Interval);
                    if (b.Program.Jitter > 0) interval += _rng.NextFraction() * b.Program.Jitter;
                    slot.Due = checked(_tick + FixMath.Max(1L, Numeric.Ticks(interval)));
                    break;
                }
                case ObjectKind.OwnerEvent: {
                    EffectContext context = slot.Context; EffectEvent ev = slot.Event; Fix before = slot.BeforeHp, after = slot.AfterHp;
                    FreeEffect(slot, false);
                    DispatchOwnerRule(_abilities[context.Binding], ev, context, before, after);
                    break;
                }
                // These do nothing per tick and wait for End; Ability links are never scheduled.
                case ObjectKind.Installation: case ObjectKind.Summon: case ObjectKind.Ability: slot.Due = long.MaxValue; break;
            }
        }
        foreach (EffectObject slot in _effectPool) {
            if (slot.Kind == ObjectKind.Free || slot.End > _tick) continue;
            if (slot.Kind == ObjectKind.Status) EndProgramStatus(slot);
            else if (slot.Kind == ObjectKind.Ability) FireChainedAbility(slot);
            else FreeEffect(slot, true);
        }
    }

    /// <summary>
    /// Ends an Ability link and runs the referenced program (by program id) for the same owner,
    /// on the event its use answers to, one chain level deeper.
    /// </summary>
    private void FireChainedAbility(EffectObject link) {
        EffectAction a = link.Action; EffectContext ctx = link.Context;
        FreeEffect(link, true);
        if (!TryActor(ctx.Owner, out ActorState owner) || !owner.Alive) return;
        int profile = System.Array.FindIndex(_attackProfiles, p => p.Program?.Id == a.Reference);
        if (profile < 0) return;
        int index = BindAbility(owner, profile);
        if (index < 0) return;
        AbilityBinding b = _abilities[index];
        EffectContext next = Context(b, ctx.Target, ctx.Aim, ctx.Seq); next.Chain = ctx.Chain + 1;
        DispatchOwnerRule(b, b.Program.Use == AbilityUse.Skill ? EffectEvent.Cast : b.Program.Use == AbilityUse.Periodic ? EffectEvent.Period : EffectEvent.Attack, next);
    }

    /// <summary>
    /// A beam traces from its origin along its direction for Length (or the profile range) and
    /// hits the first matching actor, then Penetration more, or stops at terrain. It follows the
    /// owner's muzzle when anchored there and, with Track, turns toward its target at up to
    /// TurnSpeed (instantly when zero). It hits again every Interval, or every tick.
    /// </summary>
    private void TickEffectBeam(EffectObject slot) {
        EffectAction a = slot.Action; long serial = slot.Serial;
        if (!EffectOwner(slot.Context, out ActorState owner)) { FreeEffect(slot, true); return; }
        AttackProfile profile = _attackProfiles[slot.Context.Profile];
        if (a.At == EffectAnchor.Owner) slot.Position = Muzzle(owner, profile);
        if (a.Track && TryActor(slot.Context.Target, out ActorState? tracked) && tracked.Alive) {
            V3d wanted = (Aim(tracked) - slot.Position).Normalized, turn = wanted - slot.Direction; Fix step = a.TurnSpeed / (Fix)CombatAbi.TickRate;
            slot.Direction = a.TurnSpeed <= 0 || turn.Length <= step ? wanted : (slot.Direction + turn * (step / turn.Length)).Normalized;
        }
        V3d start = slot.Position, end = start + slot.Direction * (a.Length > 0 ? a.Length : profile.Range);
        TeamMask mask = a.Team != default ? TeamMask.All : TargetTeams(owner);
        int pierce = a.Penetration;
        slot.Excluded.Clear();
        for (int guard = 0; guard < 65; guard++) {
            ShotTrace hit = TraceShot(start, end, FixMath.Max(new Fix(66), a.Width * new Fix(32768)), a.Team == RelativeTeam.Self ? 0 : owner.Id, mask, slot.Excluded);
            if (!hit.Hit) break;
            if (hit.EntityId == 0) { DispatchObject(slot, EffectEvent.TerrainHit, 0, hit.Position, hit.TerrainId); break; }
            slot.Excluded.Add(hit.EntityId);
            if (!TryActor(hit.EntityId, out ActorState? victim) || (victim.Layer & a.Layers) == 0 || !RelativeMatch(a.Team, owner, victim)) continue;
            DispatchObject(slot, EffectEvent.Hit, victim.Id, hit.Position);
            if (slot.Serial != serial || slot.Kind != ObjectKind.Beam || pierce-- <= 0) break;
        }
        if (slot.Serial == serial && slot.Kind == ObjectKind.Beam) slot.Due = checked(_tick + FixMath.Max(1L, Numeric.Ticks(a.Interval)));
    }

    /// <summary>
    /// Areas and statuses (which move with their bearer) fire Interval every Interval after they
    /// were made, and, when they have Enter rules, Enter each tick for every matching actor that
    /// has come inside since the last tick. Excluded holds the actors inside.
    /// </summary>
    private void TickEffectField(EffectObject slot) {
        EffectAction a = slot.Action; long serial = slot.Serial; ObjectKind kind = slot.Kind;
        if (kind == ObjectKind.Status && TryActor(slot.Actor, out ActorState? bearer)) slot.Position = bearer.Position;
        long interval = a.Interval > 0 ? FixMath.Max(1L, Numeric.Ticks(a.Interval)) : 0;
        if (interval > 0 && _tick > slot.Born && (_tick - slot.Born) % interval == 0)
            DispatchObject(slot, EffectEvent.Interval, kind == ObjectKind.Status ? slot.Actor : slot.Context.Target, slot.Position);
        bool enter = false;
        foreach (EffectRule rule in a.Rules) enter |= rule.Event == EffectEvent.Enter;
        if (enter && slot.Serial == serial && slot.Kind == kind && EffectOwner(slot.Context, out ActorState owner)) {
            // Count marks the first scan, since a reused slot may still hold old ids.
            if (slot.Count == 0) { slot.Excluded.Clear(); slot.Count = 1; }
            for (int i = 0; i < _actors.Count && slot.Serial == serial && slot.Kind == kind; i++) {
                ActorState actor = _actors[i];
                if (!actor.Alive || !RelativeMatch(a.Team, owner, actor) || (a.Layers & actor.Layer) == 0 || AreaPointDistance(slot, actor.Position) > 0) { slot.Excluded.Remove(actor.Id); continue; }
                if (slot.Excluded.Add(actor.Id)) DispatchObject(slot, EffectEvent.Enter, actor.Id, actor.Position);
            }
        }
        if (slot.Serial != serial || slot.Kind != kind) return;
        slot.Due = enter ? checked(_tick + 1) : interval > 0 ? checked(_tick + interval - (_tick - slot.Born) % interval) : long.MaxValue;
    }
}
