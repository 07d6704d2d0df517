/*
 * Defines the combat rule vocabulary as public enums for actors, teams, damage, commands, results,
 * events, shapes, movement layers, behavior trees and effects. ActorFlags is a long-backed flag
 * set using bits 0 through 12. Enums without explicit values number their members by position from
 * 0, so inserting a member mid-list renumbers every later one.
 */
using System;using Protocol1401.Domain;namespace Protocol1401.Combat;[Flags]public enum ActorFlags:long{None=0,Enabled=1L<<0,Targetable=1L<<1,Protected=1L<<2,Subdued=1L<<3,Airborne=1L<<4,BlocksMovement=1L<<5,Invulnerable=1L<<6,PlayerControlled=1L<<7,Removed=1L<<8,PressureOnly=1L<<9,Activated=1L<<10,Nonlethal=1L<<11,Anchored=1L<<12}
public enum AttackPhase{Preparing,Active,Recovering}
public enum AbilityUse{Basic,Skill,Passive,Periodic}
public enum DamageType{Piercing,Explosive,Energy,Impact}
public enum DefenseClass{Light,Armor,Shield,Structure}
public enum DamagePolicy{Ignore,CancelOnHit,PauseOnHit}
public enum RelativeTeam{Opponent,Own,All,Other,Self}
public enum Team{Allies,Enemies,Summons,Devices,Terrain}
/// <summary>
/// Each bit is 1 shifted by the matching Team position, so (TeamMask)(1 &lt;&lt; (int)Team.Devices)
/// is 8, which is TeamMask.Devices. All is 31.
/// </summary>
[Flags]public enum TeamMask{None=0,Allies=1<<0,Enemies=1<<1,Summons=1<<2,Devices=1<<3,Terrain=1<<4,All=Allies|Enemies|Summons|Devices|Terrain}
public enum CommandIssuer{Player,Ai}
public enum CommandKind{Spawn,Despawn,Move,Stop,Attack,Cast,Flight,SetFlags,ApplyEffect,TerrainPatch,Interact,Finish,Look,CancelChannel,Noise,Rescue,Anchor,Alert,Squad,Progress,CameraHack}
/// <summary>
/// Ok is 0, so default(ResultCode) reads as success.
/// </summary>
public enum ResultCode{Ok,InvalidInput,StaleEpoch,StaleRevision,MissingActor,Dead,Blocked,OutOfRange,NotObserved,Protected,Cancelled,Pending}
public enum EventKind{Spawned,Removed,Moved,Shot,Hit,Died,Subdued,TargetChanged,CommandResult,InteractionResult,TerrainChanged,Finished,Presentation,Noise,ProjectileContact,CameraAlarm,PoseSnapped,EffectCreated,EffectEnded,Progress,ProgressSignal,ActionPlayed}
public enum ShapeKind{Box,Convex,Circle,Wall}
public enum LocomotionKind{Ground,Rolling,Segmented,Hover,Flight,Spider}[Flags]public enum LayerMask{None=0,Ground=1<<0,Hover=1<<1,Air=1<<2,Surface=1<<3,All=Ground|Hover|Air|Surface}
public enum RampAxis{None,X,Z}
public enum GeometryKind{LinePreview,MovePreview,Reach,LineOfSight,Observe,Cancel}
public enum BehaviorAction{Approach,KeepDistance,Retreat,FiringPosition,Patrol,Guard,Follow,Ability,State,Pursue,PlayAction,Pickup,Sweep}
/// <summary>
/// Less is 0 here but ProgressComparison.Lt is 2, and NotEqual is last here but Ne is 1 there, so a
/// plain cast turns Less into Eq rather than Lt.
/// </summary>
public enum BehaviorComparison{Less,LessEqual,Equal,GreaterEqual,Greater,NotEqual}
public enum BehaviorDirection{Away,Backward,Forward}
/// <summary>
/// Positive BehaviorStatus members copy ActorFlags bit for bit, so
/// (BehaviorStatus)ActorFlags.Anchored equals BehaviorStatus.Anchored, which is 4096. The negative
/// members are not bits: -1 as a long has every bit set, so test them by equality, not by masking.
/// </summary>
public enum BehaviorOp{Selector,Sequence,Parallel,Condition,Invert,Cooldown,Timeout,Repeat,Check,Action}public enum BehaviorStatus:long{None=0,Enabled=1L<<0,Targetable=1L<<1,Protected=1L<<2,Subdued=1L<<3,Airborne=1L<<4,BlocksMovement=1L<<5,Invulnerable=1L<<6,PlayerControlled=1L<<7,Removed=1L<<8,PressureOnly=1L<<9,Activated=1L<<10,Nonlethal=1L<<11,Anchored=1L<<12,Slow=-1,Pushed=-2,AcquisitionBlocked=-3,Shielded=-4,DamageScaled=-5}
public enum BehaviorTest{Target,Visible,Distance,Hp,Allies,Enemies,Alert,Ready,Status,Elapsed,Variable,Pickup,Exposed}
public enum EffectOp{Damage,Heal,Shield,Push,Status,RemoveStatus,Projectile,Beam,Area,Installation,Summon,Delay,Repeat,Prepare,Recover,Dash,PlayAction,Signal,Ability,SetVariable,Equipment,Alarm,Reveal,Mark}
public enum EffectKind{Damage,Heal,Shield,Knockback,Area,AcquisitionBlock,Line,DamageTakenScale,Smoke,SurveillanceDisruption}
public enum EffectShape{Single,Circle,Cone,Line}
public enum EffectAnchor{Owner,Aim,Target,Event,Self}
public enum EffectEvent{Attack,Cast,BattleStart,Period,HpBelow,Damaged,Kill,Death,StatusAdded,StatusRemoved,Hit,TerrainHit,Bounce,End,Created,Interval,Enter,OwnerDamaged,Activated,Deactivated}
public enum SquadMovementMode{Auto,Follow,Manual}
