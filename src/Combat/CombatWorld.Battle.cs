/*
 * Applies typed combat effects (damage, heal, shield, damage-taken scale, acquisition block,
 * knockback) to single targets, line sweeps or area volumes, and configures battle rules,
 * reinforcement templates and drop tables from JSON. It also awards drops on enemy deaths and
 * raises alarm pressure across enemy groups. ApplyEffect validates a command and chooses its
 * shape, then calls ApplyEffectToTarget once per affected actor; EffectExposure supplies the cover
 * factor. Kill counters in _dropKills key into _dropSchedule, and PublishDrops refreshes _dropView
 * after each change. ConfigureBattle and ConfigureDrops must run while idle and before the first
 * tick, and BattleAlarm, OrderPressure and ActivePressure read the _battleActors and _battleGroups
 * they fill.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Security.Cryptography;

namespace Protocol1401.Combat;

public sealed partial class CombatWorld : IDisposable
{
/// <summary>
/// Validation runs in a fixed order: flags, then zero-duration scale removal, then actor state,
/// range and blocking. After that the command follows one of three paths: a piercing line, one
/// explicit target, or an untargeted area.
/// </summary>
private ResultCode ApplyEffect(Command command)
{
        BeginCombatTick();
        CommandPayload payload= command.Payload;
        // When the acting id does not resolve, actor is null: origin becomes payload.Goal, range
        // checks are skipped and permission checks receive a null source.
        ActorState? actor=TryActor(command.ActorId,out var found)? found:null;
        bool line=payload.Effect==EffectKind.Line||(command.Flags&CombatAbi.EffectLineFlag)!=0;
        bool area=payload.Effect==EffectKind.Area||(command.Flags&CombatAbi.EffectAreaFlag)!=0;
        bool direction=(command.Flags&CombatAbi.EffectRayFlag)!=0;
        // CombatAbi.EffectLineFlag forces a line, CombatAbi.EffectAreaFlag forces an area and CombatAbi.EffectRayFlag aims along a direction. Any
        // other bit, or line and area together, is rejected. Direction mode needs a line, an
        // acting actor, a positive range and an unset End, because End is computed below.
        if((command.Flags&~(CombatAbi.EffectLineFlag|CombatAbi.EffectAreaFlag|CombatAbi.EffectRayFlag))!=0||line&&area||direction&&(!line||area||actor is null||payload.Range<=Fix.Zero||payload.End!=default)||command.DefinitionId<-1||command.DefinitionId>=_attackProfiles.Length)return ResultCode.InvalidInput;
        // A zero-duration DamageTakenScale clears the lease keyed by (ActorId, Token) on the
        // target. It runs before the Enabled check, so a disabled actor can still drop its own
        // scale. Revisions change only if a lease was removed, but the presentation event is
        // emitted either way.
        if(payload.Effect==EffectKind.DamageTakenScale&&payload.DurationTicks==0)
        {
            if(payload.Token<=0||command.TargetId==0||payload.Amount>MaximumDamageTakenScale)return ResultCode.InvalidInput;
            if(!TryActor(command.TargetId,out var taker))return ResultCode.MissingActor;
            if(_statuses.TryGetValue(taker.Id,out var clearScales)&&clearScales.DamageScales.Remove((command.ActorId,payload.Token))){++taker.HealthRevision;++taker.Revision;}
            Emit(EventKind.Presentation,command.ActorId,taker.Id,command.Seq, (int)payload.Effect,Aim(taker),DamageTakenScale(taker),CombatAbi.EffectAppliedFlag,taker.Revision);
            return ResultCode.Ok;
        }
        // Only a known but disabled actor is refused here; a null actor passes.
        if(actor is {Enabled:false})return ResultCode.Dead;
        if(payload.Effect==EffectKind.Shield&&payload.DurationTicks==0)return ResultCode.InvalidInput;
        if(payload.Effect==EffectKind.DamageTakenScale&&(payload.Token<=0||payload.Amount>MaximumDamageTakenScale||command.TargetId==0))return ResultCode.InvalidInput;
        // A lease whose key is new on this target is refused once the total leases across all
        // statuses reach Limits.MaxCommands. Refreshing a key that already exists bypasses that
        // cap.
        if(payload.Effect==EffectKind.DamageTakenScale&&payload.DurationTicks>0&&(!_statuses.TryGetValue(command.TargetId,out var status)|| !status.DamageScales.ContainsKey((actor?.Id??0,payload.Token)))&& _statuses.Values.Sum(s=>s.DamageScales.Count)>=_init.Limits.MaxCommands)return ResultCode.InvalidInput;
        var origin=actor is not null?Muzzle(actor,_attackProfiles[actor.AttackProfileId]):payload.Goal;
        if(direction)
        {
            // Direction mode turns Goal into a unit vector times Range. Example: origin (0,0,0),
            // Goal (3,0,4), Range 10 gives Goal=(0,0,0) and End=(6,0,8).
            var vector=payload.Goal-origin;
            if(vector.LengthSquared<=new Fix(1L))return ResultCode.InvalidInput;
            payload=payload with{Goal=origin,End=origin+vector.Normalized*payload.Range};
            command=command with{Payload=payload};
        }
        if(actor is not null)
        {
            // An explicit positive Range overrides the attack profile range. A tolerance of new
            // Fix(1L) is added before comparing distances.
            var range=payload.Range>Fix.Zero?payload.Range:_attackProfiles[actor.AttackProfileId].Range;
            // The aim point is End for lines, Goal for areas or radius effects, and otherwise the
            // target's aim point when it resolves.
            var aim=line?payload.End:area||payload.Radius>Fix.Zero?payload.Goal:TryActor(command.TargetId,out var focus)?Aim(focus):payload.Goal;
            if((aim-origin).Length>range+new Fix(1L)||line&&(payload.Goal-origin).Length>range+new Fix(1L))return ResultCode.OutOfRange;
        }
        // Perception effects leave here, before the geometry blocking test and the shape handling
        // below.
        if(payload.Effect is EffectKind.AcquisitionBlock or EffectKind.Knockback)return ApplyPerceptionEffect(command);
        // Shaped effects need an unobstructed trace from the muzzle to Goal.
        if(actor is not null&&(line||area||payload.Radius>Fix.Zero)&&_geometry.TraceShot(origin,payload.Goal,Fix.Zero).Hit)return ResultCode.Blocked;
        if(line)
        {
            // The line from Goal to End must have a length greater than new Fix(1L).
            if((payload.End-payload.Goal).LengthSquared<=new Fix(1L))return ResultCode.InvalidInput;
            var seen=new StableSet<long>();
            if(actor is not null)seen.Add(actor.Id);
            var failure=ResultCode.Blocked;
            var hit=false;
            // Each pass traces Goal to End while ignoring ids in seen, so successive passes reach
            // the next entity along the line and the effect pierces. The loop is capped at actor
            // count plus one. A terrain hit (EntityId 0) ends the sweep.
            for(int left=0;left<=_actors.Count;++left)
            {
                var block=TraceShot(payload.Goal,payload.End,payload.Radius,actor?.Id??0,TeamMask.All,seen);
                if(!block.Hit)break;
                if(block.EntityId==0)
                {
                    // Terrain is damaged only by untargeted Damage or Line effects.
                    if(block.TerrainId>0&&command.TargetId==0&&payload.Effect is EffectKind.Damage or EffectKind.Line)
                        hit|=DamageTerrain(block.TerrainId,payload.Amount,actor?.Id??0,command.Seq,block.Position);
                    break;
                }
                seen.Add(block.EntityId);
                // With an explicit target, other entities are still added to seen so the trace can
                // move past them.
                if(command.TargetId!=0&&command.TargetId!=block.EntityId)continue;
                if(!TryActor(block.EntityId,out var hostile))continue;
                failure=EffectTargetPermission(actor,hostile,command);
                if(failure!=ResultCode.Ok)continue;
                // Permission alone is not enough: geometry between Goal and the actor's aim point
                // marks it Blocked. Line hits apply at full strength.
                if(_geometry.TraceShot(payload.Goal,Aim(hostile),Fix.Zero).Hit)failure=ResultCode.Blocked;
                else{ApplyEffectToTarget(actor,hostile,command,block.Position,(Fix)1);hit=true;}
            }
            // Any hit gives Ok; otherwise the last failure is returned, which stays Blocked when
            // no actor was reached.
            return hit?ResultCode.Ok:failure==ResultCode.Ok?ResultCode.OutOfRange:failure;
        }
        if(command.TargetId!=0)
        {
            if(!TryActor(command.TargetId,out var target))return ResultCode.MissingActor;
            var targetRule=EffectTargetPermission(actor,target,command);
            if(targetRule!=ResultCode.Ok)return targetRule;
            // Area or radius effects measure from Goal and must reach the target's body within
            // Radius. Other effects measure cover from the muzzle.
            var contact=area||payload.Radius>Fix.Zero?payload.Goal:origin;
            if((area||payload.Radius>Fix.Zero)&&EffectBodyDistance(contact,target)>payload.Radius)return ResultCode.OutOfRange;
            var exposure=EffectExposure(contact,target);
            if(exposure==Fix.Zero)return ResultCode.Blocked;
            // Only area effects are scaled by exposure; radius-only and plain targeted effects
            // apply at full strength once any sample is visible.
            ApplyEffectToTarget(actor,target,command,Aim(target),area?exposure:(Fix)1);
            return ResultCode.Ok;
        }
        // An untargeted effect must be an area effect, and an area effect needs a positive radius.
        if(!area)return ResultCode.MissingActor;
        if(payload.Radius<=Fix.Zero)return ResultCode.InvalidInput;
        // Explosive damage first calls EndExplodedAreas at the blast, before any actor is hit.
        if(payload.DamageType==DamageType.Explosive&&payload.Amount>Fix.Zero&&payload.Effect is EffectKind.Damage or EffectKind.Area)EndExplodedAreas(payload.Goal,payload.Radius,true);
        // A square X/Z query of side 2×Radius filtered by payload.Teams is the broad phase. Body
        // distance and exposure then decide each victim, and actors with zero exposure are
        // skipped.
        foreach(var victim in QueryActors(new Bounds2d(payload.Goal.X-payload.Radius,payload.Goal.Z-payload.Radius,payload.Goal.X+payload.Radius,payload.Goal.Z+payload.Radius),payload.Teams,true))
        {
            if(EffectTargetPermission(actor,victim,command)!=ResultCode.Ok||EffectBodyDistance(payload.Goal,victim)>payload.Radius)continue;
            var exposure=EffectExposure(payload.Goal,victim);
            if(exposure>Fix.Zero)ApplyEffectToTarget(actor,victim,command,Aim(victim),exposure);
        }
        // Terrain inside the radius is damaged only when payload.Teams includes the Terrain bit.
        if((payload.Teams&TeamMask.Terrain)!=0&&payload.Effect is EffectKind.Damage or EffectKind.Area)AreaTerrainDamage(payload.Goal,payload.Radius,payload.Amount,actor?.Id??0L, command.Seq);
        return ResultCode.Ok;
}
    /// <summary>
    /// Traces from center to two sample heights on the target and multiplies the count of clear
    /// traces by a constant. The result therefore takes only three values, and zero means both
    /// samples are blocked.
    /// </summary>
    Fix EffectExposure(V3d center,ActorState target)=> (Fix)new[]{new Fix(29491L),new Fix(55706L)}.Count(height=>!_geometry.TraceShot(center,DamageSample(target,height),Fix.Zero).Hit) * new Fix(32768L);


/// <summary>
/// Damage-type effects go to ApplyDamage scaled by exposure and return without emitting the event
/// below. The other effects ignore exposure, record the change they produced in applied, and emit
/// one presentation event. Tick sums use checked arithmetic, so an overflowing expiry throws.
/// </summary>
void ApplyEffectToTarget(ActorState? source,ActorState target,Command command,V3d contact,Fix exposure)
{var payload=command.Payload;var applied=Fix.Zero;
switch(payload.Effect){
 case EffectKind.Damage or EffectKind.Area or EffectKind.Line:
   ApplyDamage(source,target,payload.Amount*exposure,source is null?payload.Goal:Aim(source),null,command.Seq,false,0,contact,payload);
   return;
 // applied is the health difference actually recorded, which may be less than Amount.
 case EffectKind.Heal:{var previous=target.Hp;SetHealth(target,target.Hp+payload.Amount,target.Shield);applied=target.Hp-previous;break;}
 case EffectKind.Shield:{var previous=target.Shield;GrantTimedShield(target,payload.Amount,checked(_tick+payload.DurationTicks));applied=target.Shield-previous;break;}
 // A zero duration removes the lease; otherwise it inserts or replaces it. applied reports the
 // resulting total scale rather than Amount.
 case EffectKind.DamageTakenScale:{var status=Status(target.Id);var key=(command.ActorId,payload.Token);if(payload.DurationTicks==0)status.DamageScales.Remove(key);else status.DamageScales[key]=new DamageScaleLease(checked(_tick+payload.DurationTicks),payload.Amount);++target.HealthRevision;++target.Revision;applied=DamageTakenScale(target);break;}
 // While blocked, the target may keep only its current target and the targets of its own prepared
 // attacks. The list is rebuilt from scratch each time.
 case EffectKind.AcquisitionBlock:{var status=Status(target.Id);status.AcquisitionUntil=checked(_tick+payload.DurationTicks);status.AllowedTargets.Clear();if(target.TargetId>0)status.AllowedTargets.Add(target.TargetId);foreach(var prepared in _preparedAttacks.Values)if(prepared.ActorId==target.Id&&prepared.TargetId>0)status.AllowedTargets.Add(prepared.TargetId);InvalidateSensor(target);break;}
 case EffectKind.Knockback:
   // applied is Amount times the definition's knockback multiplier when the push starts, otherwise
   // zero.
   applied=StartPush(target,payload.Goal,payload.Amount,Numeric.Seconds(payload.DurationTicks),Fix.Zero)?payload.Amount*(_definitions.Actors[target.DefinitionId].KnockbackMultiplier):Fix.Zero;
   break;
 default:throw new CombatInputException("Unimplemented typed effect",ResultCode.InvalidInput);
}
Emit(EventKind.Presentation,source?.Id??0,target.Id,command.Seq, (int)payload.Effect,contact,applied,CombatAbi.EffectAppliedFlag,target.Revision);
}
/// <summary>
/// Pairs the number of configured battle actors with the drop entry count set by ConfigureDrops.
/// </summary>
internal(int Current,int Capacity)DropCapacity=>(_battleActors.Count,_dropCapacity);

/// <summary>
/// These readers return the fallback when the element is not an object or the key is absent.
/// Because Field returns a default element, lookups can be chained on missing sections.
/// </summary>
static string Text(JsonElement e,string key,string fallback="")=>e.ValueKind==JsonValueKind.Object&&e.TryGetProperty(key,out var v)?v.GetString()??fallback:fallback;
static Fix Number(JsonElement e,string key,Fix fallback=default)=> e.ValueKind==JsonValueKind.Object&&e.TryGetProperty(key,out var v)?FixedJson.ReadFix(v):fallback;
static Fix Number(JsonElement e,string key)=>Number(e,key,Fix.Zero);
static bool Boolean(JsonElement e,string key,bool fallback=false)=> e.ValueKind==JsonValueKind.Object&&e.TryGetProperty(key,out var v)?v.GetBoolean():fallback;
static JsonElement Field(JsonElement e,string key)=> e.ValueKind==JsonValueKind.Object&&e.TryGetProperty(key,out var v)?v:default;
/// <summary>
/// Reads element 0 as X and element 1 as Z, with Y zero; a non-array gives the default point.
/// </summary>
static V3d Point(JsonElement e)=> e.ValueKind!=JsonValueKind.Array?default:new(FixedJson.ReadPrepared(e[0]),Fix.Zero,FixedJson.ReadPrepared(e[1]));
/// <summary>
/// Rules are required keys; non-finite or negative values throw CombatInputException.
/// </summary>
static Fix Rule(JsonElement rules,string key){var value=FixedJson.ReadFix(rules.GetProperty(key));return!Numeric.Finite(value)||value<Fix.Zero?throw new CombatInputException("Invalid battle rule: "+key,ResultCode.InvalidInput):value;}

/// <summary>
/// An empty string leaves the policy unchanged. Fields are assigned before validation, so a throw
/// can leave them partly updated.
/// </summary>
void ConfigureBattlePolicy(string json)
{
if(json.Length==0)return;
using var document=JsonDocument.Parse(json);
var root=document.RootElement;
var formation=root.GetProperty("formation");
_formationRadius=BattlePolicy(formation,"radius");
_formationClumpDistance=BattlePolicy(formation,"clump_distance");
_alarmActiveRatio=BattlePolicy(root,"alarm_active_ratio");
_shootRevealTicks=Numeric.Ticks(BattlePolicy(root,"shoot_reveal_seconds"));
_fogCellSize=BattlePolicy(root,"fog_cell_size");
if(_formationRadius<=Fix.Zero||_alarmActiveRatio>Fix.One)throw new CombatInputException("Invalid formation/alarm policy",ResultCode.InvalidInput);
if(_fogCellSize<FogCellMinimum)throw new CombatInputException("Invalid fog cell size",ResultCode.InvalidInput);
}
/// <summary>
/// Must run while idle at tick 0. world and phase are cloned because the parsed document is
/// disposed when the method returns. phase is optional and is cloned only when present.
/// </summary>
public void ConfigureBattle(string json)
{EnsureIdle();
if(_tick!=0)throw new CombatInputException("Configure battle before ticking",ResultCode.InvalidInput);
using var document=JsonDocument.Parse(json);
var root=document.RootElement;var rules=Field(root,"rules");
_pickupRange= Rule(rules,"pickup_distance");
_pickupHeight= Rule(rules,"pickup_height");
_formationClump= Rule(rules,"formation_clump_clearance");
_formationClearance= Rule(rules,"formation_slot_clearance");
_heightDetectionScale= Rule(rules,"height_detection_scale");
_heightDetectionThreshold = Rule(rules,"height_detection_threshold");
_movementRevealSpeed=Rule(rules,"movement_reveal_speed");
_movementRevealTicks=Numeric.Ticks(Rule(rules,"movement_reveal_seconds"));
_battleWorld=Field(root,"world").Clone();
_objectiveCenter=Point(Field(root,"center"));
_battlePhase=Field(root,"phase");
if(_battlePhase.ValueKind!=JsonValueKind.Undefined)_battlePhase=_battlePhase.Clone();
_battleLimit=Numeric.Ticks(FixedJson.ReadPrepared(root.GetProperty("limit")));
_battleKind=Text(_battleWorld,"objective_kind");_phaseKind=Text(_battlePhase,"kind");
_battleActors.Clear();_battleGroups.Clear();_reinforcementTemplates.Clear();
foreach(var item in root.GetProperty("actors").EnumerateArray()){
 // Each roster id must already be a live actor. Omitted fields default to duty "guard", skill -1
 // and required true.
 var id=(long)Number(item,"id");if(!TryActor(id,out var actor))throw new CombatInputException("Missing battle actor",ResultCode.InvalidInput);
 _battleActors.Add(id,new BattleActor{Enemy=Text(item,"enemy"),Table=Text(item,"table"),Group=Text(item,"group"),Duty=Text(item,"duty","guard"),Skill=(int)Number(item,"skill",(Fix)(-1)),Pressure=Boolean(item,"pressure"),Required=Boolean(item,"required",true),HackRange=Number(item,"hack_range"),HackSeconds=Number(item,"hack_seconds"),DisabledSeconds=Number(item,"disabled_seconds"),HackMoveTolerance=Number(item,"hack_move_tolerance")});
}
// The reserve limit defaults to 2, and memory and cooldown fall back to the rule-level alarm
// settings. The per-group cooldown key is "cooldown".
foreach(var item in _battleWorld.GetProperty("alarm_groups").EnumerateArray()){var id=Text(item,"id");_battleGroups.Add(id,new BattleGroup{Id=id,Limit=(int)Number(item,"reserve_limit",(Fix)2),Memory=Numeric.Ticks(Number(item,"memory_seconds",Number(rules,"alarm_memory_seconds"))),Cooldown=Numeric.Ticks(Number(item,"cooldown",Number(rules,"alarm_cooldown_seconds")))});}
foreach(var item in root.GetProperty("templates").EnumerateArray()){
 var source=item.GetProperty("init");
 // Templates are always enemies. Each field is read by name with zero as default,
 // GroundRelativePosition is true for any nonzero value, and the init is validated before it is
 // stored.
 var init=new ActorInit{DefinitionId=(int)Number(source,"DefinitionId"),Team= Team.Enemies,RosterOrdinal=(int)Number(source,"RosterOrdinal"),MoveProfileId=(int)Number(source,"MoveProfileId"),SensorProfileId=(int)Number(source,"SensorProfileId"),AttackProfileId=(int)Number(source,"AttackProfileId"),Position=new(Number(source,"PositionX"),Number(source,"PositionY"),Number(source,"PositionZ")),GroundRelativePosition=Number(source,"GroundRelativePosition")!=Fix.Zero,Facing=Number(source,"Facing"),Hp=Number(source,"Hp"),MaxHp=Number(source,"MaxHp"),Shield=Number(source,"Shield"),Flags=(ActorFlags)(long)Number(source,"Flags"),AttackReadyTick=(long)Number(source,"AttackReadyTick"),SkillReadyTick=(long)Number(source,"SkillReadyTick")};ValidateActor(init,_definitions);
 _reinforcementTemplates.Add((Text(item,"enemy"),init));
}
// A missing periodic section yields an undefined element, so selections default to round_robin and
// random. All reinforcement counters restart.
_periodic=Field(Field(_battleWorld,"reinforcement_pressure"),"periodic");
_candidateSelection=Text(_periodic,"candidate_selection","round_robin");
_variantSelection=Text(_periodic,"variant_selection","random");
_reinforcementNext=Numeric.Ticks(Number(_periodic,"first_seconds"));_reinforcementDeferred=_reinforcementWaves=_reinforcementSerial=0;
_battleConfigured=true;
}
public void ConfigureDrops(string json)
{EnsureIdle();
if(_tick!=0)throw new CombatInputException("Configure drops before ticking",ResultCode.InvalidInput);
_dropSchedule.Clear();_dropKills.Clear();_collectedDrops.Clear();_flyingDrops.Clear();_dropKillCount=0;
// The root must be an array; its length becomes the drop capacity used to presize the buffers.
using var document=JsonDocument.Parse(json);_dropCapacity=document.RootElement.GetArrayLength();
_dropKills.EnsureCapacity(_battleActors.Count);_dropKillViews.Reserve(_battleActors.Count);
_collectedDrops.EnsureCapacity(_dropCapacity);_flyingDrops.EnsureCapacity(_dropCapacity);_collectedDropViews.Reserve(_dropCapacity);_flyingDropViews.Reserve(_dropCapacity);
// Entries are grouped under "table_id:kill_index", and each roll is keyed by appending type and
// id. Example: table "crate", kill_index 3, type "ammo", id "a1" give group "crate:3" and roll
// "crate:3:ammo:a1".
foreach(var item in document.RootElement.EnumerateArray()){var table=Text(item,"table_id")+":"+item.GetProperty("kill_index").GetInt32();if(!_dropSchedule.TryGetValue(table,out var rolls))_dropSchedule.Add(table,rolls=new());rolls.Add((table+":"+Text(item,"type")+":"+Text(item,"id"),item.GetRawText()));}
PublishDrops();
}
void PublishDrops()
{
_dropKillViews.Clear();
foreach(var item in _dropKills)_dropKillViews.Add(item);
// Every publish bumps the revision, even when nothing changed.
_dropView.Revision=++_dropRevision;
_dropView.Count=_dropKillCount;
_dropView.Kills=_dropKillViews.View;
_dropView.Collected=_collectedDropViews.Copy(_collectedDrops);
_dropView.Flying=_flyingDropViews.Copy(_flyingDrops);
}
void BattleDeath(ActorState actor)
{
// Only roster actors with a nonempty Enemy count; subdued actors give no kill.
if(!_battleActors.TryGetValue(actor.Id,out var definition)||definition.Enemy.Length==0||(actor.Flags&ActorFlags.Subdued)!=0)return;
// Counts are per table and start at 1, so the first kill on table "crate" matches kill_index 1.
var kill=_dropKills.GetValueOrDefault(definition.Table)+1;_dropKills[definition.Table]=kill;_dropKillCount++;
var key=definition.Table+":"+kill;
if(_dropSchedule.TryGetValue(key,out var template)){
 ActorState? target=null;
 // The living allied actor credited with the death receives the drops. Otherwise the nearest
 // living ally by squared distance does, with ties going to the lower id.
 if(_deathCredits.TryGetValue(actor.Id,out var credit)&&TryActor(credit.SourceId,out var source)&&source.Team==Team.Allies&&source.Alive)target=source;
 if(target is null){
  var best=Fix.MaxValue;
  foreach(var candidate in _actors){
   if(candidate.Team!=Team.Allies||!candidate.Alive)continue;
   var distance=(candidate.Position-actor.Position).LengthSquared;
   if(distance<best||(distance==best&&(target is null||candidate.Id<target.Id))){
    best=distance;target=candidate;
   }
  }
 }
 // Every drop is recorded as collected; it also flies only when a recipient exists.
 foreach(var (dropKey,data) in template){var drop=new BattleDrop(dropKey,data,actor.Position,target?.Position??actor.Position,_tick);_collectedDrops.Add(drop);if(target!=null)_flyingDrops.Add(drop);}
}
PublishDrops();
}
void CollectDrops()
{
// Also re-enables living roster actors whose disable time has passed.
foreach(var item in _battleActors)if(item.Value.DisabledUntil>0&&item.Value.DisabledUntil<=_tick&&TryActor(item.Key,out var wake)&&wake.Alive)
 {item.Value.DisabledUntil=0;SetFlags(wake,wake.Flags|ActorFlags.Enabled);}
// Flying drops expire 9 ticks after birth. Walking backward keeps RemoveAt from skipping entries.
bool removed=false;for(int left=_flyingDrops.Count-1;left>=0;left--)if(_tick-_flyingDrops[left].BornTick>=9){_flyingDrops.RemoveAt(left);removed=true;}
if(removed)PublishDrops();
}
public void SetBattleAutomation(bool automatic,bool skills){SetProgressAutomation(automatic);_autoSkills=skills;}

/// <summary>
/// Only allies and summons are limited: their skill-use programs run automatically only when auto
/// skills are on.
/// </summary>
bool AutomaticAbilityAllowed(ActorState actor,int profile)=>actor.Team is not (Team.Allies or Team.Summons)||_attackProfiles[profile].Program?.Use!=AbilityUse.Skill||_autoSkills;

void OrderPressure(ActorState actor,V3d point,bool pressure)
{
if(!_battleActors.TryGetValue(actor.Id,out var definition))return;
// Pressure is sticky; a false argument never clears it.
definition.Pressure|=pressure;
// The alarm lasts the group's memory, or 240 ticks when the actor has no known group.
var memory=_battleGroups.TryGetValue(definition.Group,out var group)?group.Memory:240;
definition.AlarmUntil=checked(_tick+memory);SetFlags(actor,actor.Flags|ActorFlags.Activated);WakeSenses(actor);
// An actor with a current target keeps it. Otherwise it remembers the grounded point and
// investigates it for 3 ticks.
if(actor.TargetId!=0)return;
var target=TargetMemory(actor);target.MemoryPosition=_geometry.GroundPosition(point);target.MemoryTick=_tick;target.MemoryUntil=checked(_tick+memory);target.InvestigationUntil=checked(_tick+3);
}
/// <summary>
/// Counts enabled roster enemies that are pressured, activated reserves, holding a target, or still
/// within their alarm window.
/// </summary>
int ActivePressure()=>_actors.Count(a=> a.Team==Team.Enemies&&a.Enabled&&_battleActors.TryGetValue(a.Id,out var d)&& (d.Pressure||d.Duty=="reserve"&& (a.Flags&ActorFlags.Activated)!=0||a.TargetId!=0|| d.AlarmUntil>_tick));

void BattleAlarm(long cameraId,V3d point)
{
// The camera event is emitted before the camera and group are looked up, even when they are
// unknown.
Emit(EventKind.CameraAlarm,cameraId,0,0,-1,point);
if(!_battleActors.TryGetValue(cameraId,out var camera)||!_battleGroups.TryGetValue(camera.Group,out var group))return;
// A call happens only when the group cooldown has elapsed.
var call=_tick>=group.Next;group.Last=_tick;
foreach(var actor in _actors)if(actor.Team==Team.Enemies&&actor.Enabled&&_battleActors.TryGetValue(actor.Id,out var enemy)&&enemy.Group==group.Id)
{
 var activated=(actor.Flags&ActorFlags.Activated)!=0;
 if((actor.Flags&ActorFlags.PressureOnly)!=0&&!activated)continue;
 // An idle reserve is recruited only on a call, while Called is below Limit and, with periodic
 // settings, below active_limit. With Limit 2 and three idle reserves, two join; this method never
 // resets Called.
 if(enemy.Duty=="reserve"&&!activated){if(!call||group.Called>=group.Limit||_periodic.ValueKind==JsonValueKind.Object&&(Fix)ActivePressure()>=Number(_periodic,"active_limit"))continue;group.Called++;}
 OrderPressure(actor,point,false);
}
if(call)group.Next=checked(_tick+group.Cooldown);
}
V3d PressureDestination()
{
// The first defended device found across progress instances wins; otherwise the objective center
// is used.
if(_progress is not null)foreach(var flow in _progress.Instances){foreach(var device in flow.Devices.Values)if(device.Defend)return device.Position;}
return _objectiveCenter;
}
/// <summary>
/// Returns false with no living allies, or as soon as any InsideDetection check is true. It
/// returns true only when every check is false.
/// </summary>
bool OutsideBattleCamera(V3d point)
{
// Angles are given in degrees with defaults of 35 yaw and 42 pitch, and converted to radians.
var constants=Field(_battleWorld,"battle_camera");var yaw=Number(constants,"yaw_deg",(Fix)35)*FixMath.PI/(Fix)180;
var pitch=Number(constants,"pitch_deg",(Fix)42)*FixMath.PI/(Fix)180;V2d right=new V2d(FixMath.Cos(yaw),-FixMath.Sin(yaw)),depth=new V2d(FixMath.Sin(yaw),FixMath.Cos(yaw));
var baseSize=FixMath.Max(Number(constants,"base_size",new Fix(825754)),Number(_periodic,"view_max_size"));
var halfHeight=baseSize*new Fix(32768L)+Number(_periodic,"view_padding")+Number(_periodic,"view_body_height")*FixMath.Cos(pitch);
var halfWidth=baseSize*new Fix(32768L)*Number(_periodic,"view_max_aspect")+Number(_periodic,"view_padding");
// Living allies are averaged on X/Z for the centroid test below.
V2d total=default;int count=0;foreach(var actor in _actors)if(actor.Team==Team.Allies&&actor.Hp>Fix.Zero){total+=actor.Position.XZ;count++;}
if(count==0)return false;total*=Fix.One/(Fix)count;
var view=new DetectionVolumeContext{point=point,pitch=pitch,right=right,depth=depth,halfHeight=halfHeight,halfWidth=halfWidth};
// Tests the view around the ally centroid, then around the objective center, then around each
// living ally.
if(InsideDetection(CameraTrackingRules.Target<V3d>(new V3d(total.X,Fix.Zero,total.Z),default,false,default,false).XZ,ref view))return false;
if(InsideDetection(CameraTrackingRules.Target<V3d>(default,default,false,_objectiveCenter,true).XZ,ref view))return false;
foreach(var actor in _actors)if(actor.Team==Team.Allies&&actor.Hp>Fix.Zero&&InsideDetection(CameraTrackingRules.Target<V3d>(default,actor.Position,true,default,false).XZ,ref view))return false;
return true;
}
}
