/*
 * Holds one combat world's state and the fight-side logic that works on it: checking authored
 * policy numbers and nested ability references, picking pursuit goals, keeping targets and fight
 * tokens consistent, tearing down an actor's combat state, and searching for a firing position.
 * Most state sits in keyed maps on the instance. The cancel methods remove the actor's entries
 * from many of these maps, gathering keys into reusable lists before removing them.
 * Attack-position plans are cached per actor and rebuilt whenever the target, command generation,
 * terrain revision, attack profile or sensor revision changes. The candidate search is spread
 * across calls, with a small budget of checks per call.
 */
using System.Buffers;
using System.Text.Json;

namespace Protocol1401.Combat;

public sealed partial class CombatWorld : IDisposable {
    public CombatWorld() { }

    /// <summary>
    /// Shared by every world instance, so anything added to it would be seen by all of them.
    /// </summary>
    static readonly List<PreparedAttack> EmptyAttacks = new();
    static readonly Fix MaximumDamageTakenScale = (Fix)16;
    static readonly Fix FogCellMinimum = new(32768);
    /// <summary>
    /// Read once, when the type is initialised, from the authoring limits under the "effect" group.
    /// </summary>
    static readonly int EventChainLimit = AuthoringSyntax.Limit("effect", "max_count");
    static readonly Fix MinimumBasicIntervalScale = new(32768);
    static readonly object StepCodeGate = new();
    /// <summary>
    /// A missing key, a non-numeric value, or a non-finite or negative result all throw
    /// CombatInputException with InvalidInput. Zero is accepted. The value is read again for the
    /// return once it has passed the checks.
    /// </summary>
    internal static Fix BattlePolicy(JsonElement owner, string key) {
        if (!owner.TryGetProperty(key, out var value) || value.ValueKind != JsonValueKind.Number ||
            !Numeric.Finite(FixedJson.ReadFix(value)) || FixedJson.ReadFix(value) < (Fix)0)
            throw new CombatInputException($"Missing/invalid battle policy: {key}", ResultCode.InvalidInput);
        return FixedJson.ReadFix(value);
    }
    /// <summary>
    /// Only the XZ part of the point is used. The offset from origin must project onto the right
    /// axis strictly within halfWidth, and its projection onto depth, scaled by the sine of pitch,
    /// strictly within halfHeight. A point exactly on either bound is outside. With pitch zero the
    /// second test becomes 0 &lt; halfHeight, so depth is unbounded whenever halfHeight is
    /// positive.
    /// </summary>
    static bool InsideDetection(V2d origin, ref DetectionVolumeContext context) {
        var delta = context.point.XZ - origin;
        return FixMath.Abs(delta.Dot(context.right)) < context.halfWidth &&
            FixMath.Abs(delta.Dot(context.depth) * FixMath.Sin(context.pitch)) < context.halfHeight;
    }
    /// <summary>
    /// Walks the condition tree depth-first, so every child at any depth is visited.
    /// </summary>
    static void ValidateUiCondition(EffectCondition condition, ref AbilityBinding binding) {
        if (condition.Op == "variable")
            binding.Variables.GetValueOrDefault(condition.Key);
        foreach (var child in condition.Children)
            ValidateUiCondition(child, ref binding);
    }
    /// <summary>
    /// Recurses together with ValidateUiActions: each rule's condition is walked, then its actions,
    /// whose nested actions and rules are walked in turn.
    /// </summary>
    static void ValidateUiRules(EffectRule[] rules, ref AbilityBinding binding) {
        foreach (var rule in rules) {
            ValidateUiCondition(rule.Condition, ref binding);
            ValidateUiActions(rule.Actions, ref binding);
        }
    }
    static void ValidateUiActions(EffectAction[] actions, ref AbilityBinding binding) {
        foreach (var action in actions) {
            if (action.Op == EffectOp.SetVariable)
                binding.Variables.GetValueOrDefault(action.Id);
            ValidateUiActions(action.Actions, ref binding);
            ValidateUiRules(action.Rules, ref binding);
        }
    }
    /// <summary>
    /// The tuple's fields are passed by reference, so the clip reads, and can change, the caller's
    /// low/high interval directly. The last argument is left at its default value.
    /// </summary>
    static bool IntersectProgressAxis(Fix origin, Fix velocity, Fix min, Fix max,
        ref (Fix low, Fix high) intersection) =>
        FixedGeometry.ClipBracketed(origin, velocity, min, max, ref intersection.low, ref intersection.high, default);
    /// <summary>
    /// Bounds are inclusive, so v equal to lo or hi passes, while a non-finite v never does.
    /// </summary>
    internal static bool FiniteAt(Fix v, Fix lo, Fix hi) => Numeric.Finite(v) && v >= lo && v <= hi;
    /// <summary>
    /// Walks any JSON value recursively. An object property named "ability_id" that holds a string
    /// must name a registered progress profile, or InvalidInput is thrown; a known profile is bound
    /// to the context owner. An "ability_id" with a non-string value is walked like any other
    /// property. Arrays are walked element by element, and other scalars are ignored.
    /// </summary>
    void ValidateProgressValue(JsonElement node, ref ProgressActorContext actorContext) {
        if (node.ValueKind == JsonValueKind.Object) {
            foreach (var property in node.EnumerateObject()) {
                if (property.Name == "ability_id" && property.Value.ValueKind == JsonValueKind.String) {
                    var ability = property.Value.GetString()!;
                    if (!_progressProfiles.TryGetValue(ability, out var profile))
                        throw new CombatInputException($"Unknown progress ability: {ability}", ResultCode.InvalidInput);
                    BindAbility(actorContext.owner, profile);
                } else ValidateProgressValue(property.Value, ref actorContext);
            }
        } else if (node.ValueKind == JsonValueKind.Array) {
            foreach (var child in node.EnumerateArray()) ValidateProgressValue(child, ref actorContext);
        }
    }
    /// <summary>
    /// Performs the same check on the typed action tree. An empty Ability is skipped; any other
    /// must be registered and is bound to the owner. Children and Other are walked either way, so
    /// nested actions are checked even under an action that has no ability.
    /// </summary>
    void ValidateProgressActions(ProgressAction[] actions, ref ProgressActorContext actorContext) {
        foreach (var action in actions) {
            if (action.Ability.Length > 0) {
                if (!_progressProfiles.TryGetValue(action.Ability, out var profile))
                    throw new CombatInputException($"Unknown progress ability: {action.Ability}", ResultCode.InvalidInput);
                BindAbility(actorContext.owner, profile);
            }
            ValidateProgressActions(action.Children, ref actorContext);
            ValidateProgressActions(action.Other, ref actorContext);
        }
    }

    internal CombatGeometry _geometry;
    internal long _nextId = 1;
    StableMap<(long, long), CombatWorld.PreparedAttack> _preparedAttacks = new();
    List<CombatWorld.PreparedAttack> _attackOrder = new();
    StableMap<long, List<CombatWorld.PreparedAttack>> _attacksByActor = new();
    StableMap<long, CombatWorld.StatusState> _statuses = new();
    readonly List<(long ActorId, long Until)> _expiredDamageScales = new();
    readonly Stack<CombatWorld.PreparedAttack> _preparedPool = new();
    StableMap<(long ActorId, int Channel), long> _channelReady = new();
    StableMap<long, CombatWorld.DamageCredit> _deathCredits = new();
    readonly FrameBuffer<AttackStateView> _attackStateViews = new();
    readonly StableMap<long, CombatWorld.BattleActor> _battleActors = new();
    readonly StableMap<string, CombatWorld.BattleGroup> _battleGroups = new(StringComparer.Ordinal);
    readonly FrameBuffer<BattleActorView> _battleActorViews = new();
    readonly FrameBuffer<BattleGroupView> _battleGroupViews = new();
    string _battleKind = "", _phaseKind = "", _candidateSelection = "round_robin", _variantSelection = "random";
    readonly List<(string Target, ActorInit Init)> _reinforcementTemplates = new();
    bool _autoSkills = true;
    Fix _pickupRange = new(117965), _pickupHeight = new(98304), _formationClump = new(13107),
        _formationClearance = new(9830), _heightDetectionScale = new(75366);
    long _movementRevealTicks = 24;
    Fix _heightDetectionThreshold = new(98304), _movementRevealSpeed = new(98304);
    readonly StableMap<string, List<(string Position, string Kind)>> _dropSchedule = new(StringComparer.Ordinal);
    readonly StableMap<string, int> _dropKills = new(StringComparer.Ordinal);
    readonly List<BattleDrop> _collectedDrops = new();
    readonly List<BattleDrop> _flyingDrops = new();
    readonly BattleDrops _dropView = new();
    readonly FrameBuffer<KeyValuePair<string, int>> _dropKillViews = new();
    readonly FrameBuffer<BattleDrop> _collectedDropViews = new(), _flyingDropViews = new();
    V3d[] _pickupPoints = Array.Empty<V3d>();
    internal DefinitionTable _definitions = new();
    internal MovementProfile[] _movementProfiles = Array.Empty<MovementProfile>();
    internal SensorProfile[] _sensorProfiles = Array.Empty<SensorProfile>();
    internal AttackProfile[] _attackProfiles = Array.Empty<AttackProfile>();
    internal long[] _attackCooldownTicks = Array.Empty<long>();
    internal long[] _attackPreparationTicks = Array.Empty<long>();
    InitPacket _init = new();
    internal CombatDiagnostics _diagnostics = new();
    StableMap<long, CombatWorld.BehaviorState> _behaviors = new();
    CombatWorld.EffectObject[] _effectPool = Array.Empty<CombatWorld.EffectObject>();
    /// <summary>
    /// Serial breaks ties between effects due on the same tick.
    /// </summary>
    StableMap<(long Due, long Serial), CombatWorld.EffectObject> _effectSchedule = new(1024);
    (CombatWorld.EffectObject Record, long Due)[] _effectIteration = new (CombatWorld.EffectObject, long)[1024];
    List<CombatWorld.AbilityBinding> _abilities = new();
    StableMap<(long ActorId, int Ability), int> _abilityIndex = new();
    readonly ActorState[] _effectTargets = new ActorState[1024];
    readonly Fix[] _effectDistances = new Fix[1024];
    int _executingChain = -1;
    EffectAction[] _periodSelectors = Array.Empty<EffectAction>();
    StableMap<long, CombatWorld.TraitContactGroup> _traitGroups = new();
    StableMap<long, CombatWorld.AnchorEquipment> _anchors = new();
    StableMap<long, CombatWorld.RescueLease> _rescues = new();
    StableMap<long, long> _rescueParticipants = new();
    long _nextTraitGroupId = 1;
    readonly FrameBuffer<TraitView> _traitViews = new();
    readonly FrameBuffer<EquipmentView> _equipmentViews = new();
    internal byte[] _fog = Array.Empty<byte>();
    internal V3d[] _fogPoints = Array.Empty<V3d>();
    internal Fix[] _fogConcealment = Array.Empty<Fix>();
    internal long _fogEpoch = -1;
    readonly List<ActorState> _formation = new();
    readonly List<V3d> _formationSlots = new();
    readonly ArrayPool<long> _actorQueryIds = ArrayPool<long>.Create();
    readonly ArrayPool<ActorState> _actorQueryBuffers = ArrayPool<ActorState>.Create();
    CombatSpatialIndex _actorIndex = new((Fix)1);
    readonly List<(long Id, long Epoch, long Actor, TerrainBody Wall, Fix Range)> _wallPreviews = new();
    readonly FrameBuffer<FlightView> _flightViews = new();
    readonly List<long> _pathRequests = new();
    readonly StableMap<int, MovementProfile> _landedProfiles = new();
    readonly StableMap<long, (V3d Goal, long Revision)> _blockedPaths = new();
    readonly StableMap<string, int> _progressProfiles = new(StringComparer.Ordinal);
    readonly StableMap<V3d, ActorState> _progressAnchors = new();
    readonly List<CombatWorld.DeviceMotion> _deviceMotions = new();
    readonly StableSet<long> _progressMotionActors = new();
    readonly List<ProgressRules.Device> _cargoDevices = new();
    readonly StableMap<long, ProgressRules.Device> _progressAssignments = new();
    readonly StableMap<long, long> _progressCandidates = new();
    readonly FrameBuffer<ProjectileView> _projectileViews = new();
    List<CombatWorld.HitObservation> _hitScratch = new();
    readonly StableMap<long, CombatWorld.HitObservation> _reactionResponders = new();
    Dictionary<CombatWorld.ObservationKey, CombatWorld.ObservationMemo> _observations = new();
    long _combatScratchTick = -1;
    readonly List<long> _expiredCombatActors = new();
    readonly List<(long ActorId, int Channel)> _expiredChannels = new();
    readonly List<HearingView> _noiseContacts = new(), _noiseUpdated = new();
    StableMap<(long ObserverId, long SourceId), HearingView> _hearing = new();
    readonly List<(long ObserverId, long SourceId)> _expiredHearing = new();
    readonly StableMap<long, HearingView> _latestHearing = new();
    readonly List<long> _hearingObservers = new();
    readonly FrameBuffer<HearingView> _hearingViews = new();
    StableMap<long, CombatWorld.CameraSight> _cameras = new();
    readonly List<CameraView> _cameraUpdates = new();
    List<CombatWorld.SmokeCloud> _smokeClouds = new();
    internal List<ActorState> _actors = new();
    internal StableMap<long, ActorState> _byId = new();
    internal StableMap<long, long> _terrainExpiry = new();
    readonly List<long> _expiredTerrain = new();
    readonly FrameBuffer<ActorView> _actorViews = new();
    readonly FrameBuffer<CombatEvent> _eventViews = new();
    readonly FrameBuffer<GeometryResult> _geometryViews = new();
    readonly FrameBuffer<CameraView> _cameraViews = new();
    readonly FrameBuffer<ActorPoseView> _poseViews = new();
    internal List<CombatEvent> _events = new();
    internal long _terrainRevision = 1;
    List<Command> _commands = new();
    List<GeometryResult> _geometryResults = new();
    StableMap<long, CombatWorld.TargetState> _targetStates = new();
    StableMap<long, CombatWorld.FightToken> _fightTokens = new();
    StableMap<long, CombatWorld.AttackPositionPlan> _attackPositions = new();
    #region pursuit across temporarily unobservable target
    /// <summary>
    /// Takes the first goal that applies, in this order: the remembered position while both the
    /// memory and the investigation windows are open, unless the actor is carrying out a
    /// player-issued attack command; for allies, summons or activated actors, the position of the
    /// enabled target, or failing that of PursuitTarget; the remembered position while memory alone
    /// is open; and finally the patrol goal. Every branch here sets the same range.
    /// </summary>
    bool TryPursuitGoal(ActorState actor, out V3d goal, out Fix range) {
        goal = default;
        range = new(19661);
        // A missing or disabled target counts as not visible, so the second step falls back to
        // PursuitTarget.
        var visible = TryActor(actor.TargetId, out var target) && target.Enabled
            ? target : null;
        if (_targetStates.TryGetValue(actor.Id, out var targetState) &&
            targetState.MemoryUntil > _tick && targetState.InvestigationUntil > _tick &&
            (actor.Issuer != CommandIssuer.Player || actor.CommandKind != CommandKind.Attack)) {
            goal = targetState.MemoryPosition;
            range = new(19661);
            return true;
        }
        if ((actor.Team is Team.Allies or Team.Summons || (actor.Flags & ActorFlags.Activated) != 0) &&
            (visible ?? PursuitTarget(actor)) is ActorState visibleTarget) {
            goal = visibleTarget.Position;
            range = new(19661);
            return true;
        }
        // Also reached by player attack commands that skipped the first step, so they follow
        // memory even after the investigation window has closed.
        if (targetState is not null && targetState.MemoryUntil > _tick) {
            goal = targetState.MemoryPosition;
            range = new(19661);
            return true;
        }
        return TryPatrolGoal(actor, out goal, out range);
    }
    #endregion
    #region authoritative target shape and cancellation

    /// <summary>
    /// A target that is gone, disabled or no longer hostile is cleared, and the actor's next sense
    /// tick is set to the current tick. A valid target gets a fresh fight token recording the
    /// target id, the sense stamp and the attack profile.
    /// </summary>
    void ValidateTargets() {
        foreach (var actor in _actors) {
            if (actor.TargetId == 0) continue;
            if (!TryActor(actor.TargetId, out var target) || !target.Enabled || !Hostile(actor, target)) {
                SetTarget(actor, 0);
                TargetMemory(actor).NextSenseTick = _tick;
            } else _fightTokens[actor.Id] = new(target.Id, SenseStamp(actor, target), actor.AttackProfileId);
        }
    }
    /// <summary>
    /// True only when a token exists, it names the actor's current target, and that target still
    /// exists and is enabled. The stored sense stamp and profile id are not compared here.
    /// </summary>
    bool ValidFightToken(ActorState actor) =>
        _fightTokens.TryGetValue(actor.Id, out var token) &&
        actor.TargetId == token.TargetId && TryActor(token.TargetId, out var target) && target.Enabled;
    /// <summary>
    /// Drops the actor's pending attack, firing-position plan and fight token. It then finishes
    /// prepared attacks with a ChannelId of zero or less as Cancelled; channelled ones are left
    /// alone.
    /// </summary>
    internal void CancelCombatCommand(long actorId) {
        if (TryActor(actorId, out var actor)) CancelPendingAttack(actor, ResultCode.Cancelled);
        _attackPositions.Remove(actorId); _fightTokens.Remove(actorId);
        var attacks = AttacksFor(actorId);
        // Walks from the end, so if FinishPrepared takes the current entry out of the list, no
        // other entry is skipped.
        for (var i = attacks.Count - 1; i >= 0; i--)
            if (attacks[i].ChannelId <= 0) FinishPrepared(attacks[i], ResultCode.Cancelled);
    }
    /// <summary>
    /// Tears down the actor's combat state across many maps: equipment, crossfeed, hearing entries
    /// where it is the observer, position plan, target state, behaviour, observations, token,
    /// prepared attacks, status and channel entries.
    /// </summary>
    internal void CancelCombatActor(long actorId) {
        CancelEquipmentFor(actorId);
        if (TryActor(actorId, out var crossfeedActor)) ResetCrossfeed(crossfeedActor, true);
        // Keys are gathered into the reusable list first and removed afterwards, so the map is not
        // changed while its keys are enumerated. The channel entries at the end follow the same
        // pattern.
        _expiredHearing.Clear();
        foreach (var key in _hearing.Keys) if (key.ObserverId == actorId) _expiredHearing.Add(key);
        foreach (var key in _expiredHearing) _hearing.Remove(key);
        _attackPositions.Remove(actorId);
        _targetStates.Remove(actorId);
        if (_behaviors.TryGetValue(actorId, out var behavior)) {
            Array.Clear(behavior.Nodes); behavior.Basic = behavior.HasGoal = false; behavior.Generation = -1;
        }
        // Observations are keyed by ordered pairs, so for each actor still in the list both orders
        // are removed.
        foreach (var actor in _actors) {
            _observations.Remove(new ObservationKey(actorId, actor.Id));
            _observations.Remove(new ObservationKey(actor.Id, actorId));
        }
        // A missing or dead actor gets Dead. A live one is just Cancelled.
        var reason = !TryActor(actorId, out var dead) || !dead.Alive ? ResultCode.Dead : ResultCode.Cancelled;
        // Prepared attacks are cancelled with the reason chosen above, Dead or Cancelled.
        _fightTokens.Remove(actorId); CancelPrepared(actorId, reason);
        if (dead is not null) {
            dead.FlightUntilTick = dead.FlightReadyTick = 0;
            dead.FlightReturning = dead.FlightAscending = false; CancelPendingAttack(dead, reason);
            dead.LookActive = false; dead.DesiredFacing = dead.Facing;
        }
        // If the status carried a shield (ShieldUntil above zero) and the actor still exists, the
        // unspent shield is taken back off the actor's shield. For example, Shield 50 with
        // ShieldRemaining 20 leaves 30. The status entry is removed either way.
        if (_statuses.Remove(actorId, out var status) && status.ShieldUntil > 0 && dead is not null)
            SetHealth(dead, dead.Hp, dead.Shield - status.ShieldRemaining, false);
        _expiredChannels.Clear();
        foreach (var key in _channelReady.Keys) if (key.ActorId == actorId) _expiredChannels.Add(key);
        foreach (var key in _expiredChannels) _channelReady.Remove(key);
    }
    /// <summary>
    /// Searches for a point from which the actor may fire at the target, spreading the work across
    /// calls. A cached plan that no longer matches the target, command generation, terrain
    /// revision, attack profile or sensor revision is reset, anchored at the actor's current
    /// position. Each call makes at most four point checks, and one of them is spent re-checking a
    /// goal already found.
    /// </summary>
    bool TryAttackPosition(ActorState actor, ActorState target, AttackProfile attack, out V3d goal) {
        goal = default;
        if (!_attackPositions.TryGetValue(actor.Id, out var plan) || plan.TargetId != target.Id ||
            plan.Generation != actor.CommandGeneration || plan.TerrainRevision != _terrainRevision ||
            plan.ProfileId != actor.AttackProfileId || plan.SensorRevision != actor.SensorRevision) {
            plan = Behavior(actor).FiringPlan;
            plan.ActorId = actor.Id; plan.TargetId = target.Id; plan.Generation = actor.CommandGeneration;
            plan.TerrainRevision = _terrainRevision; plan.SensorRevision = actor.SensorRevision;
            plan.ProfileId = actor.AttackProfileId; plan.Anchor = actor.Position; plan.Cursor = 0;
            plan.Ready = false; plan.RetryTick = 0; _attackPositions[actor.Id] = plan;
        }
        var remaining = 4;
        if (plan.Ready) {
            remaining--;
            if (AttackFiringPointOpen(plan.Goal, actor, target, attack)) { goal = plan.Goal; return true; }
            // A found goal that has become blocked is dropped, and navigation toward it is
            // cancelled before the search continues.
            plan.Ready = false; CancelNavigation(actor.Id);
        }
        // Once all 128 candidates are used, the search stays idle until RetryTick. It then starts
        // again around the actor's current position.
        if (plan.Cursor >= 128) {
            if (_tick < plan.RetryTick) return false;
            plan.Cursor = 0; plan.Anchor = actor.Position;
        }
        var radial = target.Position.XZ - plan.Anchor.XZ;
        // Direction step 0 points from the anchor toward the target. If the anchor is almost on
        // top of the target, the actor's own facing is used instead.
        var facing = radial.LengthSquared > new Fix(1) ? FixMath.Atan2(radial.Z, radial.X) : actor.Facing;
        for (var checks = 0; checks < remaining && plan.Cursor < 128; checks++) {
            var index = plan.Cursor++;
            // Candidates form 8 rings of 16 directions. index / 16 + 1 gives the distance
            // multiple, and index % 16 gives the step of PI/8. For example, index 18 gives
            // multiple 2 at facing + PI/4, and index 0 gives multiple 1 straight toward the
            // target.
            var distance = new Fix(32768) * (Fix)(index / 16 + 1);
            var angle = facing + (Fix)(index % 16) * FixMath.PI / (Fix)8;
            var candidate = new V3d(plan.Anchor.X + FixMath.Cos(angle) * distance, plan.Anchor.Y,
                plan.Anchor.Z + FixMath.Sin(angle) * distance);
            var ground = _geometry.HeightAt(candidate.XZ);
            // Y follows the ground height, plus the actor's relative elevation if it is airborne.
            candidate = candidate with { Y = (actor.Flags & ActorFlags.Airborne) != 0 ? ground + actor.RelativeElevation : ground };
            if (!AttackFiringPointOpen(candidate, actor, target, attack)) continue;
            plan.Goal = candidate; plan.Ready = true; goal = candidate; return true;
        }
        // Retries after six ticks. The checked addition throws on overflow instead of wrapping.
        if (plan.Cursor >= 128)
            plan.RetryTick = checked(_tick + 6);
        return false;
    }
    /// <summary>
    /// Clears readiness only when the rejected point is the plan's current goal, so a report about
    /// an older goal leaves a newer one untouched.
    /// </summary>
    void RejectAttackPosition(long actorId, V3d goal) {
        if (_attackPositions.TryGetValue(actorId, out var plan) && plan.Ready && plan.Goal == goal)
            plan.Ready = false;
    }
    /// <summary>
    /// The body sweep starts and ends at the same point, which tests the body standing there. After
    /// that, an aim facing must exist from the point, and the attack must be permitted there with
    /// that facing.
    /// </summary>
    bool AttackFiringPointOpen(V3d point, ActorState actor, ActorState target, AttackProfile attack) {
        if (!SweepBody(actor, point, point, true, 0L).Open) return false;
        return TryAimFacing(actor, attack, Aim(target), point, out var aimFacing) &&
            AttackPermissionAt(actor, target, attack, point, aimFacing, false) == ResultCode.Ok;
    }

    #endregion
    sealed class PreparedAttack {
        internal long ActorId, TargetId, Generation, CommandSeq, Started, End, ChannelId,
            LastReleaseTick, TraitGroupId;
        internal int ProfileId;
        internal V3d Position, Direction, AimPoint, ReleaseOrigin, ReleaseEnd;
        internal bool Cast, HasReleased;
    }
    sealed class StatusState {
        internal long PushUntil, PushImmuneUntil, AcquisitionUntil, ShieldUntil;
        internal Fix ShieldRemaining, PushSpeed;
        internal V3d PushDirection;
        /// <summary>
        /// Leases keyed by carrier and source, each holding an end tick and a factor.
        /// </summary>
        internal StableMap<(long CarrierId, long SourceId), DamageScaleLease> DamageScales = new();
        internal HashSet<long> AllowedTargets = new();
    }
    readonly record struct DamageScaleLease(long Until, Fix Factor);
    /// <summary>
    /// Carries the fixed inputs of InsideDetection by reference, so one context can be tested
    /// against many origins.
    /// </summary>
    struct DetectionVolumeContext {
        internal V3d point;
        internal V2d right, depth;
        internal Fix pitch, halfWidth, halfHeight;
    }
    /// <summary>
    /// Passed by ref through the progress validation walks; its owner receives each ability that is
    /// bound.
    /// </summary>
    struct ProgressActorContext {
        internal ActorState owner;
    }
    readonly partial record struct DamageCredit(long SourceId, long CommandSeq);
}
