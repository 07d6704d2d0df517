/*
 * Handles what actors hear and what cameras see, plus weapon muzzle placement, attack checks and
 * setup before the first tick. Noise commands store one hearing contact per observer and source in
 * _hearing; RefreshHearing either applies the new contacts at once or sweeps the whole table, and
 * ApplyHearingObservation turns a contact into facing changes or enemy investigation memory.
 * Cameras keep a CameraSight with sixteen occlusion distances, rebuilt when terrain or facing
 * changes. TickCameras builds up per-target exposure from CameraObserves, and smoke clouds and
 * disabling effects cut that sight. The Reconfigure methods only accept changes while the world is
 * initialized and has not run a tick.
 */
using System.Runtime.CompilerServices;

namespace Protocol1401.Combat;
public sealed partial class CombatWorld:IDisposable
{
 ResultCode ApplyNoise(Command command)
 {
  CommandPayload payload=command.Payload;
  // Token is an optional origin tick, which must lie between zero and the current tick; any set
  // flag is rejected.
  if(command.Flags!=0||payload.Token<0||payload.Token>_tick)return ResultCode.InvalidInput;
  ActorState issuer;
  // ActorId 0 is a noise with no source actor; any other issuer must exist and be enabled.
  if(command.ActorId!=0&&(!TryActor(command.ActorId,out issuer)||!issuer.Enabled))return ResultCode.Dead;
  TryActor(command.ActorId,out var sourceIssuer);
  // A zero token means the noise happens now; a past token ages the contact, so it can already be
  // outside an observer's memory window.
  long origin=payload.Token==0?_tick:payload.Token;
  TeamMask teams=payload.Teams;
  // An All mask from an issuer is narrowed to its opponents: enemies and unowned devices are heard
  // by allies and summons, while allies, summons and owned devices are heard by enemies.
  if(teams==TeamMask.All&&sourceIssuer is not null)
   teams=sourceIssuer.Team==Team.Enemies||(sourceIssuer.Team==Team.Devices&&sourceIssuer.OwnerId==0)
    ?TeamMask.Allies|TeamMask.Summons
    :sourceIssuer.Team is Team.Allies or Team.Summons or Team.Devices? TeamMask.Enemies:TeamMask.All;
  var contacts=_noiseContacts;contacts.Clear();
  // The query uses the square around the goal; the real circle test against the smaller of hearing
  // range and noise radius comes below.
  if(payload.Radius>Fix.Zero)
   foreach(var other in QueryActors(new(payload.Goal.X-payload.Radius,payload.Goal.Z-payload.Radius,payload.Goal.X+payload.Radius,payload.Goal.Z+payload.Radius),teams,true))
   {
    if(!other.Enabled||other.Id==command.ActorId)continue;
    var sensors=_sensorProfiles[other.SensorProfileId];
    var range=FixMath.Min(sensors.HearingRange,payload.Radius);
    // Memory is at least one tick, so a noise made this tick with origin equal to _tick always
    // passes the age test.
    var ticks=FixMath.Max(1,Numeric.Ticks(sensors.HearingMemorySeconds));
    if(range<=Fix.Zero||((other.Position-payload.Goal).LengthSquared>range*range)||(_tick-origin)>=ticks)continue;
    // The uncertainty never falls below a fixed floor, whatever the profile says.
    var uncertainty=FixMath.Max(new Fix(6554),sensors.HearingUncertainty);
    contacts.Add(new(other.Id,command.ActorId,origin,checked(origin+ticks),payload.Goal,uncertainty));
   }
  int newContacts=0;
  // New keys are counted before any change, so a noise that would push the table past MaxCommands
  // is rejected with _hearing untouched and no event emitted.
  foreach(var contact in contacts)if(!_hearing.ContainsKey((contact.ObserverId,contact.SourceId)))newContacts++;
  if((long)_hearing.Count+newContacts>_init.Limits.MaxCommands)return ResultCode.InvalidInput;
  Emit(EventKind.Noise,command.ActorId,0,command.Seq,-1,payload.Goal,payload.Radius,origin,0,ResultCode.Ok);
  var updated=_noiseUpdated;updated.Clear();
  foreach(var contact in contacts)
  {
   var key=(contact.ObserverId,contact.SourceId);
   // A contact never replaces one heard later from the same source, so a noise with an old token
   // cannot overwrite fresher hearing.
   if(_hearing.TryGetValue(key,out var previous)&&previous.HeardTick>contact.HeardTick)continue;
   _hearing[key]=contact;updated.Add(contact);
  }
  // Only the contacts actually stored are applied, which skips the full sweep that the
  // parameterless call does.
  RefreshHearing(updated);
  return ResultCode.Ok;
 }
 void RefreshHearing(List<HearingView>changed=null)
 {
  // With a list, each contact is applied as given, with no expiry check and no choosing of a best
  // contact per observer.
  if(changed is not null)
  {
   foreach(var contact in changed)ApplyHearingObservation(contact);
   return;
  }
  if(_hearing.Count==0)return;
  try{
   // A full sweep drops contacts that have expired or whose observer is gone or disabled, and for
   // each other observer it keeps the latest contact. When two contacts share a tick, the higher
   // SourceId wins, so the choice does not depend on dictionary order.
   foreach(var row in _hearing)
   {
    var contact=row.Value;
    if(contact.ExpiresTick<=_tick||!TryActor(row.Key.Item1,out var current)||!current.Enabled)
    {_expiredHearing.Add(row.Key);continue;}
    if(!_latestHearing.TryGetValue(contact.ObserverId,out var best))
    {_latestHearing.Add(contact.ObserverId,contact);_hearingObservers.Add(contact.ObserverId);}
    else if(contact.HeardTick>best.HeardTick||(contact.HeardTick==best.HeardTick&&contact.SourceId>best.SourceId))_latestHearing[contact.ObserverId]=contact;
   }
   // Keys are removed only after the loop, because the dictionary cannot change while it is being
   // enumerated.
   foreach(var key in _expiredHearing)_hearing.Remove(key);
   // Observers are applied in the order they were first met during the sweep.
   foreach(var observer in _hearingObservers)ApplyHearingObservation(_latestHearing[observer]);
  }finally{_expiredHearing.Clear();_latestHearing.Clear();_hearingObservers.Clear();}
 }
 void ApplyHearingObservation(HearingView contact)
 {
  if(!TryActor(contact.ObserverId,out var observer)||!observer.Enabled)return;
  // Only allies, enemies and summons react. A player-issued attack, cast or interact that is still
  // running is not interrupted by noise.
  if(observer.Team is not (Team.Allies or Team.Enemies or Team.Summons)||
   (observer.Issuer==CommandIssuer.Player&&observer.CommandSeq>0&&
    observer.CommandKind is CommandKind.Attack or CommandKind.Cast or CommandKind.Interact))return;
  var memory=TargetMemory(observer);
  // Senses wake only when the noise is newer than the last one this observer noted, so a repeated
  // contact does not wake them again.
  if(contact.HeardTick>memory.LastNoiseTick){WakeSenses(observer);memory.LastNoiseTick=contact.HeardTick;}
  // An observer that already has a target only records the noise tick.
  if(observer.TargetId!=0)return;
  if(observer.Team is Team.Allies or Team.Summons)
  {
   // Allies and summons turn toward the sound only when nearly still, and never chase it.
   // Installations keep their facing, and a sound almost on top of the observer gives no usable
   // direction.
   if(observer.Velocity.XZ.LengthSquared<=new Fix(655))
   {
    var direction=contact.Position.XZ-observer.Position.XZ;
    if(!_definitions.Actors[observer.DefinitionId].Installation&&direction.LengthSquared>new Fix(1))
     SetFacing(observer,FixMath.Atan2(direction.Z,direction.X));
   }
   return;
  }
  memory=TargetMemory(observer);
  // An enemy ignores the noise while an investigation hold is running, and also when its memory
  // holds a later tick, the same tick from a higher source, or this exact contact again.
  if(memory.InvestigationUntil>_tick||memory.MemoryTick>contact.HeardTick||
   (memory.MemoryTick==contact.HeardTick&&(memory.SourceId>contact.SourceId||(memory.MemoryPosition==contact.Position&&memory.MemoryTick==contact.HeardTick&&memory.SourceId==contact.SourceId))))return;
  memory.MemoryPosition=contact.Position;memory.MemoryTick=contact.HeardTick;
  memory.SourceId=contact.SourceId;memory.MemoryUntil=contact.ExpiresTick;
  // The hold blocks further noises from redirecting this enemy until the profile's investigation
  // time has passed.
  memory.InvestigationUntil=checked(_tick+Numeric.Ticks(_sensorProfiles[observer.SensorProfileId].InvestigationHoldSeconds));
  memory.Activated=true;
  SetFlags(observer,observer.Flags|ActorFlags.Activated);
  var sound=contact.Position.XZ-observer.Position.XZ;
  if(!_definitions.Actors[observer.DefinitionId].Installation&&sound.LengthSquared>new Fix(1))
   SetFacing(observer,FixMath.Atan2(sound.Z,sound.X));
  // Revision is bumped after the memory, flags and facing all change, so one revision covers the
  // whole change.
  observer.Revision++;
 }
 FrameSlice<HearingView> GetHearingViews()
 {
  // The view shares a reused buffer, so it is only valid until the next call.
  _hearingViews.Clear();
  foreach(var contact in _hearing.Values)_hearingViews.Add(contact);
  return _hearingViews.View;
 }
 void PrepareCameras()
 {
  foreach(var actor in _actors)PrepareCamera(actor);
 }
 void PrepareCamera(ActorState actor)
 {
  // Only actors whose sensor profile is a camera get a sight. Any existing sight for the actor is
  // replaced, which loses its exposure and disable time.
  if(!_sensorProfiles[actor.SensorProfileId].Camera)return;
  actor.Exposure=Fix.Zero;
  var sight=new CameraSight{BaseFacing=actor.Facing};
  _cameras[actor.Id]=sight;
  RebuildCamera(actor,sight);
  PublishCamera(actor,sight);
 }
 void RebuildCamera(ActorState camera,CameraSight sight)
 {
  var profile=_sensorProfiles[camera.SensorProfileId];
  // Sixteen occlusion distances are sampled across the cone from the eye at the current facing;
  // the old array is passed in as well.
  sight.Distances=_geometry.CameraDistances(Eye(camera),profile.Range,camera.Facing,
   profile.ConeRadians,sight.Distances);
  // FieldFacing stores the facing the samples were taken at, so TickCameras can tell when they are
  // stale, and the revision bump marks the published data as new.
  sight.FieldFacing=camera.Facing;sight.Dirty=false;sight.Revision++;
 }
 void PublishCamera(ActorState camera,CameraSight sight)
 {
  var profile=_sensorProfiles[camera.SensorProfileId];
  _cameraUpdates.Add(new(camera.Id,sight.Revision,camera.Facing,profile.EyeHeight,
   profile.ConeRadians,profile.Range,sight.Distances));
 }
 void InvalidateCameraTerrain(ShapeDefinition shape)
 {
  // Cameras are only marked dirty here; the samples are rebuilt on their next TickCameras run.
  var changed=CombatGeometry.ShapeBounds(shape);
  foreach(var sight in _cameras)
  {
   if(!TryActor(sight.Key,out var camera))continue;
   var range=_sensorProfiles[camera.SensorProfileId].Range;
   var area=new Bounds2d(camera.Position.X-range,camera.Position.Z-range,
    camera.Position.X+range,camera.Position.Z+range);
   // The test uses the square around the camera's range, so shapes near a corner can mark a camera
   // whose cone they cannot reach.
   if(changed.Intersects(area))sight.Value.Dirty=true;
  }
 }
 bool CameraReady(ActorState camera,ActorState target)
  =>_cameras.TryGetValue(camera.Id,out var sight)&&
    sight.Exposure.GetValueOrDefault(target.Id)>=(Fix)Numeric.Ticks(_definitions.Actors[camera.DefinitionId].CameraExposureSeconds)&&
    CameraObserves(camera,target);
 bool CameraObserves(ActorState camera,ActorState target)
 {
  // A disabled camera, or one whose samples are not the full sixteen, sees nothing.
  if(!camera.Enabled||!_cameras.TryGetValue(camera.Id,out var sight)||
   sight.DisabledUntil>_tick||sight.Distances.Length!=16)return false;
  var profile=_sensorProfiles[camera.SensorProfileId];
  var target2d=target.Position.XZ-camera.Position.XZ;
  if((profile.Layers&target.Layer)==0||
   (target.Position.Y-camera.Position.Y)<profile.MinElevation||
   (target.Position.Y-camera.Position.Y)>profile.MaxElevation||
   !SenseGeometry.InCone(camera.Position,camera.FacingPhase,target.Position,
    profile.Range,Fix.Zero,profile.ConePhase))return false;
  // The bearing is taken against FieldFacing, where the samples were taken, not the live facing.
  // IEEERemainder wraps it into the range from minus pi to pi.
  var angle=FixMath.IEEERemainder(FixMath.Atan2(target2d.Z,target2d.X)-sight.FieldFacing,FixMath.Tau);
  // The bearing is divided by the cone width, offset, scaled by sixteen and clamped to 0–15, which
  // picks the sample slot the target lies in.
  var index=FixMath.Clamp((int)FixMath.Floor(((angle/FixMath.Max(new Fix(1),profile.ConeRadians)+new Fix(32768))*16)),0,15);
  var distance=target2d.Length;
  // A target farther than that slot's sample is hidden by terrain; unless the profile sees through
  // smoke, static smoke or a smoke cloud on the eye-to-aim line also hides it.
  if(distance>sight.Distances[index]||
   (!profile.SeeThroughSmoke&&(_geometry.SmokeLine(Eye(camera),Aim(target))||SmokeCloudLine(Eye(camera),Aim(target)))))return false;
  if(!profile.IgnoreCover&&target.Layer!=LayerMask.Air)
  {
   var requiredDistance=distance;
   // Inside RevealRange the full range applies; beyond it, the range shrinks by the target's
   // concealment, and CoverRange can adjust it again, given whether the target is still revealed.
   var requiredRange=profile.Range*(requiredDistance<=profile.RevealRange?Fix.One:
    Fix.One-_geometry.ConcealmentAt(target.Position.XZ));
   requiredRange=_geometry.CoverRange(target.Position.XZ,requiredDistance,requiredRange,target.RevealUntilTick>_tick);
   if(requiredDistance>requiredRange)return false;
  }
  return true;
 }
 void TickCameras()
 {
  foreach(var row in _cameras)
  {
   if(!TryActor(row.Key,out var camera)||!camera.Alive)continue;
   // Cameras run on a half-tick schedule of 15 half-ticks. Starting at 0, they run at ticks 0, 8,
   // 15, 23 and so on, so the gap goes 8, 7, 8 ticks.
   var sight=row.Value;if(_tick*2<sight.NextHalfTick)continue;
   sight.NextHalfTick=checked(sight.NextHalfTick+15);
   // Exposure moves by the real number of ticks since the last run, so uneven gaps still add up
   // correctly.
   var elapsed=(Fix)(_tick-sight.LastTick);sight.LastTick=_tick;
   var definition=_definitions.Actors[camera.DefinitionId];
   if(sight.Dirty||sight.FieldFacing!=camera.Facing)RebuildCamera(camera,sight);
   // Updates are published on every run, even for disabled cameras. The camera's summary exposure
   // is rebuilt from zero below.
   PublishCamera(camera,sight);camera.Exposure=Fix.Zero;
   // While disabled, the camera loses all exposure rather than letting it decay.
   if(!camera.Enabled||sight.DisabledUntil>_tick){sight.Exposure.Clear();continue;}
   // The limit is at least one tick, so the division below never divides by zero.
   var limit=(Fix)FixMath.Max(1,Numeric.Ticks(definition.CameraExposureSeconds));
   foreach(var target in _actors)
   {
    if(!Hostile(camera,target))continue;
    var previous=sight.Exposure.GetValueOrDefault(target.Id);
    bool seen=target.Enabled&&CameraObserves(camera,target);
    // Seen targets gain one unit per tick; unseen ones lose decay per tick. With limit 30,
    // previous 25 and elapsed 8, the value goes to 33 and is clamped to 30.
    var value=FixMath.Clamp(previous+elapsed*(seen?Fix.One:-definition.CameraDecayPerSecond),Fix.Zero,limit);
    sight.Exposure[target.Id]=value;
    camera.Exposure=FixMath.Max(camera.Exposure,value/limit);
    // Senses wake only on the run where exposure first reaches the limit, and the behavior is
    // scheduled for this tick.
    if(seen&&value>=limit&&previous<limit){WakeSenses(camera);Behavior(camera).NextTick=_tick;}
   }
  }
 }
 bool SmokeCloudLine(V3d from,V3d to)
 {
  var direction=to-from;
  foreach(var cloud in _smokeClouds)
  {
   // t is the point on the segment nearest the cloud centre, clamped to the segment. A zero-length
   // segment just tests the start point against the cloud sphere.
   var t=direction.LengthSquared>Fix.Zero?
    FixMath.Clamp((cloud.Center-from).Dot(direction)/direction.LengthSquared,Fix.Zero,Fix.One):Fix.Zero;
   if((from+direction*t-cloud.Center).LengthSquared<=cloud.Radius*cloud.Radius)return true;
  }
  // Smoke can also come from live area effects in the effect pool, which are tested with their own
  // shape.
  foreach(var row in _effectPool)
   if(row.Kind==ObjectKind.Area&&row.Action.Smoke&&AreaIntersectsLine(row,from,to))return true;
  return false;
 }
 void ExpireSmoke()
 {
  // The list is walked backwards so RemoveAt does not skip the next cloud. The revision goes up
  // once for each cloud removed.
  for(int i=_smokeClouds.Count-1;i>=0;i--)
   if(_smokeClouds[i].Until<=_tick){_smokeClouds.RemoveAt(i);_smokeRevision++;}
 }
 ResultCode ApplyPerceptionEffect(Command command)
 {
  var payload=command.Payload;
  // Every perception effect needs a positive duration and radius.
  if(payload.DurationTicks<=0||payload.Radius<=Fix.Zero)return ResultCode.InvalidInput;
  if(payload.Effect==EffectKind.Smoke)
  {
   _smokeClouds.Add(new(payload.Goal,payload.Radius,checked(_tick+payload.DurationTicks)));
   _smokeRevision++;
  }
  else foreach(var sight in _cameras)
  {
   if(!TryActor(sight.Key,out var camera)||!camera.Alive||
    (camera.Position.XZ-payload.Goal.XZ).LengthSquared>payload.Radius*payload.Radius)continue;
   // Taking the max means a shorter effect never ends an existing disable early.
   sight.Value.DisabledUntil=FixMath.Max(sight.Value.DisabledUntil,checked(_tick+payload.DurationTicks));
   sight.Value.Exposure.Clear();camera.Exposure=Fix.Zero;SetTarget(camera,0);camera.Revision++;
   Emit(EventKind.Presentation,command.ActorId,camera.Id,command.Seq,(int)payload.Effect,
    camera.Position,Numeric.Seconds(payload.DurationTicks),CombatAbi.EffectAppliedFlag);
  }
  // This event for the effect as a whole is emitted for smoke and for camera disabling alike,
  // after any per-camera events.
  Emit(EventKind.Presentation,command.ActorId,command.TargetId,command.Seq,(int)payload.Effect,
   payload.Goal,Numeric.Seconds(payload.DurationTicks),CombatAbi.EffectAppliedFlag);
  return ResultCode.Ok;
 }
 void ClearPerception()
 {
  _cameras.Clear();_cameraUpdates.Clear();_smokeClouds.Clear();_behaviors.Clear();_smokeRevision=0;
 }
 void SwapPerception(CombatWorld other)
 {(_cameras,other._cameras)=(other._cameras,_cameras);
 (_smokeClouds,other._smokeClouds)=(other._smokeClouds,_smokeClouds);
 (_selectedActorId,other._selectedActorId)=(other._selectedActorId,_selectedActorId);
 (_formationLeaderId,other._formationLeaderId)=(other._formationLeaderId,_formationLeaderId);
 (_movementMode,other._movementMode)=(other._movementMode,_movementMode);
 (_pickupPoints,other._pickupPoints)=(other._pickupPoints,_pickupPoints);
 (_behaviors,other._behaviors)=(other._behaviors,_behaviors);(_smokeRevision,other._smokeRevision)=(other._smokeRevision,_smokeRevision);
 // Camera updates are copied instead of exchanged: this world keeps its own list object holding
 // the other's entries, and the other world's list is left as it was.
 _cameraUpdates.Clear();foreach(var update in other._cameraUpdates)_cameraUpdates.Add(update);}
    V3d AttackSocketOffset(ActorState source,AttackProfile attack,V3d aim,V3d direction,int index,
        V3d position,Fix facing)
    {
        // A profile with neither pivots nor offsets fires from its single Muzzle point for every
        // socket.
        if(attack.MuzzlePivots.Length==0&&attack.MuzzleOffsets.Length==0)
            return attack.Muzzle;
        var facingAxis=new V3d(FixMath.Cos(facing),Fix.Zero,FixMath.Sin(facing));
        var right=new V3d(facingAxis.Z,Fix.Zero,-facingAxis.X);
        V3d offset;
        if(attack.MuzzlePivots.Length!=0)
        {
            // Authored root coordinates are X-facing. Convert into the
            // local right/up/forward frame, aim, then convert back.
            var root=attack.MuzzlePivots[index*2];
            // Pivots are stored in pairs, a root and then a pivot arm, for each socket index.
            var pivot=attack.MuzzlePivots[index*2+1];
            var rootLocal=new V3d(root.Z,root.Y,-root.X);
            var weaponPosition=MuzzleAt(source,rootLocal,position,facing);
            var delta=aim-weaponPosition;
            // Yaw is the aim's bearing in the right/forward plane from the weapon root, clamped to
            // the profile's aim arc on either side.
            var yaw=FixMath.Clamp(FixMath.Atan2(delta.Dot(right),delta.Dot(facingAxis)),
                -attack.AimArcRadians*new Fix(32768),
                attack.AimArcRadians*new Fix(32768));
            // The pivot arm turns about the root by the yaw on the horizontal plane, and its
            // height is kept.
            var horizontal=Numeric.Rotate(pivot.XZ,-yaw);
            offset=root+new V3d(horizontal.X,pivot.Y,horizontal.Z);
        }
        else
            offset=attack.MuzzleOffsets[index]+new V3d(Fix.Zero,attack.Muzzle.Y,Fix.Zero);
        // The offset is mapped into the frame that MuzzleAt expects.
        return new(offset.Z,offset.Y,-offset.X);
    }

    // SurfaceUp lets weapon sockets ride a sloped mount normal instead of
    // Y-up. Local X is forward and Y is surface-up; the forward axis is
    // re-projected tangent to the normal.
    V3d MuzzleAnchor(ActorState source,V3d offset,V3d position)
        =>position+source.SurfaceUp*offset.Y;
    V3d MuzzleAt(ActorState source,V3d offset,V3d position,Fix facing)
    {
        var normal=source.SurfaceUp.Normalized;
        var forward=new V3d(FixMath.Cos(facing),Fix.Zero,FixMath.Sin(facing));
        // Forward is projected onto the plane of the surface normal, so the weapon frame follows a
        // sloped mount.
        forward-=normal*forward.Dot(normal);
        // When the facing runs almost along the normal, the projection is too short. A world X or
        // Z axis is then used instead, picked to be far from the normal.
        if(forward.LengthSquared<new Fix(1))
            forward=FixMath.Abs(normal.X)<new Fix(58982)?
                new V3d(Fix.One,Fix.Zero,Fix.Zero)-normal*normal.X:
                new V3d(Fix.Zero,Fix.Zero,Fix.One)-normal*normal.Z;
        forward=forward.Normalized;
        // The surface-up lift comes from MuzzleAnchor; forward and its cross with the normal carry
        // the other two parts of the offset.
        return MuzzleAnchor(source,offset,position)+forward*offset.X+forward.Cross(normal)*offset.Z;
    }
    static bool StraightAttackPath(AttackProfile profile)=>!profile.Ballistic;
    static Fix AttackPathRadius(AttackProfile profile)
        =>FixMath.Max(new Fix(1311),profile.ProjectileRadius);
    ResultCode AttackPermissionAt(ActorState source,ActorState target,AttackProfile profile,
        V3d position,Fix facing,bool live)
    {
        // The checks run in order: protection, then observation, then each socket. The first
        // failure sets the result.
        if(!Compatible(source,target,profile,position))
            return ResultCode.Protected;
        // Live checks use the source's current view, while planning checks test sight from the
        // proposed position and facing.
        if(live?!CanObserve(source,target):
            !ObservePoint(source,target.Position,Aim(target),target.Layer,target.Id,
                position,facing))
            return ResultCode.NotObserved;
        // A pivot profile has one socket per pair; offsets give one per entry, and there is always
        // at least one.
        int sockets=profile.MuzzlePivots.Length!=0?profile.MuzzlePivots.Length/2:
            FixMath.Max(1,profile.MuzzleOffsets.Length);
        bool viable=false;var aim=Aim(target);
        var aimDirection=(aim-position).Normalized;
        for(int i=0;i<sockets;i++)
        {
            var rest=AttackSocketOffset(source,profile,aim,aimDirection,i,position,facing);
            var muzzle=MuzzleAt(source,rest,position,facing);
            var delta=aim-muzzle;
            // A socket out of range, or needing too steep a pitch, is skipped without marking the
            // attack viable.
            if(delta.Length<profile.MinRange||delta.Length>EffectRange(source,profile)||
                FixMath.Abs(FixMath.Atan2(delta.Y,delta.XZ.Length))>profile.MaxAimRadians)
                continue;
            viable=true;
            var anchor=MuzzleAnchor(source,rest,position);
            // The first trace stops a muzzle that sits inside geometry from firing. The second,
            // only for straight shots, checks the flight path to the target.
            if(_geometry.TraceShot(anchor,muzzle,profile.ProjectileRadius).Hit)continue;
            if(StraightAttackPath(profile)&&_geometry.TraceShot(muzzle,aim,AttackPathRadius(profile)).Hit)
                continue;
            return ResultCode.Ok;
        }
        // OutOfRange means no socket could reach the target, and Blocked means at least one could
        // but every path was blocked.
        return viable?ResultCode.Blocked:ResultCode.OutOfRange;
    }
    public long TerrainRevision=>_terrainRevision;
    public long Tick=>_tick;
    public long WorldEpoch=>_epoch;
    void PrepareStepCode()
    {
        // Preparing only helps when the runtime compiles code just-in-time, so interpreted or
        // precompiled runtimes skip it.
        if(!RuntimeFeature.IsDynamicCodeSupported||!RuntimeFeature.IsDynamicCodeCompiled)return;
        // The flag is checked and set under the gate, so the list is prepared once even when
        // several worlds start at the same time.
        lock(StepCodeGate)
        {
            if(_stepCodePrepared)
                return;
            var methods=new Delegate[]
            {
                (Func<TickInput,FrameOutput>)Step,
                (Action<TickInput>)ValidatePacket,
                (Action)BeginCombatTick,
                (Action<TickInput>)ApplyCommands,
                (Action)ProgressOrders,
                (Action)TickEffects,
                (Action)AdvanceRescues,
                (Action)AdvanceProgress,
                (Func<Command,ActorState,ResultCode>)ExecuteCommand,
                (Action)TickTimers,
                (Action)TickPoses,
                (Action<Team>)AcquireTargets,
                (Action<Team>)MoveActors,
                (Func<ActorState,ActorState,bool,ActorState>)SelectNearest,
                (Action)ValidateTargets,
                (Action)Fire,
                (Action)RetryTurningAttacks,
                (Action)AdvanceProjectiles,
                (Action)ResolveContacts,
                (Action)FlushReactions,
                (Action<ActorState,ActorState,Fix,V3d,AttackProfile,
                    long,bool,long,V3d?,CommandPayload?,long,DamageType?>)ApplyDamage,
                (Action<StableMap<long,HitObservation>,long,HitObservation>)MergeReaction,
                (Action)ResolveInteractions,
                (Action)RemoveDead,
                (Action<long>)PlanNavigation,
                (Action)AdvanceNavigation,
                (Action<TickInput>)ProcessGeometry,
                (Action)ExpireCombatEffects,
                (Action)TickEquipment,
                (Action<ActorState>)TickFlightLifetime,
                (Action<List<HearingView>>)RefreshHearing,
                (Func<ActorState,MovementProfile,bool>)MoveFlightLifecycle,
                (Action<ActorState,MovementProfile>)SettleSupport
            };
            foreach(var method in methods)
                RuntimeHelpers.PrepareMethod(method.Method.MethodHandle);
            _stepCodePrepared=true;
        }
    }
 internal CombatGeometry TakeUnstartedGeometry()
 {
  EnsureIdle();
  // Geometry can only move out of a world that has not ticked and whose geometry is still at
  // revision 1.
  if(_tick!=0||_geometry is null||_geometry.Revision!=1)
   throw new CombatInputException("Only unchanged unstarted geometry can transfer",ResultCode.InvalidInput);
  // After the handoff this world has no geometry; the caller owns it.
  var geometry=_geometry;_geometry=null;return geometry;
 }
 public FrameOutput Initialize(InitPacket packet)=>Initialize(packet,null);
 internal FrameOutput Initialize(InitPacket packet,CombatGeometry prepared)
 {
  EnsureIdle();
  // The candidate is fully built and its step code prepared before Install, and it is disposed
  // when this method returns.
  using var candidate=CreateCandidate(packet,prepared);
  candidate.PrepareStepCode();
  Install(candidate);
  PrepareOutputBuffers();
  return BuildFrame();
 }
 internal FrameOutput ReconfigurePreparedCarry(long[] ids,long[] health,long[] attackCooldown,long[] skillCooldown)
 {
  EnsureIdle();
  // All checks run before any change, so a bad entry leaves every actor as it was.
  if(!_initialized||_tick!=0||_effectsStarted||ids.Length!=health.Length||ids.Length!=attackCooldown.Length||ids.Length!=skillCooldown.Length)
   throw new CombatInputException("Only unstarted allied carry may change",ResultCode.InvalidInput);
  for(int i=0;i<ids.Length;i++)
   if(!TryActor(ids[i],out var actor)||actor.Team!=Team.Allies||health[i]<0||health[i]>actor.MaxHp.Raw||
     attackCooldown[i]<0||skillCooldown[i]<0)
    throw new CombatInputException("Invalid prepared carry",ResultCode.InvalidInput);
  for(int i=0;i<ids.Length;i++)
  {
   var actor=_byId[ids[i]];actor.Hp=new Fix(health[i]);
   // Cooldowns arrive as raw fixed-point seconds and are stored as ready ticks.
   actor.AttackReadyTick=Numeric.Ticks(new Fix(attackCooldown[i]));
   actor.SkillReadyTick=Numeric.Ticks(new Fix(skillCooldown[i]));
   actor.HealthRevision++;actor.Revision++;
  }
  return BuildFrame();
 }

 // Installs a merged definition table before the first tick. The allied
 // roster and movement identity remain unchanged.
 internal FrameOutput ReconfigurePreparedAllies(DefinitionTable definitions,ActorInit[] inputs)
 {
  EnsureIdle();
  // The input must cover every ally, one entry each, and the world must not have started.
  if(!_initialized||_tick!=0||_effectsStarted||inputs.Length!=_actors.Count(a=>a.Team==Team.Allies))
   throw new CombatInputException("Only a complete unstarted allied roster may change",ResultCode.InvalidInput);
  var ids=new HashSet<long>();
  foreach(var input in inputs)
  {
   ValidateActor(input,definitions);
   // Each ally must keep its roster ordinal, and its new movement profile must equal the current
   // one in everything except Speed.
   if(!ids.Add(input.EntityId)||!TryActor(input.EntityId,out var actor)||actor.Team!=Team.Allies||
    input.Team!=Team.Allies||input.RosterOrdinal!=actor.RosterOrdinal||
    definitions.Movement[input.MoveProfileId] with{Speed=_movementProfiles[actor.MoveProfileId].Speed}!=
     _movementProfiles[actor.MoveProfileId])
    throw new CombatInputException("Prepared allied movement or identity changed",ResultCode.InvalidInput);
  }
  foreach(var input in inputs)
  {
   var actor=_byId[input.EntityId];
   // The caller's table is changed: the input's movement profile is copied into the slot at the
   // actor's existing id, so the actor keeps its MoveProfileId.
   definitions.Movement[actor.MoveProfileId]=definitions.Movement[input.MoveProfileId];
   if(_landedProfiles.TryGetValue(actor.MoveProfileId,out var profile))
    _landedProfiles[actor.MoveProfileId]=profile with{Speed=definitions.Movement[input.MoveProfileId].Speed};
   // The definition is pointed at that kept movement id, so the actor and its definition stay in
   // step.
   definitions.Actors[input.DefinitionId]=definitions.Actors[input.DefinitionId] with
   {MoveProfileId=actor.MoveProfileId};
  }
  _definitions=definitions;_init=_init with{Definitions=definitions};
  _movementProfiles=definitions.Movement;_sensorProfiles=definitions.Sensors;
  _attackProfiles=definitions.Attacks;
  // Cooldown, preparation and period-selector arrays are built from the profiles, so they are
  // rebuilt whenever the attack table changes.
  _attackCooldownTicks=_attackProfiles.Select(p=>Numeric.Ticks(p.CooldownSeconds)).ToArray();
  _attackPreparationTicks=_attackProfiles.Select(p=>Numeric.Ticks(p.PreparationSeconds)).ToArray();
  _periodSelectors=_attackProfiles.Select(p=>new EffectAction{Shape=EffectShape.Circle,Radius=p.Range,
   Team=p.Program?.Team??RelativeTeam.Opponent,LowestHp=p.Program?.Team==RelativeTeam.Own}).ToArray();
  foreach(var input in inputs)
  {
   var actor=_byId[input.EntityId];
   actor.DefinitionId=input.DefinitionId;actor.SensorProfileId=input.SensorProfileId;
   actor.AttackProfileId=input.AttackProfileId;actor.Hp=input.Hp;actor.MaxHp=input.MaxHp;
   // A zero AttackReadyTick keeps the actor's current attack cooldown, while the skill cooldown is
   // always replaced.
   if(input.AttackReadyTick!=0)actor.AttackReadyTick=input.AttackReadyTick;
   actor.SkillReadyTick=input.SkillReadyTick;
   actor.HealthRevision++;actor.Revision++;
  }
  // Ability bindings are rebuilt for every actor, not just allies, because the definitions they
  // read from have changed.
  _abilities.Clear();_abilityIndex.Clear();
  foreach(var actor in _actors)BindActorEffects(actor);
  return BuildFrame();
 }
}
