/*
 * Turns Godot packet dictionaries into plain managed arrays for the combat bridge, and gives the
 * bridge reusable per-frame buffers for its results. PacketKeys, InputMetadata and PayloadSlots
 * are static tables built once, when each type is initialised: key Variants, field name lists,
 * flag masks and slot positions. Rows reads one named table of three packed columns (integers "i",
 * raw fixed-point scalars "r", bytes "b"), checks its size limits and then splits it into rows.
 * FrameBuffer owns a growable array that is reused from frame to frame, and FrameSlice is a
 * read-only window over the first Count items of that array.
 */
using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Godot;
using Array = System.Array;
using GDArray = Godot.Collections.Array;
using GDDictionary = Godot.Collections.Dictionary;

namespace Protocol1401.Combat;

/// <summary>Godot thread-confined adapter for the deterministic combat core.</summary>
public partial class CombatBridge : RefCounted
{
    /// <summary>
    /// Each field, including the empty packed Variants, is built once when the class is first used
    /// and then shared by every caller.
    /// </summary>
    private static class PacketKeys
    {
        /// <summary>
        /// Ordinal comparison keeps lookups exact and independent of culture, so keys that differ
        /// only in case stay separate.
        /// </summary>
        internal static readonly Dictionary<string, Variant> Values = new(StringComparer.Ordinal);
        internal static readonly Variant EmptyIntegers = Variant.CreateFrom(Span<long>.Empty);
        internal static readonly Variant EmptyFloats = Variant.CreateFrom(Span<long>.Empty);
        internal static readonly Variant EmptyBytes = Variant.CreateFrom(Span<byte>.Empty);

        static PacketKeys()
        {
            string[] names =
            {
                "i", "r", "b", "points", "ok",
                "tables", "diagnostics", "abi_version", "core_version",
                "world_epoch", "tick", "terrain_revision", "commands",
                "command_payload", "actor_init", "shapes", "vertices",
                "geometry_requests", "geometry_points", "geometry_results",
                "cameras", "actors", "projectiles", "events", "attack_states", "traits", "equipment", "hearing", "flight",
                "terrain", "terrain_vertices", "poses", "presentation",
                "battle", "fog_upload_ms", "fog_ms", "fog_revision",
                "state", "discovered", "disabled_until", "hacker", "hack_left",
                "kills", "kill_count", "visible_drops", "drop_revision"
            };
            // Each string converts implicitly to a Variant value. Dictionary.Add throws if a name
            // appears twice, so a duplicate in the list fails during type initialisation instead
            // of being overwritten.
            foreach (string name in names)
            {
                Values.Add(name, name);
            }
        }
    }

    private static class InputMetadata
    {
        /// <summary>
        /// Each list splits one space-separated string, and a name's position in it is that field's
        /// column inside a command row. RemoveEmptyEntries ignores doubled spaces.
        /// </summary>
        internal static readonly string[] CommandIntegers =
            "SpawnIndex Generation Token HitRevision Issuer Effect Teams FlagMask FlagValue Airborne TerrainOperation TerrainIndex Interaction DamagePolicy Remote Finish DurationTicks EffectLayers EquipmentOperation DamageType".Split(' ',
                StringSplitOptions.RemoveEmptyEntries);
        internal static readonly string[] CommandFloats =
            "ResumeGraceSeconds GoalX GoalY GoalZ EndX EndY EndZ Range Amount Radius EffectMinElevation EffectMaxElevation RelationGround RelationHover RelationFlight".Split(' ',
                StringSplitOptions.RemoveEmptyEntries);

        internal static readonly string[] ActorIntegers =
            "EntityId DefinitionId Team RosterOrdinal OwnerId AttackReadyTick SkillReadyTick MoveProfileId SensorProfileId AttackProfileId Flags GroundRelativePosition FacingPhase".Split(' ',
                StringSplitOptions.RemoveEmptyEntries);
        internal static readonly string[] ActorFloats =
            "PositionX PositionY PositionZ SurfaceUpX SurfaceUpY SurfaceUpZ Hp MaxHp Shield".Split(' ',
                StringSplitOptions.RemoveEmptyEntries);

        /// <summary>
        /// These masks are the OR of every declared value of their enum, and the static constructor
        /// below fills them in.
        /// </summary>
        private static readonly long ActorFlagMask;
        private static readonly long TeamFlagMask;
        private static readonly long LayerFlagMask;

        static InputMetadata()
        {
            // For example, an enum with values 1, 2 and 8 gives the mask 11, so any bit outside
            // the declared flags can be found by testing value & ~mask.
            foreach (ActorFlags value in Enum.GetValues<ActorFlags>())
            {
                ActorFlagMask |= (long)value;
            }

            foreach (TeamMask value in Enum.GetValues<TeamMask>())
            {
                TeamFlagMask |= (int)value;
            }

            foreach (LayerMask value in Enum.GetValues<LayerMask>())
            {
                LayerFlagMask |= (int)value;
            }
        }

        internal static void Prepare()
        {
        }

        /// <summary>
        /// Returns the combined mask for the three known flag enums; any other type returns false
        /// with a mask of 0.
        /// </summary>
        internal static bool TryFlagMask(Type type, out long mask)
        {
            if (type == typeof(ActorFlags))
            {
                mask = ActorFlagMask;
                return true;
            }
            if (type == typeof(TeamMask))
            {
                mask = TeamFlagMask;
                return true;
            }
            if (type == typeof(LayerMask))
            {
                mask = LayerFlagMask;
                return true;
            }
            mask = 0;
            return false;
        }
    }

    // Payload slots are derived from the one authored contract above. Reordering or adding a
    // command field therefore cannot desynchronize neutral members from scalar and core readers.
    private static class PayloadSlots
    {
        /// <summary>
        /// Array.IndexOf returns -1 for a name that is absent. Because CommandFloats begins with
        /// ResumeGraceSeconds, that field is slot 0 and GoalX is slot 1, while SpawnIndex is
        /// integer slot 0.
        /// </summary>
        internal static readonly int SpawnIndex = Array.IndexOf(InputMetadata.CommandIntegers, "SpawnIndex");
        internal static readonly int Generation = Array.IndexOf(InputMetadata.CommandIntegers, "Generation");
        internal static readonly int Token = Array.IndexOf(InputMetadata.CommandIntegers, "Token");
        internal static readonly int HitRevision = Array.IndexOf(InputMetadata.CommandIntegers, "HitRevision");
        internal static readonly int Issuer = Array.IndexOf(InputMetadata.CommandIntegers, "Issuer");
        internal static readonly int Effect = Array.IndexOf(InputMetadata.CommandIntegers, "Effect");
        internal static readonly int Teams = Array.IndexOf(InputMetadata.CommandIntegers, "Teams");
        internal static readonly int FlagMask = Array.IndexOf(InputMetadata.CommandIntegers, "FlagMask");
        internal static readonly int FlagValue = Array.IndexOf(InputMetadata.CommandIntegers, "FlagValue");
        internal static readonly int Airborne = Array.IndexOf(InputMetadata.CommandIntegers, "Airborne");
        internal static readonly int TerrainOperation = Array.IndexOf(InputMetadata.CommandIntegers, "TerrainOperation");
        internal static readonly int TerrainIndex = Array.IndexOf(InputMetadata.CommandIntegers, "TerrainIndex");
        internal static readonly int Interaction = Array.IndexOf(InputMetadata.CommandIntegers, "Interaction");
        internal static readonly int DamagePolicy = Array.IndexOf(InputMetadata.CommandIntegers, "DamagePolicy");
        internal static readonly int Remote = Array.IndexOf(InputMetadata.CommandIntegers, "Remote");
        internal static readonly int Finish = Array.IndexOf(InputMetadata.CommandIntegers, "Finish");
        internal static readonly int DurationTicks = Array.IndexOf(InputMetadata.CommandIntegers, "DurationTicks");
        internal static readonly int EffectLayers = Array.IndexOf(InputMetadata.CommandIntegers, "EffectLayers");
        internal static readonly int EquipmentOperation = Array.IndexOf(InputMetadata.CommandIntegers, "EquipmentOperation");
        internal static readonly int DamageType = Array.IndexOf(InputMetadata.CommandIntegers, "DamageType");
        internal static readonly int GoalX = Array.IndexOf(InputMetadata.CommandFloats, "GoalX");
        internal static readonly int GoalY = Array.IndexOf(InputMetadata.CommandFloats, "GoalY");
        internal static readonly int GoalZ = Array.IndexOf(InputMetadata.CommandFloats, "GoalZ");
        internal static readonly int EndX = Array.IndexOf(InputMetadata.CommandFloats, "EndX");
        internal static readonly int EndY = Array.IndexOf(InputMetadata.CommandFloats, "EndY");
        internal static readonly int EndZ = Array.IndexOf(InputMetadata.CommandFloats, "EndZ");
        internal static readonly int ResumeGraceSeconds = Array.IndexOf(InputMetadata.CommandFloats, "ResumeGraceSeconds");
        internal static readonly int Range = Array.IndexOf(InputMetadata.CommandFloats, "Range");
        internal static readonly int Amount = Array.IndexOf(InputMetadata.CommandFloats, "Amount");
        internal static readonly int Radius = Array.IndexOf(InputMetadata.CommandFloats, "Radius");
        internal static readonly int EffectMinElevation = Array.IndexOf(InputMetadata.CommandFloats, "EffectMinElevation");
        internal static readonly int EffectMaxElevation = Array.IndexOf(InputMetadata.CommandFloats, "EffectMaxElevation");
        internal static readonly int RelationGround = Array.IndexOf(InputMetadata.CommandFloats, "RelationGround");
        internal static readonly int RelationHover = Array.IndexOf(InputMetadata.CommandFloats, "RelationHover");
        internal static readonly int RelationFlight = Array.IndexOf(InputMetadata.CommandFloats, "RelationFlight");
    }

    /// <summary>
    /// The entry must be a packed byte array. The Variant read from the packet is disposed when the
    /// method returns, and only the managed byte array from AsByteArray is handed back.
    /// </summary>
    private static byte[] ReadDigest(GDDictionary packet, string name)
    {
        using Variant value = ReadOwnedValue(packet, name, Variant.Type.PackedByteArray, "Missing digest ", null, name);
        return value.AsByteArray();
    }

    private readonly struct Rows
    {
        internal readonly long[] I;
        internal readonly Fix[] F;
        internal readonly byte[] B;

        internal Rows(GDDictionary tables, string name, CombatBridge? scratch = null)
        {
            // A missing table is not an error. It gives three empty columns, so Count returns 0
            // for any stride.
            if (!TryReadOwnedValue(tables, name, out Variant value))
            {
                (I, F, B) = (Array.Empty<long>(), Array.Empty<Fix>(), Array.Empty<byte>());
                return;
            }
            using (value)
            {
                if (value.VariantType != Variant.Type.Dictionary) throw new CombatInputException($"Expected table {name}", ResultCode.InvalidInput);
                using GDDictionary table = value.AsGodotDictionary();
                using Variant integerColumn = ReadOwnedValue(table, "i", Variant.Type.PackedInt64Array, "Expected packed columns: ", null, name);
                using Variant scalarColumn = ReadOwnedValue(table, "r", Variant.Type.PackedInt64Array, "Expected packed columns: ", null, name);
                using Variant byteColumn = ReadOwnedValue(table, "b", Variant.Type.PackedByteArray, "Expected packed columns: ", null, name);
                // With a scratch bridge, the columns are read through its per-name readers.
                // Without one, each raw long is wrapped directly as a Fix.
                I = scratch is null ? integerColumn.AsInt64Array() : scratch.ReadIntegerColumn(name, integerColumn);
                F = scratch is null ? scalarColumn.AsInt64Array().Select(v => new Fix(v)).ToArray()
                    : scratch.ReadRawColumn(name, scalarColumn);
                B = byteColumn.AsByteArray();
                // The limits are 16,777,216 entries for each numeric column and 67,108,864 bytes.
                // Every scalar must also be finite before any row is used.
                if (I.Length > 1 << 24 || F.Length > 1 << 24 || B.Length > 1 << 26
                    || F.Any(v => !Fix.IsFinite(v)))
                {
                    throw new CombatInputException("Invalid table size or nonfinite scalar", ResultCode.InvalidInput);
                }
            }
        }

        /// <summary>
        /// Returns the number of rows for the given integers and floats per row. Each column must
        /// divide evenly by its stride, and a stride of zero requires an empty column.
        /// </summary>
        internal int Count(int integers, int floats)
        {
            if ((integers == 0 ? I.Length != 0 : I.Length % integers != 0)
                    || (floats == 0 ? F.Length != 0 : F.Length % floats != 0))
            {
                throw new CombatInputException("Invalid table stride", ResultCode.InvalidInput);
            }
            // Rows are counted from the integer column when it has a stride. For example, with
            // strides 3 and 2, 12 integers and 8 floats give 4 rows, but 6 floats would give 3 and
            // throw a mismatch. With an integer stride of 0, the row count comes from F alone.
            int count = integers != 0 ? I.Length / integers : floats != 0 ? F.Length / floats : 0;
            if (floats > 0 && F.Length / floats != count)
            {
                throw new CombatInputException("Mismatched table rows", ResultCode.InvalidInput);
            }
            return count;
        }

        /// <summary>
        /// A value outside the int range raises OverflowException from the checked cast, not
        /// CombatInputException.
        /// </summary>
        internal int Int(int at) => checked((int)I[at]);
        /// <summary>
        /// Only 0 and 1 are accepted, so every other stored value is rejected instead of being
        /// treated as true.
        /// </summary>
        internal bool Bool(int at) => I[at] switch { 0 => false, 1 => true, _ => throw new CombatInputException("Expected boolean", ResultCode.InvalidInput) };
        /// <summary>
        /// Reads three consecutive scalars starting at the given position, so a row's point fields
        /// must be stored next to each other.
        /// </summary>
        internal V3d Point(int at) => new(F[at], F[at + 1], F[at + 2]);
    }
}

/// <summary>Allocation-free view over buffers owned by CombatBridge.</summary>
public readonly struct FrameSlice<T> : IReadOnlyList<T>
{
    /// <summary>
    /// The array is shared with its owner, not copied, so later writes into the owner's array show
    /// through this slice.
    /// </summary>
    private readonly T[] _items;

    public int Length { get; }
    public int Count => Length;

    internal FrameSlice(T[] items, int length)
    {
        _items = items;
        Length = length;
    }

    public T this[int index]
    {
        get
        {
            // The unsigned cast also rejects negative indexes: -1 becomes 4294967295, which is
            // never below Length. Slots past Length in the array stay hidden.
            if ((uint)index >= (uint)Length) throw new IndexOutOfRangeException();
            return _items[index];
        }
    }

    /// <summary>
    /// Wraps the whole array, so Length equals items.Length.
    /// </summary>
    public static implicit operator FrameSlice<T>(T[] items) => new(items, items.Length);
    public Enumerator GetEnumerator() => new(this);
    IEnumerator<T> IEnumerable<T>.GetEnumerator() => GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    /// <summary>
    /// A struct enumerator lets foreach over a FrameSlice run without allocating, while the
    /// interface versions box it.
    /// </summary>
    public struct Enumerator : IEnumerator<T>
    {
        private readonly FrameSlice<T> _view;
        private int _index;
        internal Enumerator(FrameSlice<T> view)
        {
            _view = view;
            // Starting at -1 means the first MoveNext moves to index 0. Reading Current before
            // that goes through the bounds-checked indexer and throws.
            _index = -1;
        }

        public T Current => _view[_index];
        object? System.Collections.IEnumerator.Current => Current;

        public bool MoveNext() => ++_index < _view.Length;
        public void Reset() => _index = -1;
        public void Dispose()
        {
        }
    }
}

/// <summary>
/// Growable storage that is reused across frames. Clear keeps the array, so a steady workload stops
/// allocating once the array is large enough.
/// </summary>
internal sealed class FrameBuffer<T>
{
    private T[] _items = Array.Empty<T>();
    private int _count;

    internal void Reserve(int capacity)
    {
        // Grows to the larger of the request, 16, or double the current size. For example, an
        // empty buffer asked for 1 grows to 16, a 16-slot buffer asked for 17 grows to 32, and
        // asked for 100 it grows to 100. Array.Resize allocates a new array, so slices taken
        // earlier keep the old one.
        if (_items.Length < capacity) Array.Resize(ref _items, FixMath.Max(capacity, FixMath.Max(16, _items.Length * 2)));
    }

    internal void Clear()
    {
        // Slots are zeroed only when T holds references, so the garbage collector can free the
        // objects they pointed to. For plain value types, resetting the count is enough.
        if (System.Runtime.CompilerServices.RuntimeHelpers.IsReferenceOrContainsReferences<T>()) Array.Clear(_items, 0, _count);
        _count = 0;
    }

    internal void Add(T value)
    {
        Reserve(_count + 1);
        _items[_count++] = value;
    }

    /// <summary>
    /// The view is valid only until the next Clear, Add or Copy, because these reuse or replace the
    /// backing array.
    /// </summary>
    internal FrameSlice<T> View => new(_items, _count);

    /// <summary>
    /// Replaces the contents with the source's items and returns a view over them. Clear runs
    /// first, so the new count is exactly source.Length.
    /// </summary>
    internal FrameSlice<T> Copy(FrameSlice<T> source)
    {
        Clear();
        Reserve(source.Length);
        for (int i = 0; i < source.Length; ++i) _items[i] = source[i];
        _count = source.Length;
        return View;
    }

    internal FrameSlice<T> Copy(List<T> source)
    {
        Clear();
        Reserve(source.Count);
        // List.CopyTo writes from index 0. Reserve has already made sure the array can hold
        // source.Count items.
        source.CopyTo(_items);
        _count = source.Count;
        return View;
    }
}
