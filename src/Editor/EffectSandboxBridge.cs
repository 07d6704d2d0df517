/*
 * Runs a single-player effect sandbox for the Godot editor. OpenPrepared builds a CombatWorld from
 * an init packet and fixes which ability the player tests. Advance turns aim and button input into
 * commands and steps the world one tick, and Snapshot converts the resulting frame into Godot
 * dictionaries. Actor 1 is treated as the player, and Advance only works after a successful
 * OpenPrepared. Failures come back as a dictionary with an error key instead of an exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Protocol1401.Combat;
namespace Protocol1401.Editor;

public partial class EffectSandboxBridge : RefCounted {
  /// <summary>
  /// Commands collected for the next Step, cleared after each step.
  /// </summary>
  private readonly List<Command> _commands = new();
  private CombatWorld _world;
  private FrameOutput? _frame;
  private AttackProfile[] _profiles = [];
  /// <summary>
  /// Last Seq issued. Each new command pre-increments it, so the first command after Close gets 1.
  /// </summary>
  private long _sequence;
  private int _selected;
  private bool _skill;
  private bool _requiresTarget;
  private bool _dummyAttacks;
  private int _dummyProfile;
  private static Vector3 Vector(V3d p) => new((float)p.X, (float)p.Y, (float)p.Z);
  public Godot.Collections.Dictionary OpenPrepared(Godot.Collections.Dictionary packet,int selected,int dummyProfile,bool dummyAttacks) {
    Close();
    // The uint cast makes negative selections fail the range check too. _skill is set when the
    // selected program has a Use, which switches input to casts gated by the skill cooldown.
    try{var init=CombatBridge.ReadInit(packet);_profiles=init.Definitions.Attacks;if((uint)selected>=_profiles.Length) throw new ArgumentException("Select an ability");_selected=selected;_dummyProfile=dummyProfile;_dummyAttacks=dummyAttacks;_requiresTarget=NeedsTarget(_profiles[selected].Program);_skill=_profiles[selected].Program.Use!=default;_world=new();_frame=_world.Initialize(init);return Snapshot();}
    catch(Exception error){Close();return new(){["error"]=error.Message};}
  }
  public Godot.Collections.Dictionary Advance(Vector2 aim,bool fire,bool basic) {
    if(_world==null||!_frame.HasValue) return new(){["error"]="Open the sandbox first"};
    try{
      // If no actor has id 1, First throws, and the catch turns that into an error result.
      var player=_frame.Value.Actors.First(a=>a.Id==1);long target=0;var cursor=new V3d(FixedDisplayInput.Coordinate(aim.X),CombatAbi.TorsoHeight,FixedDisplayInput.Coordinate(aim.Y));Fix best=Fix.One;
      // Targets are chosen only when the ability needs one: the nearest living non-player actor
      // whose XZ squared distance to the aim is below Fix.One, so it lies within one unit. For
      // example, an actor 0.6 away (0.36) beats one 0.8 away (0.64). Otherwise the target stays 0.
      foreach(var actor in _frame.Value.Actors) if(_requiresTarget&&actor.Id!=1&&actor.Hp>0&&(actor.Position.XZ-new V2d(FixedDisplayInput.Coordinate(aim.X),FixedDisplayInput.Coordinate(aim.Y))).LengthSquared<best){best=(actor.Position.XZ-new V2d(FixedDisplayInput.Coordinate(aim.X),FixedDisplayInput.Coordinate(aim.Y))).LengthSquared;target=actor.Id;}
      var ready=(_skill?player.SkillSecondsLeft:player.AttackSecondsLeft)<=0;
      // Basic input fires only non-skill abilities. Commands apply on the tick after the current
      // one.
      if((fire||(basic&&!_skill))&&ready) _commands.Add(new(){Seq=++_sequence,ApplyTick=_world.Tick+1,Kind=_skill?CommandKind.Cast:CommandKind.Attack,ActorId=1,TargetId=target,DefinitionId=_selected,Payload=new(){Goal=cursor,Issuer=CommandIssuer.Player}});
      // While the player lives, each living enemy that is off cooldown attacks the player with the
      // dummy profile.
      if(_dummyAttacks&&player.Hp>0)foreach(var dummy in _frame.Value.Actors)if(dummy.Id!=1&&dummy.Team!=player.Team&&dummy.Hp>0&&dummy.AttackSecondsLeft<=0)_commands.Add(new(){Seq=++_sequence,ApplyTick=_world.Tick+1,Kind=CommandKind.Attack,ActorId=dummy.Id,TargetId=1,DefinitionId=_dummyProfile,Payload=new(){Goal=player.Position,Issuer=CommandIssuer.Player}});
      _frame=_world.Step(new(){WorldEpoch=_world.WorldEpoch,ExpectedTick=_world.Tick+1,Commands=_commands.ToArray()});_commands.Clear();return Snapshot();
    }catch(Exception error){return new(){["error"]=error.Message};}
  }
  private bool NeedsTarget(EffectProgram program)=>VisitCandidate(program,new());
  /// <summary>
  /// Nested action lists and referenced ability programs are searched recursively. A plain action
  /// counts only if its op is at most RemoveStatus, it has no shape and it does not aim at Self.
  /// </summary>
  private bool Visit(IEnumerable<EffectAction> actions,HashSet<EffectProgram> visited)=>actions.Any(action=>action.Op is EffectOp.Delay or EffectOp.Repeat or EffectOp.Prepare or EffectOp.Recover ? Visit(action.Actions,visited) : action.Op==EffectOp.Ability ? _profiles.Any(profile=>profile.Program!=null&&profile.Program.Id==action.Reference&&VisitCandidate(profile.Program,visited)) : action.Op<=EffectOp.RemoveStatus&&action.Shape==default&&action.Team!=RelativeTeam.Self);
  /// <summary>
  /// visited.Add fails for a program already seen, which ends cycles of abilities that reference
  /// each other with false. Only Attack and Cast rules are searched.
  /// </summary>
  private bool VisitCandidate(EffectProgram candidate,HashSet<EffectProgram> visited)=>visited.Add(candidate) && candidate.Events.SelectMany(rules=>rules).Where(rule=>rule.Event is EffectEvent.Attack or EffectEvent.Cast).Any(rule=>Visit(rule.Actions,visited));
  private Godot.Collections.Dictionary Snapshot() {
    Godot.Collections.Array actors=new(), effects=new(), events=new(), statuses=new();
    if(!_frame.HasValue||_world==null) return new();
    foreach(var actor in _frame.Value.Actors) actors.Add(new Godot.Collections.Dictionary{["id"]=actor.Id,["p"]=Vector(actor.Position),["hp"]=actor.Hp,["shield"]=actor.Shield});
    // Visual details are matched by projectile id, and a null family or color becomes an empty
    // string.
    var visuals=_world.EffectVisuals();foreach(var p in _frame.Value.Projectiles){var visual=Array.Find(visuals,v=>v.Id==p.Id);effects.Add(new Godot.Collections.Dictionary{["family"]=visual.Family??"",["color"]=visual.Color??"",["size"]=(float)visual.Size,["id"]=p.Id,["p"]=Vector(p.Position),["v"]=Vector(p.Velocity),["radius"]=(float)p.Radius,["kind"]=p.Flags});}
    foreach(var item in _frame.Value.Events) events.Add(new Godot.Collections.Dictionary{["kind"]=item.Kind.ToString(),["target"]=item.TargetId,["p"]=Vector(item.Position),["amount"]=item.Amount,["result"]=item.ResultCode.ToString()});
    foreach(var item in _world.EffectStatuses()) statuses.Add(new Godot.Collections.Dictionary{["actor"]=item.Actor,["id"]=item.Id,["seconds"]=(float)item.Seconds});
    // Ticks become seconds at CombatAbi.TickRate per second, e.g. tick 45 gives 1.5.
    return new(){["actors"]=actors,["effects"]=effects,["events"]=events,["statuses"]=statuses,["time"]=_world.Tick/(double)CombatAbi.TickRate};
  }
  /// <summary>
  /// _world is checked for null, so Close also works on a bridge that was never opened.
  /// </summary>
  public void Close(){_world?.Dispose();_world=null;_frame=null;_commands.Clear();_sequence=0;}
  public void Release(){Close();Dispose();}
  /// <summary>
  /// Managed disposal also closes the world.
  /// </summary>
  protected override void Dispose(bool disposing){if(disposing)Close();base.Dispose(disposing);}
}
