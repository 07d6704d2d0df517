/*
 * Turns the native combat bridge's per-tick frame into nested Godot dictionaries grouped for UI
 * code, and reuses the same dictionary and array objects across frames so consumers can keep
 * references. Decode drives the work. It installs entity metadata and ability decorations, writes
 * only the actor fields that differ from each actor's last sample, and attaches pose, flight,
 * attack, trait and equipment state. It then groups actors, projectiles, telegraphs and events
 * into the returned result. CapturePrevious reads a packet's death events and shallow-copies the
 * current rows of the dying actors, so it is called before the Decode of that packet. ReleaseRows
 * disposes the cached rows, either through Release or on predelete.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Protocol1401.Combat;
namespace Protocol1401.Presentation;
public partial class CombatPresentation : RefCounted
{
    /// <summary>
    /// Stored as locked_target and target_key when an actor or a trait has no target.
    /// </summary>
    private static readonly Variant NoTarget = "";
    /// <summary>
    /// Matches the key that Key produces for a row without an id, and is the fallback for ids with
    /// no installed metadata.
    /// </summary>
    private static readonly Variant EnvironmentKey = "environment:0";
    /// <summary>
    /// Each name becomes one array in the result. The arrays are created on the first Decode and
    /// are cleared, not replaced, on later ones.
    /// </summary>
    private static readonly string[] Groups = ["allies","enemies","summons","objectives","telegraphs","cameras","projectiles","events"];
    /// <summary>
    /// These keys are removed from every live actor at the start of its per-frame pass. Decorate
    /// writes back only those whose source state exists this frame, so views from earlier frames do
    /// not linger.
    /// </summary>
    private static readonly Variant[] Transient = ["attack_state", "attack_channels", "boss_action", "equipment_action", "core_traits", "crossfeed", "melee_release", "last_muzzle"];
    /// <summary>
    /// Copied from the actor's program dictionary each frame, or removed when the program lacks
    /// them.
    /// </summary>
    private static readonly Variant[] HostFields = ["action_request", "ability_animation", "ability_move", "attack_pose", "observation_memory", "boss_phase", "phase_title"];
    /// <summary>
    /// Indexed by the numeric command kind, so the order of this array must follow the CommandKind
    /// values.
    /// </summary>
    private static readonly Variant[] Commands = ["spawn", "despawn", "move", "auto", "attack", "cast", "flight", "flags", "effect", "terrain", "interact", "finish", "look", "cancel_channel", "noise", "rescue", "anchor", "alert", "squad", "progress", "camera_hack"];
    /// <summary>
    /// Enum.GetNames orders names by underlying value, and the array is indexed by the numeric
    /// event kind. Codes at or past its length are shown as Extension.
    /// </summary>
    private static readonly Variant[] EventNames = Enum.GetNames<EventKind>().Select(static name => (Variant)name).ToArray();
    private static readonly Variant[] ResultNames = Enum.GetNames<ResultCode>().Select(static name => (Variant)name).ToArray();
    /// <summary>
    /// Shared fallback for absent actors and programs and for projectiles without vfx. It is a
    /// single static instance, so every caller that misses gets the same object.
    /// </summary>
    private static readonly Godot.Collections.Dictionary Empty = [];
    /// <summary>
    /// Holds the programs dictionary from the first Decode. ActorProgram reads and extends it, so a
    /// Decode must run before that method is used.
    /// </summary>
    private Godot.Collections.Dictionary _programOwner;
    /// <summary>
    /// Latch that lets CollectPreparationGarbage collect only once per instance.
    /// </summary>
    private bool _preparationCollected;
    /// <summary>
    /// One persistent dictionary per actor id, built from its metadata row and updated in place
    /// each frame.
    /// </summary>
    private readonly Dictionary<long, Godot.Collections.Dictionary> _actors = [];
    private readonly Dictionary<long, Godot.Collections.Dictionary> _poses = [];
    private readonly Dictionary<long, Godot.Collections.Dictionary> _projectiles = [];
    /// <summary>
    /// Stable position of each ally in the allies array, assigned in first-seen order and never
    /// reassigned.
    /// </summary>
    private readonly Dictionary<long, int> _allySlots = [];
    /// <summary>
    /// Per-actor attack_channels dictionaries, which Decorate clears and refills.
    /// </summary>
    private readonly Dictionary<long, Godot.Collections.Dictionary> _channels = [];
    /// <summary>
    /// The command dictionary nested in each actor row, cached so UpdateActor can change kind and
    /// target without looking it up through the actor.
    /// </summary>
    private readonly Dictionary<long, Godot.Collections.Dictionary> _commands = [];
    /// <summary>
    /// Program dictionaries by id, shared by Program and ActorProgram. A hit here skips the
    /// programs lookup entirely.
    /// </summary>
    private readonly Dictionary<long, Godot.Collections.Dictionary> _programViews = [];
    private readonly Dictionary<long, Godot.Collections.Dictionary> _metadata = [];
    /// <summary>
    /// Entity key per metadata id, computed once by Key when the row is installed.
    /// </summary>
    private readonly Dictionary<long, Variant> _entityKeys = [];
    /// <summary>
    /// One Variant wrapping each actor dictionary, made once so GroupActor appends the same Variant
    /// every frame.
    /// </summary>
    private readonly Dictionary<long, Variant> _actorValues = [];
    /// <summary>
    /// Ids whose metadata has stats.combat_traits.crossfeed. Decorate also exposes their trait view
    /// under crossfeed.
    /// </summary>
    private readonly HashSet<long> _crossfeed = [];
    /// <summary>
    /// Last samples per id, compared against new ones so that unchanged values are not rewritten.
    /// </summary>
    private readonly Dictionary<long, ActorPoseView> _poseSamples = [];
    private readonly Dictionary<long, ActorView> _actorSamples = [];
    private readonly Dictionary<long, FlightView> _flights = [];
    /// <summary>
    /// Actor ids present in the current frame. Metadata rows missing from it are shown as defeated
    /// placeholders.
    /// </summary>
    private readonly HashSet<long> _live = [];
    private readonly HashSet<long> _projectileIds = [];
    /// <summary>
    /// Ids grouped in the latest Decode. ActorById and CapturePrevious ignore ids outside this set.
    /// </summary>
    private readonly HashSet<long> _grouped = [];
    /// <summary>
    /// The dictionary that CapturePrevious returns, reused and cleared on each call.
    /// </summary>
    private readonly Godot.Collections.Dictionary _previous = [];
    private readonly List<long> _retired = [];
    /// <summary>
    /// Event row dictionaries, reused by position across frames.
    /// </summary>
    private readonly List<Godot.Collections.Dictionary> _events = [];
    private readonly Godot.Collections.Dictionary _result = [];
    private readonly Dictionary<string, Godot.Collections.Array> _groups = new(StringComparer.Ordinal);
    /// <summary>
    /// Attack views keyed by source and channel. They persist after the attack ends.
    /// </summary>
    private readonly Dictionary<(long Source, long Channel), Row<AttackStateView>> _attackRows = [];
    /// <summary>
    /// Per-source lists of this frame's attack rows. The lists are cleared each frame rather than
    /// removed.
    /// </summary>
    private readonly Dictionary<long, List<Row<AttackStateView>>> _activeAttacks = [];
    private readonly Dictionary<long, Row<TraitView>> _traitRows = [];
    private readonly Dictionary<(long Source, long Token), Row<EquipmentView>> _equipmentRows = [];
    private readonly Dictionary<long, Godot.Collections.Dictionary> _activeTraits = [];
    private readonly Dictionary<long, Godot.Collections.Dictionary> _activeEquipment = [];
    /// <summary>
    /// Indexed by ability profile id and kept parallel to the abilityMetadata entries seen so far,
    /// as is _channelNames.
    /// </summary>
    private readonly List<bool> _meleeProfiles = [];
    private readonly List<Variant> _channelNames = [];
    /// <summary>
    /// Starts at -1 so the first InstallMetadata runs even when the metadata dictionary is empty.
    /// </summary>
    private int _metadataCount = -1;
    /// <summary>Bounded preparation cleanup: native generators can hold a large number of
    /// short-lived dictionaries.  This runs once per prepared sandbox, after simulation and
    /// before presentation; normal lifecycle objects remain deterministic RefCounted.</summary>
    public double CollectPreparationGarbage()
    {
        // A second call returns 0.0 and does nothing.
        if (_preparationCollected) return 0.0;
        _preparationCollected = true;
        long start = System.Diagnostics.Stopwatch.GetTimestamp();
        // A forced, blocking full collection of every generation without compaction. The returned
        // value is its elapsed wall time in milliseconds.
        System.GC.Collect(System.GC.MaxGeneration, System.GCCollectionMode.Forced, true, false);
        return System.Diagnostics.Stopwatch.GetElapsedTime(start).TotalMilliseconds;
    }
    /// <summary>Rebinds existing ally rows after progression refinement preserves their cores.</summary>
    public void RebindPreparedAllies(Godot.Collections.Dictionary metadata)
    {
        // Only ids that already hold an ally slot are rebound. Each of them needs a row in
        // metadata, because the indexer is used for the lookup.
        foreach (long id in _allySlots.Keys)
        {
            using Variant value = metadata[id];
            Godot.Collections.Dictionary replacement = value.AsGodotDictionary();
            // The old metadata row is disposed once its replacement is stored.
            if (_metadata.Remove(id, out Godot.Collections.Dictionary old)) old.Dispose();
            _metadata[id] = replacement;
            // Replacement fields are written over the live actor row. Fields not in the
            // replacement keep their current values.
            if (_actors.TryGetValue(id, out Godot.Collections.Dictionary actor)) foreach (var pair in replacement) actor[pair.Key] = pair.Value;
            // Dropping the sample makes the next UpdateActor treat the actor as first seen and
            // rewrite every derived field.
            _actorSamples.Remove(id);
        }
    }
    /// <summary>
    /// Returns the shared Empty when the id was not grouped in the latest Decode. An actor that
    /// still has a row in _actors is therefore reported as absent.
    /// </summary>
    public Godot.Collections.Dictionary ActorById(long id) => _grouped.Contains(id) && _actors.TryGetValue(id, out var actor) ? actor : Empty;
    /// <summary>Copies prior actor state before Decode advances the bounded rolling buffers.
    /// Callers must consume the returned dictionary before the next decode.</summary>
    public Godot.Collections.Dictionary CapturePrevious(Godot.Collections.Dictionary packet)
    {
        // The packet is disposed on return. The returned dictionary is _previous itself, not a
        // copy.
        using (packet)
        {
            using Variant bridge = packet[PresentationKeys.Value("presentation")];
            _previous.Clear();
            foreach (CombatEvent combatEvent in ((CombatBridge)bridge.AsGodotObject()).Presentation.Frame.Events)
            {
                // Only Died events with a positive target id count. Each target is copied at most
                // once, and only if it was grouped in the last Decode and has a row.
                if (combatEvent.Kind != EventKind.Died || combatEvent.TargetId <= 0 || _previous.ContainsKey(combatEvent.TargetId)
                    || !_grouped.Contains(combatEvent.TargetId) || !_actors.TryGetValue(combatEvent.TargetId, out var actor)) continue;
                // The shallow copy shares nested dictionaries such as command and core_pose with
                // the live row, so only top-level fields are frozen.
                using var copy = actor.Duplicate(false);
                using Variant variant = copy;
                _previous[combatEvent.TargetId] = variant;
            }
            return _previous;
        }
    }
    /// <summary>
    /// Rows are reused by position, so an index past the latest frame's event count returns a row
    /// left over from an earlier frame.
    /// </summary>
    internal Godot.Collections.Dictionary EventAt(int row) => _events[row];
    /// <summary>
    /// When no fallback is given, a missing key yields a Nil Variant.
    /// </summary>
    private static Variant Get(Godot.Collections.Dictionary d, Variant key, Variant fallback = default) => d.TryGetValue(key, out Variant value) ? value : fallback;
    private static Variant Get(Godot.Collections.Dictionary d, string key, Variant fallback = default) => Get(d, PresentationKeys.Value(key), fallback);
    private static Vector3 Vector(V3d value) => new((float)value.X, (float)value.Y, (float)value.Z);
    /// <summary>
    /// Keeps X and Z and drops height, so 2D fields lie in the ground plane. For example, (3, 5,
    /// -2) becomes (3, -2).
    /// </summary>
    private static Vector2 Plane(V3d value) => new((float)value.X, (float)value.Z);
    /// <summary>
    /// Throws for a name not in Groups, or before the first Decode has created the arrays.
    /// </summary>
    private Godot.Collections.Array Group(string name) => _groups[name];
    /// <summary>
    /// The first matching marker wins, in the order camera, objective, summon, enemy, then ally. A
    /// row with id 7 and enemy_id becomes "enemy:7", while a row with camera_id 3 becomes
    /// "camera:3" whatever its id.
    /// </summary>
    private static string Key(Godot.Collections.Dictionary actor)
        => !actor.ContainsKey(PresentationKeys.Value("id")) ? "environment:0"
        : actor.ContainsKey(PresentationKeys.Value("camera_id")) ? $"camera:{actor[PresentationKeys.Value("camera_id")].AsString()}"
        : actor.ContainsKey(PresentationKeys.Value("objective_id")) ? $"objective:{actor[PresentationKeys.Value("objective_id")].AsString()}"
        : $"{(actor.ContainsKey(PresentationKeys.Value("summon_id")) ? "summon" : actor.ContainsKey(PresentationKeys.Value("enemy_id")) ? "enemy" : "ally")}:{actor[PresentationKeys.Value("id")].AsInt64()}";
    private void GroupActor(long id, Godot.Collections.Dictionary actor)
    {
        // The Variant is created once per id and reused, so the group arrays hold the same wrapper
        // for an actor across frames.
        if (!_actorValues.TryGetValue(id, out Variant value)) _actorValues.Add(id, value = actor);
        _grouped.Add(id);
        // Groups are chosen in the same marker order as Key, so an objective that also has
        // enemy_id lands in objectives.
        if (actor.ContainsKey(PresentationKeys.Value("camera_id"))) Group("cameras").Add(value);
        else if (actor.ContainsKey(PresentationKeys.Value("objective_id"))) Group("objectives").Add(value);
        else if (actor.ContainsKey(PresentationKeys.Value("summon_id"))) Group("summons").Add(value);
        else if (actor.ContainsKey(PresentationKeys.Value("enemy_id"))) Group("enemies").Add(value);
        else
        {
            // A new ally takes the slot count before insertion. With two allies already slotted,
            // it gets slot 2.
            if (!_allySlots.TryGetValue(id, out int slot)) _allySlots.Add(id, slot = _allySlots.Count);
            Godot.Collections.Array allies = Group("allies");
            // Resize pads with nulls. Slots below this one stay null for any ally that is not
            // grouped in the same frame.
            if (allies.Count <= slot) allies.Resize(slot + 1);
            allies[slot] = value;
        }
    }
    private void InstallMetadata(Godot.Collections.Dictionary metadata)
    {
        // The whole pass is skipped while the count matches the last install, and ids already
        // present are skipped below. Changes to the contents of an existing row are therefore not
        // seen here.
        if (_metadataCount == metadata.Count) return;
        foreach (var pair in metadata)
        {
            // Metadata keys are cast to integer ids.
            long id = (long)pair.Key;
            using Variant value = pair.Value;
            if (_metadata.ContainsKey(id))
                continue;
            Godot.Collections.Dictionary row = value.AsGodotDictionary();
            _metadata.Add(id, row);
            // The entity key is fixed at install time from the row's markers.
            _entityKeys.Add(id, Key(row));
            // Only the presence of the crossfeed key is recorded. The nested usings release each
            // intermediate Variant and dictionary.
            if (row.TryGetValue(PresentationKeys.Value("stats"), out Variant stats))
                using (stats)
                using (Godot.Collections.Dictionary statistics = stats.AsGodotDictionary())
                    if (statistics.TryGetValue(PresentationKeys.Value("combat_traits"), out Variant traits))
                        using (traits)
                        using (Godot.Collections.Dictionary combatTraits = traits.AsGodotDictionary())
                            if (combatTraits.ContainsKey(PresentationKeys.Value("crossfeed"))) _crossfeed.Add(id);
        }
        _metadataCount = metadata.Count;
    }
    private Variant EntityKey(long id) => _entityKeys.TryGetValue(id, out Variant value) ? value : EnvironmentKey;
    /// <summary>
    /// Programs that are found stay cached for the instance's lifetime. A miss returns Empty
    /// without caching, so a program added later is still picked up.
    /// </summary>
    private Godot.Collections.Dictionary Program(Godot.Collections.Dictionary programs, long id)
    {
        if (_programViews.TryGetValue(id, out Godot.Collections.Dictionary cached)) return cached;
        if (!programs.TryGetValue(id, out Variant value)) return Empty;
        using (value)
        {
            cached = value.AsGodotDictionary();
            _programViews.Add(id, cached);
            return cached;
        }
    }
    internal Godot.Collections.Dictionary ActorProgram(Godot.Collections.Dictionary actor)
    {
        // The actor row must carry core_id, which UpdateActor writes on first sight.
        long id = (long)actor[PresentationKeys.Value("core_id")];
        if (_programViews.TryGetValue(id, out Godot.Collections.Dictionary cached)) return cached;
        Godot.Collections.Dictionary owner = _programOwner;
        // When the program is absent, an empty dictionary is inserted into the shared programs
        // dictionary. Later writes into the returned view then land in that dictionary as well.
        if (owner.TryGetValue(id, out Variant valueProgram)) using (valueProgram) cached = valueProgram.AsGodotDictionary();
        else { cached = []; using Variant value = cached; owner[id] = value; }
        _programViews.Add(id, cached); return cached;
    }
    private void UpdateActor(ActorView a)
    {
        long id = a.Id;
        // A new row starts as a shallow copy of the actor's metadata row, or as an empty
        // dictionary when none is installed.
        if (!_actors.TryGetValue(id, out Godot.Collections.Dictionary actor))
            _actors.Add(id, actor = (_metadata.TryGetValue(id, out Godot.Collections.Dictionary row) ? row : Empty).Duplicate(false));
        // This block runs once per row. Previous position and facing start equal to the current
        // ones, so the first frame has nothing to interpolate.
        if (!actor.ContainsKey(PresentationKeys.Value("command")))
        {
            Godot.Collections.Dictionary initial = new()
            {
                [PresentationKeys.Value("kind")] = "auto",
                [PresentationKeys.Value("target")] = Godot.Vector2.Zero,
                [PresentationKeys.Value("path")] = new Godot.Collections.Array(),
            };
            _commands[id] = initial;
            using (Variant value = initial) actor[PresentationKeys.Value("command")] = value;
            actor[PresentationKeys.Value("previous_position3")] = Vector(a.Position);
            actor[PresentationKeys.Value("previous_facing")] = Godot.Vector2.FromAngle((float)a.Facing);
        }

        // Without a stored sample every field below is written. This also happens after
        // RebindPreparedAllies drops the sample.
        bool first = !_actorSamples.TryGetValue(id, out ActorView old);
        // The new sample is stored before the comparisons, but they read the copy held in old.
        _actorSamples[id] = a;
        if (first) actor[PresentationKeys.Value("core_id")] = id;
        if (first || a.DefinitionId != old.DefinitionId) actor[PresentationKeys.Value("core_definition_id")] = a.DefinitionId;
        if (first || a.Team != old.Team) actor[PresentationKeys.Value("core_team")] = (int)a.Team;
        // All flag-derived booleans are refreshed together whenever any bit changes.
        if (first || a.Flags != old.Flags)
        {
            actor[PresentationKeys.Value("core_flags")] = (long)a.Flags;
            actor[PresentationKeys.Value("mechanism_subdued")] = (a.Flags & ActorFlags.Subdued) != 0;
            actor[PresentationKeys.Value("protected")] = (a.Flags & ActorFlags.Protected) != 0;
            actor[PresentationKeys.Value("mechanism_enabled")] = (a.Flags & ActorFlags.Enabled) != 0;
            actor[PresentationKeys.Value("mechanism_targetable")] = (a.Flags & ActorFlags.Targetable) != 0;
            actor[PresentationKeys.Value("movement_state")] = (a.Flags & ActorFlags.Airborne) != 0 ? PresentationKeys.Value("airborne") : PresentationKeys.Value("ground");
            actor[PresentationKeys.Value("movement_layer")] = (a.Flags & ActorFlags.Airborne) != 0 ? PresentationKeys.Value("flight") : PresentationKeys.Value("ground");
        }
        if (first || a.CommandGeneration != old.CommandGeneration) actor[PresentationKeys.Value("command_generation")] = a.CommandGeneration;
        if (first || a.TargetId != old.TargetId) actor[PresentationKeys.Value("target_id")] = a.TargetId;
        if (first || a.PoseRevision != old.PoseRevision) actor[PresentationKeys.Value("pose_revision")] = a.PoseRevision;
        if (first || a.SensorRevision != old.SensorRevision) actor[PresentationKeys.Value("sensor_revision")] = a.SensorRevision;
        if (first || a.HealthRevision != old.HealthRevision) actor[PresentationKeys.Value("health_revision")] = a.HealthRevision;
        if (first || a.HitRevision != old.HitRevision) actor[PresentationKeys.Value("damage_seq")] = a.HitRevision;
        // Always written, unlike the change-gated fields around it.
        actor[PresentationKeys.Value("actor_revision")] = a.ActorRevision;
        if (first || a.Position != old.Position) { actor[PresentationKeys.Value("p")] = Plane(a.Position); actor[PresentationKeys.Value("position3")] = Vector(a.Position); }
        if (first || a.Velocity != old.Velocity) { actor[PresentationKeys.Value("velocity")] = Plane(a.Velocity); actor[PresentationKeys.Value("velocity3")] = Vector(a.Velocity); }
        if (first || a.SurfaceUp != old.SurfaceUp) actor[PresentationKeys.Value("surface_up")] = Vector(a.SurfaceUp);
        // Facing is an angle in radians. An angle of 0 gives facing (1, 0) and aim (1, 0, 0), and
        // a quarter turn gives (0, 1) and (0, 0, 1).
        if (first || a.Facing != old.Facing) { actor[PresentationKeys.Value("facing")] = Godot.Vector2.FromAngle((float)a.Facing); actor[PresentationKeys.Value("aim_direction")] = new Vector3((float)Math.Cos((double)a.Facing), 0.0f, (float)Math.Sin((double)a.Facing)); }
        if (first || a.Hp != old.Hp) actor[PresentationKeys.Value("hp")] = a.Hp;
        if (first || a.MaxHp != old.MaxHp) actor[PresentationKeys.Value("max_hp")] = a.MaxHp;
        if (first || a.Shield != old.Shield) actor[PresentationKeys.Value("shield")] = a.Shield;
        if (first || a.AttackSecondsLeft != old.AttackSecondsLeft) actor[PresentationKeys.Value("attack_cd")] = a.AttackSecondsLeft;
        if (first || a.SkillSecondsLeft != old.SkillSecondsLeft) actor[PresentationKeys.Value("cd")] = a.SkillSecondsLeft;
        if (first || a.RelativeElevation != old.RelativeElevation) actor[PresentationKeys.Value("elevation")] = (double)a.RelativeElevation;
        // Height is the position's Y minus the relative elevation. For example, Y 5 with elevation
        // 2 gives 3.
        if (first || a.Position.Y != old.Position.Y || a.RelativeElevation != old.RelativeElevation) actor[PresentationKeys.Value("height")] = (double)(a.Position.Y - a.RelativeElevation);
        // Reached when ReleaseRows has cleared the cache, or when the row's command came from
        // metadata. The cached dictionary is the one nested in the actor row.
        if (!_commands.TryGetValue(id, out Godot.Collections.Dictionary command))
        { using Variant commandValue = actor[PresentationKeys.Value("command")]; _commands.Add(id, command = commandValue.AsGodotDictionary()); }
        // The kind name is taken from Commands by the numeric command kind.
        if (first || a.CommandKind != old.CommandKind) command[PresentationKeys.Value("kind")] = Commands[(int)a.CommandKind];
        if (first || a.Goal != old.Goal) command[PresentationKeys.Value("target")] = Plane(a.Goal);
        if (first || a.MoveSpeed != old.MoveSpeed) actor[PresentationKeys.Value("move_speed")] = a.MoveSpeed;
        // Allied actors are always visible. Other actors are visible only when the sample says
        // allies can see them.
        if (first || a.VisibleToAllies != old.VisibleToAllies || a.Team != old.Team) actor[PresentationKeys.Value("visible")] = a.VisibleToAllies || a.Team == Team.Allies;
        if (first || a.Exposure != old.Exposure) actor[PresentationKeys.Value("exposure")] = a.Exposure;
        // Written every frame because the flight data in Decode may then override it with landing
        // or takeoff.
        actor[PresentationKeys.Value("flight_state")] = (a.Flags & ActorFlags.Airborne) != 0 ? PresentationKeys.Value("flight") : PresentationKeys.Value("ground");
        if (first)
        {
            // Values already in the row, such as those from metadata, are kept. Otherwise height
            // 1.55 and radius 0.3 are used.
            actor[PresentationKeys.Value("hit_height")] = Get(actor, "hit_height", 1.55);
            actor[PresentationKeys.Value("collision_radius")] = Get(actor, "collision_radius", 0.3);
            if (!actor.ContainsKey(PresentationKeys.Value("entity_key"))) actor[PresentationKeys.Value("entity_key")] = EntityKey(id);
        }
        // Refreshed every frame. A target id of zero or less writes the empty NoTarget.
        actor[PresentationKeys.Value("locked_target")] = a.TargetId > 0 ? EntityKey(a.TargetId) : NoTarget;
    }
    /// <summary>Expands one component-published presentation. The session contributes runtime
    /// packet truth while the bridge contributes the native changed-only frame and sample objects.</summary>
    public Godot.Collections.Dictionary Decode(Godot.Collections.Dictionary packet, Godot.Collections.Dictionary metadata, Godot.Collections.Dictionary programs, Godot.Collections.Array abilityMetadata)
    {
        // Every argument is disposed on exit, so callers must not reuse these wrappers afterwards.
        using (packet) using (metadata) using (programs) using (abilityMetadata)
        {
        using Variant bridgeValue = packet[PresentationKeys.Value("presentation")];
        CombatBridge bridge = (CombatBridge)bridgeValue.AsGodotObject();
        PresentationFrame presentation = bridge.Presentation;
        FrameOutput frame = presentation.Frame;
        // Metadata and ability decorations are installed first, because the keys, grouping and
        // Decorate calls below read them.
        InstallMetadata(metadata);
        InstallDecorations(frame, abilityMetadata);
        // Only the programs dictionary from the first Decode is kept as the owner.
        if (_programOwner is null) using (Variant value = programs) _programOwner = value.AsGodotDictionary();
        if (_result.Count == 0)
            foreach (string group in Groups) { Godot.Collections.Array values = []; _result[group] = values; _groups[group] = values; }
        // Clearing instead of replacing keeps the arrays held by the result, and by callers, as
        // the same objects.
        foreach (string group in Groups) Group(group).Clear();
        _grouped.Clear();
        // On the first Decode, every metadata row with none of the enemy, objective, summon or
        // camera markers gets an ally slot in metadata order. This fixes the allies order before
        // any actor is seen.
        if (_allySlots.Count == 0)
            foreach (var pair in _metadata)
            {
                var row = pair.Value;
                if (!row.ContainsKey(PresentationKeys.Value("enemy_id")) && !row.ContainsKey(PresentationKeys.Value("objective_id"))
                    && !row.ContainsKey(PresentationKeys.Value("summon_id")) && !row.ContainsKey(PresentationKeys.Value("camera_id")))
                    _allySlots[pair.Key] = _allySlots.Count;
            }
        // Flight views are indexed by actor. An actor without one this frame keeps its last flight
        // fields.
        _flights.Clear(); foreach (FlightView flight in frame.Flight) _flights[flight.ActorId] = flight;
        // Current values are shifted into previous before any update, so previous_position3 and
        // previous_facing hold the values from the prior Decode.
        foreach (ActorView actor in frame.Actors) if (_actors.TryGetValue(actor.Id, out Godot.Collections.Dictionary cached) && cached.ContainsKey(PresentationKeys.Value("command"))) {
            cached[PresentationKeys.Value("previous_position3")] = cached[PresentationKeys.Value("position3")];
            cached[PresentationKeys.Value("previous_facing")] = cached[PresentationKeys.Value("facing")];
        }
        // Actors without a complete row are built from the full frame sample.
        foreach (ActorView actor in frame.Actors) if (!_actors.TryGetValue(actor.Id, out Godot.Collections.Dictionary full) || !full.ContainsKey(PresentationKeys.Value("command"))) UpdateActor(actor);
        // After that, only the changed samples that the bridge publishes are applied.
        foreach (ActorView actor in presentation.Changed) UpdateActor(actor);
        foreach (ActorPoseView pose in frame.Poses)
        {
            // An unchanged pose is skipped only if it is already attached. The lookup into _actors
            // relies on the pose's actor having been updated above.
            if (_poseSamples.TryGetValue(pose.ActorId, out ActorPoseView old) && old == pose && _actors[pose.ActorId].ContainsKey(PresentationKeys.Value("core_pose"))) continue;
            _poseSamples[pose.ActorId] = pose;
            // The pose dictionary is created once per actor and nested under core_pose. Its main
            // fields are also mirrored onto the actor row.
            if (!_poses.TryGetValue(pose.ActorId, out Godot.Collections.Dictionary d)) _poses.Add(pose.ActorId, d = new());
            d[PresentationKeys.Value("turning")] = pose.Turning;
            d[PresentationKeys.Value("has_goal")] = pose.HasGoal;
            d[PresentationKeys.Value("command_seq")] = pose.CommandSeq;
            d[PresentationKeys.Value("direct_control")] = pose.DirectControl;
            d[PresentationKeys.Value("desired_facing")] = Godot.Vector2.FromAngle((float)pose.DesiredFacing);
            d[PresentationKeys.Value("muzzle")] = Vector(pose.Muzzle);
            Godot.Collections.Dictionary actorRow = _actors[pose.ActorId];
            actorRow[PresentationKeys.Value("desired_facing")] = Godot.Vector2.FromAngle((float)pose.DesiredFacing);
            actorRow[PresentationKeys.Value("has_goal")] = pose.HasGoal;
            actorRow[PresentationKeys.Value("command_seq")] = pose.CommandSeq;
            actorRow[PresentationKeys.Value("direct_control")] = pose.DirectControl;
            actorRow[PresentationKeys.Value("muzzle")] = Vector(pose.Muzzle);
            if (!actorRow.ContainsKey(PresentationKeys.Value("core_pose"))) using (Variant value = d) actorRow[PresentationKeys.Value("core_pose")] = value;
        }
        _live.Clear();
        foreach (ActorView a in frame.Actors)
        {
            long id = a.Id;
            _live.Add(id);
            // Every actor in the frame has a row here, because the loops above create one for any
            // actor missing it.
            Godot.Collections.Dictionary actor = _actors[id];
            Godot.Collections.Dictionary program = Program(programs, id);
            // Transient views are stripped before Decorate, so only state present in this frame is
            // attached again.
            foreach (Variant key in Transient) actor.Remove(key);
            // A program flagged mechanism_unbound removes the actor's mechanism_key.
            if ((bool)Get(program, "mechanism_unbound", false)) actor.Remove(PresentationKeys.Value("mechanism_key"));
            if (_flights.TryGetValue(id, out FlightView flight))
            {
                // Tick differences are divided by CombatAbi.TickRate and clamped at zero. For example,
                // ExpiresTick 150 at tick 120 gives 1.0, and a tick already past gives 0.
                actor[PresentationKeys.Value("air_left")] = Math.Max(0.0, (flight.ExpiresTick - frame.Tick) / (double)CombatAbi.TickRate);
                actor[PresentationKeys.Value("air_cd")] = Math.Max(0.0, (flight.ReadyTick - frame.Tick) / (double)CombatAbi.TickRate);
                actor[PresentationKeys.Value("safe_landing")] = Vector(flight.SafeLanding);
                // The actor counts as commanded airborne while it is airborne or ascending, unless
                // it is returning.
                actor[PresentationKeys.Value("commanded_airborne")] = ((a.Flags & ActorFlags.Airborne) != 0 || flight.Ascending) && !flight.Returning;
                // Returning shows as landing and ascending as takeoff, and both take precedence
                // over the airborne flag.
                actor[PresentationKeys.Value("flight_state")] = flight.Returning ? PresentationKeys.Value("landing") : flight.Ascending ? PresentationKeys.Value("takeoff") : (a.Flags & ActorFlags.Airborne) != 0 ? PresentationKeys.Value("flight") : PresentationKeys.Value("ground");
            }
            Decorate(actor, program, id);
            actor[PresentationKeys.Value("presentation_tick")] = frame.Tick;
            // The program is the source for these host fields, so absent ones are removed rather
            // than left over from an earlier frame.
            foreach (Variant key in HostFields) { if (program.TryGetValue(key, out Variant value)) using (value) actor[key] = value; else actor.Remove(key); }
            GroupActor(id, actor);
        }
        // Metadata rows missing from the frame are kept as defeated placeholders, so allies and
        // objectives stay in their groups.
        foreach (var pair in _metadata) {
            long id = pair.Key; Godot.Collections.Dictionary row = pair.Value;
            // Non-live plain enemies and summons are left out. An enemy row that also has
            // objective_id stays.
            if (_live.Contains(id) || (!row.ContainsKey(PresentationKeys.Value("objective_id")) && row.ContainsKey(PresentationKeys.Value("enemy_id"))) || row.ContainsKey(PresentationKeys.Value("summon_id"))) continue;
            if (!_actors.TryGetValue(id, out Godot.Collections.Dictionary actor)) _actors.Add(id, actor = row.Duplicate(false));
            // Placeholders show zero health and shield, no direct control and no visibility. These
            // values are rewritten on every Decode while the actor is absent.
            actor[PresentationKeys.Value("core_id")] = id; actor[PresentationKeys.Value("hp")] = 0L; actor[PresentationKeys.Value("direct_control")] = false; actor[PresentationKeys.Value("shield")] = 0L; actor[PresentationKeys.Value("visible")] = false;
            if (!actor.ContainsKey(PresentationKeys.Value("entity_key"))) actor[PresentationKeys.Value("entity_key")] = EntityKey(id);
            GroupActor(id, actor);
        }
        _projectileIds.Clear();
        foreach (ProjectileView p in frame.Projectiles)
        {
            _projectileIds.Add(p.Id);
            // A projectile's dictionary is built on its first frame. Later frames only update it.
            if (!_projectiles.TryGetValue(p.Id, out Godot.Collections.Dictionary v))
            {
                // A definition id outside abilityMetadata uses a Nil value in place of a metadata
                // entry.
                using var raw = p.DefinitionId >= 0 && p.DefinitionId < abilityMetadata.Count ? abilityMetadata[p.DefinitionId] : default;
                using Godot.Collections.Dictionary metadataRow = raw.AsGodotDictionary();
                using Variant vfxValue = Get(metadataRow, "vfx");
                using Godot.Collections.Dictionary vfx = vfxValue.VariantType == Variant.Type.Dictionary ? vfxValue.AsGodotDictionary() : null;
                v = new()
                {
                    [PresentationKeys.Value("id")] = p.Id,
                    [PresentationKeys.Value("p3")] = Vector(p.Position), [PresentationKeys.Value("kind")] = "bullet", [PresentationKeys.Value("vfx")] = vfx ?? Empty,
                    [PresentationKeys.Value("launch_origin")] = Vector(p.Position), [PresentationKeys.Value("owner_key")] = EntityKey(p.SourceId),
                };
                // A non-empty vfx dictionary must carry a color string that Godot.Color can parse.
                if (vfx is not null && vfx.Count > 0) v[PresentationKeys.Value("color")] = new Godot.Color(vfx[PresentationKeys.Value("color")].AsString());
                // core_team is copied only if the owning actor was grouped earlier in this Decode.
                // Otherwise ActorById returns Empty.
                if (ActorById(p.SourceId).TryGetValue(PresentationKeys.Value("core_team"), out Variant coreTeam)) v[PresentationKeys.Value("core_team")] = coreTeam;
                _projectiles.Add(p.Id, v);
            }
            // previous_p3 takes the last frame's position. On the first frame, previous and
            // current both equal the launch position.
            v[PresentationKeys.Value("previous_p3")] = v[PresentationKeys.Value("p3")];
            // previous_extent takes the velocity stored last frame, because velocity is only
            // overwritten on the next line. On the first frame it falls back to the current
            // velocity.
            v[PresentationKeys.Value("p3")] = Vector(p.Position); v[PresentationKeys.Value("previous_extent")] = Get(v, "velocity", Vector(p.Velocity)); v[PresentationKeys.Value("effect_kind")] = p.Flags; v[PresentationKeys.Value("owner_id")] = p.SourceId; v[PresentationKeys.Value("target_id")] = p.TargetId; v[PresentationKeys.Value("definition_id")] = p.DefinitionId;
            v[PresentationKeys.Value("velocity")] = Vector(p.Velocity); v[PresentationKeys.Value("radius")] = p.Radius; v[PresentationKeys.Value("left")] = p.RemainingSeconds;
            // total keeps the first RemainingSeconds seen, so left against total measures
            // progress.
            if (!v.ContainsKey(PresentationKeys.Value("total"))) v[PresentationKeys.Value("total")] = p.RemainingSeconds;
            v[PresentationKeys.Value("presentation_tick")] = frame.Tick;
            // Projectiles with flags value 3 appear only as telegraph rows, not in the projectiles
            // group, although their dictionary is still tracked.
            if (p.Flags == 3)
            {
                // The id is negated so a warning row never shares its projectile's id when the id
                // is non-zero. For total, the stored first RemainingSeconds is divided by Fix.Scale;
                // for example, 131072 becomes 2.0.
                Group("telegraphs").Add(new Godot.Collections.Dictionary { [PresentationKeys.Value("id")] = -p.Id, [PresentationKeys.Value("owner_id")] = p.SourceId, [PresentationKeys.Value("native_warning")] = true, [PresentationKeys.Value("p")] = Plane(p.Position), [PresentationKeys.Value("radius")] = (double)p.Radius, [PresentationKeys.Value("left")] = (double)p.RemainingSeconds, [PresentationKeys.Value("total")] = v[PresentationKeys.Value("total")].AsInt64() / (double)Fix.Scale, [PresentationKeys.Value("kind")] = "shell", [PresentationKeys.Value("color")] = Get(v, "color"), [PresentationKeys.Value("vfx")] = Get(v, "vfx") });
            }
            else Group("projectiles").Add(v);
        }
        // Dictionaries of projectiles absent from this frame are dropped. Their ids are collected
        // first, because the dictionary cannot change while it is enumerated.
        _retired.Clear(); foreach (long id in _projectiles.Keys) if (!_projectileIds.Contains(id)) _retired.Add(id); foreach (long id in _retired) _projectiles.Remove(id);
        // Event rows are reused by position. Rows beyond this frame's count are kept but not added
        // to the events group.
        int rowIndex = 0;
        foreach (CombatEvent e in frame.Events)
        {
            if (rowIndex >= _events.Count) _events.Add([]);
            Godot.Collections.Dictionary row = _events[rowIndex++];
            row[PresentationKeys.Value("tick")] = e.Tick;
            row[PresentationKeys.Value("seq")] = e.Seq;
            row[PresentationKeys.Value("kind_code")] = (int)e.Kind;
            // Codes past the known names show kind Extension, while kind_code keeps the number.
            row[PresentationKeys.Value("kind")] = (int)e.Kind < EventNames.Length ? EventNames[(int)e.Kind] : PresentationKeys.Value("Extension");
            row[PresentationKeys.Value("source_id")] = e.SourceId;
            row[PresentationKeys.Value("target_id")] = e.TargetId;
            row[PresentationKeys.Value("command_seq")] = e.CommandSeq;
            row[PresentationKeys.Value("definition_id")] = e.DefinitionId;
            row[PresentationKeys.Value("flags")] = e.Flags;
            row[PresentationKeys.Value("revision")] = e.Revision;
            row[PresentationKeys.Value("result_code")] = (int)e.ResultCode;
            row[PresentationKeys.Value("result")] = ResultNames[(int)e.ResultCode];
            row[PresentationKeys.Value("position")] = Vector(e.Position);
            row[PresentationKeys.Value("amount")] = e.Amount;
            Group("events").Add(row);
            // A deathblow or displacement after lethal health has no final movement sample. The
            // exact discrete event is therefore the shortest truthful representation: retain the
            // row's final sample and close its normalized segment immediately.
            if ((e.Kind == EventKind.Hit || e.Kind == EventKind.PoseSnapped) && _actors.TryGetValue(e.TargetId, out Godot.Collections.Dictionary displaced))
            {
                // When the row has no stored position or facing, the event position and
                // Vector2.Down are used.
                displaced[PresentationKeys.Value("previous_position3")] = Get(displaced, "position3", Vector(e.Position));
                displaced[PresentationKeys.Value("previous_facing")] = Get(displaced, "facing", Godot.Vector2.Down);
            }
        }
        // The same _result dictionary is returned on every call, with its group arrays refilled in
        // place.
        return _result;
        }
    }
    // Explicit release keeps app-lifetime adapter objects from accumulating while preserving
    // UI's strongly typed RefCounted nested-Dictionary API.
    public void Release() { ReleaseRows(); Dispose(); }
    /// <summary>
    /// On predelete only the cached rows are released, which is the same work Release does before
    /// disposal.
    /// </summary>
    public override void _Notification(int what) { if (what == NotificationPredelete) ReleaseRows(); }
    /// <summary>
    /// Disposes the cached metadata, program, command, key and wrapper objects, then empties those
    /// caches.
    /// </summary>
    private void ReleaseRows()
    {
        foreach (Godot.Collections.Dictionary row in _metadata.Values) row.Dispose();
        foreach (Godot.Collections.Dictionary row in _programViews.Values) row.Dispose();
        foreach (Godot.Collections.Dictionary row in _commands.Values) row.Dispose();
        foreach (Variant row in _entityKeys.Values) row.Dispose();
        foreach (Variant row in _actorValues.Values) row.Dispose();
        // Clearing _actorSamples makes any later UpdateActor rewrite every field.
        _metadata.Clear(); _programViews.Clear(); _commands.Clear(); _entityKeys.Clear(); _actorValues.Clear(); _actorSamples.Clear();
        // The programs owner is dropped, so the next Decode captures a new one.
        _programOwner?.Dispose(); _programOwner = null;
        ReleaseDecorations();
    }
    private void InstallDecorations(FrameOutput frame, Godot.Collections.Array abilityMetadata)
    {
        // Only entries appended since the last call are read, which keeps the profile lists
        // index-aligned with abilityMetadata. A change to an earlier entry is not picked up.
        for (int i = _meleeProfiles.Count; i < abilityMetadata.Count; ++i)
        {
            using Variant metadataValue = abilityMetadata[i];
            using Godot.Collections.Dictionary metadata = metadataValue.AsGodotDictionary();
            using Variant kind = Get(metadata, "kind");
            _meleeProfiles.Add(kind.AsString() == "melee");
            Variant channel = Get(metadata, "channel_id");
            // A channel id that is not a string, or is empty, is stored as a Nil Variant. Decorate
            // treats that as no named channel.
            _channelNames.Add(channel.VariantType == Variant.Type.String && channel.AsString().Length > 0 ? channel : default);
        }
        // Per-source lists are emptied, not removed. An actor with no attack this frame therefore
        // has an empty list and gets no attack_state.
        foreach (List<Row<AttackStateView>> rows in _activeAttacks.Values) rows.Clear();
        foreach (AttackStateView state in frame.AttackStates)
        {
            var key = (state.SourceId, state.ChannelId);
            // The view for a source and channel pair is refilled only when the sample differs from
            // the last one.
            if (!_attackRows.TryGetValue(key, out Row<AttackStateView> cached)) _attackRows.Add(key, cached = new());
            if (cached.Changed(state)) FillAttack(cached.View, state);
            if (!_activeAttacks.TryGetValue(state.SourceId, out List<Row<AttackStateView>> list)) _activeAttacks.Add(state.SourceId, list = []);
            list.Add(cached);
        }
        // The trait and equipment indexes are rebuilt each frame, while their row views persist.
        _activeTraits.Clear();
        foreach (TraitView trait in frame.Traits)
        {
            if (!_traitRows.TryGetValue(trait.ActorId, out Row<TraitView> cached)) _traitRows.Add(trait.ActorId, cached = new());
            if (cached.Changed(trait))
            {
                // A target id of zero gives the empty NoTarget key.
                var d = cached.View; d[PresentationKeys.Value("target_id")] = trait.TargetId; d[PresentationKeys.Value("target_key")] = trait.TargetId == 0 ? NoTarget : EntityKey(trait.TargetId); d[PresentationKeys.Value("stacks")] = trait.Stacks; d[PresentationKeys.Value("sequence")] = trait.LastGroupId;
                d[PresentationKeys.Value("last_tick")] = trait.LastContactTick; d[PresentationKeys.Value("generation")] = trait.Generation; d[PresentationKeys.Value("current_group")] = trait.CurrentGroupId;
                d[PresentationKeys.Value("last_attack_tick")] = trait.LastAttackTick; d[PresentationKeys.Value("has_drive_heading")] = trait.HasDriveHeading; d[PresentationKeys.Value("interval_scale")] = trait.IntervalScale;
                // The drive heading keeps X and Z as a ground-plane vector.
                d[PresentationKeys.Value("drive_heading")] = new Vector2((float)trait.DriveHeading.X, (float)trait.DriveHeading.Z);
            }
            _activeTraits[trait.ActorId] = cached.View;
        }
        _activeEquipment.Clear();
        foreach (EquipmentView action in frame.Equipment)
        {
            var key = (action.SourceId, action.Token);
            if (!_equipmentRows.TryGetValue(key, out Row<EquipmentView> cached)) _equipmentRows.Add(key, cached = new());
            if (cached.Changed(action))
            {
                // Anchor shows as anchor, and every other kind shows as rescue.
                var d = cached.View; d[PresentationKeys.Value("kind")] = PresentationKeys.Value(action.Kind == EquipmentKind.Anchor ? "anchor" : "rescue"); d[PresentationKeys.Value("source_id")] = action.SourceId;
                d[PresentationKeys.Value("recipient_id")] = action.RecipientId; d[PresentationKeys.Value("token")] = action.Token; d[PresentationKeys.Value("generation")] = action.SourceGeneration;
                d[PresentationKeys.Value("recipient_generation")] = action.RecipientGeneration; d[PresentationKeys.Value("started_tick")] = action.StartedTick; d[PresentationKeys.Value("phase_until")] = action.PhaseUntilTick;
                // Any phase other than deploy, anchored and fold shows as reel.
                d[PresentationKeys.Value("expires_tick")] = action.ExpiresTick; d[PresentationKeys.Value("phase")] = PresentationKeys.Value(action.Phase switch { EquipmentPhase.Deploy => "deploy", EquipmentPhase.Anchored => "anchored", EquipmentPhase.Fold => "fold", _ => "reel" });
                d[PresentationKeys.Value("origin3")] = Vector(action.Origin); d[PresentationKeys.Value("goal3")] = Vector(action.Goal);
            }
            // The same view is listed under both the source and the recipient. If several actions
            // touch one actor, the last in frame order wins.
            _activeEquipment[action.SourceId] = cached.View;
            _activeEquipment[action.RecipientId] = cached.View;
        }
    }
    private void FillAttack(Godot.Collections.Dictionary d, AttackStateView a)
    {
        // An attack is melee only when its profile id is in range and flagged melee. Any other id
        // is ranged.
        d[PresentationKeys.Value("kind")] = PresentationKeys.Value(a.ProfileId >= 0 && a.ProfileId < _meleeProfiles.Count && _meleeProfiles[a.ProfileId] ? "melee" : "ranged");
        d[PresentationKeys.Value("profile")] = a.ProfileId; d[PresentationKeys.Value("channel")] = a.ChannelId; d[PresentationKeys.Value("seq")] = a.CommandSeq; d[PresentationKeys.Value("started_tick")] = a.StartedTick;
        d[PresentationKeys.Value("next_release_tick")] = a.NextReleaseTick; d[PresentationKeys.Value("last_release_tick")] = a.LastReleaseTick; d[PresentationKeys.Value("recovery_until_tick")] = a.RecoveryUntilTick;
        // contact_tick uses the last release, and the next release while none has happened yet.
        // recover_ticks is recovery end minus start: start 100 and recovery 130 give 30, and a
        // negative span gives 0.
        d[PresentationKeys.Value("contact_tick")] = a.LastReleaseTick > 0 ? a.LastReleaseTick : a.NextReleaseTick; d[PresentationKeys.Value("recover_ticks")] = Math.Max(0, a.RecoveryUntilTick - a.StartedTick); d[PresentationKeys.Value("phase")] = (int)a.Phase;
        d[PresentationKeys.Value("origin3")] = Vector(a.Origin); d[PresentationKeys.Value("endpoint3")] = Vector(a.End); d[PresentationKeys.Value("direction3")] = Vector(a.Direction);
    }
    private void Decorate(Godot.Collections.Dictionary actor, Godot.Collections.Dictionary program, long id)
    {
        // Actors whose list is empty, because they had no attack this frame, skip this block.
        if (_activeAttacks.TryGetValue(id, out List<Row<AttackStateView>> rows) && rows.Count > 0)
        {
            Row<AttackStateView> first = rows[0];
            // The primary attack is the row with the lowest channel id. On a tie, the row listed
            // first stays.
            foreach (Row<AttackStateView> row in rows) if (row.Last.ChannelId < first.Last.ChannelId) first = row;
            actor[PresentationKeys.Value("attack_state")] = first.View; actor[PresentationKeys.Value("attack_seq")] = first.Last.CommandSeq;
            if (!_channels.TryGetValue(id, out Godot.Collections.Dictionary channels)) _channels.Add(id, channels = []);
            // The channels dictionary is reused per actor and refilled. Rows whose profile has no
            // channel name are left out, and when names repeat the last row wins.
            channels.Clear(); actor[PresentationKeys.Value("attack_channels")] = channels;
            foreach (Row<AttackStateView> row in rows)
            {
                int profile = row.Last.ProfileId; if (profile >= 0 && profile < _channelNames.Count && _channelNames[profile].VariantType != Variant.Type.Nil) channels[_channelNames[profile]] = row.View;
            }
        }
        if (_activeEquipment.TryGetValue(id, out Godot.Collections.Dictionary equipment)) actor[PresentationKeys.Value("equipment_action")] = equipment;
        // The interval scale comes from the trait's last stored sample. Crossfeed actors also get
        // the trait view under crossfeed.
        if (_activeTraits.TryGetValue(id, out Godot.Collections.Dictionary trait)) { actor[PresentationKeys.Value("core_traits")] = trait; actor[PresentationKeys.Value("attack_interval_scale")] = _traitRows[id].Last.IntervalScale; if (_crossfeed.Contains(id)) actor[PresentationKeys.Value("crossfeed")] = trait; }
    }
    private void ReleaseDecorations()
    {
        // Disposes every row view and empties the profile lists, so the next InstallDecorations
        // reads all ability metadata again.
        foreach (Row<AttackStateView> row in _attackRows.Values) row.View.Dispose();
        foreach (Row<TraitView> row in _traitRows.Values) row.View.Dispose();
        foreach (Row<EquipmentView> row in _equipmentRows.Values) row.View.Dispose();
        _attackRows.Clear(); _traitRows.Clear(); _equipmentRows.Clear(); _activeAttacks.Clear(); _activeTraits.Clear(); _activeEquipment.Clear();
        _meleeProfiles.Clear(); _channelNames.Clear();
    }
    /// <summary>
    /// Changed records the sample and returns true on the first call, or when the sample differs
    /// from the last one by default equality. Callers refill View only then, and View stays one
    /// dictionary for the whole lifetime of the row.
    /// </summary>
    private sealed class Row<T> where T : struct { internal T Last; internal bool Initialized; internal readonly Godot.Collections.Dictionary View = []; internal bool Changed(T sample) { if (Initialized && EqualityComparer<T>.Default.Equals(Last, sample)) return false; Last = sample; Initialized = true; return true; } }
}
