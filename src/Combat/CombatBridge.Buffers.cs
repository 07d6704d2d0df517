/*
 * Declares the per-instance storage of the CombatBridge partial class. This includes Godot
 * dictionaries and arrays, flat long arrays grouped by category (camera, pose, equipment, trait,
 * attack, flight, hearing, event, projectile, actor and terrain projection), and bookkeeping maps
 * for actor slots and published terrain. Every field is initialised empty, preset, or to -1, so no
 * setup call is needed after construction. It also provides one static helper that turns a
 * BattleDrop into a Godot dictionary.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using Godot;
using Protocol1401.Presentation;

namespace Protocol1401.Combat;

public partial class CombatBridge : RefCounted {
    private byte[] _fogPixels = Array.Empty<byte>();
    private long _publishedFog = -1;
    private readonly Godot.Collections.Dictionary _battleRead = new();
    private readonly Godot.Collections.Dictionary _battleActorRead = new();
    private readonly Godot.Collections.Dictionary _battleGroupRead = new();
    private readonly Dictionary<long, BattleActorView> _publishedBattleActors = new();
    /// <summary>
    /// Ordinal comparison matches keys by exact character codes regardless of culture, so "Alpha"
    /// and "alpha" are separate keys.
    /// </summary>
    private readonly Dictionary<string, string> _publishedBattleGroups = new(StringComparer.Ordinal);
    private readonly Godot.Collections.Dictionary _deliveredDrops = new();
    private readonly Godot.Collections.Dictionary _dropInbox = new();
    private Godot.Collections.Array _pickupInbox = new();
    private readonly Godot.Collections.Array _visibleDrops = new();
    private HeightRegion[] _displayHeightRegions = Array.Empty<HeightRegion>();
    private Bounds2d[] _displayHeightBounds = Array.Empty<Bounds2d>();
    private long[] _displayHeightIndices = Array.Empty<long>();
    /// <summary>
    /// Preset with both "ok" and "pending" set to true. The keys are cast to Variant explicitly for
    /// the Godot dictionary initialiser.
    /// </summary>
    private readonly Godot.Collections.Dictionary _pendingPacket = new() {
        [(Variant)"ok"] = (Variant)true,
        [(Variant)"pending"] = (Variant)true,
    };
    /// <summary>
    /// Same shape as _pendingPacket but without the "pending" key.
    /// </summary>
    private readonly Godot.Collections.Dictionary _submittedPacket = new() {
        [(Variant)"ok"] = (Variant)true,
    };
    private readonly FrameBuffer<Command> _decodedCommands = new();
    private readonly List<(long Start, long Count)> _commandIntegerRanges = new();
    private readonly List<(long Start, long Count)> _commandFloatRanges = new();
    private readonly Godot.Collections.Dictionary _outputTables = new();
    private readonly Godot.Collections.Dictionary _outputPacket = new();
    /// <summary>
    /// Keyed by a (string, int) tuple, which compares by value, so two equal pairs find the same
    /// column array.
    /// </summary>
    private readonly Dictionary<(string, int), long[]> _inputIntegerColumns = new();
    private readonly Dictionary<(string, int), Fix[]> _inputRawColumns = new();
    /// <summary>
    /// Ordinal keys, as with _publishedBattleGroups.
    /// </summary>
    private readonly Dictionary<string, Godot.Collections.Dictionary> _tableBuffers =
        new(StringComparer.Ordinal);
    private long[] _cameraIntegers = Array.Empty<long>();
    private long[] _cameraFloats = Array.Empty<long>();
    private long[] _poseFloats = Array.Empty<long>();
    private long[] _poseIntegers = Array.Empty<long>();
    private long[] _equipmentFloats = Array.Empty<long>();
    private long[] _equipmentIntegers = Array.Empty<long>();
    private long[] _traitFloats = Array.Empty<long>();
    private long[] _traitIntegers = Array.Empty<long>();
    private long[] _attackFloats = Array.Empty<long>();
    private long[] _attackIntegers = Array.Empty<long>();
    private long[] _flightFloats = Array.Empty<long>();
    private long[] _flightIntegers = Array.Empty<long>();
    private long[] _hearingFloats = Array.Empty<long>();
    private long[] _hearingIntegers = Array.Empty<long>();
    private long[] _eventFloats = Array.Empty<long>();
    private long[] _eventIntegers = Array.Empty<long>();
    private long[] _projectileFloats = Array.Empty<long>();
    private long[] _projectileIntegers = Array.Empty<long>();
    private long[] _actorProjectionIntegers = Array.Empty<long>();
    private long[] _actorProjectionFloats = Array.Empty<long>();
    /// <summary>
    /// Actor bookkeeping spans this map, the live and retired id collections, and _freeActorSlots.
    /// </summary>
    private readonly StableMap<long, int> _actorSlots = new();
    private readonly HashSet<long> _liveActorIds = new();
    private readonly List<long> _retiredActorIds = new();
    /// <summary>
    /// Stack order means the most recently pushed slot index is popped first.
    /// </summary>
    private readonly Stack<int> _freeActorSlots = new();
    private readonly StableMap<long, TerrainView> _publishedTerrain = new();
    private readonly List<TerrainView> _terrainChanges = new();
    private readonly HashSet<long> _liveTerrainIds = new();
    private readonly List<long> _removedTerrainIds = new();
    private long _terrainProjectionVersion = -1;
    private readonly List<long> _terrainVerticesScratch = new();
    private long[] _terrainProjectionIntegers = Array.Empty<long>();
    private long[] _terrainProjectionFloats = Array.Empty<long>();
    private long[] _terrainProjectionVertices = Array.Empty<long>();
    private readonly CombatGeometryRegistry _geometry = new();
    private readonly PresentationFrame _presentation = new();

    /// <summary>
    /// Has no body, so all state comes from the field initialisers above.
    /// </summary>
    public CombatBridge() {
    }

    /// <summary>
    /// Parses drop.Json into a dictionary, then writes "drop_event_id" from drop.Key, overwriting
    /// any key of that name in the JSON. When position is true, X and Z become the 2D vector "p"
    /// and Y is stored separately as "height". For example, Position (3, 1.5, -2) gives p = (3, -2)
    /// and height = 1.5. Both components of p are narrowed to float, while height is kept as a
    /// double.
    /// </summary>
    internal static Godot.Collections.Dictionary BuildDropDictionary(BattleDrop drop, bool position) {
        var result = Json.ParseString(drop.Json).AsGodotDictionary();
        result["drop_event_id"] = drop.Key;
        if (position) {
            result["p"] = new Vector2((float)drop.Position.X, (float)drop.Position.Z);
            result["height"] = (double)drop.Position.Y;
        }
        return result;
    }
}
