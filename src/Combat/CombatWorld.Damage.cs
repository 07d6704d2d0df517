/*
 * Resolves damage, hostility, hearing and sight for the combat world. ApplyDamage scales an
 * incoming amount through damage relations, guard facing, attack layer scales, status and armor.
 * It takes the result from shield before hp, emits Hit and Presentation events, fires owner effect
 * events and records death credit. Hits on enemy-team victims are queued in _hitScratch, and
 * FlushReactions later drains that queue into one reaction per responder, updating target memory
 * and facing. BeginCombatTick resets per-tick scratch state at most once per tick, and CanObserve
 * memoizes ObservePoint results against revision stamps.
 */
using Protocol1401.Core;

namespace Protocol1401.Combat;
public sealed partial class CombatWorld : IDisposable
{
    /// <summary>
    /// Refills the shared _projectileViews list on every call, so a slice returned earlier is
    /// overwritten. Only Projectile, Beam and Area objects from the effect pool are included.
    /// </summary>
    private FrameSlice<ProjectileView> GetProjectileViews()
    {
        _projectileViews.Clear();
        foreach (EffectObject o in _effectPool)
        {
            if (o.Kind != ObjectKind.Projectile && o.Kind != ObjectKind.Beam && o.Kind != ObjectKind.Area) continue;
            // Beams are always drawn as lines; areas are drawn as lines only when their shape is
            // Line.
            bool line = o.Kind == ObjectKind.Beam || (o.Kind == ObjectKind.Area && o.Action.Shape == EffectShape.Line);
            // Visual codes: Projectile 0, Beam 1, plain Area 2, line Area 4. A warning Area is 3
            // whatever its shape, because Warning is tested before line.
            var visual = o.Kind == ObjectKind.Beam ? 1 : o.Kind == ObjectKind.Area ? (o.Action.Warning ? 3 : (line ? 4 : 2)) : 0;
            // A line's direction is scaled by the action length, or by the attack profile's Range
            // when the length is not positive. For example, length zero and range 10 give
            // Direction*10. Other kinds show their velocity.
            var displayedDirection = line
                ? o.Direction * (o.Action.Length > Fix.Zero ? o.Action.Length : _attackProfiles[o.Context.Profile].Range)
                : o.Velocity;
            // Line areas also raise the displayed vector by the action height along world up.
            if (o.Kind == ObjectKind.Area && line) displayedDirection += V3d.Up * o.Action.Height;
            // Lines report a value derived from Width, other kinds report Radius. Remaining time
            // is clamped at zero, so an object past its End tick shows 0 seconds.
            _projectileViews.Add(new(o.Serial,o.Context.Owner,o.Context.Target,o.Context.Profile,visual,
                o.Position,displayedDirection,
                line? o.Action.Width*new Fix(32768L):o.Action.Radius,
                Numeric.Seconds(FixMath.Max(0L,o.End-_tick))));
        }
        return _projectileViews.View;
    }
    /// <summary>
    /// The shield that statuses granted is subtracted from each owner before _statuses is cleared,
    /// because the remaining amounts are lost once the map is emptied.
    /// </summary>
    private void ClearCombatState() { foreach (var pair in _statuses) if (pair.Value.ShieldUntil > 0 && TryActor(pair.Key, out var owner)) SetHealth(owner, owner.Hp, owner.Shield - pair.Value.ShieldRemaining, false); ClearEquipment(); ClearPerception(); _hearing.Clear(); _attackPositions.Clear(); _targetStates.Clear();
        _fightTokens.Clear(); _observations.Clear(); _hitScratch.Clear();
        _preparedAttacks.Clear(); _attackOrder.Clear();
        _attacksByActor.Clear(); _statuses.Clear();
        _channelReady.Clear();
        _deathCredits.Clear();
        // Setting -1 makes the next BeginCombatTick run its reset even if it is called in the same
        // tick.
        _combatScratchTick=-1;
        _hitSeq=0;
        // Status objects that still hold shield return it the same way, and every pooled object is
        // then marked Free for reuse.
        foreach (EffectObject effect in _effectPool)
        {
            if (effect.Kind==ObjectKind.Status && effect.ShieldRemaining>Fix.Zero && TryActor(effect.Actor,out var actor)) SetHealth(actor,actor.Hp,actor.Shield-effect.ShieldRemaining,false);
            effect.Kind=ObjectKind.Free;
        }
        _abilities.Clear();
        _abilityIndex.Clear();
        _effectsStarted=false;
    }
    /// <summary>
    /// Exchanges every combat container and counter with another world by tuple swaps, so only
    /// references move between the two instances. Equipment and perception state are swapped
    /// through their own helpers.
    /// </summary>
    private void SwapCombatState(CombatWorld other)
    { (other._effectPool,_effectPool)=(_effectPool,other._effectPool);
      (other._effectSchedule,_effectSchedule)=(_effectSchedule,other._effectSchedule);
      (other._effectIteration,_effectIteration)=(_effectIteration,other._effectIteration);
      (other._abilities,_abilities)=(_abilities,other._abilities); (other._abilityIndex,_abilityIndex)=(_abilityIndex,other._abilityIndex);
      (other._periodSelectors,_periodSelectors)=(_periodSelectors,other._periodSelectors); (other._effectSerial,_effectSerial)=(_effectSerial,other._effectSerial);
      (other._effectsStarted,_effectsStarted)=(_effectsStarted,other._effectsStarted);
      (other._activeStatusObjects,_activeStatusObjects)=(_activeStatusObjects,other._activeStatusObjects);
      SwapEquipment(other);
      SwapPerception(other);
        (other._hearing,_hearing)=(_hearing,other._hearing);
        (other._attackPositions,_attackPositions)=(_attackPositions,other._attackPositions);
        (other._targetStates,_targetStates)=(_targetStates,other._targetStates);
        (other._fightTokens,_fightTokens)=(_fightTokens,other._fightTokens);
        (other._observations,_observations)=(_observations,other._observations);
        (other._hitScratch,_hitScratch)=(_hitScratch,other._hitScratch);
        (other._attackOrder,_attackOrder)=(_attackOrder,other._attackOrder);
        (other._attacksByActor,_attacksByActor)=(_attacksByActor,other._attacksByActor);
        (other._preparedAttacks,_preparedAttacks)=(_preparedAttacks,other._preparedAttacks);
        (other._deathCredits,_deathCredits)=(_deathCredits,other._deathCredits);
        (other._channelReady,_channelReady)=(_channelReady,other._channelReady);
        (other._combatScratchTick,_combatScratchTick)=(_combatScratchTick,other._combatScratchTick);
        (other._hitSeq,_hitSeq)=(_hitSeq,other._hitSeq);
        (other._statuses,_statuses)=(_statuses,other._statuses); }
    /// <summary>
    /// Damage is scaled in this order: relation ratio, guard facing, attack penetration and layer
    /// scale, status and damage-taken scales, then armor. Shield absorbs damage before hp.
    /// </summary>
    private void ApplyDamage(ActorState? source, ActorState victim, Fix amount, V3d origin, AttackProfile? attack = null, long commandSeq = 0, bool critical = false, long creditSourceId = 0, V3d? contactPosition = null,
        CommandPayload? relations = null, long traitGroupId = 0, DamageType? damageType = null)
    {
        // Rejects status-blocked, dead, zero-hp, protected or invulnerable victims, and
        // non-positive amounts, before any scaling or random draw.
        if (EffectStatusFlag(victim.Id, 1) || !victim.Alive || victim.Hp <= Fix.Zero || amount <= Fix.Zero ||
            (victim.Flags & (ActorFlags.Protected|ActorFlags.Invulnerable))!=0)
            return;
        ActorDefinition definition=_definitions.Actors[victim.DefinitionId];
        // Damage type precedence: the explicit argument, then the relations payload, then the
        // attack, and Piercing otherwise.
        DamageType resolvedDamageType = damageType ?? relations?.DamageType ?? attack?.DamageType ?? DamageType.Piercing;
        // This may draw from _rng for hit parts. The draw happens before the layer check below, so
        // a hit rejected there still advances the generator.
        amount *= DamageRelationScale(victim, definition, attack, relations, resolvedDamageType);
        Fix armor = definition.Armor;
        V2d front=new V2d(FixTrig.Cos(victim.FacingPhase),FixTrig.Sin(victim.FacingPhase)), relative = origin.XZ - victim.Position.XZ;
        // An origin at the victim's own XZ position has no direction, so guard scaling is skipped.
        if (relative != V2d.Zero)
        {
            // The checked cast throws OverflowException if GuardFrontHalfPhase is negative.
            uint half = checked((uint)definition.GuardFrontHalfPhase);
            // The front cone uses GuardFrontScale and the opposite cone uses GuardRearScale. Any
            // direction outside both uses GuardSideScale.
            amount *= FixedGeometry.ConePhaseContains(relative,front,half)
                ? definition.GuardFrontScale
                : FixedGeometry.ConePhaseContains(relative,new(-front.X,-front.Z),half)
                    ? definition.GuardRearScale : definition.GuardSideScale;
        }
        if (attack!=null)
        {
            // Returns without any damage when the attack cannot reach the victim's layer.
            if ((attack.TargetLayers & victim.Layer)==0) return;
            // Penetration never drives armor below zero. For example, armor 3 with penetration 5
            // gives 0.
            armor = FixMath.Max(Fix.Zero,armor - attack.ArmorPenetration);
            // Air is tested first, then Surface, and anything else uses the ground scale.
            amount *= (victim.Layer & LayerMask.Air)!=0 ? attack.AirDamageScale
                : (victim.Layer & LayerMask.Surface)!=0 ? attack.SurfaceDamageScale
                : attack.GroundDamageScale;
        }
        // Armor reduces damage by multiplying by one minus DefenseRules.Rate, after the status and
        // damage-taken scales.
        amount *= EffectStatusScale(victim.Id,3,resolvedDamageType)*DamageTakenScale(victim)
            *(Fix.One-DefenseRules.Rate(armor,_definitions.ArmorConstant));
        // For example, shield 5 and amount 8 give shieldDamage 5, and hp loses the remaining 3.
        Fix shieldDamage = FixMath.Min(victim.Shield,amount);
        Fix newHp = FixMath.Max(Fix.Zero,victim.Hp-(amount-shieldDamage)), newShield=victim.Shield-shieldDamage;
        Fix previousHp=victim.Hp, previousShield=victim.Shield, previousHealth=previousHp+previousShield;
        // Nothing is emitted when neither hp nor shield would change.
        if (newHp==victim.Hp && newShield==victim.Shield) return;
        ConsumeShield(victim.Id,shieldDamage); SetHealth(victim,newHp,newShield,true);
        // Damage is measured from the health SetHealth actually applied, so overkill is excluded.
        // For example, hp 2, shield 0 and amount 10 give an actualDamage of 2.
        Fix actualDamage = previousHealth - victim.Hp - victim.Shield;
        if (actualDamage <= Fix.Zero) return;
        TraitHit(traitGroupId,victim.Id);
        // When there is no source actor, credit falls back to creditSourceId.
        long sourceId = source?.Id ?? creditSourceId;
        // A hostile source is added to the victim's attacker list once, the last-hit tick is
        // refreshed, and the victim's senses are woken.
        if (victim.Enabled && source!=null && Hostile(victim,source))
        {
            TargetState state = TargetMemory(victim);
            if (!state.Attackers.Contains(source.Id)) state.Attackers.Add(source.Id);
            state.LastHitTick=_tick;
            WakeSenses(victim);
        }
        // Only enemy-team victims are queued for FlushReactions. The sequence number orders hits
        // when they are merged later.
        if (victim.Team == Team.Enemies)
            _hitScratch.Add(new(checked(++_hitSeq),sourceId,victim.Id,origin,victim.Position,Aim(victim),victim.Layer,true));
        // Hit carries the total. The hp and shield parts follow as separate Presentation
        // events, told apart by CombatAbi.HpDamageFlag or CombatAbi.ShieldDamageFlag.
        Emit(EventKind.Hit,sourceId,victim.Id,commandSeq,-1,contactPosition??Aim(victim),actualDamage,critical ? 1L : 0L,victim.HitRevision);
        Fix hpLoss=previousHp-victim.Hp, shieldLoss=previousShield-victim.Shield;
        if (hpLoss > Fix.Zero)
            Emit(EventKind.Presentation, sourceId, victim.Id, commandSeq, -1, contactPosition ?? Aim(victim), hpLoss,
                CombatAbi.HpDamageFlag,
                victim.HealthRevision);
        if (shieldLoss > Fix.Zero)
            Emit(EventKind.Presentation, sourceId, victim.Id, commandSeq, -1, contactPosition ?? Aim(victim), shieldLoss,
                CombatAbi.ShieldDamageFlag,
                victim.HealthRevision);
        // HpBelow receives the hp fraction before this hit, previousHp divided by MaxHp.
        OwnerEvent(victim.Id,EffectEvent.Damaged,sourceId,victim.Position,incoming:resolvedDamageType);
        OwnerEvent(victim.Id,EffectEvent.HpBelow,sourceId,victim.Position,previousHp/victim.MaxHp);
        // Every status object attached to the victim receives OwnerDamaged.
        foreach(var effect in _effectPool)
            if(effect.Kind==ObjectKind.Status&&effect.Actor==victim.Id)
                DispatchObject(effect,EffectEvent.OwnerDamaged,sourceId,victim.Position,0L);
        // Death and Kill fire only on the transition from positive hp to zero.
        if (victim.Hp <= Fix.Zero && previousHp > Fix.Zero)
        {
            OwnerEvent(victim.Id,EffectEvent.Death,sourceId,victim.Position);
            OwnerEvent(sourceId,EffectEvent.Kill,victim.Id,victim.Position);
        }
        // While the victim is not Alive, each later damaging call overwrites the credit with its
        // own source and command.
        if (!victim.Alive)
            _deathCredits[victim.Id] = new(sourceId,commandSeq);
        if(!victim.Enabled)
        {
            // Iterating from the end keeps the indices still to visit valid if FinishPrepared
            // removes entries. Only unreleased attacks whose profile revalidates the target are
            // finished.
            for(int i=_attackOrder.Count-1;i>=0;i--)
            {
                var prepared=_attackOrder[i];
                if(prepared.TargetId==victim.Id && !prepared.HasReleased &&
                    _attackProfiles[prepared.ProfileId].RevalidateTarget)
                    FinishPrepared(prepared,ResultCode.Dead);
            }
            // Subdued actors keep their combat state; other disabled victims are cancelled.
            if((victim.Flags&ActorFlags.Subdued)==0) CancelCombatActor(victim.Id);
            // Every actor targeting the disabled victim loses its fight token and its target.
            foreach(var other in _actors)
                if(other.TargetId==victim.Id)
                {
                    _fightTokens.Remove(other.Id);
                    SetTarget(other,0);
                }
        }
    }
    /// <summary>
    /// Returns the damage ratio for a type: a multiplier-table entry, optionally times a layer
    /// relation. The table is indexed type*4 plus the defense class.
    /// </summary>
    private Fix DamageRelationScale(ActorState target, ActorDefinition definition,
        DamageRelations? profile, CommandPayload? relations, DamageType type)
    {
        Fix ratio;
        if(definition.HitParts.Length==0)
            ratio=_definitions.DamageMultipliers[(int)type*4+(int)definition.DefenseClass];
        else
        {
            // Picks one hit part at random by weight. For example, weights 1 and 3 give total 4; a
            // roll of 2 stays at 1 after part 0 and goes to -2 after part 1, so part 1 is
            // selected.
            Fix total=Fix.Zero;
            foreach(var part in definition.HitParts) total+=part.Weight;
            Fix roll=_rng.NextFraction()*total;
            // The last part is the default in case the roll never drops below zero.
            int selected=definition.HitParts.Length-1;
            for(int i=0;i<definition.HitParts.Length;i++)
            {
                roll-=definition.HitParts[i].Weight;
                if(roll<Fix.Zero) { selected=i; break; }
            }
            ratio=_definitions.DamageMultipliers[(int)type*4+(int)definition.HitParts[selected].Class];
            // Each other part is rolled independently and, on success, adds AdditionalDamageRatio
            // times that part's multiplier.
            if(profile is AttackProfile attack && attack.AdditionalHitChance>Fix.Zero)
                for(int i=0;i<definition.HitParts.Length;i++)
                    if(i!=selected && _rng.NextFraction()<attack.AdditionalHitChance)
                        ratio+=attack.AdditionalDamageRatio*_definitions.DamageMultipliers[(int)type*4+(int)definition.HitParts[i].Class];
        }
        // With neither a relations payload nor a profile, the ratio is returned unscaled.
        if(!relations.HasValue && profile==null) return ratio;
        // The relations payload wins over the profile for each field. The profile is non-null here
        // because at least one of the two is present.
        var relationFlight=relations?.RelationFlight ?? profile!.RelationFlight;
        var relationHover=relations?.RelationHover ?? profile!.RelationHover;
        var relationGround=relations?.RelationGround ?? profile!.RelationGround;
        // Air is tested first, then Hover, and anything else uses the ground relation.
        var multiplier=(target.Layer&LayerMask.Air)!=0 ? relationFlight
            : (target.Layer&LayerMask.Hover)!=0 ? relationHover : relationGround;
        return ratio*multiplier;
    }
    /// <summary>
    /// Turns this tick's queued hits into at most one reaction per responder, then empties the
    /// queue.
    /// </summary>
    private void FlushReactions()
    {
        if(_hitScratch.Count==0) return;
        // A reusable map is cleared instead of being allocated anew.
        StableMap<long,HitObservation> reactions = _reactionResponders;
        reactions.Clear();
        Fix assistRadius = _maximumAssistRadius;
        foreach(var hit in _hitScratch)
        {
            // The victim itself reacts directly only if it is an alive enemy.
            if(TryActor(hit.VictimId,out var victim) && victim.Team==Team.Enemies && victim.Alive)
                MergeReaction(reactions,victim.Id,hit);
            var victimPosition=hit.VictimPosition;
            // The box query uses the largest assist radius. Each actor is then filtered by its own
            // sensor's AssistRadius, compared squared to avoid a square root.
            foreach(var actor in QueryActors(new Bounds2d(victimPosition.X-assistRadius,
                victimPosition.Z-assistRadius,victimPosition.X+assistRadius,victimPosition.Z+assistRadius),
                TeamMask.Enemies,true))
            {
                if(!actor.Enabled || actor.Id==hit.VictimId) continue;
                var sensor=_sensorProfiles[actor.SensorProfileId];
                if((actor.Position-victimPosition).LengthSquared>sensor.AssistRadius*sensor.AssistRadius)
                    continue;
                // Bystanders are recorded as indirect reactions.
                MergeReaction(reactions,actor.Id,hit with{Direct=false});
            }
        }
        foreach(var pair in reactions)
        {
            if(!TryActor(pair.Key,out var responder) || !responder.Enabled) continue;
            var hit=pair.Value;
            // An indirect reaction is dropped while the responder holds a valid fight token.
            // Direct hits still wake its senses first.
            bool tokenExtended = !hit.Direct && ValidFightToken(responder);
            if(hit.Direct) WakeSenses(responder);
            if(tokenExtended) continue;
            var state=TargetMemory(responder);
            var sensor=_sensorProfiles[responder.SensorProfileId];
            // An indirect responder beyond hearing range reacts only if it can see the victim's
            // aim point.
            if(!hit.Direct && (responder.Position-hit.VictimPosition).LengthSquared
                > sensor.HearingRange*sensor.HearingRange
                && !ObservePoint(responder,hit.VictimPosition,hit.VictimAim,hit.VictimLayer,hit.VictimId))
                continue;
            // An active investigation hold ignores new indirect reactions.
            if(!hit.Direct && state.InvestigationUntil>_tick) continue;
            var heard=hit.Origin;
            Fix quantization=sensor.HearingUncertainty;
            // Snaps heard X and Z to multiples of the uncertainty, rounding half to even. For
            // example, with uncertainty 4, x 6 becomes 8 and x 10 becomes 8.
            if(!hit.Direct && quantization>Fix.Zero)
                heard=new(FixMath.Round(heard.X/quantization,MidpointRounding.ToEven)*quantization,
                    heard.Y,
                    FixMath.Round(heard.Z/quantization,MidpointRounding.ToEven)*quantization);
            // A repeat of the same position and source within the memory window is skipped.
            if(state.Activated && state.MemoryPosition==heard && state.SourceId==hit.SourceId && state.MemoryUntil>_tick)
                continue;
            WakeSenses(responder);
            state.MemoryPosition=heard; state.SourceId=hit.SourceId; state.MemoryTick=_tick;
            // Both windows start at the current tick; the checked additions throw on overflow.
            state.MemoryUntil=checked(_tick+Numeric.Ticks(sensor.HearingMemorySeconds));
            state.InvestigationUntil=checked(_tick+Numeric.Ticks(sensor.InvestigationHoldSeconds));
            V2d delta=heard.XZ-responder.Position.XZ;
            // Installations never turn, and very small offsets do not change facing.
            if(!_definitions.Actors[responder.DefinitionId].Installation && delta.LengthSquared>new Fix(1L))
                SetFacing(responder,FixMath.Atan2(delta.Z,delta.X));
            // The Noise payload is 1 for a direct reaction and 2 for an indirect one.
            Emit(EventKind.Noise,hit.SourceId,responder.Id,0L,-1,state.MemoryPosition,Fix.Zero,
                hit.Direct ? 1L : 2L,responder.Revision);
        }
        _hitScratch.Clear();
    }
    private static void MergeReaction(StableMap<long,HitObservation> responders,long id,HitObservation hit)
    {
        // The first hit for a responder is stored as is.
        if(!responders.TryGetValue(id,out var existing)) { responders[id]=hit; return; }
        // Keeps the hit with the higher Seq, breaking ties by the higher SourceId, so the result
        // does not depend on arrival order. Direct is ORed across both.
        var selected=(hit.Seq>existing.Seq || (hit.Seq==existing.Seq && hit.SourceId>existing.SourceId))?hit:existing;
        responders[id]=selected with{Direct=existing.Direct||hit.Direct};
    }
    private void BeginCombatTick()
    {
        // Repeated calls within one tick do nothing after the first.
        if(_combatScratchTick==_tick) return;
        _combatScratchTick=_tick;
        _fightTokens.Clear();
        _hitScratch.Clear();
        _cameraUpdates.Clear();
        ExpireSmoke();
        ExpireCombatEffects();
        TickEquipment();
        foreach(var actor in _actors)
        {
            TickFlightLifetime(actor);
            // An expired reveal is reset to 0 and the actor's sensor is invalidated.
            if(actor.RevealUntilTick!=0 && actor.RevealUntilTick<=_tick)
            {
                actor.RevealUntilTick=0; InvalidateSensor(actor);
            }
        }
        RefreshHearing(null);
        _expiredChannels.Clear();
        // Keys are collected first and removed afterwards, so the dictionary is not modified while
        // it is being enumerated.
        foreach(var key in _channelReady.Keys)
            if(!TryActor(key.Item1,out var caster) || !caster.Alive) _expiredChannels.Add(key);
        foreach(var key in _expiredChannels) _channelReady.Remove(key);
        _expiredCombatActors.Clear();
        // Combat state held by missing or dead actors is cancelled.
        foreach(var pair in _targetStates)
            if(!TryActor(pair.Key,out var holder) || !holder.Alive) _expiredCombatActors.Add(pair.Key);
        foreach(var id in _expiredCombatActors) CancelCombatActor(id);
        _expiredCombatActors.Clear();
    }
    /// <summary>
    /// Enemies are hostile to allies, summons and owned devices. Allies and summons are hostile to
    /// enemies, terrain and unowned devices. Every other pairing, and an actor with itself, is not
    /// hostile.
    /// </summary>
    private static bool Hostile(ActorState a,ActorState b)
    {
        if(a.Id==b.Id) return false;
        return a.Team==Team.Enemies
            ? b.Team is Team.Allies or Team.Summons || (b.Team==Team.Devices && b.OwnerId!=0)
            : (a.Team is Team.Allies or Team.Summons &&
                (b.Team is Team.Enemies or Team.Terrain || (b.Team==Team.Devices && b.OwnerId==0)));
    }
    /// <summary>
    /// Broader than Hostile: all devices are included regardless of owner.
    /// </summary>
    private static TeamMask TargetTeams(ActorState actor)
        => actor.Team==Team.Enemies ? TeamMask.Allies|TeamMask.Summons|TeamMask.Devices
            : TeamMask.Enemies|TeamMask.Devices|TeamMask.Terrain;
    /// <summary>
    /// Any change in pose, sensor, terrain, smoke or targeting changes the stamp and invalidates
    /// cached visibility.
    /// </summary>
    private ObservationStamp SenseStamp(ActorState a,ActorState b) => new(a.PoseRevision,a.SensorRevision,b.PoseRevision,b.SensorRevision,_terrainRevision,_smokeRevision,a.TargetId==b.Id);
    private V3d Eye(ActorState actor) => actor.Position+actor.SurfaceUp*_sensorProfiles[actor.SensorProfileId].EyeHeight;
    /// <summary>
    /// Without a body the aim point is at torso height along SurfaceUp. Wall bodies start from a
    /// point derived from Center plus End, rotated by facing.
    /// </summary>
    private V3d Aim(ActorState actor)
    {
        var body=_definitions.Actors[actor.DefinitionId].Body;
        if(body==null) return actor.Position+actor.SurfaceUp*CombatAbi.TorsoHeight;
        V2d rotated=Numeric.Rotate(body.Kind==ShapeKind.Wall ? (body.Center+body.End)*new Fix(32768L) : body.Center,actor.Facing);
        return actor.Position+new V3d(rotated.X,body.BaseHeight+body.Height*new Fix(52429L),rotated.Z);
    }
    /// <summary>
    /// Same placement as Aim, but at a caller-chosen fraction of body height.
    /// </summary>
    private V3d DamageSample(ActorState actor,Fix ratio)
    {
        var body=_definitions.Actors[actor.DefinitionId].Body;
        if(body==null) return actor.Position+actor.SurfaceUp*(CombatAbi.BodyHeight*ratio);
        V2d rotated=Numeric.Rotate(body.Kind==ShapeKind.Wall ? (body.Center+body.End)*new Fix(32768L) : body.Center,actor.Facing);
        return actor.Position+new V3d(rotated.X,body.BaseHeight+body.Height*ratio,rotated.Z);
    }
    internal bool CanObserve(ActorState observer,ActorState target)
    {
        // Status-hidden targets, disabled observers and dead targets are never visible.
        if(EffectStatusFlag(target.Id,2) || !observer.Enabled || !target.Alive) return false;
        // During an acquisition blackout, only targets on the allowed list can be observed.
        if(_statuses.TryGetValue(observer.Id,out var blackout) && blackout.AcquisitionUntil>_tick &&
            !blackout.AllowedTargets.Contains(target.Id))
            return false;
        var sensor=_sensorProfiles[observer.SensorProfileId];
        // Camera sensors skip the memo and answer through CameraReady.
        if(sensor.Camera) return CameraReady(observer,target);
        var key=new ObservationKey(observer.Id,target.Id);
        ObservationStamp stamp=SenseStamp(observer,target);
        if(_observations.TryGetValue(key,out var memo) && memo.Stamp==stamp) return memo.Visible;
        bool visible=ObservePoint(observer,target.Position,Aim(target),target.Layer,target.Id);
        _observations[key]=new(stamp,visible);
        return visible;
    }
    /// <summary>
    /// Builds the eye and facing once for reuse. An explicit facing is converted to a phase;
    /// otherwise the actor's current phase is used.
    /// </summary>
    private SightSample PrepareSight(ActorState actor,V3d? position=null,Fix? facing=null)
    {
        V3d origin=position??actor.Position;
        SensorProfile sensor=_sensorProfiles[actor.SensorProfileId];
        return new(actor,origin,origin+actor.SurfaceUp*sensor.EyeHeight,facing is Fix explicitFacing ?
            FixMath.Phase(explicitFacing) : actor.FacingPhase,
            sensor,_geometry.HeightAt(origin.XZ),EffectStatusFlag(actor.Id,5),
            sensor.IgnoreCover || EffectStatusFlag(actor.Id,4),
            sensor.SeeThroughSmoke || EffectStatusFlag(actor.Id,3));
    }
    private bool ObservePoint(ActorState observer,V3d position,V3d aim,LayerMask layer,long targetId,
        V3d? observerPosition=null,Fix? observerFacing=null)
    {
        if(!observer.Enabled || _sensorProfiles[observer.SensorProfileId].Range<=Fix.Zero) return false;
        var sight=PrepareSight(observer,observerPosition,observerFacing);
        return ObservePoint(in sight,position,aim,layer,targetId);
    }
    /// <summary>
    /// Checks run from cheapest to costliest: layer and elevation, a distance bound, range
    /// adjustments, cone, smoke, and line of sight last.
    /// </summary>
    private bool ObservePoint(in SightSample sight,V3d position,V3d aim,LayerMask layer,long targetId,
        Fix? groundHeight=null,Fix? concealment=null)
    {
        var sensor=sight.Sensor;
        if(!sight.Actor.Enabled || sensor.Range<=Fix.Zero || (sensor.Layers&layer)==0) return false;
        Fix elevation=position.Y-sight.Position.Y;
        if(!sight.IgnoreElevation && (elevation<sensor.MinElevation || elevation>sensor.MaxElevation)) return false;
        // The current target gets extra RetentionRange.
        Fix range=sensor.Range+(sight.Actor.TargetId==targetId ? sensor.RetentionRange : Fix.Zero);
        Fix distance=(position.XZ-sight.Position.XZ).Length;
        // Uses the largest range any later step could produce, so this early reject never excludes
        // a point that could pass.
        if(distance>range*FixMath.Max(Fix.One,_heightDetectionScale)) return false;
        Fix targetHeight=groundHeight is Fix explicitGround ? explicitGround :
            _geometry.HeightAt(position.XZ);
        // Range is scaled when the observer's ground is higher than the target's by at least the
        // threshold.
        if(sight.Ground-targetHeight>=_heightDetectionThreshold) range*=_heightDetectionScale;
        // Beyond reveal range, concealment clamped to 0..1 cuts range for non-air targets. For
        // example, concealment 0.25 turns range 20 into 15.
        if((layer&LayerMask.Air)==0 && !sight.IgnoreCover && distance>sensor.RevealRange)
            range*=Fix.One-FixMath.Clamp(concealment is Fix explicitCover ? explicitCover :
                _geometry.ConcealmentAt(position.XZ),Fix.Zero,Fix.One);
        // Targets near their ground height get a cover-adjusted range, which depends on whether
        // they are currently revealed.
        if(!sight.IgnoreCover && (layer&LayerMask.Air)==0 && position.Y-targetHeight<=new Fix(3277L))
        {
            bool revealedByUnit=targetId>0 && TryActor(targetId,out var mark) && mark.RevealUntilTick>_tick;
            range=_geometry.CoverRange(position.XZ,distance,range,revealedByUnit);
        }
        if(!SenseGeometry.InCone(sight.Eye,sight.Facing,aim,range,sensor.CloseRange,sensor.ConePhase)) return false;
        if(!sight.SeeThroughSmoke && (_geometry.SmokeLine(sight.Eye,aim) || SmokeCloudLine(sight.Eye,aim))) return false;
        return _geometry.LineOfSight(sight.Eye,aim);
    }
    /// <summary>
    /// Requires an enabled attack and source, and a living, targetable target that is not
    /// protected, subdued or invulnerable. The layer and elevation window must also match.
    /// </summary>
    private bool Compatible(ActorState source, ActorState target, AttackProfile attack, V3d? sourcePosition = null)
    {
        if(!attack.Enabled || !source.Enabled || !target.Alive ||
           (target.Flags&ActorFlags.Targetable)==0) return false;
        if((target.Flags&(ActorFlags.Protected|ActorFlags.Subdued|ActorFlags.Invulnerable))!=0 ||
           (attack.TargetLayers&target.Layer)==0)
            return false;
        Fix elevation=target.Position.Y-(sourcePosition??source.Position).Y;
        return elevation>=attack.MinElevation && elevation<=attack.MaxElevation;
    }
    private ResultCode AttackPermission(ActorState source, ActorState target, AttackProfile profile)
        => AttackPermissionAt(source,target,profile,source.Position,source.Facing,true);
    private V3d Muzzle(ActorState actor, AttackProfile attack)
    { return MuzzleAt(actor,attack.Muzzle,actor.Position,actor.Facing); }
    private void RevealActor(ActorState actor,long duration)
    {
        // Reveal only ever extends. For example, at tick 100 with previous 90, the sensor is
        // invalidated; with previous 150 and a new end of 180, only the revision bumps.
        long previous=actor.RevealUntilTick;
        long until=checked(_tick+duration);
        if(until<=previous) return;
        bool changed=previous<=_tick;
        actor.RevealUntilTick=until; actor.Revision++;
        if(changed) InvalidateSensor(actor);
    }
    private void EmitActorNoise(ActorState source,Fix radius)
    {
        // Noise starts at the muzzle of the actor's default attack profile, with the current tick
        // as its token.
        if(radius<=Fix.Zero || !source.Enabled) return;
        V3d origin=Muzzle(source,_attackProfiles[source.AttackProfileId]);
        ApplyNoise(new Command{Kind=CommandKind.Noise,ActorId=source.Id,Payload=new(){Radius=radius,Goal=origin,Token=_tick}});
    }
}
