/*
 * Turns the combat events of each simulation frame into calls on a Godot host object that draws
 * effects, records metrics and updates actor dictionaries. ValidateHost must succeed first,
 * because BindSpawns and Consume go through RequireHost, which throws for an unvalidated or
 * different host. Consume walks the frame's events in order and skips any whose sequence is not
 * above the last one consumed. It then dispatches each event by kind to metric, effect, spatial,
 * authored and plain forwarding calls. Styles installed by InstallStyles supply default durations,
 * colors and sizes. One argument buffer is reused for every buffered host call, so these calls
 * rely on running one at a time.
 */
using Godot;
using Protocol1401.Combat;
using System;
using System.Collections.Generic;

namespace Protocol1401.Presentation;

/// <summary>Refcounted consumer; it never instantiates or calls Main.</summary>
public partial class CombatEventConsumer : RefCounted
{
	/// <summary>
	/// Set again on every Consume; actor and program lookups read from it.
	/// </summary>
	CombatPresentation _projection;
	/// <summary>
	/// Sequence of the last event consumed; ValidateHost resets it to 0 so the next frame replays
	/// from the start.
	/// </summary>
	long _sequence;
	readonly Dictionary<string,EventStyle> _styles=new(StringComparer.Ordinal);
	/// <summary>
	/// Scratch buffer shared by Metric, Effect, Spatial, Authored and BindSpawns; each caller fills
	/// the leading slots and passes only that span.
	/// </summary>
	readonly Variant[] _arguments=new Variant[8];
	/// <summary>
	/// Command sequences that already drew an area visual earlier in the current Consume call;
	/// cleared at its start.
	/// </summary>
	readonly HashSet<long> _resolved=new();
	/// <summary>
	/// Zero means no host has been validated.
	/// </summary>
	ulong _hostId;
	/// <summary>
	/// Shared sentinel returned for missing lookups; Consume compares against it by reference so it
	/// is never disposed.
	/// </summary>
	static readonly Godot.Collections.Dictionary Empty=new Godot.Collections.Dictionary();
	static readonly EventStyle Fallback=new(0.45,Colors.White,1);
	/// <summary>
	/// Returns the fallback when the key is absent, so callers can cast the result without checking
	/// presence.
	/// </summary>
	static Variant Get(Godot.Collections.Dictionary d, Variant key, Variant fallback=default) => d.TryGetValue(key, out Variant result)?result:fallback;
	static Variant Get(Godot.Collections.Dictionary d, string key, Variant fallback=default) => Get(d, PresentationKeys.Value(key), fallback);
	/// <summary>
	/// Yields Empty both when the key is missing and when its value is not a dictionary.
	/// </summary>
	static Godot.Collections.Dictionary Map(Godot.Collections.Dictionary d, Variant key) => d.TryGetValue(key, out Variant value)&&value.VariantType==Variant.Type.Dictionary?value.AsGodotDictionary():Empty;
	static Godot.Collections.Dictionary Map(Godot.Collections.Dictionary d, string key) => Map(d, PresentationKeys.Value(key));
	/// <summary>Rejects a malformed provider once and retains the validated host for every later private call.</summary>
	public string ValidateHost(GodotObject host){
		// Resetting here makes a re-validated host receive every event of the next frame again.
		_sequence=0;
		string missing=CombatHostContract.Missing(host);
		// The id is kept only when nothing is missing, so a failed validation leaves RequireHost
		// throwing.
		_hostId=missing.Length==0?host.GetInstanceId():0;
		return missing;
	}
	/// <summary>Fails closed if a future call reaches presentation before install has validated Main.</summary>
	void RequireHost(GodotObject host){
		// A different object with a valid contract is still rejected, because only the exact
		// instance id is accepted.
		if(_hostId==0||host.GetInstanceId()!=_hostId)throw new InvalidOperationException("COMBAT_HOST_CONTRACT_NOT_VALIDATED");
	}
	/// <summary>Exposes the exact host contract for focused tests and diagnostics.</summary>
	public string[] RequiredHostMethods()=>(string[])CombatHostContract.Methods.Clone();
	/// <summary>Installs color-token-backed event constants.</summary>
	public void InstallStyles(Godot.Collections.Dictionary styles, Godot.Collections.Dictionary colors){using(styles)using(colors){_styles.Clear();foreach(Variant key in styles.Keys){Godot.Collections.Dictionary style=styles[key].AsGodotDictionary();try{_styles[key.AsString()]=new EventStyle(style[PresentationKeys.Value("duration")].AsDouble(),new Color(colors[style[PresentationKeys.Value("color_token")]].AsString()),style[PresentationKeys.Value("size")].AsDouble());}finally{style?.Dispose();}}}}
	/// <summary>Delegates actor lookup to the existing native-frame projection.</summary>
	Godot.Collections.Dictionary Actor(GodotObject sim,long id)=>_projection.ActorById(id);
	/// <summary>
	/// Returns the program dictionary that the action, melee and muzzle handlers write into.
	/// </summary>
	Godot.Collections.Dictionary Program(Godot.Collections.Dictionary actor)=>_projection.ActorProgram(actor);
	static Vector3 Vector(V3d p)=>new((float)p.X,(float)p.Y,(float)p.Z);
	static Vector2 Plane(V3d p)=>new((float)p.X,(float)p.Z);
	void MetricRaw(GodotObject sim,long actor,string field,long raw)=>sim.Call(PresentationKeys.Name("presentation_metric"),actor,field,raw);
	/// <summary>
	/// Actor id 0 marks a run-wide total rather than a per-actor figure.
	/// </summary>
	void TotalMetric(GodotObject sim,string key,long value)=>Metric(sim,0,key,value);
	/// <summary>
	/// The field name goes through PresentationKeys.Value here, whereas MetricRaw passes the plain
	/// string.
	/// </summary>
	void Metric(GodotObject sim,long actor,string field,long value){_arguments[0]=actor;_arguments[1]=PresentationKeys.Value(field);_arguments[2]=value;using Variant _=sim.Call(PresentationKeys.Name("presentation_metric"),_arguments.AsSpan(0,3));}
	Godot.Collections.Dictionary Effect(GodotObject sim,string kind,Vector2 p,double duration,Color color,double radius)=>Effect(sim,kind,p,p,duration,color,radius,Empty);
	/// <summary>
	/// Slot 6 is cleared after the call so the buffer does not keep the source dictionary alive.
	/// </summary>
	Godot.Collections.Dictionary Effect(GodotObject sim,string kind,Vector2 p,Vector2 end,double duration,Color color,double radius,Godot.Collections.Dictionary source){_arguments[0]=PresentationKeys.Value(kind);_arguments[1]=p;_arguments[2]=end;_arguments[3]=duration;_arguments[4]=color;_arguments[5]=radius;_arguments[6]=source;try{using Variant value=sim.Call(PresentationKeys.Name("presentation_effect"),_arguments.AsSpan(0,7));return value.AsGodotDictionary();}finally{_arguments[6]=default;}}
	/// <summary>
	/// Wrapping the source in a Variant ties its lifetime to this call; slot 1 is cleared
	/// afterwards for the same reason.
	/// </summary>
	Godot.Collections.Dictionary Spatial(GodotObject sim,string kind,Godot.Collections.Dictionary source,Vector3 from,Vector3 to,double duration,Color color,double radius){using Variant value=source;
		_arguments[0]=PresentationKeys.Value(kind);_arguments[1]=value;_arguments[2]=from;_arguments[3]=to;_arguments[4]=duration;_arguments[5]=color;_arguments[6]=radius;try{using Variant result=sim.Call(PresentationKeys.Name("presentation_spatial"),_arguments.AsSpan(0,7));return result.AsGodotDictionary();}finally{_arguments[1]=default;}
	}
	/// <summary>Binds the spawn events of the packet's frame to the host.</summary>
	public void BindSpawns(GodotObject sim,Godot.Collections.Dictionary packet){RequireHost(sim);using(packet)using(Variant v=packet[PresentationKeys.Value("presentation")]){FrameOutput frame=((CombatBridge)v.AsGodotObject()).Presentation.Frame;foreach(CombatEvent e in frame.Events){if(e.Kind!=EventKind.Spawned)continue;bool enemy=false;foreach(ActorView a in frame.Actors)if(a.Id==e.TargetId){enemy=a.Team==Team.Enemies;break;}
	// The enemy flag stays false when the spawned target is not among the frame's actors.
	_arguments[0]=e.CommandSeq;_arguments[1]=e.DefinitionId;_arguments[2]=e.TargetId;_arguments[3]=enemy;using Variant ack=sim.Call(PresentationKeys.Name("presentation_bind_spawn"),_arguments.AsSpan(0,4));}}}
	/// <summary>Consumes the frame's events that are newer than the last consumed sequence.</summary>
	public void Consume(GodotObject sim, Godot.Collections.Dictionary packet, Godot.Collections.Dictionary previous, Godot.Collections.Dictionary previousProjectiles, CombatPresentation projection)
	{RequireHost(sim);using(packet)using(previous)using(previousProjectiles)using(Variant v=packet[PresentationKeys.Value("presentation")]){_projection=projection;FrameOutput frame=((CombatBridge)v.AsGodotObject()).Presentation.Frame;using Variant schema=sim.Call(PresentationKeys.Name("presentation_context"));using Godot.Collections.Dictionary context=schema.AsGodotDictionary();
	// Only dictionaries the host actually returned are disposed; a lookup that fell back to Empty
	// gets a null owner instead.
	Godot.Collections.Dictionary metadata=Map(context,"metadata");using Godot.Collections.Dictionary metadataOwned=ReferenceEquals(metadata,Empty)?null:metadata;Godot.Collections.Dictionary eventSchema=Map(context,"schema");using Godot.Collections.Dictionary eventSchemaOwned=ReferenceEquals(eventSchema,Empty)?null:eventSchema;
	// The count starts from the host's figure and rises locally as death effects are drawn.
	Variant countValue=context[PresentationKeys.Value("death_effect_count")];int count=countValue.AsInt32();Variant abilitiesValue=context[PresentationKeys.Value("abilities")];using Godot.Collections.Array abilities=abilitiesValue.AsGodotArray();
	_resolved.Clear();
	long sequence=_sequence;
		int index=0;
		foreach(CombatEvent e in frame.Events){
		// The index advances for skipped events too, so EventAt stays aligned with each event's
		// position in the frame.
		Godot.Collections.Dictionary frameEvent=projection.EventAt(index++);
		// An event is processed only when its sequence is above the last one consumed. For
		// example, with last 41 and events 40, 42, 43, only 42 and 43 run.
		if(e.Seq<=sequence)continue;sequence=e.Seq;_sequence=sequence;
		// Events that come from a command are reported to the host before any kind-specific
		// handling.
		if(e.CommandSeq>0)sim.Call(PresentationKeys.Name("presentation_command_event"),e.CommandSeq,frameEvent);
		Vector3 point=Vector(e.Position);Vector2 groundPoint=Plane(e.Position);Godot.Collections.Dictionary target=Actor(sim,e.TargetId);
		// Each flag name resolves through the host schema to a bit mask that is tested against the
		// event's flags.
		bool Flag(string name)=>(e.Flags&(long)eventSchema[PresentationKeys.Value(name)])!=0;
		// The same request dictionary goes into both the program and the actor so either view sees
		// it; nothing is written when the source is unknown or the action index is out of range.
		switch(e.Kind){case EventKind.ActionPlayed:{Godot.Collections.Dictionary source=Actor(sim,e.SourceId);Variant actionsValue=context[PresentationKeys.Value("action_names")];Godot.Collections.Array actionNames=actionsValue.AsGodotArray();if(source.Count!=0&&e.DefinitionId>=0&&e.DefinitionId<actionNames.Count){Godot.Collections.Dictionary request=new(){[PresentationKeys.Value("name")]=actionNames[e.DefinitionId],[PresentationKeys.Value("seq")]=e.Seq,[PresentationKeys.Value("tick")]=e.Tick,[PresentationKeys.Value("duration")]=(double)e.Amount};Program(source)[PresentationKeys.Value("action_request")]=request;source[PresentationKeys.Value("action_request")]=request;}
			break;}
		case EventKind.ProgressSignal:{
			// The event's revision is passed through as the signal value.
			sim.Call(PresentationKeys.Name("presentation_signal"),e.Revision);
			break;}
		case EventKind.Presentation:{
			// An out-of-range definition yields Empty, which later makes Authored return early.
			Godot.Collections.Dictionary ability=e.DefinitionId>=0&&e.DefinitionId<abilities.Count?abilities[e.DefinitionId].AsGodotDictionary():Empty;
			// Casts are counted only when the caster has a role and its program's skill profile
			// matches the event. The signature is skipped if an earlier event in this call already
			// drew an area visual for the same command.
			if(Flag("AttackStartedFlag")){Godot.Collections.Dictionary caster=Actor(sim,e.SourceId);if(caster.ContainsKey(PresentationKeys.Value("role"))&&(long)Get(Program(caster),"skill_profile",-1L)==e.DefinitionId){TotalMetric(sim,"casts",1);Metric(sim,e.SourceId,"casts",1);if(!_resolved.Contains(e.CommandSeq))CastSignature(sim,caster,ability,point);}
			Authored(sim,"cast",e.DefinitionId,ability,caster,point,Empty);}
			if(Flag("EffectAppliedFlag")){
				// The host computes the smoke radius from the command and the style size; the 3D
				// endpoints are then stamped onto the returned effect.
				if(e.DefinitionId==(int)EffectKind.Smoke){EventStyle style=_styles["smoke"];using Godot.Collections.Dictionary vfx=Effect(sim,"smoke",groundPoint,groundPoint,(double)e.Amount,style.Color,sim.Call(PresentationKeys.Name("presentation_smoke_radius"),e.CommandSeq,style.Size).AsDouble(),Actor(sim,e.SourceId));vfx[PresentationKeys.Value("from3")]=point;vfx[PresentationKeys.Value("to3")]=point;}
			}
			if(Flag("EffectVisualFlag")){
				EffectVisualCode code=EffectVisualCode.Unpack(e.Revision);Godot.Collections.Dictionary caster=Actor(sim,e.SourceId);
				// Marking the command here suppresses the cast signature of later events in this
				// frame that share it. This happens only for non-single shapes whose op orders at
				// or before Equipment.
				if(code.Shape!=EffectShape.Single&&code.Op<=EffectOp.Equipment)_resolved.Add(e.CommandSeq);
				AreaVisual(sim,caster,ability,code,point,(double)e.Amount);
				// Reveal and mark visuals get no authored impact.
				if(code.Op is not (EffectOp.Reveal or EffectOp.Mark))Authored(sim,"impact",e.DefinitionId,ability,caster,point,Actor(sim,e.TargetId));
			}
			// The run total goes to damage only when the target has no role, no summon id and a
			// zero core owner; otherwise it counts as damage taken. Shield damage is a separate
			// branch, and only role targets add to blocked.
			if(Flag("HpDamageFlag")){MetricRaw(sim,e.SourceId,"dealt",e.Amount.Raw);MetricRaw(sim,e.TargetId,"taken",e.Amount.Raw);Godot.Collections.Dictionary subject=Map(metadata,e.TargetId);TotalMetric(sim,!(subject.ContainsKey(PresentationKeys.Value("role"))||subject.ContainsKey(PresentationKeys.Value("summon_id"))||(long)Get(subject,"core_owner_id",0L)!=0)?"damage":"damage_taken",e.Amount.Raw);}else if(Flag("ShieldDamageFlag")){MetricRaw(sim,e.TargetId,"shielded",e.Amount.Raw);if(Map(metadata,e.TargetId).ContainsKey(PresentationKeys.Value("role")))TotalMetric(sim,"blocked",e.Amount.Raw);}
			if(Flag("MeleeContactFlag"))sim.Call(PresentationKeys.Name("presentation_melee_contact"),frameEvent);
			else if(Flag("MeleeCompletedFlag")){Godot.Collections.Dictionary source=Actor(sim,e.SourceId);if(source.Count!=0){Godot.Collections.Dictionary program=Program(source);Godot.Collections.Dictionary release=Map(program,"melee_release");if((long)Get(release,"seq",-1L)==e.CommandSeq&&(int)Get(release,"profile",-1)==e.DefinitionId)program.Remove(PresentationKeys.Value("melee_release"));}}
			// A non-melee profile with a non-empty attack vfx also spawns a muzzle flash; the vfx
			// dictionary is stored on the flash. A heal is handled in the else branch, so only
			// when no muzzle flag is set.
			if(Flag("MuzzleReleasedFlag")){Godot.Collections.Dictionary actor=Actor(sim,e.SourceId);if(actor.Count!=0){Godot.Collections.Dictionary program=Program(actor);program[PresentationKeys.Value("last_muzzle")]=new Godot.Collections.Dictionary{{PresentationKeys.Value("seq"),e.CommandSeq},{PresentationKeys.Value("tick"),frame.Tick},{PresentationKeys.Value("profile"),e.DefinitionId},{PresentationKeys.Value("position3"),point}};if(e.DefinitionId>=0&&Get(abilities[e.DefinitionId].AsGodotDictionary(),"kind","").AsString()!="melee")using(Variant vfxValue=sim.Call(PresentationKeys.Name("presentation_attack_vfx"),actor,e.DefinitionId))using(Godot.Collections.Dictionary vfx=vfxValue.AsGodotDictionary()){if(vfx.Count!=0)using(Godot.Collections.Dictionary muzzle=Spatial(sim,"muzzle",actor,point,point,vfx[PresentationKeys.Value("muzzle_seconds")].AsDouble(),new Color(vfx[PresentationKeys.Value("color")].AsString()),vfx[PresentationKeys.Value("muzzle_size")].AsDouble()))muzzle[PresentationKeys.Value("vfx")]=vfx;}}
			}else if(Flag("EffectAppliedFlag")&&e.DefinitionId==(int)EffectKind.Heal){Godot.Collections.Dictionary healer=Actor(sim,e.SourceId);if(e.Amount.Raw>0){TotalMetric(sim,"healed",e.Amount.Raw);Metric(sim,e.SourceId,"healed",e.Amount.Raw);}if(healer.Count!=0&&e.Amount.Raw>0){EventStyle healLink=_styles["heal_link"];Spatial(sim,"heal_link",healer,healer[PresentationKeys.Value("position3")].AsVector3(),point,healLink.Duration,healLink.Color,healLink.Size);}
			}
			// Heal metrics count only positive amounts, and the link is drawn from the healer's
			// own 3D position to the event point.
			break;}
		// Projectile contact is forwarded with the previous projectile state, then an authored
		// impact uses the profile or Empty.
		case EventKind.ProjectileContact:sim.Call(PresentationKeys.Name("presentation_projectile_contact"),frameEvent,previousProjectiles);Godot.Collections.Dictionary projectileProfile=e.DefinitionId>=0&&e.DefinitionId<abilities.Count?abilities[e.DefinitionId].AsGodotDictionary():Empty;Authored(sim,"impact",e.DefinitionId,projectileProfile,Actor(sim,e.SourceId),point,target);break;
			case EventKind.Died:
				// The record comes from the previous frame, then from metadata, then Empty. A
				// shallow copy lets the edits below leave those sources unchanged.
				Godot.Collections.Dictionary dead=Get(previous,e.TargetId,Get(metadata,e.TargetId,Empty)).AsGodotDictionary().Duplicate(false);
				// Death effects stop at 8 per frame, counting the host's starting figure. For
				// example, a start of 6 allows two more.
				if(dead.ContainsKey(PresentationKeys.Value("enemy_id"))){dead[PresentationKeys.Value("hp")]=0.0;dead[PresentationKeys.Value("p")]=groundPoint;TotalMetric(sim,"kills",1);Metric(sim,e.SourceId,"kills",1);if((bool)Get(dead,"visible",false)&&count<8){EventStyle deathStyle=_styles["death"];Effect(sim,"death",groundPoint,deathStyle.Duration,deathStyle.Color,deathStyle.Size);count++;}}
				else if(dead.ContainsKey(PresentationKeys.Value("role"))){dead[PresentationKeys.Value("team")]="ally";dead[PresentationKeys.Value("hp")]=0.0;dead[PresentationKeys.Value("visible")]=true;dead[PresentationKeys.Value("p")]=groundPoint;sim.Call(PresentationKeys.Name("presentation_corpse"),dead,point,frame.Tick/(double)CombatAbi.TickRate);}
				else if(dead.ContainsKey(PresentationKeys.Value("camera_id"))){EventStyle deviceDeath=_styles["device_death"];Spatial(sim,"explosion",dead,point,point,deviceDeath.Duration,deviceDeath.Color,deviceDeath.Size);}
				// The role branch turns the record into a visible ally corpse at zero hp; its time
				// is the tick divided by the tick rate.
				break;
		// Plain hits draw a fixed-style effect with no ability lookup.
		case EventKind.Hit:EventStyle hit=_styles["hit"];Effect(sim,"hit",groundPoint,hit.Duration,hit.Color,hit.Size);break;
		// A zero flag value reports a clear; any other value reports a defeat.
		case EventKind.Finished:sim.Call(PresentationKeys.Name("presentation_finish"),e.Flags==0?"clear":"defeat");break;
		case EventKind.CommandResult:sim.Call(PresentationKeys.Name("presentation_command_result"),frameEvent);break;
		case EventKind.InteractionResult:sim.Call(PresentationKeys.Name("presentation_interaction_result"),frameEvent);break;}}
		// Stored again after the loop so the high-water mark holds even when no event advanced it.
		_sequence=sequence;}}

	/// <summary>
	/// Without an installed area style, the fallback of 0.45 seconds, white and size 1 is used.
	/// </summary>
	EventStyle Area=>_styles.TryGetValue("area",out EventStyle value)?value:Fallback;
	static Color AbilityColor(Godot.Collections.Dictionary ability,EventStyle fallback){
		// Color precedence is the ability's own color, then its vfx color, then the fallback
		// style.
		if(ability.TryGetValue(PresentationKeys.Value("color"),out Variant color))return new Color(color.AsString());
		Godot.Collections.Dictionary effect=Map(ability,"vfx");
		return effect.Count==0?fallback.Color:new Color(effect[PresentationKeys.Value("color")].AsString());
	}
	/// <summary>
	/// The duration comes from the ability's visual block, else from the fallback style.
	/// </summary>
	static double AbilitySeconds(Godot.Collections.Dictionary ability,EventStyle fallback){
		Godot.Collections.Dictionary timing=Map(ability,"visual");return timing.TryGetValue(PresentationKeys.Value("duration"),out Variant value)?value.AsDouble():fallback.Duration;
	}
	void AreaVisual(GodotObject sim,Godot.Collections.Dictionary source,Godot.Collections.Dictionary ability,EffectVisualCode code,Vector3 center,double reach){
		// Reveal and mark always give a pulse whatever the shape; later tests run in order. For
		// example, a circle with explosive damage gives explosion, while non-explosive circle
		// damage falls through to pulse.
		string kind=code.Op is EffectOp.Reveal or EffectOp.Mark?"pulse" : code.Shape==EffectShape.Cone?"cone" : code.Shape==EffectShape.Line?"beam" : code.Op==EffectOp.Equipment?"equipment_signal" : code.Shape==EffectShape.Circle&&code.Op==EffectOp.Damage&&code.DamageType==DamageType.Explosive?"explosion" : code.Shape==EffectShape.Circle&&code.Op==EffectOp.Heal?"heal": code.Shape==EffectShape.Circle&&code.Op==EffectOp.Shield?"shield":"pulse";
		// A non-positive reach falls back to the area style size; otherwise the effect starts as a
		// point at the center.
		EventStyle fallback=Area;double size=reach>0?reach:fallback.Size;Vector2 from=new(center.X,center.Z),to=from;
		// The heading is a fraction of a full turn converted to radians; a quarter turn gives from
		// plus (0, reach). A line uses half its width with a 0.05 floor, and a cone uses the
		// reach.
		if(code.Shape is EffectShape.Cone or EffectShape.Line){double heading=code.Heading/(double)FixTrig.Full*Math.Tau;to=from+new Vector2((float)(Math.Cos(heading)*reach),(float)(Math.Sin(heading)*reach));size=code.Shape==EffectShape.Line?Math.Max((double)code.Width*0.5,0.05):reach;}
		using Godot.Collections.Dictionary vfx=Effect(sim,kind,from,to,AbilitySeconds(ability,fallback),AbilityColor(ability,fallback),size,source);
		// A cone's encoded angle is a per-side half-angle; the display arc is twice that angle.
		if(code.Shape==EffectShape.Cone)vfx[PresentationKeys.Value("arc_degrees")]=(double)code.HalfAngle/(double)FixTrig.Full*720d;
	}
	/// <summary>
	/// Draws a caster's cast preview from the ability's visual kind; an ability without one draws
	/// nothing.
	/// </summary>
	void CastSignature(GodotObject sim,Godot.Collections.Dictionary caster,Godot.Collections.Dictionary ability,Vector3 aim){
		Godot.Collections.Dictionary visual=Map(ability,"visual");
		if(!visual.TryGetValue(PresentationKeys.Value("kind"),out Variant kindValue))return;
		string kind=kindValue.AsString();EventStyle fallback=Area;
		// A beam uses its vfx width, default 0.1 and floor 0.05; other kinds use the display
		// radius or the area size.
		double size=kind=="beam"?Math.Max(Get(Map(ability,"vfx"),"width",0.1).AsDouble(),0.05):Get(ability,"display_radius",fallback.Size).AsDouble();Vector2 point=new(aim.X,aim.Z);
		// A beam needs its source and end point, not only a zero-radius point effect.
		if(kind=="beam")using(Spatial(sim,kind,caster,Get(caster,"muzzle",aim).AsVector3(),aim,AbilitySeconds(ability,fallback),AbilityColor(ability,fallback),size))return;
		using Godot.Collections.Dictionary preview=Effect(sim,kind,point,point,AbilitySeconds(ability,fallback),AbilityColor(ability,fallback),size,caster);
	}
	/// <summary>
	/// Asks the host to play an authored cast or impact, but only for a known source and an ability
	/// that carries a presentation entry. Slots 2 and 4 are cleared afterwards so the buffer keeps
	/// no dictionaries.
	/// </summary>
	void Authored(GodotObject sim,string name,int profile,Godot.Collections.Dictionary ability,Godot.Collections.Dictionary source,Vector3 point,Godot.Collections.Dictionary subject){
		if(source.Count==0||!ability.ContainsKey(PresentationKeys.Value("presentation")))return;_arguments[0]=PresentationKeys.Value(name);_arguments[1]=profile;_arguments[2]=source;_arguments[3]=point;_arguments[4]=subject;try{using Variant value=sim.Call(PresentationKeys.Name("presentation_authored"),_arguments.AsSpan(0,5));}finally{_arguments[2]=default;_arguments[4]=default;}
	}
	/// <summary>
	/// The projection and argument references are dropped before disposing the object.
	/// </summary>
	public void Release(){_projection=null;Array.Clear(_arguments);Dispose();}
	/// <summary>
	/// Default duration, color and size for one event kind, built from installed styles or the
	/// fallback.
	/// </summary>
	sealed record EventStyle(double Duration,Color Color,double Size);
}
