/*
 * Moves actors for one fixed tick and plans their paths. MoveActors chooses each actor's goal,
 * walks its route within a per-tick distance budget, fits every step to terrain and other bodies,
 * and emits Moved events. Spider profiles can switch into a three-node climb over circular
 * terrain, and flight and hover profiles run a timed ascend and return cycle that takes over their
 * tick. Path finding is split in two: PlanNavigation queues actors whose direct line to the goal
 * is closed, and AdvanceNavigation solves at most four queued requests per call. An empty result
 * is recorded so the actor waits until its goal or the terrain revision changes. Route,
 * RouteCursor, _pathRequests and _blockedPaths are cleared together through CancelNavigation and
 * the matching route resets.
 */
using System;

namespace Protocol1401.Combat;
/// <summary>State and fixed-tick presentation logic for one replicated arena.</summary>
public sealed partial class CombatWorld:IDisposable{
// MOVEMENT.

void MoveActors(Team team){
// The formation is refreshed only on the allied pass, before any allied actor moves this tick.
if(team==Team.Allies)UpdateFormation();
// The enemy pass also moves Summons. Dead actors are skipped.
foreach(var a in _actors){if((a.Team!=team&&!(team==Team.Enemies&&a.Team==Team.Summons))||!a.Alive)continue;
// Speed and velocity are zeroed first, so an actor that holds or stops early reports no motion. p
// is the start position used for this tick's velocity.
var profile=_movementProfiles[a.MoveProfileId];var p=a.Position;a.MoveSpeed=0;a.Velocity=V3d.Zero;
// While an ascent or return is active, the flight lifecycle owns the whole tick.
if(MoveFlightLifecycle(a,profile))continue;
// A support body that is inactive or at zero hit points ends any climb and clears SupportId.
// SettleSupport can then let the actor fall.
if(a.SupportId!=0&&(_geometry.Terrain(a.SupportId) is not {Active:true,Hp.Raw:>0}))EndSurface(a,false);
SettleSupport(a,profile);
// The actor holds when it is disabled, anchored, or held by combat rules.
bool hold=!(a.Enabled&&(a.Flags&ActorFlags.Anchored)==0)||CombatMovementHeld(a);
// An actor partway through a climb only follows its surface nodes, and does so only when it is not
// holding and has a goal. It never walks a route in the same tick.
if(a.SurfaceNodes.Length!=0){if(!hold&&a.HasGoal)MoveOnSurface(a,profile);continue;}
if(hold)continue;
// A follower keeps its goal until its group has arrived.
if(FollowingLeader(a))a.HasGoal=!a.GroupArrived;
else if(AutonomousMovement(a)||PlayerMovementPending(a)){
// Explicit Move and Interact commands keep their own goal. Any other command takes a goal from
// combat targeting.
if(a.CommandKind is not(CommandKind.Move or CommandKind.Interact)){
if(TryCombatGoal(a,out var goal,out var range)){
// The route is dropped only when the combat goal moves by more than a small squared threshold.
// Small target jitter keeps the current route.
if(!a.HasGoal||(a.Goal-goal).LengthSquared>Fix.FromRaw(0x4000)){CancelNavigation(a.Id);a.Route=Array.Empty<V3d>();a.RouteCursor=0;}
a.Goal=goal;a.GoalRange=range;a.HasGoal=true;}
else{a.HasGoal=false;CancelNavigation(a.Id);a.Route=Array.Empty<V3d>();a.RouteCursor=0;}}}
else{a.HasGoal=false;CancelNavigation(a.Id);a.Route=Array.Empty<V3d>();a.RouteCursor=0;}
if(!a.HasGoal)continue;
// An actor with a recorded failed path waits while its goal and the terrain revision are
// unchanged, unless a player override applies.
if(NavigationWaiting(a.Id)&&!PlayerBehaviorOverride(a))continue;
// A grounded timed-hover actor whose cooldown has elapsed tries to take off. On success it runs
// its first lifecycle step in this same tick.
if(profile.Kind==LocomotionKind.Hover&&profile.HoverDurationSeconds>Fix.Zero
&&(a.Flags&ActorFlags.Airborne)==0&&a.FlightReadyTick<=_tick&&TryBeginTimedHover(a,profile))MoveFlightLifecycle(a,profile);
else{var speed=CommandMoveSpeed(a,profile.Speed)*CombatMoveScale(a)*DriveScale(a,a.Goal);a.MoveSpeed=speed;var budget=speed/Fix.FromInt(CombatAbi.TickRate);if(budget<=Fix.Zero)continue;
// The guard caps the passes at the route length plus one, so repeated cursor steps or retries
// cannot loop without end.
for(int guard=a.Route.Length+1;guard-->0&&budget>Fix.FromRaw(1)&&a.HasGoal;){
while(a.RouteCursor<a.Route.Length&&(a.Route[a.RouteCursor]-a.Position).Length<Fix.FromRaw(0x51f))a.RouteCursor++;
// Path smoothing: the cursor moves ahead while the next waypoint can be reached directly. Spiders
// stop where the support body changes.
while(a.RouteCursor+1<a.Route.Length){
var candidate=a.Route[a.RouteCursor+1];
if(profile.Kind==LocomotionKind.Spider&&_geometry.SupportAt(candidate)!=a.SupportId)break;
// The next waypoint is taken when the grid line is open. It is also taken when the actor is
// already within its radius of the current waypoint, or a peer blocks that waypoint, and the
// straight sweep is open.
if(!_geometry.GridLineOpen(a.Position,candidate,profile,a.SupportId)&&
(!((a.Route[a.RouteCursor].XZ-a.Position.XZ).LengthSquared<=profile.Radius*profile.Radius||PeerBlocksWaypoint(a,a.Route[a.RouteCursor],profile))||
!_geometry.StraightOpen(a.Position,candidate,profile,(a.Flags&ActorFlags.Airborne)!=0,a.SupportId)))break;
a.RouteCursor++;}
// Spiders check for a climb on every pass. Once one starts, the rest of the tick is spent on the
// surface.
if(profile.Kind==LocomotionKind.Spider&&TryBeginSurface(a,profile)){MoveOnSurface(a,profile);break;}
bool usingRoute=a.RouteCursor<a.Route.Length;
var endpoint=usingRoute?a.Route[a.RouteCursor]:a.Goal;
bool flying=(a.Flags&ActorFlags.Airborne)!=0;
// A ground endpoint is set to the support floor. A terrain-following flyer aims at ground height
// plus its altitude, except while landing or changing altitude.
if(!flying)endpoint=endpoint with{Y=SupportFloor(a,endpoint.XZ,profile)};
else if(profile.TerrainFollow&&!a.Landing&&!a.ChangingAltitude)endpoint=endpoint with{Y=_geometry.HeightAt(endpoint.XZ)+profile.Altitude};
// Ground distance is measured on the horizontal plane only.
var to=endpoint-a.Position;if(!flying)to=to with{Y=Fix.Zero};
var distance=to.Length;
// Waypoints must be reached exactly. Only the final goal allows GoalRange.
var arrival=usingRoute?Fix.Zero:a.GoalRange;
// Reaching a waypoint moves to the next pass, and reaching the goal finishes the command.
if(distance<=arrival+Fix.FromRaw(1)){if(usingRoute){a.RouteCursor++;continue;}CompleteMovement(a);break;}
// Damage and misc-environment modifiers apply only to the local ground contact patch.
// Air and ballistic motion keep their uniform authored drive speed.
var scale=flying?Fix.One:_geometry.SpeedAt(a.Position.XZ,profile.Kind)*profile.TerrainSpeed;if(scale<=Fix.Zero)break;
// Example: with a budget of 0.2, a scale of 0.5 and 3 left to the endpoint, the step is 0.1.
var distanceBudget=FixMath.Min(distance-arrival,budget*scale);
var desiredBase=a.Position+to*(distanceBudget/distance);
var desired=desiredBase;if(!flying)desired=desired with{Y=SupportFloor(a,desired.XZ,profile)};
// The desired point is first fitted to terrain, then pushed apart from other bodies.
var raw=_geometry.ProjectTerrain(a.Position,desired,profile,flying,a.SupportId);
raw=SeparateBodies(a,a.Position,raw,0,out var contact);
if(ArrivedGroupContact(a,contact)){CompleteMovement(a);break;}
var travel=(raw-a.Position).Length;
// The route is marked blocked when the step was cut to less than a fixed fraction of the plan, the
// result moved off the desired point, and the straight line to the endpoint is closed.
bool blocked=usingRoute&&travel<distanceBudget*Fix.FromRaw(0x8000)&&(raw-desired).LengthSquared>Fix.FromRaw(1)
&&!_geometry.StraightOpen(a.Position,endpoint,profile,flying,a.SupportId);
// Clearing the route lets PlanNavigation queue a fresh path search.
if(blocked){CancelNavigation(a.Id);a.Route=Array.Empty<V3d>();a.RouteCursor=0;}
if(travel<Fix.FromRaw(1))break;
SetPosition(a,raw,(a.SupportId==0&&!flying)?_geometry.SurfaceUp(raw.XZ):V3d.Up);
a.RelativeElevation=a.Position.Y-_geometry.HeightAt(a.Position.XZ);
if(to.XZ.LengthSquared>Fix.FromRaw(1))SetFacing(a,FixMath.Atan2(to.Z,to.X));
budget=FixMath.Max(Fix.Zero,budget-distanceBudget/scale);
// A step that was pushed off its line ends movement for this tick.
if((raw-desired).LengthSquared>Fix.FromRaw(1))break;}
// Velocity is this tick's displacement times CombatAbi.TickRate. A 0.2 step gives 6 per second.
a.Velocity=(a.Position-p)*Fix.FromInt(CombatAbi.TickRate);if(a.Position!=p)Emit(EventKind.Moved,a.Id,0,0,-1,a.Position,Fix.Zero,0,a.PoseRevision);}}}

/// <summary>
/// When the point lies inside a live support shape, the floor is the shape's top, quantized by
/// rounding four times its height and scaling by a fixed factor, plus climb clearance. Otherwise
/// the floor is the terrain height.
/// </summary>
Fix SupportFloor(ActorState a,V2d p,MovementProfile profile){
if(_geometry.Terrain(a.SupportId) is {Active:true,Hp.Raw:>0} body&&FixedGeometry.SignedDistance(body.Shape,p)<=Fix.Zero)
return FixMath.Round((body.Shape.BaseHeight+body.Shape.Height)*Fix.FromInt(4))*Fix.FromRaw(0x4000)+profile.ClimbClearance;
return _geometry.HeightAt(p);}

/// <summary>
/// Builds a three-node climb: ground just outside the rim, crest height above that point, then just
/// inside the top. When the actor is already on the body, the nodes are reversed to climb down.
/// </summary>
bool TryBeginSurface(ActorState a,MovementProfile profile){
var target=a.RouteCursor<a.Route.Length?a.Route[a.RouteCursor]:a.Goal;
var support=_geometry.Terrain(a.SupportId);
bool footing=support is {Active:true,Hp.Raw:>0};
// A target that lies deeper than the actor's radius inside the current support needs no descent.
if(footing&&FixedGeometry.SignedDistance(support!.Shape,target.XZ)<=-profile.Radius)return false;
var terrain=footing?support!:_geometry.Terrain(_geometry.SupportAt(target));
// Only climbable circle shapes without a solid boundary qualify.
if(terrain is not{Climbable:true,SolidBoundary:false}or{Shape.Kind:not ShapeKind.Circle})return false;
var crest=FixMath.Round((terrain.Shape.BaseHeight+terrain.Shape.Height)*Fix.FromInt(4))
*Fix.FromRaw(0x4000)+profile.ClimbClearance;
var floor=_geometry.HeightAt(footing?target.XZ:a.Position.XZ);
// The climb is refused when the top is too high above the floor for the smaller of a fixed cap and
// the profile's climb height, or when the base sits too far above the floor.
if(terrain.Shape.BaseHeight+terrain.Shape.Height-floor>FixMath.Min(Fix.FromRaw(249037),profile.ClimbHeight)+Fix.FromRaw(1)
||terrain.Shape.BaseHeight>floor+Fix.FromRaw(0x4000))return false;
var from=footing?target.XZ:a.Position.XZ;var to=footing?a.Position.XZ:target.XZ;
var crossing=CombatGeometry.ShapeInterval(terrain.Shape,from,to);
// The segment must enter the shape strictly between its ends.
if(crossing.Low<=Fix.Zero||crossing.Low>=Fix.One)return false;
var contact=from+(to-from)*crossing.Low;
// The side normal is sampled halfway between floor and crest height. A short horizontal part means
// the wall is too flat to climb.
var side=CombatGeometry.ShapeNormal(terrain.Shape,new V3d(contact.X,(floor+crest)*Fix.FromRaw(0x8000),contact.Z)).XZ;
if(side.Length<Fix.FromRaw(0x8000))return false;
// The outer and inner nodes are offset from the contact by the radius plus a small margin.
var outside=contact+side*(profile.Radius+Fix.FromRaw(655));
var top=contact-side*(profile.Radius+Fix.FromRaw(655));
var p0=new V3d(outside.X,_geometry.HeightAt(outside),outside.Z);
var p1=new V3d(outside.X,crest,outside.Z);
var p2=new V3d(top.X,crest,top.Z);
var entry=footing?p2:p0;
// The entry node must be about one tick of travel away, with a fixed minimum, so the climb starts
// only at the rim.
if((entry.XZ-a.Position.XZ).Length>FixMath.Max(Fix.FromRaw(5243),CommandMoveSpeed(a,profile.Speed)/Fix.FromInt(CombatAbi.TickRate)+Fix.FromRaw(1311)))return false;
// Every contour and both horizontal changes from the entry node to the opposite rim
// must already be terrain-clear before this atomic climb body changes mode.
if(!_geometry.StraightOpen(p0,p1,profile,true,terrain.Id)||!_geometry.StraightOpen(p1,p2,profile,true,terrain.Id))return false;
var high=new V3d(side.X,Fix.Zero,side.Z);
// Descending reverses the order of the nodes.
a.SurfaceNodes=footing?new[]{p2,p1,p0}:new[]{p0,p1,p2};
// The middle node uses the horizontal side normal as up, so the actor tilts against the wall. The
// ends use world up.
a.SurfaceNormals=footing?new[]{V3d.Up,high,V3d.Up}:new[]{V3d.Up,high,V3d.Up};
a.SupportId=terrain.Id;a.SurfaceCursor=0;
return true;}

/// <summary>
/// Climbs toward the surface nodes with a climb-speed budget, leaving surface mode after the last
/// node.
/// </summary>
void MoveOnSurface(ActorState a,MovementProfile profile){
var start=a.Position;
// Surgical removal can leave validated navigation behind a body without bypassing it.
// Resume ground locomotion immediately instead of forcing the terminal vertical knot.
if(_geometry.Terrain(a.SupportId) is not {Active:true,Hp.Raw:>0}){EndSurface(a,false);SettleSupport(a,profile);return;}
var remaining=profile.ClimbSpeed*CombatMoveScale(a)/Fix.FromInt(CombatAbi.TickRate);
a.MoveSpeed=profile.ClimbSpeed*CombatMoveScale(a);
// Each node is approached in turn until the budget or the nodes run out.
while(remaining>Fix.FromRaw(1)&&a.SurfaceCursor<a.SurfaceNodes.Length){
var node=a.SurfaceNodes[a.SurfaceCursor];
var d=(node-a.Position).Length;var step=FixMath.Min(d,remaining);
var fraction=d>Fix.FromRaw(1)?step/d:Fix.One;
var target=a.Position+(node-a.Position)*fraction;
var next=_geometry.ProjectTerrain(a.Position,target,profile,true,a.SupportId);
next=SeparateBodies(a,a.Position,next,0);
// When terrain or bodies move the step off its target, the climb pauses until the next tick.
if((next-target).LengthSquared>Fix.FromRaw(1))break;
// Up is blended from the current up toward the node's normal by the fraction covered.
var normal=(a.SurfaceUp+(a.SurfaceNormals[a.SurfaceCursor]-a.SurfaceUp)*fraction).Normalized;
SetPosition(a,next,normal);remaining-=step;
// The cursor advances only when the node was fully reached. Otherwise the budget is spent.
if(d<=step+Fix.FromRaw(1))a.SurfaceCursor++;else break;}
if(a.SurfaceCursor==a.SurfaceNodes.Length){
var body=_geometry.Terrain(a.SupportId);
// Support is kept only when the climb ended at or above the body's top, meaning the actor is
// standing on it.
bool rim=a.Position.Y>=body.Shape.BaseHeight+body.Shape.Height;
EndSurface(a,rim);}
a.RelativeElevation=a.Position.Y-_geometry.HeightAt(a.Position.XZ);
a.Velocity=(a.Position-start)*Fix.FromInt(CombatAbi.TickRate);if(a.Position!=start)Emit(EventKind.Moved,a.Id,0,0,-1,a.Position,Fix.Zero,0,a.PoseRevision);}

/// <summary>
/// Clears climb state, optionally drops the support, and resets up to world up.
/// </summary>
void EndSurface(ActorState a,bool keepSupport){a.SurfaceNodes=Array.Empty<V3d>();a.SurfaceNormals=Array.Empty<V3d>();a.SurfaceCursor=0;if(!keepSupport)a.SupportId=0;SetPosition(a,a.Position,V3d.Up);}

/// <summary>
/// A grounded actor without live support falls a fixed distance per tick, clamped to the terrain
/// floor, then is fitted to terrain and separated from bodies.
/// </summary>
void SettleSupport(ActorState a,MovementProfile profile){
if((a.Flags&ActorFlags.Airborne)!=0||a.SurfaceNodes.Length!=0)return;
// A live platform remains a contact dependency; a destroyed one hands this body to gravity.
if(_geometry.Terrain(a.SupportId) is {Active:true,Hp.Raw:>0})return;
a.SupportId=0;
var floor=_geometry.HeightAt(a.Position.XZ);
// An actor already on the floor does not move.
if(a.Position.Y<=floor+Fix.FromRaw(1))return;
var free=a.Position with{Y=FixMath.Max(floor,a.Position.Y-Fix.FromRaw(642253)/Fix.FromInt(CombatAbi.TickRate))};
var next=_geometry.ProjectTerrain(a.Position,free,profile,true);
next=SeparateBodies(a,a.Position,next,0);
SetPosition(a,next,_geometry.SurfaceUp(next.XZ));}
FrameSlice<FlightView> GetFlightViews()
{
    // The buffer is cleared and refilled on every call, for flight and hover profiles only.
    _flightViews.Clear();
    foreach (var actor in _actors)
        switch (_movementProfiles[actor.MoveProfileId].Kind)
        {
            case LocomotionKind.Flight:
            case LocomotionKind.Hover:
            _flightViews.Add(new(actor.Id, actor.FlightUntilTick, actor.FlightReadyTick,
                actor.FlightAscending, actor.FlightReturning, actor.SafeLanding));break;
        }
    return _flightViews.View;
}

bool TryLandingPoint(ActorState actor, out V3d point)
{
    // The candidate landing point is the terrain directly below. It must be open for a grounded
    // body, and the sweep down to it must be clear.
    point = actor.Position with { Y = _geometry.HeightAt(actor.Position.XZ) };
    var profile = _movementProfiles[actor.MoveProfileId];
    return _geometry.PointOpen(point, profile, false) &&
        SweepBody(actor, actor.Position, point, true).Open;
}

void TickFlightLifetime(ActorState actor)
{
    // Clears an elapsed cooldown, tracks a fresh safe landing point, and turns an expired timed
    // stay into a return. Each change bumps Revision.
    if (!actor.Enabled) return;
    var profile = _movementProfiles[actor.MoveProfileId];
    if (profile.Kind is not(LocomotionKind.Flight or LocomotionKind.Hover))return;
    if(actor.FlightReadyTick!=0&&actor.FlightReadyTick<=_tick)
    {actor.FlightReadyTick=0;actor.Revision++;}
    if ((actor.Flags & ActorFlags.Airborne) == 0) return;
    if (TryLandingPoint(actor, out var safe) && actor.SafeLanding != safe)
    {
        actor.SafeLanding = safe;
        actor.Revision++;
    }
    // The return is triggered once only, because FlightReturning blocks repeats. The route is
    // dropped so the lifecycle takes over.
    if (actor.FlightUntilTick > 0 && actor.FlightUntilTick <= _tick && !actor.FlightReturning)
    {
        actor.FlightAscending = false;
        actor.FlightReturning = true;
        actor.Revision++;
        CancelNavigation(actor.Id);
        actor.Route = Array.Empty<V3d>();
        actor.RouteCursor = 0;
    }
}

bool TryBeginTimedHover(ActorState actor,MovementProfile profile)
{
    // Take-off needs both a landing point below and a clear rise to altitude.
    if(!TryLandingPoint(actor,out var safe))return false;
    var target=safe with{Y=safe.Y+profile.Altitude};
    // A timed stay cannot be accepted if its own held ascent is impossible.
    if(!_geometry.PointOpen(target,profile,true)||!_geometry.SweepBody(actor.Position,target,profile,
        true,actor.SurfaceUp).Open)return false;
    // The expiry tick is computed with checked arithmetic, so an overflow throws instead of
    // wrapping.
    actor.SafeLanding=safe;actor.FlightUntilTick=checked(_tick+Numeric.Ticks(profile.HoverDurationSeconds));
    actor.FlightAscending=true;actor.FlightReturning=false;
    SetFlags(actor,actor.Flags|ActorFlags.Airborne);CancelNavigation(actor.Id);
    actor.Route=Array.Empty<V3d>();actor.RouteCursor=0;
    return true;
}

bool MoveFlightLifecycle(ActorState actor,MovementProfile profile)
{
    // Returns true when the lifecycle owns this tick. An anchored actor that is ascending holds
    // still but still owns the tick.
    if(!actor.FlightAscending&&!actor.FlightReturning)return false;
    if(!actor.FlightReturning&&(actor.Flags&ActorFlags.Anchored)!=0)
        return true;
    // A return aims at a fresh landing point below and falls back to the stored SafeLanding. An
    // ascent aims straight up to ground height plus altitude.
    var goal=actor.FlightReturning&&TryLandingPoint(actor,out var landing)?landing:actor.SafeLanding;
    if(!actor.FlightReturning)
    {
        goal=actor.Position with{Y=_geometry.HeightAt(actor.Position.XZ)+profile.Altitude};
    }
    var from=actor.Position;var to=goal-from;
    var distance=CommandMoveSpeed(actor,profile.Speed)*CombatMoveScale(actor)/Fix.FromInt(CombatAbi.TickRate);
    actor.MoveSpeed=CommandMoveSpeed(actor,profile.Speed)*CombatMoveScale(actor);
    if(to.Length>Fix.FromRaw(1)&&distance>Fix.Zero)
    {
        // Moves at most one tick of distance toward the goal, without passing it.
        var desired=from+to*FixMath.Min(Fix.One,distance/to.Length);
        var result=SweepBody(actor,from,desired,true);
        SetPosition(actor,result.Position,V3d.Up);
    }
    actor.RelativeElevation=actor.Position.Y-_geometry.HeightAt(actor.Position.XZ);
    actor.Velocity=(actor.Position-from)*Fix.FromInt(CombatAbi.TickRate);
    if(actor.Position!=from)Emit(EventKind.Moved,actor.Id,0,0,-1,actor.Position,
        Fix.Zero,0,actor.PoseRevision);
    // The lifecycle stays in control until the actor is within a tiny distance of the goal.
    if((actor.Position-goal).Length>Fix.FromRaw(1))return true;
    if(actor.FlightReturning)
    {
        // Landing completes only on an open spot with a valid landing point below. Otherwise the
        // actor keeps trying next tick.
        if(!_geometry.PointOpen(actor.Position,profile,false)||!TryLandingPoint(actor,out _))
            return true;
        actor.FlightUntilTick=0;
        // Touchdown starts the hover cooldown and clears the airborne flag and route.
        actor.FlightReadyTick=checked(_tick+Numeric.Ticks(profile.HoverCooldownSeconds));
        actor.FlightReturning=false;actor.Landing=false;actor.ChangingAltitude=false;
        SetFlags(actor,actor.Flags&~ActorFlags.Airborne);
        CancelNavigation(actor.Id);actor.Route=Array.Empty<V3d>();actor.RouteCursor=0;
    }
    else actor.FlightAscending=false;
    actor.Revision++;
    return true;
}

/// <summary>
/// Turns a take-off or landing request into a vertical Move command to the ground or altitude above
/// the current spot.
/// </summary>
ResultCode ChangeFlight(ActorState a,Command c)
{
    var profile=_movementProfiles[a.MoveProfileId];
    if(profile.Kind is not(LocomotionKind.Flight or LocomotionKind.Hover))return ResultCode.InvalidInput;
    if(c.Payload.Airborne)
    {
        // Take-off is pending during cooldown, during a return or landing, or after a timed stay
        // has expired. An actor already airborne succeeds at once.
        if((a.FlightReadyTick>_tick||a.FlightReturning||a.Landing)
            ||(a.FlightUntilTick>0&&a.FlightUntilTick<=_tick))return ResultCode.Pending;
        if((a.Flags&ActorFlags.Airborne)!=0)return ResultCode.Ok;
    }
    var ground=_geometry.HeightAt(a.Position.XZ);
    var destination=a.Position with{Y=ground+(c.Payload.Airborne?profile.Altitude:Fix.Zero)};
    if(!_geometry.PointOpen(destination,profile,c.Payload.Airborne))return ResultCode.Blocked;
    var result=_geometry.SweepBody(a.Position,destination,profile,true,a.SurfaceUp);
    if(!result.Open)return ResultCode.Blocked;
    SetCommand(a,c with{Kind=CommandKind.Move,Payload=c.Payload with{Goal=destination,Range=Fix.FromRaw(1)}},
        CombatWorld.CommandGoalSpace.AbsoluteFlightDestination);
    // Airborne is set even for a landing, and FlightReturning lets the lifecycle bring the actor
    // down.
    SetFlags(a,a.Flags|ActorFlags.Airborne);
    a.Landing=!c.Payload.Airborne;a.ChangingAltitude=true;
    a.FlightAscending=false;a.FlightReturning=!c.Payload.Airborne;
    if(c.Payload.Airborne)
    {
        a.SafeLanding=a.Position with{Y=ground};
        // A zero duration means the stay never expires.
        a.FlightUntilTick=profile.HoverDurationSeconds>Fix.Zero
            ?checked(_tick+Numeric.Ticks(profile.HoverDurationSeconds)):0;
    }
    return ResultCode.Ok;
}

// AI keeps its exact destination while a bounded queue searches first-contact navigation.
internal void CancelNavigation(long actorId){_pathRequests.Remove(actorId);_blockedPaths.Remove(actorId);}

void CancelAllNavigation()
{
    // Drops every queued and failed request and every actor's route.
    _pathRequests.Clear();_blockedPaths.Clear();
    foreach(var actor in _actors){actor.Route=Array.Empty<V3d>();actor.RouteCursor=0;}
}

bool NavigationWaiting(long actorId)
    =>_blockedPaths.TryGetValue(actorId,out var blocked)&&TryActor(actorId,out var actor)
        &&blocked.Goal==actor.Goal&&blocked.Revision==_terrainRevision;

// The authored range is measured between bodies, not from every occupied floor center.
bool InGoalRange(ActorState actor,V3d point,V3d goal)
{
    // A grounded actor ignores height when measuring goal range.
    var delta=goal-point;
    if((actor.Flags&ActorFlags.Airborne)==0)delta=delta with{Y=Fix.Zero};
    return delta.Length<=actor.GoalRange+Fix.FromRaw(1);
}

/// <summary>
/// Returns the point GoalRange short of the goal on the line from `from`. For example, with the
/// goal 10 away and a range of 2, the point is 8 along the line. When already in range, it returns
/// `from`. Grounded results are snapped by MovementDestination.
/// </summary>
V3d NavigationEndpoint(ActorState actor,V3d from,V3d goal)
{
    bool airborne=(actor.Flags&ActorFlags.Airborne)!=0;
    var delta=goal-from;if(!airborne)delta=delta with{Y=Fix.Zero};
    var distance=delta.Length;
    var endpoint=distance<=actor.GoalRange?from:goal-delta*(actor.GoalRange/distance);
    return airborne?endpoint:_geometry.MovementDestination(endpoint,_movementProfiles[actor.MoveProfileId]);
}

void PlanNavigation(long tick)
{
    foreach (var actor in _actors)
    {
        // Only enabled actors with a goal, no climb, no flight cycle, an exhausted route, no
        // failed record and no queued request are considered.
        if (actor is not { Enabled: true, HasGoal: true, SurfaceNodes.Length: 0, FlightAscending: false,
                FlightReturning: false, RouteCursor: var consumed }
            || consumed < actor.Route.Length
            || NavigationWaiting(actor.Id)
            || _pathRequests.Contains(actor.Id))
            continue;
        var profile=NavigationProfile(actor);
        // Formation members are not terrain blockers, so an open line to their authored
        // position must keep their committed route instead of being rebuilt every tick.
        if(_geometry.GridLineOpen(actor.Position,NavigationEndpoint(actor,
            actor.Position,actor.Goal),profile,actor.SupportId))continue;
        _pathRequests.Add(actor.Id);
    }
}

MovementProfile NavigationProfile(ActorState actor)
{
    // A grounded flight or hover actor plans as a Ground profile. The copy is cached per profile
    // id.
    var profile=_movementProfiles[actor.MoveProfileId];
    if((actor.Flags&ActorFlags.Airborne)!=0||
        profile.Kind is not(LocomotionKind.Flight or LocomotionKind.Hover))return profile;
    if(!_landedProfiles.TryGetValue(actor.MoveProfileId,out var landed))
        _landedProfiles[actor.MoveProfileId]=landed=profile with{Kind=LocomotionKind.Ground};
    return landed;
}

// Formation members share one computed lane. A newcomer may join the overlapping
// suffix of an open, transition-compatible peer route; otherwise it keeps its A*.
bool SharedFormationPath(ActorState actor,V3d endpoint)
{
    // A peer qualifies when it matches group, profile, support and airborne state, still has route
    // left, and its last waypoint sees the endpoint.
    if(actor.MoveGroup==0)return false;
    var profile=NavigationProfile(actor);
    foreach(var peer in _actors)
    {
        if(peer.Id==actor.Id||peer.MoveGroup!=actor.MoveGroup||!peer.Alive||
            peer.MoveProfileId!=actor.MoveProfileId||peer.SupportId!=actor.SupportId||
            ((peer.Flags^actor.Flags)&ActorFlags.Airborne)!=0||peer.RouteCursor>=peer.Route.Length||
            !_geometry.GridLineOpen(peer.Route[peer.Route.Length-1],endpoint,profile,actor.SupportId))continue;
        // The search runs from the route's end backward, so the actor joins at the farthest
        // waypoint it can see. The copied suffix ends with its own endpoint.
        for(int start=peer.Route.Length-1;start>=peer.RouteCursor;start--)
        {
            if(!_geometry.GridLineOpen(actor.Position,peer.Route[start],profile,actor.SupportId))continue;
            actor.RouteBuffer.Clear();
            for(int i=start;i<peer.Route.Length;i++)actor.RouteBuffer.Add(peer.Route[i]);
            actor.RouteBuffer.Add(endpoint);
            return true;
        }
    }
    return false;
}

void AdvanceNavigation()
{
    // One rejected or void-only request must not stall exact authored goals behind it.
    for(int solved=0;solved<4&&_pathRequests.Count>0;)
    {
    // Requests are taken first in, first out. Stale entries are dropped without counting toward
    // the four solved.
    var actorId=_pathRequests[0];_pathRequests.RemoveAt(0);
    if(!TryActor(actorId,out var actor)||!actor.Enabled||!actor.HasGoal)continue;
    solved++;
    var endpoint=NavigationEndpoint(actor,actor.Position,actor.Goal);
    if(!SharedFormationPath(actor,endpoint))
        actor.RouteBuffer.Copy(_geometry.FindPath(actor.Position,endpoint,
            NavigationProfile(actor)));
    // A free-standing objective that cannot be reached by first contact still has a
    // useful shorter approach. Keep it as advisory mission navigation; encounter
    // chases already pass an explicit target range and retain exact contact.
    if(actor.RouteBuffer.View.Length==0&&actor.GoalRange>Fix.Zero&&actor.Issuer==CommandIssuer.Ai
        &&_progressAssignments.ContainsKey(actor.Id))
        actor.RouteBuffer.Copy(_geometry.FindPath(actor.Position,actor.Goal,
            NavigationProfile(actor),actor.GoalRange,(actor.Flags&ActorFlags.Airborne)==0));
    actor.Route=actor.RouteBuffer.View;actor.RouteCursor=0;
    // An empty route still tells AI to hold position while the queue advances others.
    if(actor.Route.Length==0)_blockedPaths[actorId]=(actor.Goal,_terrainRevision);
    else _blockedPaths.Remove(actorId);}}

/// <summary>
/// The executor is created once, on first access.
/// </summary>
public Action<string,long,V3d> ProgressAbilityExecutor
    =>_progressAbilityExecutor??=ExecuteProgressEffect;

void ExecuteProgressAbility(ProgressRules.Device device,string abilityId)
    => ProgressAbilityExecutor(abilityId,device.ActorId,_geometry.GroundPosition(device.Position));
void PrepareProgressEffects()
{
    _progressProfiles.Clear();_progressAnchors.Clear();
    // Each program id maps to the first attack profile that uses it. TryAdd keeps the earlier
    // index.
    for(int i=0;i<_attackProfiles.Length;i++)
        if(_attackProfiles[i].Program is {} program)_progressProfiles.TryAdd(program.Id,i);
    long missingOwnerId=-1;
    foreach(var instance in _progress.Instances)
    {
        foreach(var device in instance.Devices.Values)
        {
            var point=_geometry.GroundPosition(device.Position);
            ActorState owner;
            // A device whose owner is missing shares an anchor actor per ground point. Anchor ids
            // count down from -1 so they never match a real actor.
            if(device.ActorId!=0&&TryActor(device.ActorId,out var target))
                owner=target;
            else if(!_progressAnchors.TryGetValue(point,out owner))
            {
            owner=new ActorState{Id=missingOwnerId--,Position=point,Team=Team.Enemies,Flags=ActorFlags.Enabled,Hp=Fix.One,MaxHp=Fix.One};
            _progressAnchors.Add(point,owner);
            }
            // Each device's binding and every event rule's actions in its instance are validated
            // against that owner context.
            var context=new ProgressActorContext{owner=owner};
            ValidateProgressValue(device.Binding,ref context);
            foreach(var rules in instance.Events.Values)
                foreach(var rule in rules)ValidateProgressActions(rule.Actions,ref context);
        }
    }
}
}
