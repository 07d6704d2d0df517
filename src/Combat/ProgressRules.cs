/*
 * Builds map progress state from a JSON array of instances and turns combat events, actor
 * movement, timers and published events into device state changes and rule firings. The
 * constructor makes two passes: it prepares every program and collects strings first, then builds
 * devices, tags, areas, rules and timers for each instance. Change and Execute alter devices and
 * queue events through Dispatch, which drains one FIFO queue, fires each matching rule, then
 * re-evaluates every instance's objective. Notices pile up in one list until Flush hands them out
 * in insertion order. _tick, set by AtTick or Advance, gates rule cooldowns and stamps rule
 * notices.
 */
using System.Text;
using System.Text.Json;
namespace Protocol1401.Combat;
/// <summary>Deterministic rule projection. Every mutation uses a canonical device order and a FIFO queue, and notices are emitted in that order.</summary>
internal sealed class ProgressRules
{
 /// <summary>
 /// Mutable per-entity record shared by the instance's device map and the actor and terrain
 /// lookups, so a change made through any lookup is seen by all of them.
 /// </summary>
 internal sealed class Device
 {
  internal string Id="",Key="",State="active"; internal long ActorId,TerrainId;
  internal bool Enabled=true,Protected,Removed;
  internal int Count;
  internal long WorkLeft=-1;
  internal bool Attackable,Automatic,ExplicitAssignment,Defend;
  internal string CargoSource="",Receiver="";
  internal int CargoAmount=1;
  internal JsonElement Definition,Binding;
  internal V3d Position;
  internal long Owner;
  /// <summary>
  /// Assigned right after the initializer in the constructor, so it is set before any other code
  /// reads it.
  /// </summary>
  internal Instance Instance=null!;
 }
 /// <summary>
 /// Holds devices keyed by id, numeric variables and goals, and rules grouped by the event name
 /// that triggers them.
 /// </summary>
 internal sealed class Instance
 {
  internal string Id="",Result="";
  internal bool Removed;
  internal ProgressObjective? Objective;
  internal readonly StableMap<string,Device> Devices=new();
  internal readonly StableMap<string,Fix> Variables=new(),Goals=new();
  internal readonly StableMap<string,List<Rule>> Events=new();
 }
 /// <summary>
 /// Once together with Fired makes a rule single-shot. ReadyAt is the first tick at which it may
 /// fire again. A non-empty AreaKey limits it to events whose key equals the rule id.
 /// </summary>
 internal sealed class Rule
 {
  internal string Id="",Event="";
  internal ProgressCondition When=new();
  internal ProgressAction[] Actions=[];
  internal bool Once,Fired;
  internal long Cooldown,ReadyAt;
  internal string AreaKey="";
 }
 /// <summary>
 /// Named defaults let result and rule notices fill in only the instance, the op and a few fields.
 /// </summary>
 internal readonly record struct Notice(string instance,string entity,string op,string state="",bool enabled=true,bool @protected=false,int count=0,string key="",Fix value=default,string text="",string ability_id="",string group="",long owner=0,Fix x=default,Fix z=default);
 /// <summary>
 /// A circle in the XZ plane around the anchor device. Inside holds the actors currently within it,
 /// so an actor triggers entry only once until it leaves.
 /// </summary>
 private sealed class Area
 {
  internal Instance Instance=null!;
  internal Device Anchor=null!;
  internal string Key="";
  internal Fix RadiusSquared;
  internal readonly StableSet<long> Inside=new();
 }
 private readonly StableMap<string,Instance> _instances=new();
 /// <summary>
 /// One actor id may be bound to several devices, possibly in different instances. Each binding is
 /// kept in registration order.
 /// </summary>
 private readonly StableMap<long,List<(Instance Instance,Device Device)>> _actors=new();
 private readonly StableMap<long,Device> _terrain=new();
 /// <summary>
 /// Ordered by tick, then by enqueue sequence, so timers due on the same tick fire in the order
 /// they were read. Timers are enqueued only during construction.
 /// </summary>
 private readonly PriorityQueue<(Instance Instance,Rule Rule),(long Tick,long Sequence)> _timers=new();
 private readonly Queue<(Instance Instance,string Event,string Key,Fix Value)> _pending=new();
 private readonly List<Notice> _notices=new();
 /// <summary>
 /// Highest combat event sequence already handled. Advance skips events at or below it, so passing
 /// the same list twice has no effect.
 /// </summary>
 private long _tick,_timerSequence,_lastEventSeq;
 /// <summary>
 /// Set while Dispatch drains _pending, so nested Dispatch calls only enqueue their events.
 /// </summary>
 private bool _dispatching;
 private readonly Action<Device,string> _apply;
 private readonly Action<Device,string> _ability;
 private readonly Action<long,int,Fix>? _playAction;
 private readonly List<Area> _areas=new();
 private readonly StableMap<long,List<(Instance Instance,string Tag)>> _tags=new();
 /// <summary>
 /// Inverse of _stringIds: Strings[id] returns the text for that id.
 /// </summary>
 internal string[] Strings{get;private set;}=[];
 internal static readonly string[] Operations=
 [
  "state","result","rule","notify","objective","effect","spawn",
  "observed","assigned","unassigned","interaction_started","interaction_progress","interaction_cancelled","reserved","motion_warning","windup_warning","unprotect","open","activate","disable","alarm"
 ];
 private readonly StableMap<string,int> _stringIds=new(StringComparer.Ordinal);
 internal int StringId(string text)=>_stringIds[text];
 /// <summary>
 /// The fixed state names are added first, so "" gets id 0 and "active" gets id 1, and so on in
 /// array order. Then every string value in the raw document and in the prepared programs is added.
 /// Add skips duplicates, so ids stay dense in first-seen order.
 /// </summary>
 private void PrepareStrings(JsonElement root,List<JsonElement> programs)
 {
  foreach(string value in new[]{"","active","disabled","destroyed","subdued","captured","escaped","detonated","completed","waiting","available","carried","deposited","opened","success","failed"})Add(value);
  Collect(root);foreach(JsonElement program in programs)Collect(program);
  Strings=new string[_stringIds.Count];foreach(var pair in _stringIds)Strings[pair.Value]=pair.Key;
 }
 internal ProgressRules(string json,Action<Device,string> apply,Action<Device,string> ability,Action<long,int,Fix>? playAction=null)
 {
  _playAction=playAction;
  _apply=apply;_ability=ability;
  // The document is disposed when the constructor ends, which is why Definition and Binding are
  // cloned before they are kept.
  using var document=JsonDocument.Parse(json);
  var programs=new List<JsonElement>();
  // The first pass prepares every program before strings are collected. The second loop pairs each
  // array element with its program by position through programIndex.
  foreach(var value in document.RootElement.EnumerateArray())programs.Add(ProgressSyntax.Prepare(value.GetProperty("progress_rules")));
  PrepareStrings(document.RootElement,programs);
  int programIndex=0;
  foreach(var value in document.RootElement.EnumerateArray())
  {
  var instance=new Instance{Id=ProgressSource.Text(value,"id","")};
  _instances.Add(instance.Id,instance);
  if(value.TryGetProperty("objective",out var objective))instance.Objective=ProgressObjective.Compile(objective);
  foreach(var item in value.GetProperty("entities").EnumerateArray())
  {
   var device=new Device
   {
    Id=ProgressSource.Text(item,"id",""),Key=ProgressSource.Text(item,"key",""),State=ProgressSource.Text(item,"state","active"),
    ActorId=(long)ProgressSource.Number(item,"actor_id"),TerrainId=(long)ProgressSource.Number(item,"terrain_id"),
    Enabled=Boolean(item,"enabled",true),Protected=Boolean(item,"protected",false)
   };
   device.Instance=instance;
   device.Attackable=Boolean(item,"attackable",false);
   device.Automatic=Boolean(item,"automatic",false);
   device.Definition=item.GetProperty("definition").Clone();
   device.Defend=device.Definition.TryGetProperty("body",out var body)&&ProgressSource.Text(body,"kind","")=="defend";
   device.Binding=item.GetProperty("binding").Clone();
   // "p" is read as [x, z]; the height component is always zero.
   if(item.TryGetProperty("p",out var position))device.Position=new V3d(FixedJson.ReadFix(position[0]),(Fix)0,FixedJson.ReadFix(position[1]));
   if(device.Definition.TryGetProperty("cargo",out var cargo))
   {
    device.CargoSource=ProgressSource.Text(cargo,"source","");device.Receiver=ProgressSource.Text(cargo,"receiver","");device.CargoAmount=(int)ProgressSource.Number(cargo,"amount");
   }
   instance.Devices.Add(device.Id,device);
   if(device.TerrainId!=0)_terrain.Add(device.TerrainId,device);
   if(device.ActorId!=0)
   {
    // Creates the binding list on an actor's first device.
    if(!_actors.TryGetValue(device.ActorId,out var actors))_actors[device.ActorId]=actors=[];
    actors.Add((instance,device));
   }
  }
  // Each tag entry ties an actor to this instance. Its death then raises that tag's goal count.
  if(value.TryGetProperty("unit_tags",out var tags))foreach(var item in tags.EnumerateArray())
  {
   long actor=(long)ProgressSource.Number(item,"actor_id");
   if(!_tags.TryGetValue(actor,out var assigned))_tags[actor]=assigned=[];
   assigned.Add((instance,ProgressSource.Text(item,"tag","")));
  }
  var prepared=programs[programIndex++];
  foreach(var item in prepared.GetProperty("rules").EnumerateArray())
  {
   var rule=new Rule
   {Id=ProgressSource.Text(item,"id",""),Event=ProgressSource.Text(item,"event",""),
    When=item.TryGetProperty("when",out var condition)?ProgressCondition.Compile(condition):new ProgressCondition(),
    Actions=ProgressAction.Compile(item.GetProperty("actions")),Once=Boolean(item,"once",false),Cooldown=Numeric.Ticks(ProgressSource.Number(item,"cooldown"))};
   if(!instance.Events.TryGetValue(rule.Event,out var rules))instance.Events[rule.Event]=rules=[];
   rules.Add(rule);
   // The radius is squared once so the movement test needs no square root; radius 3 gives 9.
   // AreaKey is set even when the anchor entity is absent, in which case no area is built.
   if(rule.Event=="area_entered"&&item.TryGetProperty("area",out var area))
   {
    Fix radius=ProgressSource.Number(area,"radius");
    rule.AreaKey=rule.Id;
    if(instance.Devices.TryGetValue(ProgressSource.Text(area,"entity",""),out var anchor))_areas.Add(new Area{Instance=instance,Anchor=anchor,Key=rule.Id,RadiusSquared=radius*radius});
   }
   // The timer is scheduled at tick 1 or later, even when "seconds" is zero or negative. It fires
   // with the rule id as its key.
   if(rule.Event=="timer")_timers.Enqueue((instance,rule),(Math.Max(1,Numeric.Ticks(ProgressSource.Number(item,"seconds"))),++_timerSequence));
  }
  }
 }
 /// <summary>
 /// Does nothing once a result is reached. EvaluateObjective can still replace this success with
 /// failure, because only "failed" stops it.
 /// </summary>
 internal void CompleteSurvival(Instance instance)
 {
  if(instance.Result is "failed" or "success")return;
  instance.Result="success";
  _notices.Add(new(instance.Id,"","result","success"));
 }
 internal void AtTick(long tick)=>_tick=tick;
 internal long Revision{get;private set;}
 internal StableMap<string,Instance>.View<Instance>Instances=>_instances.Values;
 /// <summary>
 /// Each device gets an "initial" apply. Then a state_changed event with an empty key lets rules
 /// react to the starting state.
 /// </summary>
 internal void Start()
 {
  foreach(var instance in _instances.Values)
  {
   foreach(var device in instance.Devices.Values)_apply(device,"initial");
   Dispatch(instance,"state_changed","");
  }
 }
 /// <summary>
 /// Events are processed in list order. A death removes the target from every area, so a later
 /// position counts as a new entry. Each tag bound to the dead actor raises its goal by one: a
 /// second kill of a tag dispatches tagged_unit_killed with 2. Spawns send reinforcements_arrived
 /// to every instance. Only deaths and subdues of bound actors move and change their devices.
 /// </summary>
 internal void Advance(long tick,List<CombatEvent> events)
 {
  _tick=tick;
  for(int index=0;index<events.Count;++index)
  {
   var item=events[index];
   if(item.Seq<=_lastEventSeq)continue;
   _lastEventSeq=item.Seq;
   if(item.Kind==EventKind.Died)foreach(var area in _areas)area.Inside.Remove(item.TargetId);
   if(item.Kind==EventKind.Died&&_tags.TryGetValue(item.TargetId,out var tags))
   {
    foreach(var pair in tags)
    {
     Fix count=pair.Instance.Goals.GetValueOrDefault(pair.Tag)+(Fix)1;pair.Instance.Goals[pair.Tag]=count;
     Dispatch(pair.Instance,"tagged_unit_killed",pair.Tag,count);
    }
   }
   if(item.Kind==EventKind.Spawned)foreach(var instance in _instances.Values)Dispatch(instance,"signal","reinforcements_arrived",(Fix)item.DefinitionId);
   if((item.Kind!=EventKind.Died&&item.Kind!=EventKind.Subdued)||!_actors.TryGetValue(item.TargetId,out var matches))continue;
   foreach(var match in matches){match.Device.Position=item.Position;Change(match.Instance,match.Device,item.Kind==EventKind.Subdued?"subdued":"destroyed");}
  }
  // Due timers fire oldest first. Timers of removed instances are dropped without firing.
  while(_timers.TryPeek(out var timer,out var scheduled)&&scheduled.Tick<=tick)
  {
   _timers.Dequeue();
   if(!timer.Instance.Removed)Fire(timer.Instance,timer.Rule,timer.Rule.Id,(Fix)0);
  }
 }
 /// <summary>Observes an actor already in this map. Entering and staying do not repeat; leaving and entering again does.</summary>
 internal void ObserveMovement(long actorId,V3d position)
 {
  // The distance test uses only the XZ plane.
  foreach(var area in _areas)
  {
   if(area.Instance.Removed||area.Anchor.Removed)continue;
   // The boundary is inclusive: with the anchor at (0,0) and radius 3, an actor at (3,0) has
   // length squared 9 <= 9 and is inside.
   bool inside=(position.XZ-area.Anchor.Position.XZ).LengthSquared<=area.RadiusSquared;
   if(inside&&area.Inside.Add(actorId))Dispatch(area.Instance,"area_entered",area.Key,(Fix)actorId);
   else if(!inside)area.Inside.Remove(actorId);
  }
 }
 /// <summary>
 /// Events for unknown or removed instances are ignored. State changes go through Change, and
 /// "available" clears the carrier first. For objective_progress, the goal is stored before
 /// dispatch so conditions already see the new value.
 /// </summary>
 internal void Publish(string instanceId,string eventName,string entityId,string state,string key,Fix value)
 {
  if(!_instances.TryGetValue(instanceId,out var instance)||instance.Removed)return;
  if(eventName=="state_changed")
  {
   if(!instance.Devices.TryGetValue(entityId,out var device)||device.Removed)return;
   if(state=="available")device.Owner=0;Change(instance,device,state);
  }
  else
  {
   if(eventName=="objective_progress")instance.Goals[key]=value;
   Dispatch(instance,eventName,key,value);
  }
 }
 /// <summary>
 /// Only sets flags; nothing is taken out of the maps. Timers, areas, dispatch and Change skip
 /// removed entries through their Removed checks.
 /// </summary>
 internal void Remove(string instanceId)
 {
  if(!_instances.TryGetValue(instanceId,out var instance))return;
  instance.Removed=true;
  foreach(var device in instance.Devices.Values)device.Removed=true;
 }
 /// <summary>
 /// Emits notices in the order they were added, then clears the list.
 /// </summary>
 internal void Flush(Action<Notice> emit)
 {
  foreach(var item in _notices)emit(item);
  _notices.Clear();
 }
 internal Device? ByTerrain(long terrainId)=>_terrain.GetValueOrDefault(terrainId);
 /// <summary>
 /// Returns the first device bound to the actor, or null when none is bound.
 /// </summary>
 internal Device? ByActor(long actorId)=>_actors.TryGetValue(actorId,out var matches)&&matches.Count>0?matches[0].Device:null;
 internal void Position(Device device,V3d position)=>device.Position=position;
 /// <summary>
 /// Records a snapshot of the device's current fields, position included.
 /// </summary>
 internal void Notify(Device device,string op,Fix value=default)=>_notices.Add(new(device.Instance.Id,device.Id,op,device.State,device.Enabled,device.Protected,device.Count,value:value,owner:device.Owner,x:device.Position.X,z:device.Position.Z));
 internal void Notify(Device device,string op)=>Notify(device,op,(Fix)0);
 /// <summary>
 /// The target is looked up by actor id. A cargo device becomes "carried" and owned by the
 /// interacting actor. Otherwise the device becomes "captured" if its definition has "capture", or
 /// "completed" if not, and its owner is cleared.
 /// </summary>
 internal void CompleteInteraction(long actorId,long targetId)
 {
  var device=ByActor(targetId);
  if(device is null||device.Removed||!device.Enabled)return;
  device.Owner=device.Definition.TryGetProperty("cargo",out _)?actorId:0;
  Change(device.Instance,device,device.Owner!=0?"carried":device.Definition.TryGetProperty("capture",out _)?"captured":"completed");
 }
 /// <summary>
 /// Works only on carried cargo. The receiver's state does not change, so its notice and its
 /// state_changed event, with the new count as value, are raised here directly. Amount 2 onto a
 /// count of 3 gives 5.
 /// </summary>
 internal void Deposit(Device cargo,Device receiver)
 {
  if(cargo.State!="carried")return;
  receiver.Count+=cargo.CargoAmount;Revision++;cargo.Owner=0;Change(cargo.Instance,cargo,"deposited");Notify(receiver,"state");
  Dispatch(receiver.Instance,"state_changed",receiver.Id,(Fix)receiver.Count);
 }
 /// <summary>
 /// Does nothing for an unchanged state or removed entries. When a source is destroyed, waiting
 /// cargo that names it moves to its position and becomes available first, so the notices for that
 /// cargo come before this device's own notice.
 /// </summary>
 internal void Change(Instance instance,Device device,string state)
 {
  if(device.State==state||instance.Removed||device.Removed)return;
  device.State=state;Revision++;
  if(state=="destroyed")foreach(var dependent in instance.Devices.Values)if(dependent.CargoSource==device.Id&&dependent.State=="waiting"){dependent.Position=device.Position;Change(instance,dependent,"available");}
  _notices.Add(new(instance.Id,device.Id,"state",state,device.Enabled,device.Protected,device.Count,owner:device.Owner,x:device.Position.X,z:device.Position.Z));
  Dispatch(instance,"state_changed",device.Id);
 }
 /// <summary>
 /// Events raised while the queue is draining go to the back of it and are handled after the ones
 /// already queued. The budget counts events per drain and throws on a runaway chain. The queue is
 /// cleared even on a throw. Nested calls return before the objective pass, so objectives are
 /// checked once per outermost dispatch.
 /// </summary>
 private void Dispatch(Instance instance,string name,string key,Fix value=default)
 {
  _pending.Enqueue((instance,name,key,value));
  if(_dispatching)return;
  _dispatching=true;
  try
  {
  int budget=AuthoringSyntax.Limit("progress","max_actions");
  while(_pending.TryDequeue(out var item))
  {
   if(--budget<0)throw new CombatInputException("Progress event cycle",ResultCode.InvalidInput);
   if(item.Instance.Removed||!item.Instance.Events.TryGetValue(item.Event,out var rules))continue;
   foreach(var rule in rules)Fire(item.Instance,rule,item.Key,item.Value);
  }
  }
  finally{_pending.Clear();_dispatching=false;}
  foreach(var other in _instances.Values)EvaluateObjective(other);
 }
 /// <summary>
 /// Failure is tested before success, so when both hold the result is "failed". "Failed" is final.
 /// </summary>
 private void EvaluateObjective(Instance instance)
 {
  if(instance.Objective is null||instance.Result=="failed")return;
  string result=instance.Result;
  if(instance.Objective.Failure is not null&&Matches(instance,instance.Objective.Failure,"",(Fix)0))result="failed";
  else if(instance.Objective.Success is not null&&Matches(instance,instance.Objective.Success,"",(Fix)0))result="success";
  if(result==instance.Result)return;
  instance.Result=result;
  _notices.Add(new(instance.Id,"","result",result));
 }
 /// <summary>
 /// Fired is set on every firing but only blocks rules marked Once. With tick 100 and cooldown 30,
 /// ReadyAt is 130, so the rule is blocked until tick 130. Each firing gets its own action budget,
 /// and an overflowing ReadyAt throws.
 /// </summary>
 private void Fire(Instance instance,Rule rule,string key,Fix value)
 {
  if(rule.AreaKey.Length>0&&rule.AreaKey!=key)return;
  if(rule.Once&&rule.Fired||rule.ReadyAt>_tick||!Matches(instance,rule.When,key,value))return;
  rule.Fired=true;rule.ReadyAt=checked(_tick+rule.Cooldown);
  _notices.Add(new(instance.Id,"","rule","",key:rule.Id,value:(Fix)_tick));
  int remaining=AuthoringSyntax.Limit("progress","max_actions");
  Execute(instance,rule.Actions,key,value,ref remaining);
 }
 /// <summary>
 /// All with no children is false, and Any with no children is also false. Not reads only its first
 /// child. An entity test fails for a missing or removed device. The Context test compares the
 /// numeric event value when the key is "value", and otherwise compares the event key as text.
 /// </summary>
 private bool Matches(Instance instance,ProgressCondition condition,string key,Fix value)=>condition.Op switch
 {
  ProgressTest.Always=>true,
  ProgressTest.All=>condition.Children.Length!=0&&condition.Children.All(item=>Matches(instance,item,key,value)),
  ProgressTest.Any=>condition.Children.Any(item=>Matches(instance,item,key,value)),
  ProgressTest.Not=>!Matches(instance,condition.Children[0],key,value),
  ProgressTest.Entity=>instance.Devices.TryGetValue(condition.Entity,out var device)&&!device.Removed&&(condition.HasCount?(Fix)device.Count>=condition.Count:condition.State switch
   {
    "protected"=>device.Protected,
    "unprotected"=>!device.Protected,
    "active"=>device.Enabled&&device.State=="active",
    "resolved"=>device.State is "destroyed" or "detonated" or "captured",
    _=>device.State==condition.State
   }),
  ProgressTest.Variable=>Compare(instance.Variables.GetValueOrDefault(condition.Key),condition.Compare,condition.Value),
  ProgressTest.Goal=>Compare(instance.Goals.GetValueOrDefault(condition.Key),condition.Compare,condition.Value),
  ProgressTest.Context=>condition.Key=="value"?condition.Numeric&&Compare(value,condition.Compare,condition.Value):!condition.Numeric&&(condition.Compare is ProgressComparison.Ne?key!=condition.Text:key==condition.Text),
  _=>false
 };
 /// <summary>
 /// remaining is passed by ref, so nested If and Repeat blocks share one budget. Each action,
 /// containers included, uses one unit.
 /// </summary>
 private void Execute(Instance instance,ProgressAction[] actions,string key,Fix value,ref int remaining)
 {
  foreach(var action in actions)
  {
   if(--remaining<0)throw new CombatInputException("Progress action cycle",ResultCode.InvalidInput);
   switch(action.Op)
   {
   case ProgressOp.Set:
   case ProgressOp.Add:
    // Add sums with the previous value: 2 plus 3 stores 5. State_changed is dispatched only when
    // the stored value actually changed.
    Fix previous=instance.Variables.GetValueOrDefault(action.Key);
    instance.Variables[action.Key]=action.Value+(action.Op==ProgressOp.Add?previous:(Fix)0);
    if(previous!=instance.Variables[action.Key])Dispatch(instance,"state_changed",action.Key,instance.Variables[action.Key]);
    break;
   case ProgressOp.If:Execute(instance,Matches(instance,action.When,key,value)?action.Children:action.Other,key,value,ref remaining);break;
   case ProgressOp.Repeat:
    for(int index=0;index<action.Count;++index)Execute(instance,action.Children,key,value,ref remaining);break;
   case ProgressOp.Alarm:
    // The alarm notice carries the source's actor id in its owner field.
    if(instance.Devices.TryGetValue(action.Entity,out var source))_notices.Add(new(instance.Id,action.Entity,"alarm","",owner:source.ActorId,x:source.Position.X,z:source.Position.Z));break;
   case ProgressOp.Call:
    string target=action.Entity,module=action.Module;
    // The actor comes from the target device when it exists, and otherwise from the action itself.
    if(module=="map.play_action"){long actorId=instance.Devices.TryGetValue(target,out var device)?device.ActorId:action.ActorId;_playAction?.Invoke(actorId,action.ActionIndex,action.Seconds);}
    else if(module is "map.effect" or "map.spawn" or "map.notify" or "map.objective")
    {
     if(module=="map.effect"&&instance.Devices.TryGetValue(target,out var emitter))_ability(emitter,action.Ability);
     if(module=="map.objective"){instance.Goals[action.Key]=action.Value;Dispatch(instance,"objective_progress",action.Key,action.Value);}
     // module[4..] drops the four-character "map." prefix to form the op name. This notice is
     // added even when the target device is missing.
     _notices.Add(new(instance.Id,target,module[4..],key:action.Key,value:action.Value,text:action.Text,ability_id:action.Ability,group:action.Group));
    }
    else if(instance.Devices.TryGetValue(target,out var device)&&!device.Removed)
    {
     string oldState=device.State;bool oldEnabled=device.Enabled,oldProtected=device.Protected;
     if(module=="map.unprotect")device.Protected=false;
     else if(module=="map.open"){device.State="opened";device.Protected=false;}
     else if(module=="map.activate"){if(device.State is "destroyed" or "captured" or "escaped" or "detonated" or "deposited")break;device.Enabled=true;if(device.State=="disabled")device.State="active";}
     else if(module=="map.disable"){device.Enabled=false;if(device.State=="active")device.State="disabled";}
     else throw new CombatInputException("Unknown progress action "+module,ResultCode.InvalidInput);
     // A call that changes nothing raises no revision, apply, notice or event.
     if(oldState==device.State&&oldEnabled==device.Enabled&&oldProtected==device.Protected)break;
     Revision++;
     _apply(device,module[4..]);
     _notices.Add(new(instance.Id,target,module[4..],device.State,device.Enabled,device.Protected,device.Count,owner:device.Owner,x:device.Position.X,z:device.Position.Z));
     Dispatch(instance,"state_changed",target);
    }
    break;
   }
  }
 }
 /// <summary>
 /// An unrecognised comparison is false.
 /// </summary>
 private static bool Compare(Fix a,ProgressComparison op,Fix b)=>op switch
 {
  ProgressComparison.Eq=>a==b,ProgressComparison.Ne=>a!=b,ProgressComparison.Lt=>a<b,ProgressComparison.Le=>a<=b,ProgressComparison.Gt=>a>b,ProgressComparison.Ge=>a>=b,_=>false
 };
 private void Add(string value)
 {
  if(!_stringIds.ContainsKey(value))_stringIds.Add(value,_stringIds.Count);
 }
 private void Collect(JsonElement node)
 {
  // Only string values are collected; property names are not.
  if(node.ValueKind==JsonValueKind.String)Add(node.GetString()!);else if(node.ValueKind==JsonValueKind.Array)foreach(var item in node.EnumerateArray())Collect(item);else if(node.ValueKind==JsonValueKind.Object)foreach(var property in node.EnumerateObject())Collect(property.Value);
 }
 /// <summary>
 /// GetBoolean throws if the property exists but is not a JSON boolean.
 /// </summary>
 private static bool Boolean(JsonElement e,string name,bool fallback=false)=>e.TryGetProperty(name,out var value)?value.GetBoolean():fallback;
}
