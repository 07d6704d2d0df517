/*
 * Draws dropped items as instanced boxes with a ring beneath each, in two kinds (entries with a
 * blueprint recipe id use the drawing material, others the supply material). Install must run
 * first to build the four MultiMeshes. SetItems then rebuilds the item list and instance counts,
 * and Advance writes every instance transform from a shared clock. Flight start times are kept per
 * drop event id across SetItems calls, so a running flight is not restarted, until Clear drops
 * them.
 */
using System;
using System.Collections.Generic;
using Godot;

namespace Protocol1401.Presentation;

public partial class DropBatch : Node3D {
    /// <summary>
    /// Indexed [kind, mesh]: kind 0 is supply and 1 is drawing, mesh 0 is the box and 1 is the
    /// ring.
    /// </summary>
    private readonly MultiMesh[,] _meshes = new MultiMesh[2, 2];
    /// <summary>
    /// Per-kind item counts; Advance reuses them as running instance indices.
    /// </summary>
    private readonly int[] _counts = new int[2];
    private readonly Dictionary<string, double> _started = new();
    private readonly List<Item> _items = new();
    private double _clock;
    public void Install(Mesh box, Mesh ring, Material supply, Material drawing) {
        for (var kind = 0; kind < 2; kind++) {
            for (var mesh = 0; mesh < 2; mesh++) {
                var multi = new MultiMesh { TransformFormat = MultiMesh.TransformFormatEnum.Transform3D, Mesh = mesh == 0 ? box : ring, InstanceCount = 8, VisibleInstanceCount = 0 };
                AddChild(new MultiMeshInstance3D { Multimesh = multi, MaterialOverride = kind == 0 ? supply : drawing, CastShadow = GeometryInstance3D.ShadowCastingSetting.Off });
                _meshes[kind, mesh] = multi;
            }
        }
    }
    public void SetItems(Godot.Collections.Array items) {
        using (items) {
            _items.Clear();
            Array.Clear(_counts);
            foreach (Variant row in items) {
                using Variant variantReference = row;
                using Godot.Collections.Dictionary item = row.AsGodotDictionary();
                var kind = item.ContainsKey(PresentationKeys.Value("blueprint_recipe_id")) ? 1 : 0;
                var position = item[PresentationKeys.Value("p")].AsVector2();
                var height = item.TryGetValue(PresentationKeys.Value("height"), out var heightValue) ? (float)heightValue : 0;
                var flying = item.TryGetValue("fly_to", out var destinationValue);
                var id = item["drop_event_id"].AsString();
                // Only an unseen id gets a start time, backdated by flight_age: clock 5.0 with age
                // 0.1 gives 4.9.
                if (!_started.TryGetValue(id, out var started)) _started[id] = started = _clock - (item.TryGetValue("flight_age", out var age) ? age.AsDouble() : 0);
                _items.Add(new Item(kind, new Vector3(position.X, height, position.Y), flying ? destinationValue.AsVector3() : default, started, flying));
                _counts[kind]++;
            }
            for (var kind = 0; kind < 2; kind++) {
                for (var mesh = 0; mesh < 2; mesh++) {
                    var multi = _meshes[kind, mesh];
                    // Grows to the next power of two, at least 8 (9 items gives 16), and never
                    // shrinks.
                    if (multi.InstanceCount < _counts[kind]) multi.InstanceCount = Math.Max(8, (int)System.Numerics.BitOperations.RoundUpToPowerOf2((uint)_counts[kind]));
                    multi.VisibleInstanceCount = _counts[kind];
                }
            }
        }
    }
    public void Advance(double delta) {
        _clock += Math.Max(0, delta);
        Array.Clear(_counts);
        var basis = Basis.FromEuler(new Vector3(0.16f, (float)_clock * 0.7f, 0.16f));
        // Bobs between 0.29 and 0.43 above the origin.
        var bob = Vector3.Up * (0.36f + Mathf.Sin((float)_clock * 3) * 0.07f);
        foreach (var item in _items) {
            var index = _counts[item.Kind]++;
            // A flight lasts 0.3 seconds; squaring progress below makes it ease in.
            var progress = item.Flying ? Mathf.Clamp((float)((_clock - item.Started) / 0.3), 0, 1) : 0;
            var origin = item.Flying ? item.Origin.Lerp(item.Destination + Vector3.Up * 0.8f, progress * progress) : item.Origin;
            // Shrinks to 20% size on arrival, 0.8 above the destination.
            var scale = item.Flying ? 1 - progress * 0.8f : 1;
            _meshes[item.Kind, 0].SetInstanceTransform(index, new Transform3D(basis.Scaled(Vector3.One * scale), origin + bob));
            // The ring neither spins nor bobs, sitting just above the origin.
            _meshes[item.Kind, 1].SetInstanceTransform(index, new Transform3D(Basis.Identity.Scaled(Vector3.One * scale), origin + Vector3.Up * 0.04f));
        }
    }
    public void Clear() {
        _items.Clear(); _started.Clear();
        // Null check lets Clear run before Install.
        foreach (var mesh in _meshes) if (mesh != null) mesh.VisibleInstanceCount = 0;
    }
    public override void _ExitTree() { foreach (var mesh in _meshes) mesh?.Dispose(); }
    private readonly record struct Item(int Kind, Vector3 Origin, Vector3 Destination, double Started, bool Flying);
}
