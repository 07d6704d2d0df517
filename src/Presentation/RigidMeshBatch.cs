/*
 * Collects rigid mesh parts once per model root, then on each Sync copies their transforms into
 * shared MultiMesh buckets while their own render-server instances are hidden. Sync runs two
 * passes. The first checks each recorded mesh, picks or reassigns its bucket and grows bucket
 * capacity. The second writes transforms after each bucket's visible count is fixed. Appearance
 * IDs, material keys, duplicated geometry and buckets are cached in dictionaries that live until
 * Clear. Clear also restores each source's server visibility from its tree visibility.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Text;

namespace Protocol1401.Presentation;

/// <summary>
/// Batches the rigid MeshInstance3D parts of registered models into MultiMesh instances,
/// grouped by appearance and by a 12 unit grid cell, and hides the source instances at the
/// rendering server while they are drawn by a batch.
/// </summary>
public partial class RigidMeshBatch : Node3D
{
    /// <summary>
    /// One registered rigid mesh. The cached Material, Surfaces, Geometry, Shadows and Layers are
    /// compared with the live node on each sync to detect an appearance change.
    /// </summary>
    sealed class Source
    {
        public MeshInstance3D Mesh;
        public Material Material;
        public Material[] Surfaces;
        public Mesh Geometry;
        /// <summary>
        /// Bucket chosen at the last reassignment; later syncs reuse it until the cell or the
        /// appearance changes.
        /// </summary>
        public Bucket Bucket;
        /// <summary>
        /// Recomputed on every Sync; only active sources are counted and written into a bucket.
        /// </summary>
        public bool Active;
        public Vector2I Cell;
        /// <summary>
        /// Transform relative to the batch node, captured in the first Sync pass and written in the
        /// second.
        /// </summary>
        public Transform3D Transform;
        /// <summary>
        /// Zero means no appearance has been assigned yet, because IDs start at 1;
        /// AppearanceChanged treats zero as a change.
        /// </summary>
        public int Appearance;
        public GeometryInstance3D.ShadowCastingSetting Shadows;
        public uint Layers;
    }

    sealed class Bucket
    {
        public MultiMeshInstance3D Node;
        public MultiMesh Instances;
        /// <summary>
        /// Count serves twice in each Sync: first as the number of active sources that sizes the
        /// MultiMesh, then as the write cursor for transforms.
        /// </summary>
        public int Count;
    }

    /// <summary>
    /// Keyed by the model root's instance id; each list holds that root's collected sources.
    /// </summary>
    readonly Dictionary<ulong, List<Source>> _models = new();
    readonly Dictionary<(int, Vector2I), Bucket> _buckets = new();
    /// <summary>
    /// Maps geometry, shadow setting, layers and material key to a sequential appearance ID.
    /// </summary>
    readonly Dictionary<(ulong, GeometryInstance3D.ShadowCastingSetting, uint, string), int> _appearances = new();
    /// <summary>
    /// Caches each material key string by a cheap tuple of instance ids, so MaterialKey's string
    /// building runs only for a new combination.
    /// </summary>
    readonly Dictionary<(ulong, ulong, string), string> _meshMaterials = new();
    /// <summary>
    /// One duplicated mesh per appearance, shared by the buckets of every cell with that
    /// appearance.
    /// </summary>
    readonly Dictionary<int, Mesh> _geometry = new();
    /// <summary>
    /// Each key is built once per material instance and reused until Clear empties this cache.
    /// </summary>
    readonly Dictionary<ulong, string> _materialKeys = new();
    readonly List<ulong> _retired = new();

    /// <summary>
    /// ShaderMaterials are keyed by shader instance, render priority and every uniform's current
    /// value, with object values given as their RID id. Two ShaderMaterial instances with the same
    /// shader and equal parameters therefore yield the same key and can share a bucket. Other
    /// materials are keyed by their own instance id, null gives "none", and a next pass is appended
    /// recursively.
    /// </summary>
    string MaterialKey(Material material)
    {
        if (material == null)
            return "none";
        var id = material.GetInstanceId();
        if (_materialKeys.TryGetValue(id, out var key))
            return key;
        var builder = new StringBuilder();
        if (material is ShaderMaterial sm)
        {
            builder.Append(sm.Shader.GetInstanceId()).Append(':').Append(material.RenderPriority);
            // These using declarations dispose the Godot array, dictionary and Variant wrappers
            // created for each uniform.
            using var uniforms = sm.Shader.GetShaderUniformList();
            foreach (var item in uniforms)
            {
                using var ownedItem = item;
                using var uniform = ownedItem.AsGodotDictionary();
                using var nameValue = uniform[PresentationKeys.Value("name")];
                using var name = nameValue.AsStringName();
                using var value = sm.GetShaderParameter(name);
                builder.Append('|').Append((string)name).Append('=');
                if (value.VariantType == Variant.Type.Object)
                    builder.Append(value.AsRid().Id);
                else
                    builder.Append(value.ToString());
            }
        }
        else
        {
            builder.Append(id);
        }
        if (material.NextPass != null)
            builder.Append("/next:").Append(MaterialKey(material.NextPass));
        key = builder.ToString();
        _materialKeys.Add(id, key);
        return key;
    }

    /// <summary>Registers the rigid meshes below one model root, once per root.</summary>
    public void Register(Node3D root)
    {
        var id = root.GetInstanceId();
        // A second call for the same root returns here, so meshes added under it after
        // registration are never collected.
        if (_models.ContainsKey(id))
            return;
        var sources = new List<Source>();
        Collect(root, sources);
        _models.Add(id, sources);
    }

    void Collect(Node node, List<Source> sources)
    {
        // A Skeleton3D ends the walk, so nothing below it is collected.
        if (node is Skeleton3D)
            return;
        // Skinned meshes, meshes with an overlay and ArrayMeshes with blend shapes are not
        // collected and keep drawing as their own nodes.
        if (node is MeshInstance3D mesh && mesh.Mesh != null && mesh.Skin == null && mesh.MaterialOverlay == null
            && !(mesh.Mesh is ArrayMesh arrayMesh && arrayMesh.GetBlendShapeCount() != 0))
            sources.Add(new Source { Mesh = mesh });
        foreach (var child in node.GetChildren())
            Collect(child, sources);
    }

    Bucket BucketFor(Source source)
    {
        var mesh = source.Mesh;
        // Recomputes the appearance only when a cached property differs from the live node, or on
        // first use.
        if (AppearanceChanged(source))
        {
            var geometryID = mesh.Mesh.GetInstanceId();
            // Identity tuple rules: with one surface, surface 0's active material id is used. With
            // several surfaces and no override, each surface's active material id is joined as
            // "/id/id". With an override, the override id stands alone.
            ulong materialID = mesh.MaterialOverride?.GetInstanceId() ?? 0;
            var surfaceIDs = string.Empty;
            if (mesh.Mesh.GetSurfaceCount() == 1)
                materialID = mesh.GetActiveMaterial(0)?.GetInstanceId() ?? 0;
            else if (mesh.MaterialOverride == null)
            {
                var builder = new StringBuilder();
                for (var i = 0; i < mesh.Mesh.GetSurfaceCount(); i++)
                    builder.Append('/').Append(mesh.GetActiveMaterial(i)?.GetInstanceId() ?? 0);
                surfaceIDs = builder.ToString();
            }
            var materialIds = (geometryID, materialID, surfaceIDs);
            if (!_meshMaterials.TryGetValue(materialIds, out var materialKey))
            {
                if (mesh.Mesh.GetSurfaceCount() == 1) materialKey = MaterialKey(mesh.GetActiveMaterial(0));
                else
                {
                    var builder = new StringBuilder();
                    for (var i = 0; i < mesh.Mesh.GetSurfaceCount(); i++)
                        builder.Append('/').Append(MaterialKey(mesh.GetActiveMaterial(i)));
                    materialKey = builder.ToString();
                }
                _meshMaterials.Add(materialIds, materialKey);
            }
            // Surface materials and RenderPriority cannot be represented by one MultiMesh.
            var key = (geometryID, mesh.CastShadow, mesh.Layers, materialKey);
            if (!_appearances.TryGetValue(key, out var appearance))
                _appearances.Add(key, appearance = _appearances.Count + 1);
            source.Appearance = appearance;
            source.Material = mesh.MaterialOverride;
            // The override, surface overrides, mesh, shadows and layers are cached here for later
            // comparison in AppearanceChanged.
            source.Surfaces = new Material[mesh.GetSurfaceOverrideMaterialCount()];
            for (var i = 0; i < source.Surfaces.Length; i++)
                source.Surfaces[i] = mesh.GetSurfaceOverrideMaterial(i);
            source.Geometry = mesh.Mesh;
            source.Shadows = mesh.CastShadow;
            source.Layers = mesh.Layers;
        }
        var bucketKey = (source.Appearance, source.Cell);
        if (!_buckets.TryGetValue(bucketKey, out var bucket))
        {
            if (!_geometry.TryGetValue(source.Appearance, out var geometry))
            {
                // The mesh is duplicated shallowly, and each active material is baked into the
                // copy's surfaces so the MultiMesh draws them. An ArrayMesh gets one material per
                // surface; a PrimitiveMesh takes only surface 0's.
                geometry = (Mesh)mesh.Mesh.Duplicate(false);
                if (geometry is ArrayMesh arrayMesh)
                {
                    for (var i = 0; i < geometry.GetSurfaceCount(); i++)
                        arrayMesh.SurfaceSetMaterial(i, mesh.GetActiveMaterial(i));
                }
                else if (geometry is PrimitiveMesh primitive)
                    primitive.Material = mesh.GetActiveMaterial(0);
                _geometry.Add(source.Appearance, geometry);
            }
            var instances = new MultiMesh { TransformFormat = MultiMesh.TransformFormatEnum.Transform3D, Mesh = geometry };
            // The bucket node takes its override, shadows, layers and cull margin from the source
            // that creates it.
            var node = new MultiMeshInstance3D
            {
                Multimesh = instances,
                MaterialOverride = mesh.MaterialOverride,
                CastShadow = mesh.CastShadow,
                Layers = mesh.Layers,
                ExtraCullMargin = mesh.ExtraCullMargin,
            };
            // Buckets are children of this node, which is why Sync stores transforms relative to
            // it.
            AddChild(node, false, InternalMode.Disabled);
            _buckets.Add(bucketKey, bucket = new() { Node = node, Instances = instances });
        }
        return bucket;
    }

    /// <summary>
    /// Checked on every Sync, so a mesh that becomes hidden, transparent or overlaid leaves its
    /// bucket on that call.
    /// </summary>
    static bool Eligible(MeshInstance3D mesh) => mesh.IsInsideTree() && mesh.IsVisibleInTree() && mesh.Mesh != null
        && mesh.MaterialOverlay == null && mesh.Transparency == 0;

    static bool AppearanceChanged(Source source)
        => source.Appearance == 0 || source.Material != source.Mesh.MaterialOverride ||
            source.Geometry != source.Mesh.Mesh || source.Shadows != source.Mesh.CastShadow ||
            source.Layers != source.Mesh.Layers || SurfacesChanged(source);

    /// <summary>
    /// A null cache or a different override count counts as a change; otherwise surfaces are
    /// compared one by one.
    /// </summary>
    static bool SurfacesChanged(Source source)
    {
        var surfaces = source.Surfaces;
        if (surfaces == null || surfaces.Length != source.Mesh.GetSurfaceOverrideMaterialCount())
            return true;
        for (var i = 0; i < surfaces.Length; i++)
            if (surfaces[i] != source.Mesh.GetSurfaceOverrideMaterial(i))
                return true;
        return false;
    }

    public void Sync()
    {
        foreach (var bucket in _buckets.Values)
            bucket.Count = 0;
        _retired.Clear();
        // Converts world transforms into this node's space, where the bucket children draw.
        var inverse = GlobalTransform.AffineInverse();
        foreach (var entry in _models)
        {
            var valid = false;
            foreach (var source in entry.Value)
            {
                source.Active = false;
                var mesh = source.Mesh;
                // Freed meshes stay inactive and do not mark the model valid; a model whose meshes
                // are all freed is retired below.
                if (!GodotObject.IsInstanceValid(mesh))
                    continue;
                valid = true;
                if (!mesh.IsInsideTree())
                    continue;
                source.Active = Eligible(mesh);
                // The node's Visible stays untouched; only its server instance is hidden
                // while a batch draws it.
                RenderingServer.InstanceSetVisible(mesh.GetInstance(), !source.Active && mesh.IsVisibleInTree());
                if (!source.Active)
                    continue;
                source.Transform = inverse * mesh.GlobalTransform;
                // The cell comes from the floored local X and Z divided by 12, so X -0.5 gives
                // cell -1 and X 25 gives cell 2.
                var cell = new Vector2I(Mathf.FloorToInt(source.Transform.Origin.X / 12),
                    Mathf.FloorToInt(source.Transform.Origin.Z / 12));
                var moved = cell != source.Cell;
                source.Cell = cell;
                // A source whose cell or appearance is unchanged keeps its bucket without a
                // lookup.
                if (source.Bucket == null || moved || AppearanceChanged(source))
                    source.Bucket = BucketFor(source);
                var bucket = source.Bucket;
                var index = bucket.Count++;
                // Capacity doubles with a floor of 8: index 0 on an empty MultiMesh sets 8, and
                // index 8 then sets 16.
                if (bucket.Instances.InstanceCount <= index)
                    bucket.Instances.InstanceCount = Math.Max(8, bucket.Instances.InstanceCount * 2);
            }
            if (!valid)
                _retired.Add(entry.Key);
        }
        foreach (var retired in _retired)
            _models.Remove(retired);
        // Only the filled rows are drawn.
        foreach (var bucket in _buckets.Values)
        {
            bucket.Instances.VisibleInstanceCount = bucket.Count;
            // The count is reset so the second pass can reuse it as the write index.
            bucket.Count = 0;
        }
        // This pass sees the same Active and Bucket values as the first, so each bucket receives
        // exactly its counted transforms at indices 0 through Count-1.
        foreach (var entry in _models.Values)
        foreach (var source in entry)
            if (source.Active && source.Bucket != null)
                source.Bucket.Instances.SetInstanceTransform(source.Bucket.Count++, source.Transform);
    }

    public void Clear()
    {
        // Each batched source's server instance is shown again if the node is visible in the tree.
        foreach (var entry in _models.Values)
            foreach (var source in entry)
                if (GodotObject.IsInstanceValid(source.Mesh) && source.Mesh.IsInsideTree())
                    RenderingServer.InstanceSetVisible(source.Mesh.GetInstance(), source.Mesh.IsVisibleInTree());
        _models.Clear();
        _materialKeys.Clear();
        foreach (var bucket in _buckets.Values)
        {
            // Bucket nodes are queued for freeing, while their MultiMesh resources and the
            // duplicated geometry are disposed immediately.
            bucket.Node.QueueFree();
            bucket.Instances.Dispose();
        }
        _buckets.Clear();
        foreach (var geometry in _geometry.Values)
            geometry.Dispose();
        _geometry.Clear();
        _appearances.Clear();
        _meshMaterials.Clear();
    }
}
