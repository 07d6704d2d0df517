/*
 * Keeps the combat world's attack-chain and equipment state and advances it each tick. An ordinary
 * basic attack opens a trait contact group that projectile counts, charge counts and a scheduling
 * flag keep open. The first reported hit adds a crossfeed stack, and a group that drains with no
 * hit drops the stacks. Raising an actor's crossfeed epoch makes every group it still has open
 * stale. Anchors and rescue leases are kept by source id, and both rescue participants map to that
 * source. TickEquipment and AdvanceRescues move them through their phases, and the same file
 * rebuilds fog-of-war rows in bands and records squad formation offsets.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;

namespace Protocol1401.Combat;

public sealed partial class CombatWorld : IDisposable
{
    /// <summary>
    /// Raising the epoch makes every open group that recorded the old epoch fail the epoch checks
    /// in TraitHit, FinishTraitGroup and TraitSchedulingEnded, so hits still in flight cannot
    /// credit a broken chain. With forgetAttack, LastBasicStartTick is also cleared, and
    /// TickEquipment uses that field as its timeout base when no hit has been credited.
    /// </summary>
    void ResetCrossfeed(ActorState actor, bool forgetAttack = false)
    {
        actor.CrossfeedEpoch = checked(actor.CrossfeedEpoch + 1);
        actor.CrossfeedStacks = 0; actor.CrossfeedLastTick = actor.CrossfeedLastGroup = actor.CrossfeedTarget = 0;
        // LastBasicGroup is cleared before UpdateBasicReady so that the recompute sees the reset
        // chain.
        actor.LastBasicGroup = 0; UpdateBasicReady(actor);
        if (forgetAttack) actor.LastBasicStartTick = 0;
        actor.Revision++;
    }

    /// <summary>
    /// Only an attack that is not cast, has no channel and uses the actor's own AttackProfileId
    /// counts toward crossfeed.
    /// </summary>
    bool OrdinaryBasic(ActorState source, int profileId, bool cast, long channelId) =>
        !cast && channelId == 0 && profileId == source.AttackProfileId;

    /// <summary>
    /// Because &amp;&amp; binds tighter than ||, this is false only for an ordinary basic attack by
    /// an actor with crossfeed stacks, at a time when the group table already holds
    /// Limits.MaxCommands entries or the id counter has reached long.MaxValue.
    /// </summary>
    bool CanStartTraitAttack(ActorState source, int profileId, bool cast, long channelId) =>
        !OrdinaryBasic(source, profileId, cast, channelId) ||
        _definitions.Actors[source.DefinitionId].CrossfeedMaxStacks == 0 ||
        _traitGroups.Count < _init.Limits.MaxCommands && _nextTraitGroupId < long.MaxValue;

    /// <summary>
    /// Returns the new group id, or 0 when no group is tracked. An uncast, unchanneled attack with
    /// another profile breaks the chain and forgets the start tick. A cast or channelled attack
    /// returns 0 and leaves the stacks as they are.
    /// </summary>
    long BeginTraitGroup(ActorState source, long targetId, int profileId, bool cast, long channelId)
    {
        if (!OrdinaryBasic(source, profileId, cast, channelId))
        {
            if (!cast && channelId == 0) ResetCrossfeed(source, true); return 0;
        }
        var d = _definitions.Actors[source.DefinitionId];
        // A CrossfeedTarget of 0 means no target is tracked, so only switching from one real
        // target to another resets the chain.
        if (source.CrossfeedTarget != 0 && source.CrossfeedTarget != targetId) ResetCrossfeed(source);
        // The start tick is recorded even for actors without crossfeed stacks, before the early
        // return below.
        source.LastBasicStartTick = _tick;
        if (d.CrossfeedMaxStacks == 0) return 0;
        // The group keeps the current epoch and start tick, so a later reset or a newer group can
        // outrank it.
        long id = checked(_nextTraitGroupId++); source.CrossfeedTarget = targetId; source.LastBasicGroup = id;
        _traitGroups.Add(id, new TraitContactGroup {
            Id=id, SourceId=source.Id, TargetId=targetId, Epoch=source.CrossfeedEpoch, Started=_tick, ProfileId=profileId });
        return id;
    }

    void TraitHit(long groupId, long recipientId)
    {
        // Reported is set before the actor checks, so only the first report of a group is ever
        // considered, even when that report is rejected.
        if (!_traitGroups.TryGetValue(groupId, out var g) || g.Reported) return; g.Reported = true;
        // A group whose id is not above CrossfeedLastGroup arrived out of order behind a group
        // that was already resolved, so it is ignored.
        if (!TryActor(g.SourceId, out var source) || !source.Enabled || g.Epoch != source.CrossfeedEpoch || g.Id <= source.CrossfeedLastGroup) return;
        var d=_definitions.Actors[source.DefinitionId];
        // With a cap of 3: the same recipient at 2 stacks gives 3, and again gives min(3,4)=3. A
        // different recipient restarts the count at 1.
        source.CrossfeedStacks=FixMath.Min(d.CrossfeedMaxStacks,source.CrossfeedTarget==recipientId?source.CrossfeedStacks+1:1);
        source.CrossfeedTarget=recipientId; source.CrossfeedLastGroup=g.Id; source.CrossfeedLastTick=_tick; source.Revision++;
        UpdateBasicReady(source);
    }

    void FinishTraitGroup(long id)
    {
        // A group closes only after scheduling has ended and both its projectile and charge counts
        // are back to zero.
        if (!_traitGroups.TryGetValue(id,out var g) || g.Scheduling || g.Projectiles != 0 || g.Charges != 0) return;
        // The group is removed before the eligibility checks, so a drained group never lingers.
        // Only a current, unreported group goes on to break the chain.
        _traitGroups.Remove(id); if (g.Reported || !TryActor(g.SourceId,out var source) || !source.Enabled || source.CrossfeedEpoch!=g.Epoch || g.Id <= source.CrossfeedLastGroup) return;
        // The stacks drop to zero, but the target, group and tick are recorded, so the miss counts
        // as the latest resolved attack and the timeout restarts from now.
        source.CrossfeedStacks=0; source.CrossfeedTarget=g.TargetId; source.CrossfeedLastGroup=g.Id; source.CrossfeedLastTick=_tick; source.Revision++;
        UpdateBasicReady(source);
    }

    void TraitSchedulingEnded(long id, ResultCode result)
    {
        if (!_traitGroups.TryGetValue(id,out var g)) return; g.Scheduling=false;
        // A failed schedule resets the chain if the group is still current. That raises the epoch,
        // so the FinishTraitGroup call that follows only removes the group.
        if (result != ResultCode.Ok && TryActor(g.SourceId,out var source) && g.Epoch == source.CrossfeedEpoch) ResetCrossfeed(source);
        FinishTraitGroup(id);
    }

    /// <summary>
    /// Adds delta to the group's projectile count, throwing on overflow, and retries closing the
    /// group. An unknown id is ignored.
    /// </summary>
    void TraitProjectile(long id,int delta) { if (_traitGroups.TryGetValue(id,out var g)) { g.Projectiles=checked(g.Projectiles+delta); FinishTraitGroup(id); } }
    void TraitCharge(long id,int delta) { if (_traitGroups.TryGetValue(id,out var g)) { g.Charges=checked(g.Charges+delta); FinishTraitGroup(id); } }

    /// <summary>
    /// Returns a movement speed factor and turns the stored drive heading, so each call changes
    /// actor state. It returns 1 when the actor has no turn rate or the goal lies within a squared
    /// distance of 1.
    /// </summary>
    Fix DriveScale(ActorState actor, V3d goal)
    {
        var definition = _definitions.Actors[actor.DefinitionId];
        var to = goal.XZ - actor.Position.XZ;
        if (definition.DriveTurnRate == 0 || to.LengthSquared <= new Fix(1)) return 1;
        to *= 1 / to.Length;
        var forward = new V2d(FixTrig.Cos(actor.FacingPhase), FixTrig.Sin(actor.FacingPhase));
        // Both vectors are unit length, so amount is the sine of the angle between facing and
        // goal. It is 0 straight ahead, giving DriveForwardScale, and ±1 sideways, giving
        // DriveSideScale.
        var amount = to.Cross(forward);
        var scale = definition.DriveForwardScale + (definition.DriveSideScale - definition.DriveForwardScale) * amount * amount;
        // Without a stored heading, the heading starts on the goal direction, so the first call
        // has no turn to make.
        var heading = actor.HasDriveHeading ? actor.DriveHeading : to;
        // The signed angle from heading to goal is clamped to DriveTurnRate / TickRate per call.
        var turn = FixMath.Clamp(FixMath.Atan2(heading.Cross(to), heading.Dot(to)), -definition.DriveTurnRate / CombatAbi.TickRate, definition.DriveTurnRate / CombatAbi.TickRate);
        heading = Numeric.Rotate(heading, turn);
        heading *= 1 / heading.Length;
        actor.DriveHeading = heading; actor.HasDriveHeading = true;
        // The result is multiplied by the cosine between the turned heading and the goal, clamped
        // at zero, so a heading still pointing away from the goal yields 0 speed.
        return scale * FixMath.Max((Fix)0, heading.Dot(to));
    }

    bool RescueHeld(long id) => _rescueParticipants.ContainsKey(id);
    /// <summary>
    /// Movement is held for any rescue participant, and for an anchor source while its anchor is
    /// still deploying or folding.
    /// </summary>
    bool EquipmentMovementHeld(long id) => RescueHeld(id) || _anchors.TryGetValue(id,out var a) && a.Phase!=EquipmentPhase.Anchored;
    /// <summary>
    /// Equipment needs an enabled actor with no anchor, no rescue role and no Anchored flag, no
    /// surface nodes, no altitude or flight transition, and no push still running at this tick.
    /// </summary>
    bool EquipmentCompatible(ActorState actor) =>
        actor.Enabled && !RescueHeld(actor.Id) && !_anchors.ContainsKey(actor.Id) &&
        (actor.Flags & ActorFlags.Anchored) == 0 && actor.SurfaceNodes.Length == 0 &&
        !actor.ChangingAltitude && !actor.FlightAscending && !actor.FlightReturning &&
        (!_statuses.TryGetValue(actor.Id,out var status) || status.PushUntil <= _tick);

    /// <summary>
    /// Cancels the actor's unchanneled prepared attacks, its navigation, its route and its
    /// crossfeed chain. The loop walks from the end so that it stays valid if finishing an entry
    /// removes it from the list.
    /// </summary>
    void CancelOrdinaryPreparation(long id)
    {
        var list = AttacksFor(id);
        for (int i = list.Count - 1; i >= 0; i--) if (list[i].ChannelId <= 0) FinishPrepared(list[i], ResultCode.Cancelled);
        CancelNavigation(id);
        if (TryActor(id, out var a)) { a.Route = Array.Empty<V3d>(); a.RouteCursor = 0; ResetCrossfeed(a); }
    }

    /// <summary>
    /// Any operation other than Start targets the active anchor and needs its exact token and
    /// generation. Cancel ends the anchor at once, and every other operation starts the fold.
    /// </summary>
    ResultCode ApplyAnchor(Command command, ActorState source)
    {
        var p = command.Payload;
        if (command.Flags != 0 || p.Token <= 0) return ResultCode.InvalidInput;
        if (p.EquipmentOperation != EquipmentOperation.Start)
        {
            if (!_anchors.TryGetValue(source.Id,out var active)) return ResultCode.Cancelled;
            if (p.Token != active.Token || p.Generation != active.Generation) return ResultCode.StaleRevision;
            if (p.EquipmentOperation == EquipmentOperation.Cancel) EndAnchor(active, ResultCode.Cancelled); else BeginAnchorFold(active);
            return ResultCode.Ok;
        }
        var d = _definitions.Actors[source.DefinitionId];
        if (d.AnchorDurationSeconds <= 0) return ResultCode.InvalidInput;
        // A Start token must be above both the last equipment token and the last anchor token, so
        // a replayed or older command is rejected.
        if (p.Generation != source.CommandGeneration || p.Token <= source.LastEquipmentToken || p.Token <= source.LastAnchorToken) return ResultCode.StaleRevision;
        if (!EquipmentCompatible(source)) return ResultCode.Blocked;
        var until = checked(_tick + Numeric.Ticks(d.AnchorDurationSeconds));
        var deploy = checked(_tick + Numeric.Ticks(d.AnchorDeploySeconds));
        var anchor = new AnchorEquipment { SourceId = source.Id, Token = p.Token, Generation = source.CommandGeneration,
            Started = _tick, Until = until, PhaseUntil = deploy, Origin = source.Position,
            CommandSeq = command.Seq, Phase = deploy == _tick ? EquipmentPhase.Anchored : EquipmentPhase.Deploy };
        // The Anchored flag is applied for duration plus recovery ticks, so it lasts through the
        // fold. If applying it fails, no token or anchor is recorded.
        var status = ApplyFlagsCommand(source, command with { Payload = p with {
            FlagMask = ActorFlags.Anchored, FlagValue = ActorFlags.Anchored, DurationTicks = checked(Numeric.Ticks(d.AnchorDurationSeconds) + Numeric.Ticks(d.AnchorRecoverySeconds)) } });
        if (status != ResultCode.Ok) return status;
        source.LastEquipmentToken = p.Token;
        _anchors.Add(source.Id, anchor); CancelOrdinaryPreparation(source.Id); UpdateBasicReady(source);
        return ResultCode.Ok;
    }

    /// <summary>
    /// Calling this again during a fold changes nothing. With zero recovery time the anchor ends
    /// with Ok at once. The _byId lookup requires the source actor to still exist.
    /// </summary>
    void BeginAnchorFold(AnchorEquipment anchor)
    {
        if (anchor.Phase==EquipmentPhase.Fold) return;
        anchor.Phase=EquipmentPhase.Fold; var source=_byId[anchor.SourceId];
        anchor.PhaseUntil=checked(_tick+Numeric.Ticks(_definitions.Actors[source.DefinitionId].AnchorRecoverySeconds));
        source.Revision++; UpdateBasicReady(source); if (anchor.PhaseUntil <= _tick) EndAnchor(anchor,ResultCode.Ok);
    }

    /// <summary>
    /// Returns true when the command was held until the fold ends. It returns false when there is
    /// no anchor or the fold ended at once, so the caller can run the command now.
    /// </summary>
    bool FoldAnchorForCommand(ActorState source, Command command)
    {
        if (!_anchors.TryGetValue(source.Id,out var anchor)) return false;
        BeginAnchorFold(anchor); if (!_anchors.ContainsKey(source.Id)) return false;
        // Only one command can wait, and an earlier one receives a Cancelled result.
        if (anchor.Deferred is { } old) Emit(EventKind.CommandResult,source.Id,0,old.Seq,-1,default,default,0,0,ResultCode.Cancelled);
        anchor.Deferred=command; return true;
    }

    void EndAnchor(AnchorEquipment anchor, ResultCode result)
    {
        // Ending happens only once, because the dictionary removal guards against repeats.
        if (!_anchors.Remove(anchor.SourceId)) return;
        if (TryActor(anchor.SourceId,out var source)) { ReleaseAnchor(source,false); UpdateBasicReady(source); }
        // When the actor is gone, source is null and the event falls back to the anchor's origin.
        Emit(EventKind.Presentation,anchor.SourceId,anchor.SourceId,anchor.CommandSeq,1,source?.Position ?? anchor.Origin,default,CombatAbi.EquipmentCompletedFlag,0,result);
        if (anchor.Deferred is { } command)
        {
            // A held command is validated and executed again, with ExpectedRevision cleared, only
            // when the anchor ended with Ok. Otherwise it is reported with the anchor's result,
            // for example Cancelled.
            var apply=result; if(apply==ResultCode.Ok){command=command with{ExpectedRevision=0}; apply=ValidateCommand(command,out var actor); if(apply==ResultCode.Ok)apply=ExecuteCommand(command,actor);}
            Emit(EventKind.CommandResult,anchor.SourceId,0,command.Seq,-1,default,default,0,0,apply);
        }
    }

    ResultCode ApplyRescue(Command command, ActorState source)
    {
        var p=command.Payload;
        // Rescue has no fold, so Fold is invalid input.
        if(command.Flags!=0||p.Token<=0||p.EquipmentOperation==EquipmentOperation.Fold) return ResultCode.InvalidInput;
        if(p.EquipmentOperation==EquipmentOperation.Cancel)
        {
            if(!_rescues.TryGetValue(source.Id,out var active))return ResultCode.Cancelled;
            if(p.Token!=active.Token||p.Generation!=active.SourceGeneration)return ResultCode.StaleRevision;
            EndRescue(active,ResultCode.Cancelled);return ResultCode.Ok;
        }
        if(p.Generation!=source.CommandGeneration||p.Token<=source.LastEquipmentToken)return ResultCode.StaleRevision;
        var d=_definitions.Actors[source.DefinitionId];
        if(d.WinchDurationSeconds<=0)return ResultCode.InvalidInput;
        // A TargetId of 0 makes the source rescue itself.
        long recipientId=command.TargetId==0?source.Id:command.TargetId;
        if(!TryActor(recipientId,out var recipient))return ResultCode.MissingActor;
        if(!EquipmentCompatible(source)||!EquipmentCompatible(recipient))return ResultCode.Blocked;
        // Allies and Summons count as one side, and any other team is allied only with itself.
        bool ally=source.Team==recipient.Team||(source.Team is Team.Allies or Team.Summons)&&(recipient.Team is Team.Allies or Team.Summons);
        if(!ally)return ResultCode.Protected;
        if(_definitions.Actors[recipient.DefinitionId].Weight>d.WinchMaxWeight||(recipient.Position-source.Position).Length>d.WinchRange)return ResultCode.OutOfRange;
        if(_geometry.TraceShot(Eye(source),Aim(recipient),new Fix(1311)).Hit)return ResultCode.Blocked;
        // For a self-rescue the goal lies WinchDistance away from the source, opposite p.Goal.
        // With the source at x=0, p.Goal at x=10 and WinchDistance 4, the goal is x=-4. For
        // another recipient the goal lies WinchStopDistance from the source, along the line toward
        // the recipient.
        var toward=(source.Id==recipient.Id?p.Goal.XZ:recipient.Position.XZ)-source.Position.XZ;
        // When the goal direction is shorter than 1 squared, the facing direction is used instead
        // so that normalising does not divide by a near-zero length.
        if(toward.LengthSquared<=new Fix(1))toward=new V2d(FixTrig.Cos(source.FacingPhase),FixTrig.Sin(source.FacingPhase));
        toward*=1/toward.Length;
        var point=source.Position.XZ+toward*(source.Id==recipient.Id?-d.WinchDistance:d.WinchStopDistance);
        var lease=new RescueLease{SourceId=source.Id,RecipientId=recipient.Id,Token=p.Token,SourceGeneration=source.CommandGeneration,
            RecipientGeneration=recipient.CommandGeneration,Started=_tick,Until=checked(_tick+Numeric.Ticks(d.WinchDurationSeconds)),
            CommandSeq=command.Seq,Origin=source.Position,Goal=new V3d(point.X,recipient.Position.Y,point.Z)};
        // EquipmentCompatible has already excluded both actors from any rescue, so these Adds
        // don't meet keys that already exist. Each participant maps to the lease's source id.
        _rescues.Add(source.Id,lease); _rescueParticipants.Add(source.Id,source.Id);
        if(recipient.Id!=source.Id)_rescueParticipants.Add(recipient.Id,source.Id);
        source.LastEquipmentToken=p.Token; CancelOrdinaryPreparation(source.Id); if(recipient.Id!=source.Id)CancelOrdinaryPreparation(recipient.Id);
        source.Revision++; recipient.Revision++;
        return ResultCode.Ok;
    }

    void EndRescue(RescueLease lease, ResultCode result)
    {
        // The removal guard makes ending idempotent, and both participant entries are released
        // together.
        if(!_rescues.Remove(lease.SourceId))return; _rescueParticipants.Remove(lease.SourceId);_rescueParticipants.Remove(lease.RecipientId);
        if(TryActor(lease.SourceId,out var source))source.Revision++;if(TryActor(lease.RecipientId,out var recipient))recipient.Revision++;
        Emit(EventKind.Presentation,lease.SourceId,lease.RecipientId,lease.CommandSeq,2,recipient?.Position??lease.Goal,default,CombatAbi.EquipmentCompletedFlag,0,result);
    }

    void CancelEquipmentFor(long actorId)
    {
        if(_anchors.TryGetValue(actorId,out var anchor))EndAnchor(anchor,ResultCode.Cancelled);
        // Looks up the lease through the participant map, so either the source or the recipient
        // ends the lease.
        if(_rescueParticipants.TryGetValue(actorId,out long source)&&_rescues.TryGetValue(source,out var lease))EndRescue(lease,ResultCode.Cancelled);
    }

    void TickEquipment()
    {
        foreach (var actor in _actors)
        {
            var d=_definitions.Actors[actor.DefinitionId];
            // The timeout counts from the last resolved group, or from the last basic start when
            // none has resolved. With last=100 and a timeout of 60 ticks, tick 161 resets the
            // chain and tick 160 does not.
            long last=actor.CrossfeedLastTick != 0 ? actor.CrossfeedLastTick : actor.LastBasicStartTick;
            if (d.CrossfeedMaxStacks > 0 && actor.CrossfeedTarget != 0 && _tick - last > Numeric.Ticks(d.CrossfeedTimeoutSeconds)) ResetCrossfeed(actor);
        }
        if(_anchors.Count==0) return;
        foreach (var actor in OrderedActors())
        {
            if(!_anchors.TryGetValue(actor.Id,out var anchor)) continue;
            // The anchor is cancelled if the source is gone, disabled or given a new command
            // generation, has drifted beyond a squared distance of 7 from its origin, or has lost
            // the Anchored flag.
            if(!TryActor(anchor.SourceId,out var source)||!source.Enabled||source.CommandGeneration!=anchor.Generation||(source.Position-anchor.Origin).LengthSquared>new Fix(7)||(source.Flags&ActorFlags.Anchored)==0)
            {EndAnchor(anchor,ResultCode.Cancelled);continue;}
            if(anchor.Phase==EquipmentPhase.Fold){if(_tick>=anchor.PhaseUntil)EndAnchor(anchor,ResultCode.Ok);continue;}
            // When the duration ends, the fold starts, so recovery time is added after Until.
            if(_tick>=anchor.Until){BeginAnchorFold(anchor);continue;}
            if(anchor.Phase==EquipmentPhase.Deploy && _tick>=anchor.PhaseUntil)
            {anchor.Phase=EquipmentPhase.Anchored;source.Revision++;UpdateBasicReady(source);}
        }
    }

    void AdvanceRescues()
    {
        if(_rescues.Count==0)return;
        // Declared outside the loop because the TryActor that sets it sits inside a short-circuit
        // chain and may not run.
        ActorState target=default!;
        foreach (var actor in OrderedActors())
        {
            if(!_rescues.TryGetValue(actor.Id,out var lease))continue;
            // Source drift is checked only when source and recipient differ, since a self-rescue
            // moves the source itself. Line of sight is traced again on every tick.
            if(!TryActor(lease.SourceId,out var source)||!source.Enabled||!TryActor(lease.RecipientId,out target)||!target.Enabled||
                source.CommandGeneration!=lease.SourceGeneration||target.CommandGeneration!=lease.RecipientGeneration||
                (source.Id!=target.Id&&(source.Position-lease.Origin).LengthSquared>new Fix(7))||(source.Flags&ActorFlags.Anchored)!=0L||
                (target.Flags&ActorFlags.Anchored)!=0L||source.ChangingAltitude||target.ChangingAltitude||
                source.SurfaceNodes.Length!=0||target.SurfaceNodes.Length!=0||_tick>=lease.Until||
                _geometry.TraceShot(Eye(source),Aim(target),new Fix(1311)).Hit){EndRescue(lease,ResultCode.Cancelled);continue;}
            var def=_definitions.Actors[source.DefinitionId];
            var p=target.Position;
            var g=lease.Goal;
            bool elevated=(target.Flags&ActorFlags.Airborne)!=0L;
            // For a target on the ground, the goal height follows the terrain, so arrival is
            // measured along the ground.
            if(!elevated)g=g with{Y=_geometry.HeightAt(g.XZ)};
            var delta=g-p;
            Fix len=delta.Length;
            if(len<=new Fix(3277)){EndRescue(lease,ResultCode.Ok);continue;}
            // The step is at most WinchSpeed/CombatAbi.TickRate and never overshoots. A speed of 6 at distance 1
            // moves a fifth of the way.
            var next=p+delta*FixMath.Min((Fix)1,def.WinchSpeed/CombatAbi.TickRate/len);
            if(!elevated)next=next with{Y=_geometry.HeightAt(next.XZ)};
            // The step is swept against the target's body, and the target ends where the sweep
            // stops.
            var sweep=SweepBody(target,p,next,true);
            var position=sweep.Position;
            SetPosition(target,position,elevated?target.SurfaceUp:_geometry.SurfaceUp(position.XZ));
            target.Velocity=(target.Position-p)*CombatAbi.TickRate;target.RelativeElevation=target.Position.Y-_geometry.HeightAt(target.Position.XZ);
            if(target.Position!=p)Emit(EventKind.Moved,target.Id,default,lease.CommandSeq,-1,target.Position,default,0,target.PoseRevision,ResultCode.Ok);
            // A sweep that is not open, or a move shorter than Fix(66), ends the lease as Blocked
            // so that the winch cannot stall forever.
            if(!sweep.Open||(target.Position-p).Length<new Fix(66)){EndRescue(lease,ResultCode.Blocked);continue;}
            // Arrival is checked again after the move, so reaching the goal on this step ends with
            // Ok now rather than on the next tick.
            if((target.Position-g).Length<=new Fix(3277))EndRescue(lease,ResultCode.Ok);
        }
    }

    /// <summary>
    /// Clears and refills the shared buffer with every actor whose definition uses crossfeed, drive
    /// turning or anchoring.
    /// </summary>
    FrameSlice<TraitView> GetTraitViews()
    {
        _traitViews.Clear();
        foreach (var actor in _actors)
        {
            var d=_definitions.Actors[actor.DefinitionId];
            if(d.CrossfeedMaxStacks>0||d.DriveTurnRate>(Fix)0||d.AnchorDurationSeconds>(Fix)0)
                _traitViews.Add(new(actor.Id,actor.CrossfeedTarget,actor.CrossfeedStacks,actor.CrossfeedLastGroup,actor.CrossfeedLastTick,actor.CrossfeedEpoch,actor.LastBasicGroup,actor.LastBasicStartTick,actor.HasDriveHeading,BasicIntervalScale(actor),actor.DriveHeading));
        }
        return _traitViews.View;
    }

    /// <summary>
    /// Lists anchors and then rescues. An anchor repeats its source id, generation and origin in
    /// both slots, and a rescue reports Until as both phase end and end, with phase Reel.
    /// </summary>
    FrameSlice<EquipmentView> GetEquipmentViews()
    {
        _equipmentViews.Clear();
        foreach(var a in _anchors.Values)_equipmentViews.Add(new(EquipmentKind.Anchor,a.SourceId,a.SourceId,a.Token,a.Generation,a.Generation,a.Started,a.PhaseUntil,a.Until,a.Phase,a.Origin,a.Origin));
        foreach(var l in _rescues.Values)_equipmentViews.Add(new(EquipmentKind.Rescue,l.SourceId,l.RecipientId,l.Token,l.SourceGeneration,l.RecipientGeneration,l.Started,l.Until,l.Until,EquipmentPhase.Reel,l.Origin,l.Goal));
        return _equipmentViews.View;
    }

    void ClearEquipment()
    {
        // Each anchor's flag is released on its actor before the tables are cleared, working from
        // a snapshot of the values.
        foreach(var anchor in _anchors.Values.ToArray())if(TryActor(anchor.SourceId,out var source))ReleaseAnchor(source,false);
        // Group ids restart at 1 and epochs at 1, so the cleared state matches a fresh world.
        _anchors.Clear();_rescues.Clear();_rescueParticipants.Clear();_traitGroups.Clear();_nextTraitGroupId=1;
        foreach(var actor in _actors)
        {
            actor.CrossfeedEpoch=1;
            actor.LastBasicStartTick=actor.LastBasicGroup=actor.CrossfeedLastTick=actor.CrossfeedLastGroup=actor.CrossfeedTarget=0;
            actor.CrossfeedStacks=0;actor.HasDriveHeading=false;actor.DriveHeading=default;
        }
    }

    /// <summary>
    /// Exchanges table and counter references with the other world rather than copying entries.
    /// </summary>
    void SwapEquipment(CombatWorld other)
    {
        (other._anchors,_anchors)=(_anchors,other._anchors);
        (other._rescues,_rescues)=(_rescues,other._rescues);
        (other._rescueParticipants,_rescueParticipants)=(_rescueParticipants,other._rescueParticipants);
        (other._traitGroups,_traitGroups)=(_traitGroups,other._traitGroups);
        (other._nextTraitGroupId,_nextTraitGroupId)=(_nextTraitGroupId,other._nextTraitGroupId);
    }

    void UpdateFog()
    {
        // A cell size of zero or less disables fog entirely.
        if (_fogCellSize <= 0)
        {
            _fog = [];
            _fogWidth = _fogHeight = 0;
            return;
        }
        var bounds = _init.Terrain.Bounds;
        if (_fogEpoch != _epoch)
        {
            _fogEpoch = _epoch; _fogStamp = 0; _fogRevision = 0;
            var cell = _fogCellSize;
            // Cell counts round up and are at least 1, and the steps below are recomputed from
            // those counts so the cells tile the bounds exactly. A span of 100 with a cell size of
            // 30 gives 4 cells of 25.
            _fogWidth = FixMath.Max(1, (int)FixMath.Ceiling((bounds.MaxX - bounds.MinX) / cell));
            _fogHeight = FixMath.Max(1, (int)FixMath.Ceiling((bounds.MaxZ - bounds.MinZ) / cell));
            _fog = new byte[_fogWidth * _fogHeight];
            _fogPoints = new V3d[_fog.Length];
            _fogConcealment = new Fix[_fog.Length];
            var stepX = (bounds.MaxX - bounds.MinX) / _fogWidth;
            var stepZ = (bounds.MaxZ - bounds.MinZ) / _fogHeight;
            for (int cz = 0; cz < _fogHeight; cz++) for (int cx = 0; cx < _fogWidth; cx++)
            {
                // Each cell is sampled at a fixed offset inside it, and the height and concealment
                // found there are cached for later passes.
                var point = new V2d(bounds.MinX + ((Fix)cx + new Fix(32768)) * stepX, bounds.MinZ + ((Fix)cz + new Fix(32768)) * stepZ);
                var index = cz * _fogWidth + cx;
                _fogPoints[index] = new(point.X, _geometry.HeightAt(point), point.Z);
                _fogConcealment[index] = _geometry.ConcealmentAt(point);
            }
        }
        // The stamp hashes the terrain and smoke revisions with the pose, sensor and enabled state
        // of each Allies or Summons actor. Any change sets bits 0 to 2 of the dirty-row mask.
        ulong stamp = unchecked((ulong)(_terrainRevision * 397 ^ _smokeRevision));
        foreach (var actor in _actors) if (actor.Team is Team.Allies or Team.Summons)
                stamp = unchecked(stamp * 1099511628211UL ^ (ulong)(actor.PoseRevision * 397 ^ actor.SensorRevision * 17 ^ (actor.Enabled ? actor.Id : 0)));
        if (stamp != _fogStamp || _fogRevision == 0) { _fogStamp = stamp; _fogDirtyRows = 7; }
        // The first pass after a rebuild scans every row. After that, each tick scans only rows
        // whose index modulo FogRefreshTicks equals tick modulo FogRefreshTicks.
        int band = _fogRevision == 0 ? -1 : (int)(_tick % FogRefreshTicks);
        // A band whose dirty bit is clear skips this tick entirely, and _fogRevision does not
        // advance.
        if (band >= 0 && (_fogDirtyRows & (1 << band)) == 0) return;
        int stride = band < 0 ? 1 : FogRefreshTicks, start = band < 0 ? 0 : band;
        for (int z = start; z < _fogHeight; z += stride) for (int x = 0; x < _fogWidth; x++)
        {
            // Every cell in a scanned row that has ever been seen is lowered to 110, so it is back
            // at 255 after this pass only if it is observed again. Cells still at 0 stay unseen.
            int index = z * _fogWidth + x; if (_fog[index] != 0) _fog[index] = 110;
        }
        var width = (bounds.MaxX - bounds.MinX) / _fogWidth;
        var height = (bounds.MaxZ - bounds.MinZ) / _fogHeight;
        foreach (var actor in _actors)
        {
            if (!actor.Enabled || actor.Team is not (Team.Allies or Team.Summons)) continue;
            var sample = PrepareSight(actor);
            var sensor = sample.Sensor;
            // The search box widens by _heightDetectionScale, never by less than 1x.
            var range = sensor.Range * FixMath.Max(1, _heightDetectionScale);
            int minX = FixMath.Clamp((int)((actor.Position.X - range - bounds.MinX) / width), 0, _fogWidth - 1);
            int maxX = FixMath.Clamp((int)((actor.Position.X + range - bounds.MinX) / width), 0, _fogWidth - 1);
            int minZ = FixMath.Clamp((int)((actor.Position.Z - range - bounds.MinZ) / height), 0, _fogHeight - 1);
            int maxZ = FixMath.Clamp((int)((actor.Position.Z + range - bounds.MinZ) / height), 0, _fogHeight - 1);
            // Moves to the first row at or after minZ whose index matches the band. With
            // FogRefreshTicks 3, band 1 and minZ 5: 5 + (1 - 2 + 3) % 3 = 7.
            int firstZ = band < 0 ? minZ : minZ + (band - minZ % FogRefreshTicks + FogRefreshTicks) % FogRefreshTicks;
            for (int z = firstZ; z <= maxZ; z += stride) for (int x = minX; x <= maxX; x++)
            {
                int index = z * _fogWidth + x;
                if (_fog[index] == 255) continue;
                var p = _fogPoints[index];
                // Each cell is checked for a sight line from the sensor to its cached point and to
                // a point TorsoHeight above it. Cells already at 255 are skipped, since another
                // actor has seen them this pass.
                if (ObservePoint(in sample, p, p + new V3d(0, CombatAbi.TorsoHeight, 0), LayerMask.Ground, -1,
                    p.Y, _fogConcealment[index])) _fog[index] = 255;
            }
        }
        // A full pass clears every dirty bit, and a banded pass clears only its own bit.
        _fogDirtyRows = band < 0 ? 0 : _fogDirtyRows & ~(1 << band);
        _fogRevision++;
        _fogMilliseconds = 0;
    }

    /// <summary>
    /// Stores each enabled teammate's offset from the leader, scaled down to at most
    /// _formationRadius. With a radius of 5, an offset of length 10 shrinks to 5 and one of length
    /// 3 is kept as it is.
    /// </summary>
    void CaptureFormation(long leaderId)
    {
        if (!TryActor(leaderId, out var leader)) return;
        foreach (var actor in _actors)
        {
            if (actor.Team != leader.Team || !actor.Enabled) continue;
            var offset = actor.Position.XZ - leader.Position.XZ;
            actor.FormationOffset = offset * FixMath.Min(1, _formationRadius / FixMath.Max(_formationRadius, offset.Length));
        }
    }

    /// <summary>
    /// Only an enabled, unselected Allies actor with no pending player movement follows, in Follow
    /// mode, an enabled formation leader.
    /// </summary>
    bool FollowingLeader(ActorState actor) => _movementMode == SquadMovementMode.Follow &&
        actor.Team == Team.Allies && actor.Enabled && actor.Id != _selectedActorId && !PlayerMovementPending(actor) &&
        TryActor(_formationLeaderId, out var leader) && leader.Enabled;
}
