/*
 * Runs the effect-program side of the combat world: it picks anchor points and muzzle sockets,
 * selects and ranks targets, creates pooled effect objects such as projectiles, areas, walls,
 * summons and statuses, and answers geometric and status queries about them. Actions run through
 * ExecuteEffects. Objects rented from _effectPool fire their rules through DispatchObject, which
 * can call ExecuteEffects again, so effects can chain. Most queries scan _effectPool in full and
 * compare End against _tick. SelectEffectTargets writes into the shared _effectTargets and
 * _effectDistances buffers, which callers read afterwards. A few helpers also validate equipment
 * definitions and set when a basic attack is ready.
 */
namespace Protocol1401.Combat;

public sealed partial class CombatWorld {
    private void InstallationActivation(ActorState actor, bool enabled) {
        // Only installation actors are affected. When one is disabled, every live pooled effect it
        // owns that is marked ActivationLifetime is freed before the owner event is sent.
        if (!_definitions.Actors[actor.DefinitionId].Installation) return;
        if (!enabled) {
            foreach (EffectObject effect in _effectPool) if (effect.Kind != ObjectKind.Free && effect.Context.Owner == actor.Id && effect.Context.ActivationLifetime) FreeEffect(effect, false);
        }
        // The Activated or Deactivated event goes out only after effects have started, and it goes
        // out whichever way the flag changed.
        if (_effectsStarted) OwnerEvent(actor.Id, enabled ? EffectEvent.Activated : EffectEvent.Deactivated, 0, actor.Position);
    }

    private void DispatchObject(EffectObject obj, EffectEvent ev, long target, V3d point, long terrain = 0) {
        // The copied context moves the old target into Previous, so rules fired here can exclude
        // both the prior and the new target. The object's stored Context is left as it was.
        EffectContext context = obj.Context with { Previous = obj.Context.Target, Target = target, Position = point, Terrain = terrain, Committed = true };
        // Rules run in declaration order, and each rule whose event and condition both match runs
        // its whole action list.
        foreach (EffectRule rule in obj.Action.Rules) if (rule.Event == ev && Condition(rule.Condition, context)) ExecuteEffects(rule.Actions, context);
    }

    private bool EffectOwner(EffectContext context, out ActorState owner) {
        // A live actor lookup wins. When it fails, the OwnerState snapshot carried in the context
        // is used, so an effect can still resolve an owner that TryActor no longer finds.
        if (TryActor(context.Owner, out owner)) return true;
        owner = context.OwnerState;
        return owner is not null;
    }

    private V3d EffectPoint(EffectAction a, EffectContext context, EffectObject? self = null) {
        // For an owner anchor, projectiles, beams and line shapes start at a muzzle socket, and
        // every other action starts at the owner's position.
        if (a.At == EffectAnchor.Owner && EffectOwner(context, out ActorState owner)) return a.Op is EffectOp.Projectile or EffectOp.Beam || a.Shape == EffectShape.Line ? EffectMuzzle(owner, _attackProfiles[context.Profile], context.Aim) : owner.Position;
        if (a.At == EffectAnchor.Target && TryActor(context.Target, out ActorState target)) return target.Position;
        if (a.At == EffectAnchor.Aim) return context.Aim;
        if (a.At == EffectAnchor.Self && self is not null) return self.Position;
        // The context position is the fallback for every anchor whose subject cannot be resolved,
        // for example a Target anchor whose target id is not found.
        return context.Position;
    }

    // Each projectile effect owns the next ordered source-socket cycle.
    private V3d EffectMuzzle(ActorState source, AttackProfile profile, V3d aim) {
        // Pivots are counted in pairs, so six pivot entries give three sockets. Without pivots,
        // each offset counts as one socket.
        int count = profile.MuzzlePivots.Length != 0 ? profile.MuzzlePivots.Length / 2 : profile.MuzzleOffsets.Length;
        if (count == 0) return Muzzle(source, profile);
        V3d fallback = default;
        for (int attempt = 0; attempt < count; attempt++) {
            // The start socket rotates with _effectSerial. With three sockets and serial 7, the
            // order tried is 1, 2, 0.
            int ordinal = (int)((_effectSerial + attempt) % count);
            V3d offset = AttackSocketOffset(source, profile, aim, (aim - source.Position).Normalized, ordinal, source.Position, source.Facing);
            V3d point = MuzzleAt(source, offset, source.Position, source.Facing);
            if (attempt == 0) fallback = point;
            // The first socket whose path from its anchor to the muzzle point is clear of the
            // projectile radius is used. If every socket is blocked, the first socket tried is
            // returned.
            if (!TraceShot(MuzzleAnchor(source, offset, source.Position), point, profile.ProjectileRadius, source.Id, TeamMask.None).Hit) return point;
        }
        return fallback;
    }

    /// <summary>
    /// A literal amount is returned unscaled. A stat amount is the stat multiplied by Scale: hp 40
    /// with Scale 0.5 gives 20. A missing owner gives 0, and an unknown stat name gives Scale
    /// itself.
    /// </summary>
    private Fix EffectAmount(EffectNumber n, EffectContext context) => string.IsNullOrEmpty(n.Stat) ? n.Fixed : (n.Stat switch {
        "attack" => _attackProfiles[context.Profile].Damage, "max_hp" => TryActor(context.Owner, out ActorState owner) ? owner.MaxHp : 0, "hp" => TryActor(context.Owner, out ActorState owner) ? owner.Hp : 0, _ => 1
    }) * n.Scale;

    /// <summary>
    /// Own counts allies and summons as one side, so an ally owner matches summon targets and the
    /// reverse. Any filter not listed falls back to the hostility test.
    /// </summary>
    private bool RelativeMatch(RelativeTeam filter, ActorState owner, ActorState target) => filter switch {
        RelativeTeam.Self => target.Id == owner.Id, RelativeTeam.All => true, RelativeTeam.Other => target.Id != owner.Id,
        RelativeTeam.Own => target.Team == owner.Team || owner.Team is Team.Allies or Team.Summons && target.Team is Team.Allies or Team.Summons, _ => Hostile(owner, target),
    };

    private int SelectEffectTargets(EffectAction a, EffectContext context, V3d center) {
        // Without an owner nothing is selected, and 0 is returned.
        if (!EffectOwner(context, out ActorState? owner)) return 0;
        int count = 0;
        foreach (ActorState target in _actors) {
            // Candidates must be alive with positive hp, pass the team filter and share a layer
            // bit. With ExcludePrevious they must also be neither the previous target nor the
            // current target.
            if (!target.Alive || target.Hp <= 0 || !RelativeMatch(a.Team, owner, target) || (a.Layers & target.Layer) == 0 || a.ExcludePrevious && (target.Id == context.Previous || target.Id == context.Target)) continue;
            // A Single shape accepts only the owner (for the Self filter) or the context target.
            if (a.Shape == EffectShape.Single && target.Id != (a.Team == RelativeTeam.Self ? owner.Id : context.Target)) continue;
            V3d delta = Aim(target) - center; Fix elevation = target.Position.Y - owner.Position.Y;
            // Elevation is measured from the owner, not from the effect center.
            if (elevation < a.MinElevation || elevation > a.MaxElevation) continue;
            // The offset is split into a part along the context direction and a lateral remainder,
            // which the Line test uses.
            Fix along = delta.Dot(context.Direction); V3d lateral = delta - context.Direction * along; Fix lateralLength = lateral.Length;
            // Target body radius widens every shape test. Reach is the action Length when
            // positive, otherwise the attack profile range.
            Fix radius = _movementProfiles[target.MoveProfileId].Radius, reach = a.Length > 0 ? a.Length : _attackProfiles[context.Profile].Range;
            if (a.Shape == EffectShape.Circle && EffectBodyDistance(center, target) > a.Radius) continue;
            // Cones test horizontal distance against reach plus body radius, then test the angular
            // phase in the XZ plane.
            if (a.Shape == EffectShape.Cone && (delta.XZ.Length > reach + radius || !FixedGeometry.ConePhaseContains(delta.XZ, context.Direction.XZ, a.HalfAnglePhase))) continue;
            if (a.Shape == EffectShape.Line && (along < -radius || along > reach + radius || lateralLength > a.Width * new Fix(32768) + radius)) continue;
            // The wall trace starts slightly above the center when the center sits at or near the
            // terrain height, so ground-level effects are not blocked by the floor.
            if (a.BlockedByWalls && _geometry.TraceShot(center + (center.Y <= _geometry.HeightAt(center.XZ) + new Fix(6554) ? V3d.Up * new Fix(6554) : default), DamageSample(target, new Fix(42598))).Hit) continue;
            // Once the buffer is full, scanning stops and later actors are never considered, even
            // ones that would rank ahead.
            if (count == _effectTargets.Length) break;
            // The sort key is the hp fraction for LowestHp, a random fraction for Random, and
            // otherwise the squared distance. Ascending order therefore puts the weakest or
            // nearest target first.
            Fix distance = a.LowestHp ? target.Hp / target.MaxHp : a.Random ? _rng.NextFraction() : delta.LengthSquared;
            int index = count;
            // Insertion sort keeps equal keys in arrival order. With keys [4, 9], a new 5 shifts
            // the 9 and gives [4, 5, 9].
            while (index > 0 && _effectDistances[index - 1] > distance) { _effectTargets[index] = _effectTargets[index - 1]; _effectDistances[index] = _effectDistances[index - 1]; index--; }
            _effectTargets[index] = target; _effectDistances[index] = distance; count++;
        }
        // Callers use only the first returned entries of _effectTargets, capped by MaxTargets.
        return FixMath.Min(count, a.MaxTargets);
    }

    private void ExecuteEffects(EffectAction[] actions, EffectContext context) {
        int outer = _executingChain;
        // Nested runs never drop below the enclosing chain depth, and the outer depth is restored
        // in finally even if an action throws.
        context.Chain = Math.Max(context.Chain, outer);
        _executingChain = context.Chain;
        try { foreach (EffectAction action in actions) ExecuteEffect(action, context); }
        finally { _executingChain = outer; }
    }

    private void EmitEffectVisual(ActorState owner, EffectContext context, EffectAction a, V3d point, Fix reach, EffectShape shape, uint halfAngle) {
        // The heading is taken from the XZ components of the context direction and packed with op,
        // shape, damage type, half angle and width into one code.
        EffectVisualCode code = new(a.Op, shape, a.DamageType, FixTrig.Atan2(context.Direction.Z, context.Direction.X), halfAngle, a.Width);
        Emit(EventKind.Presentation, owner.Id, context.Target, context.Seq, context.Profile, point, reach, EffectVisualFlag, code.Pack());
    }

    private void ApplyProgramStatus(EffectAction action, EffectContext context, ActorState target) {
        // Any stack mode other than "stack" looks for a status from the same action already on the
        // target. Under "refresh" its end time is reset, and under any other mode it is left
        // alone. In both cases no new status is added.
        if (action.Stack != "stack") foreach (EffectObject existing in _effectPool) {
            if (existing.Kind != ObjectKind.Status || existing.Actor != target.Id || existing.Action.Id != action.Id) continue;
            // Zero seconds means the status never expires, and End is set to long.MaxValue.
            if (action.Stack == "refresh") existing.End = action.Seconds == 0 ? long.MaxValue : checked(_tick + Numeric.Ticks(action.Seconds));
            return;
        }
        // If the pool yields no object, the status is silently not applied.
        EffectObject? effect = RentEffect(context, ObjectKind.Status); if (effect is null) return;
        effect.Actor = target.Id; effect.Action = action; effect.Position = target.Position;
        effect.End = action.Seconds == 0 ? long.MaxValue : checked(_tick + Numeric.Ticks(action.Seconds));
        // Periodic statuses first fire at least one tick ahead. Without an interval, Due never
        // comes.
        effect.Due = action.Interval > 0 ? checked(_tick + FixMath.Max(1, Numeric.Ticks(action.Interval))) : long.MaxValue;
        effect.ShieldRemaining = FixMath.Max(0, action.Shield);
        // A status shield is added on top of the target's current shield and is tracked in
        // ShieldRemaining, so ConsumeShield can drain it.
        if (effect.ShieldRemaining > 0) SetHealth(target, target.Hp, target.Shield + effect.ShieldRemaining);
        // The sensor is invalidated before rules run, so Created rules and StatusAdded listeners
        // see the new status. The applier's owner id is passed as the event argument.
        InvalidateSensor(target); DispatchObject(effect, EffectEvent.Created, target.Id, target.Position); OwnerEvent(target.Id, EffectEvent.StatusAdded, context.Owner, target.Position);
    }

    private void CreateEffectObject(EffectAction a, EffectContext context, V3d point, int ordinal) {
        // Any op not listed becomes a Dash object.
        ObjectKind kind = a.Op switch { EffectOp.Projectile => ObjectKind.Projectile, EffectOp.Beam => ObjectKind.Beam, EffectOp.Area => ObjectKind.Area, EffectOp.Installation => ObjectKind.Installation, EffectOp.Summon => ObjectKind.Summon, _ => ObjectKind.Dash };
        EffectObject? effect = RentEffect(context, kind); if (effect is null) return;
        // Line-shaped smoke areas are dropped to the terrain height under their start point.
        if (kind == ObjectKind.Area && a.Smoke && a.Shape == EffectShape.Line) point = point with { Y = _geometry.HeightAt(point.XZ) };
        // Dash, area and beam objects keep the full 3D direction. Other kinds use the direction
        // flattened onto the XZ plane.
        effect.Action = a; effect.Position = point; effect.Context.Position = point; effect.Direction = kind is ObjectKind.Dash or (ObjectKind.Area or ObjectKind.Beam) ? context.Direction : (new V3d(context.Direction.X, 0, context.Direction.Z)).Normalized;
        // Every object lives at least one tick and is due at once.
        effect.End = checked(_tick + FixMath.Max(1, Numeric.Ticks(a.Seconds))); effect.Due = _tick; effect.Penetration = a.Penetration; effect.Bounces = a.Bounces;
        if (kind == ObjectKind.Projectile) {
            TryActor(context.Owner, out ActorState? shooter);
            // A moving shooter uses MovingSpread. The threshold is a squared velocity above 1 in
            // Fix units.
            Fix spread = shooter is not null && shooter.Velocity.LengthSquared > 1 ? a.MovingSpread : a.Spread;
            // Yawed or swept projectiles keep the context direction. Others aim straight from the
            // spawn point at the aim point.
            V3d forward = a.Yaw != 0 || a.SweepStep != 0 ? context.Direction : (context.Aim - point).Normalized;
            // Spread adds independent sideways and vertical jitter, each uniform within plus or
            // minus the tangent of the spread angle, and then renormalizes.
            if (spread > 0) { V3d side = new V3d(-forward.Z, 0, forward.X); forward = (forward + side * ((_rng.NextFraction() * 2 - 1) * FixMath.Tan(spread)) + V3d.Up * ((_rng.NextFraction() * 2 - 1) * FixMath.Tan(spread))).Normalized; }
            // With FlightSeconds set, velocity covers the distance to the aim in that time, plus
            // an upward term that grows with Gravity and FlightSeconds. Otherwise Speed is applied
            // along a ballistic direction when gravity is positive, or along the forward
            // direction.
            effect.Velocity = a.FlightSeconds > 0 ? (context.Aim - point) * (Fix.One / a.FlightSeconds) + V3d.Up * a.Gravity * a.FlightSeconds * new Fix(32768) : ((a.Gravity > 0 ? BallisticDirection(point, context.Aim, a.Speed, a.Gravity) : forward) * a.Speed);
            effect.Direction = forward;
            Emit(EventKind.Shot, context.Owner, context.Target, context.Seq, context.Profile, point, EffectAmount(a.Amount, context));
        }
        if (kind == ObjectKind.Installation && a.DefinitionId < 0) {
            // A negative DefinitionId builds a wall terrain body from the spawn point to the aim
            // point, keyed by the object serial offset by 1,000,000. Its hp is at least 1.
            effect.Terrain = 1_000_000 + effect.Serial; V3d to = context.Aim;
            var body = new TerrainBody { Id = effect.Terrain, Static = false, Invulnerable = a.Invulnerable, Hp = FixMath.Max(1, EffectAmount(a.Amount, context)), Shape = new() { Kind = ShapeKind.Wall, Center = point.XZ, End = to.XZ, Radius = a.Width * new Fix(32768), Height = a.Length, BaseHeight = _geometry.HeightAt(point.XZ) } };
            PatchTerrain(body, TerrainOperation.Install);
        }
        if ((kind is ObjectKind.Summon or ObjectKind.Installation) && a.DefinitionId >= 0) {
            // At the actor limit, or with no live spawner, the rented object is freed and nothing
            // spawns.
            if (_actors.Count >= _init.Limits.MaxActors || !TryActor(context.Owner, out ActorState spawner)) { FreeEffect(effect, false); return; }
            ActorDefinition def = _definitions.Actors[a.DefinitionId];
            Fix spacing = _movementProfiles[def.MoveProfileId].Radius * 2 + CombatAbi.Guard * 2;
            // Summons fill rows of three ahead of the point. Ordinal 4 gives column offset 0 and
            // row offset 2 times spacing, where spacing is body diameter plus twice the guard.
            V3d preferred = point + new V3d((ordinal % 3 - 1) * spacing, 0, (ordinal / 3 + 1) * spacing);
            // Summons spawned by enemies stay enemies, and all others join Allies. Hp and MaxHp
            // both come from the action amount, with a floor of 1.
            var init = new ActorInit { DefinitionId = a.DefinitionId, Team = spawner.Team == Team.Enemies ? Team.Enemies : Team.Allies, RosterOrdinal = (int)effect.Serial, OwnerId = spawner.Id, Position = preferred with { Y = _geometry.HeightAt(preferred.XZ) }, Hp = FixMath.Max(1, EffectAmount(a.Amount, context)), MaxHp = FixMath.Max(1, EffectAmount(a.Amount, context)), MoveProfileId = def.MoveProfileId, SensorProfileId = def.SensorProfileId, AttackProfileId = def.AttackProfileId };
            // Non-destructible installations become invulnerable and untargetable.
            if (def.Installation && !def.Destructible) init = init with { Flags = (init.Flags | ActorFlags.Invulnerable) & ~ActorFlags.Targetable };
            if (!def.BlocksMovement) init = init with { Flags = init.Flags & ~ActorFlags.BlocksMovement };
            // A trial state is built only to find a separated position for blocking bodies. The
            // spawn itself goes through AddActor after the permission check.
            ActorState spawned = SpawnState(init, _nextId); V3d accepted = def.BlocksMovement ? SeparateBodies(spawned, spawned.Position, spawned.Position, 0) : spawned.Position;
            init = init with { Position = accepted with { Y = _geometry.HeightAt(accepted.XZ) } };
            if (SpawnPermission(init, new Command()) != ResultCode.Ok) { FreeEffect(effect, false); return; }
            // The object records _nextId, read before AddActor, as its spawned actor.
            effect.Actor = _nextId; AddActor(init, context.Seq);
        }
        // Smoke areas bump _smokeRevision so smoke-dependent checks can notice the change.
        if (kind == ObjectKind.Area && a.Smoke) _smokeRevision++;
        DispatchObject(effect, EffectEvent.Created, context.Target, point);
        // Only persistent kinds announce EffectCreated, carrying the kind and serial. Projectiles
        // and dashes do not.
        if (kind is ObjectKind.Area or ObjectKind.Installation or ObjectKind.Summon) Emit(EventKind.EffectCreated, context.Owner, context.Target, context.Seq, context.Profile, point, a.Radius, (long)kind, effect.Serial);
    }

    private static int SignalIndex(string signal) => ProgramSymbols.SignalIndex(signal);

    private Fix EffectRange(ActorState owner, AttackProfile attack) {
        if (string.IsNullOrEmpty(attack.Program?.RangeVariable)) return attack.Range;
        // Range variables live on the ability instance keyed by owner id and attack profile. Each
        // missing step falls back to the profile range.
        if (!_abilityIndex.TryGetValue((owner.Id, owner.AttackProfileId), out int ability)) return attack.Range;
        return _abilities[ability].Variables.GetValueOrDefault(attack.Program.RangeVariable, attack.Range);
    }

    /// <summary>
    /// HasDamageScale checks damage types 0 through 3 and reports true if any type's combined taken
    /// scale differs from one.
    /// </summary>
    private Fix EffectAttackScale(long owner) => EffectStatusScale(owner, 1); private bool HasDamageScale(ActorState actor) { Fix scale = DamageTakenScale(actor); for (int type = 0; type < 4; type++) if (EffectStatusScale(actor.Id, 3, (DamageType)type) * scale != Fix.One) return true; return false; }
    private void ConsumeShield(long actor, Fix amount) {
        while (amount > 0) {
            EffectObject? selected = null;
            // Status shields drain oldest first, by lowest serial.
            foreach (EffectObject effect in _effectPool) if (effect.Kind == ObjectKind.Status && effect.Actor == actor && effect.ShieldRemaining > 0 && (selected is null || effect.Serial < selected.Serial)) selected = effect;
            if (selected is null) break;
            Fix consumed = FixMath.Min(amount, selected.ShieldRemaining);
            // With shields of 5 (serial 3) and 10 (serial 8), a hit of 7 leaves 0 and 8. The loop
            // ends once the amount or every shield is used up.
            selected.ShieldRemaining -= consumed; amount -= consumed;
        }
        // Whatever the status shields cannot absorb is taken from the StatusState shield, clamped
        // at zero.
        if (_statuses.TryGetValue(actor, out StatusState state)) state.ShieldRemaining = FixMath.Max(0, state.ShieldRemaining - amount);
    }

    private void GrantTimedShield(ActorState actor, Fix amount, long until) {
        StatusState state = Status(actor.Id);
        // When only the expiry changes and the shield does not rise, the revisions are bumped here
        // so the new expiry is still published.
        if (state.ShieldUntil != until && amount <= actor.Shield) { actor.HealthRevision++; actor.Revision++; }
        // Shields do not stack. Only the excess over the current shield is added to
        // ShieldRemaining, and the actor's shield becomes the larger of the two values.
        state.ShieldRemaining += FixMath.Max(0, amount - actor.Shield); state.ShieldUntil = until;
        SetHealth(actor, actor.Hp, FixMath.Max(actor.Shield, amount));
    }

    private Fix EffectStatusScale(long actor, int field, DamageType type = DamageType.Piercing) {
        // With no active status objects, the pool scan is skipped.
        if (_activeStatusObjects == 0) return Fix.One;
        Fix scale = Fix.One;
        foreach (EffectObject effect in _effectPool) {
            if (effect.Kind != ObjectKind.Status || effect.Actor != actor || effect.End <= _tick) continue;
            EffectAction action = effect.Action;
            // Field 0 is movement, where stun or root forces 0. Field 1 is attack, 2 is attack
            // speed, 3 is damage taken for the given type, and any other value is knockback.
            Fix value = field switch { 0 => action.Stun || action.Root ? 0 : action.MoveScale, 1 => action.AttackScale, 2 => action.AttackSpeed, 3 => action.TakenScale * action.TakenTypes[(int)type], _ => action.KnockbackScale };
            // Values multiply, so statuses of 1.5 and 0.5 give 0.75.
            scale *= value;
        }
        return scale;
    }

    private bool EffectStatusFlag(long actor, int flag) {
        if (_activeStatusObjects == 0) return false;
        // Flags are 0 stun, 1 invulnerable, 2 hidden, 3 see smoke and 4 ignore cover, and any
        // other value means altitude sense. One active status with the flag is enough.
        foreach (EffectObject effect in _effectPool) if (effect.Kind == ObjectKind.Status && effect.Actor == actor && effect.End > _tick && (flag switch { 0 => effect.Action.Stun, 1 => effect.Action.Invulnerable, 2 => effect.Action.Hidden, 3 => effect.Action.SeeSmoke, 4 => effect.Action.IgnoreCover, _ => effect.Action.AltitudeSense })) return true;
        return false;
    }

    private Fix AreaPointDistance(EffectObject area, V3d point) {
        // Round areas measure only horizontal distance beyond their radius and ignore height.
        if (area.Action.Shape != EffectShape.Line) return FixMath.Max(0, (point.XZ - area.Position.XZ).Length - area.Action.Radius);
        // Dividing by at least the smallest Fix step keeps a zero direction from dividing by zero.
        V2d axis = area.Direction.XZ; axis *= Fix.One / FixMath.Max(new Fix(1), axis.Length);
        V2d offset = point.XZ - area.Position.XZ; Fix reach = area.Action.Length > 0 ? area.Action.Length : _attackProfiles[area.Context.Profile].Range;
        Fix along = offset.Dot(axis), lateral = FixMath.Abs(offset.Cross(axis));
        // Gaps outside the strip along the axis, from 0 to reach, and across it, beyond the scaled
        // width, are measured separately. Points inside give 0.
        Fix dx = FixMath.Max(0, FixMath.Max(-along, along - reach)), dz = FixMath.Max(0, lateral - area.Action.Width * new Fix(32768));
        // Vertically the area spans from its own Y up to Y plus Height.
        Fix dy = FixMath.Max(0, FixMath.Max(area.Position.Y - point.Y, point.Y - area.Position.Y - area.Action.Height));
        return FixMath.Sqrt(dx * dx + dy * dy + dz * dz);
    }

    private void EndExplodedAreas(V3d center, Fix radius, bool walls = true) {
        foreach (EffectObject effect in _effectPool) {
            // Only areas flagged DestroyOnExplosion whose nearest point lies within the blast
            // radius are considered.
            if (effect.Kind != ObjectKind.Area || !effect.Action.DestroyOnExplosion || AreaPointDistance(effect, center) > radius) continue;
            V2d axis = effect.Direction.XZ; axis *= Fix.One / FixMath.Max(new Fix(1), axis.Length); V2d offset = center.XZ - effect.Position.XZ;
            Fix reach = effect.Action.Length > 0 ? effect.Action.Length : _attackProfiles[effect.Context.Profile].Range;
            // The nearest footprint point is found by clamping the offset into the line strip, or
            // by pulling it onto the circle's edge.
            V2d closest = effect.Action.Shape == EffectShape.Line ? effect.Position.XZ + axis * FixMath.Clamp(offset.Dot(axis), 0, reach) + new V2d(-axis.Z, axis.X) * FixMath.Clamp(axis.Cross(offset), -effect.Action.Width * new Fix(32768), effect.Action.Width * new Fix(32768)) : effect.Position.XZ + offset * FixMath.Min(Fix.One, effect.Action.Radius / FixMath.Max(new Fix(1), offset.Length));
            V3d from = center + V3d.Up * new Fix(6554);
            // The sampled height is the raised blast origin clamped into the area's vertical span.
            Fix targetY = FixMath.Clamp(from.Y, effect.Position.Y, effect.Position.Y + effect.Action.Height);
            // The closest area cell must be unobscured from the event center.
            if (!walls || !_geometry.TraceShot(from, new V3d(closest.X, targetY, closest.Z)).Hit) FreeEffect(effect, true);
        }
    }

    private bool AreaIntersectsLine(EffectObject area, V3d from, V3d to) {
        if (area.Action.Shape != EffectShape.Line) {
            // For round areas, the segment point whose horizontal projection is nearest the center
            // is tested. A zero-length segment tests from.
            V2d flatDelta = to.XZ - from.XZ; Fix t = flatDelta.LengthSquared > 0 ? FixMath.Clamp((area.Position.XZ - from.XZ).Dot(flatDelta) / flatDelta.LengthSquared, 0, 1) : 0;
            return AreaPointDistance(area, from + (to - from) * t) <= 0;
        }
        V2d axis = area.Direction.XZ; axis *= Fix.One / FixMath.Max(new Fix(1), axis.Length); V2d offset = from.XZ - area.Position.XZ, delta = to.XZ - from.XZ;
        (Fix low, Fix high) interval = (0, Fix.One);
        Fix reach = area.Action.Length > 0 ? area.Action.Length : _attackProfiles[area.Context.Profile].Range;
        bool ClipAxis(Fix start, Fix velocity, Fix minimum, Fix maximum, ref (Fix low, Fix high) interval) {
            return FixedGeometry.ClipBracketed(start, velocity, minimum, maximum, ref interval.low, ref interval.high, default);
        }
        // The three axes are along the strip, across it within the scaled width, and height from
        // the area base to base plus Height.
        return ClipAxis(offset.Dot(axis), delta.Dot(axis), 0, reach, ref interval) && ClipAxis(offset.Cross(axis), delta.Cross(axis), -area.Action.Width * new Fix(32768), area.Action.Width * new Fix(32768), ref interval) && ClipAxis(from.Y, to.Y - from.Y, area.Position.Y, area.Position.Y + area.Action.Height, ref interval);
    }

    private void ExecuteEffectEquipment(EffectAction action, EffectContext context, V3d point) {
        if (!EffectOwner(context, out ActorState owner)) return;
        // The token is the command sequence when it is positive, otherwise the owner id.
        if (action.Id == "anchor") ApplyAnchor(new Command { ActorId = owner.Id, Seq = context.Seq, Payload = new() { Token = context.Seq > 0 ? context.Seq : owner.Id, Generation = owner.CommandGeneration, EquipmentOperation = EquipmentOperation.Start } }, owner);
        else if (action.Id == "rescue") ApplyRescue(new Command { ActorId = owner.Id, TargetId = context.Target, Seq = context.Seq, Payload = new() { Goal = context.Aim, Token = context.Seq > 0 ? context.Seq : owner.Id, Generation = owner.CommandGeneration, EquipmentOperation = EquipmentOperation.Start } }, owner);
        else if (action.Id == "observe") { RecordVisiblePosition(owner, context.Direction, action.Radius, action.Seconds); EmitEffectVisual(owner, context, action, point, action.Radius, EffectShape.Circle, 0); }
        else if (action.Id == "flash") {
            // The flash cone is the owner's sensor cone, capped at FixTrig.Half. The visual
            // receives half of it as its half-angle.
            long flashPhase = Math.Min(FixTrig.Half, _sensorProfiles[owner.SensorProfileId].ConePhase); EmitEffectVisual(owner, context, action, owner.Position, action.Radius, EffectShape.Cone, checked((uint)(flashPhase / 2))); uint heading = FixTrig.Atan2(context.Direction.Z, context.Direction.X);
            foreach (ActorState target in _actors) {
                if (!target.Enabled || !Hostile(owner, target) || !SenseGeometry.InCone(owner.Position, heading, target.Position, action.Radius, 0, flashPhase)) continue;
                // Bosses have the blocking duration multiplied by BossDurationScale.
                Fix seconds = action.Seconds * (_definitions.Actors[target.DefinitionId].Boss ? action.BossDurationScale : Fix.One);
                ApplyEffectToTarget(owner, target, new() { ActorId = owner.Id, Seq = context.Seq, Payload = new() { Effect = EffectKind.AcquisitionBlock, DurationTicks = Numeric.Ticks(seconds) } }, target.Position, Fix.One);
            }
        }
        else EmitEffectVisual(owner, context, action, point, action.Radius, action.Shape, action.HalfAnglePhase);
    }

    /// <summary>
    /// Permanent statuses report -1 seconds remaining, and expired ones report 0.
    /// </summary>
    public EffectStatusView[] EffectStatuses() { List<EffectStatusView> values = []; foreach (EffectObject effect in _effectPool) if (effect.Kind == ObjectKind.Status) values.Add(new(effect.Actor, effect.Action.Id, effect.End == long.MaxValue ? Fix.One * -1 : Numeric.Seconds(FixMath.Max(0, effect.End - _tick)))); return [.. values]; }
    public EffectVisualView[] EffectVisuals() { List<EffectVisualView> values = []; foreach (EffectObject effect in _effectPool) if (effect.Kind is ObjectKind.Area or ObjectKind.Beam or ObjectKind.Installation) values.Add(new(effect.Serial, effect.Action.Vfx, effect.Action.Color, effect.Action.VfxSize)); return [.. values]; }

    private static void ValidateEquipmentDefinition(ActorDefinition d) {
        // Zero max stacks means crossfeed is off, and then step and timeout must also be zero.
        // Otherwise stacks must be 1 to 5, and step and timeout must fall within fixed bounds.
        if (d.CrossfeedMaxStacks == 0 ? d.CrossfeedStep != 0 || d.CrossfeedTimeoutSeconds != 0 : d.CrossfeedMaxStacks < 1 || d.CrossfeedMaxStacks > 5 || !(d.CrossfeedStep >= new Fix(655) && d.CrossfeedStep <= new Fix(9830)) || !(d.CrossfeedTimeoutSeconds >= new Fix(32768) && d.CrossfeedTimeoutSeconds <= Fix.One * 8)) throw new CombatInputException("Invalid crossfeed trait", ResultCode.InvalidInput);
        // A zero anchor or winch duration means no time limit. A timed winch also requires
        // positive speed and range, and any winch range requires a stop distance of at least two
        // body radii.
        if (!(d.AnchorAttackScale >= new Fix(32768) && d.AnchorAttackScale <= Fix.One && d.AnchorDeploySeconds >= 0 && d.AnchorDeploySeconds <= Fix.One * 2 && d.AnchorRecoverySeconds >= 0 && d.AnchorRecoverySeconds <= Fix.One * 2 && (d.AnchorDurationSeconds == 0 || d.AnchorDurationSeconds >= new Fix(6554) && d.AnchorDurationSeconds <= Fix.One * 20) && d.WinchRange >= 0 && d.WinchRange <= Fix.One * 16 && d.WinchSpeed >= 0 && d.WinchSpeed <= Fix.One * 12 && d.WinchDistance >= 0 && d.WinchDistance <= Fix.One * 8 && (d.WinchDurationSeconds == 0 || d.WinchDurationSeconds >= new Fix(6554) && d.WinchDurationSeconds <= Fix.One * 20 && d.WinchSpeed > 0 && d.WinchRange > 0) && (d.WinchRange == 0 || d.WinchStopDistance >= CombatAbi.BodyRadius * 2 && d.WinchStopDistance <= Fix.One * 8) && d.WinchMaxWeight >= 0 && d.WinchMaxWeight <= Fix.One * 1000000 && d.Weight >= 0 && d.Weight <= Fix.One * 1000000 && d.DriveSideScale >= new Fix(6554) && d.DriveSideScale <= Fix.One * 3 && d.DriveForwardScale >= new Fix(6554) && d.DriveForwardScale <= Fix.One * 3 && (d.DriveTurnRate == 0 || d.DriveTurnRate >= new Fix(6554) && d.DriveTurnRate <= Fix.One * 3))) throw new CombatInputException("Invalid equipment definition", ResultCode.InvalidInput);
        Numeric.Ticks(d.CrossfeedTimeoutSeconds); Numeric.Ticks(d.AnchorDeploySeconds); Numeric.Ticks(d.AnchorDurationSeconds); Numeric.Ticks(d.AnchorRecoverySeconds); Numeric.Ticks(d.WinchDurationSeconds);
    }

    /// <summary>
    /// Each crossfeed stack shortens the interval: step 0.1 with 3 stacks gives 0.7, and an
    /// anchored scale of 0.5 then gives 0.35. The result is floored at MinimumBasicIntervalScale.
    /// </summary>
    private Fix BasicIntervalScale(ActorState actor) { ActorDefinition definition = _definitions.Actors[actor.DefinitionId]; Fix scale = 1 - definition.CrossfeedStep * actor.CrossfeedStacks; if ((actor.Flags & ActorFlags.Anchored) != 0 && _anchors.TryGetValue(actor.Id, out AnchorEquipment anchor) && anchor.Phase == EquipmentPhase.Anchored) scale *= definition.AnchorAttackScale; return FixMath.Max(MinimumBasicIntervalScale, scale); }
    /// <summary>
    /// Zero LastBasicStartTick means no basic attack yet, so the ready tick is left alone. The
    /// revision rises only when the ready tick actually changes.
    /// </summary>
    private void UpdateBasicReady(ActorState actor) { if (actor.LastBasicStartTick == 0) return; long ready = checked(actor.LastBasicStartTick + Numeric.Ticks(_attackProfiles[actor.AttackProfileId].CooldownSeconds * BasicIntervalScale(actor))); if (actor.AttackReadyTick != ready) { actor.AttackReadyTick = ready; actor.Revision++; } }
}
