/*
 * Declares the private state holders that CombatWorld keeps for actors, battle groups, behavior
 * programs, effect objects, ability bindings, equipment, rescue leases, device motions and sight
 * observations. Nearly all are plain mutable field bags with defaults and no behavior.
 * EffectObject is the exception: its Due setter keeps a Schedule map shared between objects in
 * step with each object's own key. The small record structs describe hit and sight observations,
 * and their value equality lets a whole stamp be compared in one step.
 */
using System;
using System.Collections.Generic;

namespace Protocol1401.Combat {
public sealed partial class CombatWorld : IDisposable {
	private readonly partial record struct DamageCredit {}
	private sealed class BattleActor {
		internal bool Pressure,Discovered,Required;
		internal long AlarmUntil,DisabledUntil;
		internal Fix HackMoveTolerance;
		/// <summary>
		/// String fields start as empty strings, and Duty as "guard", so none of them is null when
		/// the object is constructed.
		/// </summary>
		internal string Enemy="",Table="",Group="",Duty="guard";
		internal int Skill=-1;
		internal Fix HackRange=(Fix)2,HackSeconds=new Fix(98304L),DisabledSeconds=(Fix)10;
	}
	private sealed class BattleGroup { internal int Called; internal long Next; internal string Id=""; internal int Limit=2; internal long Last=-1,Memory=240,Cooldown=150; }
	private sealed class BehaviorState {
		internal readonly BehaviorProgram Program;
		internal readonly ActorVariables Variables;
		internal readonly BehaviorNodeState[] Nodes;
		internal long NextTick,LastTick,TargetId;
		internal Fix DeltaSeconds;
		internal int PatrolIndex,Evaluation;
		internal bool HasGoal,Basic,Awake;
		internal V3d Goal;
		internal Fix Range;
		internal V3d ObjectiveCenter;
		internal bool ObjectiveActive,ObjectiveDefend;
		internal int ObjectiveCursor;
		internal long ObjectiveRetry,ObjectiveGeneration,ObjectiveTerrain;
		internal readonly AttackPositionPlan FiringPlan=new AttackPositionPlan();
		internal long Generation=-1;
		/// <summary>
		/// Allocates one node-state slot per program node; a null program gives an empty array, so
		/// Nodes is never null. NextTick starts at the given value, while Generation keeps its
		/// initializer of -1.
		/// </summary>
		internal BehaviorState(BehaviorProgram program,ActorVariables variables,long next){Program=program;Variables=variables;Nodes=new BehaviorNodeState[program?.Nodes.Length??0];NextTick=next;}
	}
	private sealed class EffectObject {
		internal ObjectKind Kind;
		internal long Serial,Born,End,Actor,Terrain;
		/// <summary>
		/// Key that holds this object in Schedule. Pairing Due with Serial gives two objects due on
		/// the same tick separate entries when their serials differ.
		/// </summary>
		internal (long Due,long Serial) ScheduleKey;
		private long _due;
		/// <summary>
		/// Must be assigned before Due is set, because the setter uses it without a null check.
		/// </summary>
		internal StableMap<(long Due,long Serial),EffectObject> Schedule;
		internal int Count,Bounces,Penetration,HitCount;
		internal EffectAction Action;
		internal EffectAction[] Actions=Array.Empty<EffectAction>();
		internal bool Ending;
		internal Fix Travelled,ShieldRemaining;
		internal V3d Position,Velocity,Direction;
		/// <summary>
		/// Fixed buffer of AbilityObjectLimit entries, allocated once with the object.
		/// </summary>
		internal readonly long[] Hits=new long[AbilityObjectLimit];
		internal readonly HashSet<long> Excluded=new(65);
		internal EffectContext Context;
		internal EffectEvent Event;
		internal Fix BeforeHp,AfterHp;
		internal long Due
		{
			get=>_due;
			// Removes the old key first, then stores the new due value and key. Objects of kind
			// Ability are removed but never re-added, so setting Due takes them out of the
			// schedule. Example: with Serial 7, moving due from 100 to 130 replaces key (100,7)
			// with (130,7).
			set{Schedule.Remove(ScheduleKey);_due=value;ScheduleKey=(value,Serial);if(Kind!=ObjectKind.Ability)Schedule.Add(ScheduleKey,this);}
		}
	}
	private sealed class AbilityBinding {
		internal long Owner;
		internal int Index,Profile,Objects;
		internal long ChannelRelease,ChannelUntil,ChannelTarget;
		internal ActorState OwnerState;
		internal EffectProgram Program;
		/// <summary>
		/// Holds AbilityObjectLimit flags for each EffectEvent value; the size follows the enum's length.
		/// </summary>
		internal readonly bool[] Fired=new bool[AbilityObjectLimit*Enum.GetValues<EffectEvent>().Length];
		internal V3d ChannelOrigin,ChannelAim;
		internal ActorVariables Variables = null;
		internal long ChannelStarted = -1;
	}
	private sealed class TraitContactGroup {
		internal long Id,SourceId,TargetId,Epoch,Started;
		internal int ProfileId,Projectiles,Charges;
		internal bool Reported,Scheduling=true;
	}
	private sealed class AnchorEquipment {
			internal long SourceId,Token,Generation,Started,PhaseUntil,Until,CommandSeq;
			internal EquipmentPhase Phase;
			internal V3d Origin;
			internal Command? Deferred;
	}
	private sealed class RescueLease {
		internal long SourceId,RecipientId,Token,SourceGeneration,RecipientGeneration,Started,Until,CommandSeq;
		internal V3d Origin,Goal;
	}
	private sealed class DeviceMotion {
		internal int Index,Profile;
		internal long Starts;
		internal bool Begun,Issued,Attacked,Observed;
		internal ProgressRules.Device? Device;
		/// <summary>
		/// Starts as an empty array rather than null.
		/// </summary>
		internal V3d[] Route=Array.Empty<V3d>();
		internal long Windup=-1;
		internal string Target="";
	}
	private readonly record struct HitObservation(
		long Seq,long SourceId,long VictimId,V3d Origin,V3d VictimPosition,V3d VictimAim,LayerMask VictimLayer,bool Direct);
	/// <summary>
	/// The fields are ordered, so (a,b) and (b,a) are distinct keys.
	/// </summary>
	private readonly record struct ObservationKey(long Observer,long Target);
	/// <summary>
	/// As a record struct, two stamps are equal only when every pose, sensor, terrain, smoke and
	/// Retained value matches.
	/// </summary>
	private readonly record struct ObservationStamp(long ObserverPose,long ObserverSensor,long TargetPose,long TargetSensor,long Terrain,long Smoke,bool Retained);
	/// <summary>
	/// Pairs a visibility result with the stamp it was computed under.
	/// </summary>
	private readonly record struct ObservationMemo(ObservationStamp Stamp,bool Visible);
	private readonly partial record struct SightSample(ActorState Actor,V3d Position,V3d Eye,uint Facing,SensorProfile Sensor,Fix Ground,bool IgnoreElevation,bool IgnoreCover,bool SeeThroughSmoke);
}
}
