// Stand-in for the Godot engine's C# API: the real engine cannot run here (GodotSharp's types call
// into the native engine, and `new Godot.Collections.Dictionary()` from GodotSharp 4.4.1 ends the
// process with a segfault). Own code written from the callers in src/.
// Skeletons, meshes, materials, animations and cameras keep plain state in memory. Nothing is
// rendered; RenderingServer only records what it is told.
using System.Text.RegularExpressions;

namespace Godot;

public static class RenderingServer
{
    internal static readonly System.Collections.Concurrent.ConcurrentDictionary<Rid, bool> InstanceVisibility = new();
    /// <summary>Records the visibility of a render instance; nothing is drawn.</summary>
    public static void InstanceSetVisible(Rid instance, bool visible) => InstanceVisibility[instance] = visible;
}

// ---------------------------------------------------------------- resources

public class Skin : Resource { }

public class Material : Resource
{
    public Material? NextPass { get; set; }
    public int RenderPriority { get; set; }
    protected override void CopyTo(Resource copy, bool subresources)
    {
        var m = (Material)copy;
        m.NextPass = subresources ? (Material?)NextPass?.Duplicate(true) : NextPass;
        m.RenderPriority = RenderPriority;
    }
}

/// <summary>Shader source; its uniforms are read from the "uniform TYPE NAME" declarations in Code.</summary>
public class Shader : Resource
{
    private static readonly Regex Uniform = new(@"\buniform\s+(?:(?:highp|mediump|lowp)\s+)?(\w+)\s+(\w+)", RegexOptions.Compiled);
    public string Code { get; set; } = "";
    public Collections.Array GetShaderUniformList(bool getGroups = false)
    {
        var list = new Collections.Array();
        // Every match gets type, hint and usage 0, and the declared type name goes into
        // hint_string. Godot instead reports the uniform's Variant type under type and a property
        // hint string under hint_string. The regex also matches declarations inside shader
        // comments, which Godot does not list.
        foreach (Match match in Uniform.Matches(Code))
            list.Add(new Collections.Dictionary { ["name"] = match.Groups[2].Value, ["type"] = 0, ["hint"] = 0, ["hint_string"] = match.Groups[1].Value, ["usage"] = 0 });
        return list;
    }
    protected override void CopyTo(Resource copy, bool subresources) => ((Shader)copy).Code = Code;
}

public class ShaderMaterial : Material
{
    private readonly System.Collections.Generic.Dictionary<string, Variant> _parameters = new();
    public Shader? Shader { get; set; }
    /// <summary>The value set for the uniform, Nil when none was set.</summary>
    public Variant GetShaderParameter(StringName param) => _parameters.TryGetValue(param.ToString(), out var value) ? value : default;
    public void SetShaderParameter(StringName param, Variant value) => _parameters[param.ToString()] = value;
    protected override void CopyTo(Resource copy, bool subresources)
    {
        base.CopyTo(copy, subresources);
        var m = (ShaderMaterial)copy;
        m.Shader = Shader;
        foreach (var (key, value) in _parameters) m._parameters[key] = value;
    }
}

/// <summary>A mesh as a list of surfaces (each with its material) and blend shape names; no vertex data.</summary>
public class Mesh : Resource
{
    public enum PrimitiveType : long { Points = 0, Lines = 1, LineStrip = 2, Triangles = 3, TriangleStrip = 4 }
    private protected readonly List<Material?> SurfaceMaterials = new();
    public virtual int GetSurfaceCount() => SurfaceMaterials.Count;
    public virtual Material? SurfaceGetMaterial(int surfIdx) => surfIdx >= 0 && surfIdx < SurfaceMaterials.Count ? SurfaceMaterials[surfIdx] : null;
    public virtual void SurfaceSetMaterial(int surfIdx, Material? material)
    {
        if (surfIdx < 0 || surfIdx >= SurfaceMaterials.Count) { GD.PushError($"Surface index {surfIdx} out of range."); return; }
        SurfaceMaterials[surfIdx] = material;
    }
    protected override void CopyTo(Resource copy, bool subresources) =>
        ((Mesh)copy).SurfaceMaterials.AddRange(SurfaceMaterials.Select(m => subresources ? (Material?)m?.Duplicate(true) : m));
}

public class ArrayMesh : Mesh
{
    private readonly List<string> _blendShapes = new();
    /// <summary>Adds one surface; the vertex arrays are not kept.</summary>
    public void AddSurfaceFromArrays(PrimitiveType primitive, Collections.Array arrays, Collections.Array? blendShapes = null, Collections.Dictionary? lods = null, long flags = 0)
    {
        // The arrays, blend shape arrays, lods and flags are ignored and never checked, so even an
        // empty or malformed arrays argument adds a surface. Godot's ArrayMesh reports an error
        // and adds nothing when the arrays are malformed.
        SurfaceMaterials.Add(null);
        EmitChanged();
    }
    public void ClearSurfaces() { SurfaceMaterials.Clear(); EmitChanged(); }
    /// <summary>
    /// Names are added even after surfaces exist, whereas Godot's ArrayMesh refuses to add a blend
    /// shape once it has surfaces.
    /// </summary>
    public void AddBlendShape(StringName name) => _blendShapes.Add(name.ToString());
    public int GetBlendShapeCount() => _blendShapes.Count;
    /// <summary>
    /// An index out of range throws from the list here, where Godot pushes an error and returns an
    /// empty name.
    /// </summary>
    public StringName GetBlendShapeName(int index) => _blendShapes[index];
    public void ClearBlendShapes() => _blendShapes.Clear();
    protected override void CopyTo(Resource copy, bool subresources)
    {
        base.CopyTo(copy, subresources);
        ((ArrayMesh)copy)._blendShapes.AddRange(_blendShapes);
    }
}

/// <summary>A generated mesh with one surface whose material is Material.</summary>
public class PrimitiveMesh : Mesh
{
    public Material? Material { get; set; }
    public override int GetSurfaceCount() => 1;
    public override Material? SurfaceGetMaterial(int surfIdx) => surfIdx == 0 ? Material : null;
    public override void SurfaceSetMaterial(int surfIdx, Material? material) { if (surfIdx == 0) Material = material; }
    protected override void CopyTo(Resource copy, bool subresources) =>
        ((PrimitiveMesh)copy).Material = subresources ? (Material?)Material?.Duplicate(true) : Material;
}
public class BoxMesh : PrimitiveMesh { }

/// <summary>Per-instance transforms; changing InstanceCount clears them.</summary>
public class MultiMesh : Resource
{
    public enum TransformFormatEnum : long { Transform2D = 0, Transform3D = 1 }
    private Transform3D[] _transforms = System.Array.Empty<Transform3D>();
    public TransformFormatEnum TransformFormat { get; set; } = TransformFormatEnum.Transform2D;
    public Mesh? Mesh { get; set; }
    public int InstanceCount
    {
        get => _transforms.Length;
        set => _transforms = Enumerable.Repeat(Transform3D.Identity, Math.Max(0, value)).ToArray();
    }
    /// <summary>-1 draws every instance.</summary>
    public int VisibleInstanceCount { get; set; } = -1;
    /// <summary>
    /// The TransformFormat is not checked here, so a 3D transform is stored even when the format is
    /// 2D, a case Godot rejects with an error.
    /// </summary>
    public void SetInstanceTransform(int instance, Transform3D transform)
    {
        if (instance < 0 || instance >= _transforms.Length) { GD.PushError($"Instance index {instance} out of range."); return; }
        _transforms[instance] = transform;
    }
    /// <summary>
    /// An index out of range quietly returns identity here, where Godot also pushes an error before
    /// returning its default transform.
    /// </summary>
    public Transform3D GetInstanceTransform(int instance) => instance >= 0 && instance < _transforms.Length ? _transforms[instance] : Transform3D.Identity;
}

// ---------------------------------------------------------------- visual nodes

public class VisualInstance3D : Node3D
{
    private Rid _instance;
    public uint Layers { get; set; } = 1;
    /// <summary>The render instance id of this node (stable for its lifetime).</summary>
    public Rid GetInstance() => _instance.IsValid ? _instance : _instance = Rid.Next();
}

public class GeometryInstance3D : VisualInstance3D
{
    public enum ShadowCastingSetting : long { Off = 0, On = 1, DoubleSided = 2, ShadowsOnly = 3 }
    public ShadowCastingSetting CastShadow { get; set; } = ShadowCastingSetting.On;
    public float ExtraCullMargin { get; set; }
    public Material? MaterialOverlay { get; set; }
    public Material? MaterialOverride { get; set; }
    public float Transparency { get; set; }
}

public class MeshInstance3D : GeometryInstance3D
{
    private Mesh? _mesh;
    private readonly System.Collections.Generic.Dictionary<int, Material?> _surfaceOverrides = new();
    private float[] _blendValues = System.Array.Empty<float>();

    public Mesh? Mesh
    {
        get => _mesh;
        set { _mesh = value; _surfaceOverrides.Clear(); _blendValues = new float[(value as ArrayMesh)?.GetBlendShapeCount() ?? 0]; }
    }
    public Skin? Skin { get; set; }
    public NodePath Skeleton { get; set; } = new("..");

    /// <summary>
    /// Any surface number is accepted and stored, where Godot rejects an index beyond the mesh's
    /// surface count with an error.
    /// </summary>
    public void SetSurfaceOverrideMaterial(int surface, Material? material) => _surfaceOverrides[surface] = material;
    public Material? GetSurfaceOverrideMaterial(int surface) => _surfaceOverrides.GetValueOrDefault(surface);
    public int GetSurfaceOverrideMaterialCount() => _mesh?.GetSurfaceCount() ?? 0;
    /// <summary>MaterialOverride, else the surface override, else the mesh's surface material.</summary>
    public Material? GetActiveMaterial(int surface) => MaterialOverride ?? GetSurfaceOverrideMaterial(surface) ?? _mesh?.SurfaceGetMaterial(surface);

    public int GetBlendShapeCount() => _blendValues.Length;
    /// <summary>The index of the mesh's blend shape with that name, or -1.</summary>
    public int FindBlendShapeByName(StringName name)
    {
        if (_mesh is not ArrayMesh mesh) return -1;
        for (int i = 0; i < mesh.GetBlendShapeCount(); i++) if (mesh.GetBlendShapeName(i) == name) return i;
        return -1;
    }
    public float GetBlendShapeValue(int blendShapeIdx) => blendShapeIdx >= 0 && blendShapeIdx < _blendValues.Length ? _blendValues[blendShapeIdx] : 0f;
    public void SetBlendShapeValue(int blendShapeIdx, float value)
    {
        if (blendShapeIdx < 0 || blendShapeIdx >= _blendValues.Length) { GD.PushError($"Blend shape index {blendShapeIdx} out of range."); return; }
        _blendValues[blendShapeIdx] = value;
    }
}

public class MultiMeshInstance3D : GeometryInstance3D
{
    public MultiMesh? Multimesh { get; set; }
}

/// <summary>Follows a bone only through whoever writes its Transform (the stand-in does not update it).</summary>
public class BoneAttachment3D : Node3D
{
    public int BoneIdx { get; set; } = -1;
    public string BoneName { get; set; } = "";
}

/// <summary>Bones with names, parents, rests and poses. A pose is position · rotation · scale.</summary>
public class Skeleton3D : Node3D
{
    private sealed class Bone
    {
        public string Name = "";
        public int Parent = -1;
        public Transform3D Rest = Transform3D.Identity;
        public Vector3 Position;
        public Quaternion Rotation = Quaternion.Identity;
        public Vector3 Scale = Vector3.One;
    }
    private readonly List<Bone> _bones = new();

    /// <summary>
    /// Bad bone indices throw ArgumentOutOfRangeException here, whereas Godot pushes an error and
    /// the call returns a default value, so callers that survive a bad index in Godot stop here.
    /// </summary>
    private Bone At(int bone) => bone >= 0 && bone < _bones.Count ? _bones[bone] : throw new ArgumentOutOfRangeException(nameof(bone), $"Bone index {bone} out of range (count {_bones.Count}).");

    /// <summary>Adds a bone with an identity rest and pose and no parent; returns its index.</summary>
    public int AddBone(string name) { _bones.Add(new Bone { Name = name }); return _bones.Count - 1; }
    public void ClearBones() => _bones.Clear();
    public int GetBoneCount() => _bones.Count;
    public string GetBoneName(int boneIdx) => At(boneIdx).Name;
    public void SetBoneName(int boneIdx, string name) => At(boneIdx).Name = name;
    /// <summary>The index of the bone with that name, or -1.</summary>
    public int FindBone(string name) => _bones.FindIndex(b => b.Name == name);
    public int GetBoneParent(int boneIdx) => At(boneIdx).Parent;
    public void SetBoneParent(int boneIdx, int parentIdx)
    {
        // This walks up from the new parent and throws when it reaches the bone itself. A parent
        // index out of range also throws through At. Godot does not raise C# exceptions for these
        // cases; it reports engine errors.
        for (int p = parentIdx; p >= 0; p = At(p).Parent) if (p == boneIdx) throw new InvalidOperationException("Bone parent would form a cycle.");
        At(boneIdx).Parent = parentIdx;
    }

    public Transform3D GetBoneRest(int boneIdx) => At(boneIdx).Rest;
    public void SetBoneRest(int boneIdx, Transform3D rest) => At(boneIdx).Rest = rest;
    public Transform3D GetBoneGlobalRest(int boneIdx) { var b = At(boneIdx); return b.Parent >= 0 ? GetBoneGlobalRest(b.Parent) * b.Rest : b.Rest; }

    public Transform3D GetBonePose(int boneIdx) { var b = At(boneIdx); return new(new Basis(b.Rotation) * Basis.FromScale(b.Scale), b.Position); }
    /// <summary>Stores the pose split into position, rotation and scale.</summary>
    public void SetBonePose(int boneIdx, Transform3D pose)
    {
        var b = At(boneIdx);
        (b.Position, b.Rotation, b.Scale) = (pose.Origin, pose.Basis.GetRotationQuaternion(), pose.Basis.Scale);
    }
    public Vector3 GetBonePosePosition(int boneIdx) => At(boneIdx).Position;
    public Quaternion GetBonePoseRotation(int boneIdx) => At(boneIdx).Rotation;
    public Vector3 GetBonePoseScale(int boneIdx) => At(boneIdx).Scale;
    public void SetBonePosePosition(int boneIdx, Vector3 position) => At(boneIdx).Position = position;
    public void SetBonePoseRotation(int boneIdx, Quaternion rotation) => At(boneIdx).Rotation = rotation;
    public void SetBonePoseScale(int boneIdx, Vector3 scale) => At(boneIdx).Scale = scale;

    /// <summary>The pose in skeleton space: the parent chain's poses multiplied down to this bone.</summary>
    public Transform3D GetBoneGlobalPose(int boneIdx) { var b = At(boneIdx); return b.Parent >= 0 ? GetBoneGlobalPose(b.Parent) * GetBonePose(boneIdx) : GetBonePose(boneIdx); }
    public void SetBoneGlobalPose(int boneIdx, Transform3D pose)
    {
        int parent = At(boneIdx).Parent;
        SetBonePose(boneIdx, parent >= 0 ? GetBoneGlobalPose(parent).AffineInverse() * pose : pose);
    }

    public void ResetBonePose(int boneIdx) => SetBonePose(boneIdx, At(boneIdx).Rest);
    public void ResetBonePoses() { for (int i = 0; i < _bones.Count; i++) ResetBonePose(i); }
}

/// <summary>A perspective camera looking down its local -Z, with a vertical field of view (Keep Height).</summary>
public class Camera3D : Node3D
{
    public float Fov { get; set; } = 75f;
    public float Near { get; set; } = 0.05f;
    public float Far { get; set; } = 4000f;
    public bool Current { get; set; }

    /// <summary>
    /// Without a viewport the stub projects onto a fixed 1152×648 screen, while Godot's camera
    /// outside the scene tree reports an error and returns a zero vector.
    /// </summary>
    private Vector2 ScreenSize => GetViewport()?.GetVisibleRect().Size ?? new Vector2(1152, 648);

    /// <summary>True when the point lies behind the near plane.</summary>
    public bool IsPositionBehind(Vector3 worldPoint)
    {
        var t = GlobalTransform;
        return (-t.Basis.Z).Dot(worldPoint - t.Origin) < Near;
    }

    /// <summary>The pixel where a world point is drawn, origin at the top-left of the viewport.</summary>
    public Vector2 UnprojectPosition(Vector3 worldPosition)
    {
        var view = GlobalTransform.AffineInverse() * worldPosition;
        var size = ScreenSize;
        float f = 1f / MathF.Tan(Mathf.DegToRad(Fov) * 0.5f), depth = -view.Z;
        float x = view.X * f / (size.X / size.Y) / depth, y = view.Y * f / depth;
        return new Vector2((x + 1f) * 0.5f * size.X, (1f - y) * 0.5f * size.Y);
    }
}

// ---------------------------------------------------------------- animation

/// <summary>Tracks of timed keys. Edits raise Changed.</summary>
public class Animation : Resource
{
    public enum TrackType : long { Value = 0, Position3D = 1, Rotation3D = 2, Scale3D = 3, BlendShape = 4, Method = 5, Bezier = 6, Audio = 7, Animation = 8 }
    public enum InterpolationType : long { Nearest = 0, Linear = 1, Cubic = 2, LinearAngle = 3, CubicAngle = 4 }
    public enum LoopModeEnum : long { None = 0, Linear = 1, Pingpong = 2 }

    private sealed class Track
    {
        public TrackType Type;
        public NodePath Path = new("");
        public bool Enabled = true, LoopWrap = true;
        public InterpolationType Interpolation = InterpolationType.Linear;
        public readonly List<(double Time, Variant Value, float Transition)> Keys = new();
    }
    private readonly List<Track> _tracks = new();
    private float _length = 1f;
    private LoopModeEnum _loopMode;

    /// <summary>
    /// Any length is stored as given, while Godot raises a length below its minimum of 0.001
    /// seconds to that minimum.
    /// </summary>
    public float Length { get => _length; set { _length = value; EmitChanged(); } }
    public LoopModeEnum LoopMode { get => _loopMode; set { _loopMode = value; EmitChanged(); } }

    public int GetTrackCount() => _tracks.Count;
    public int AddTrack(TrackType type, int atPosition = -1)
    {
        var track = new Track { Type = type };
        if (atPosition < 0 || atPosition > _tracks.Count) atPosition = _tracks.Count;
        _tracks.Insert(atPosition, track);
        EmitChanged();
        return atPosition;
    }
    public void RemoveTrack(int trackIdx) { _tracks.RemoveAt(trackIdx); EmitChanged(); }
    /// <summary>
    /// A bad track index throws ArgumentOutOfRangeException from the list, whereas Godot pushes an
    /// error and returns a default.
    /// </summary>
    private Track At(int track) => _tracks[track];

    public TrackType TrackGetType(int trackIdx) => At(trackIdx).Type;
    public NodePath TrackGetPath(int trackIdx) => new(At(trackIdx).Path.ToString());
    public void TrackSetPath(int trackIdx, NodePath path) { At(trackIdx).Path = new(path.ToString()); EmitChanged(); }
    public bool TrackIsEnabled(int trackIdx) => At(trackIdx).Enabled;
    public void TrackSetEnabled(int trackIdx, bool enabled) { At(trackIdx).Enabled = enabled; EmitChanged(); }
    public bool TrackIsCompressed(int trackIdx) => false;
    public InterpolationType TrackGetInterpolationType(int trackIdx) => At(trackIdx).Interpolation;
    public void TrackSetInterpolationType(int trackIdx, InterpolationType interpolation) { At(trackIdx).Interpolation = interpolation; EmitChanged(); }
    public bool TrackGetInterpolationLoopWrap(int trackIdx) => At(trackIdx).LoopWrap;
    public void TrackSetInterpolationLoopWrap(int trackIdx, bool interpolation) { At(trackIdx).LoopWrap = interpolation; EmitChanged(); }

    /// <summary>Inserts a key in time order (a key at the same time is replaced); returns its index.</summary>
    public int TrackInsertKey(int trackIdx, double time, Variant key, float transition = 1f)
    {
        var keys = At(trackIdx).Keys;
        int index = keys.FindIndex(k => k.Time >= time);
        if (index >= 0 && keys[index].Time == time) keys[index] = (time, key, transition);
        else keys.Insert(index < 0 ? index = keys.Count : index, (time, key, transition));
        EmitChanged();
        return index;
    }
    public int PositionTrackInsertKey(int trackIdx, double time, Vector3 position) => TrackInsertKey(trackIdx, time, position);
    public int RotationTrackInsertKey(int trackIdx, double time, Quaternion rotation) => TrackInsertKey(trackIdx, time, rotation);
    public int ScaleTrackInsertKey(int trackIdx, double time, Vector3 scale) => TrackInsertKey(trackIdx, time, scale);
    public int BlendShapeTrackInsertKey(int trackIdx, double time, float amount) => TrackInsertKey(trackIdx, time, amount);
    public int TrackGetKeyCount(int trackIdx) => At(trackIdx).Keys.Count;
    public double TrackGetKeyTime(int trackIdx, int keyIdx) => At(trackIdx).Keys[keyIdx].Time;
    public Variant TrackGetKeyValue(int trackIdx, int keyIdx) => At(trackIdx).Keys[keyIdx].Value;
    public float TrackGetKeyTransition(int trackIdx, int keyIdx) => At(trackIdx).Keys[keyIdx].Transition;

    /// <summary>
    /// The track's value at a time: the neighbouring keys blended (Linear) or the key at or before it
    /// (Nearest); before the first or after the last key, that key. Loop wrap is not modelled.
    /// </summary>
    internal Variant Sample(int trackIdx, double time)
    {
        var track = At(trackIdx);
        var keys = track.Keys;
        if (keys.Count == 0) return default;
        int right = keys.FindIndex(k => k.Time > time);
        if (right == 0) return keys[0].Value;
        if (right < 0) return keys[^1].Value;
        var (t0, v0, _) = keys[right - 1];
        var (t1, v1, _) = keys[right];
        // Cubic, LinearAngle and CubicAngle tracks all blend linearly here, while Godot
        // interpolates them cubically or along the shortest angle.
        if (track.Interpolation == InterpolationType.Nearest || t1 <= t0) return v0;
        float w = (float)((time - t0) / (t1 - t0));
        return v0.VariantType switch
        {
            Variant.Type.Vector3 => v0.AsVector3().Lerp(v1.AsVector3(), w),
            Variant.Type.Quaternion => v0.AsQuaternion().Slerp(v1.AsQuaternion(), w),
            Variant.Type.Float or Variant.Type.Int => Mathf.Lerp(v0.AsDouble(), v1.AsDouble(), w),
            _ => v0,
        };
    }
}

public class AnimationLibrary : Resource
{
    internal readonly System.Collections.Generic.Dictionary<string, Animation> Animations = new();
    /// <summary>
    /// The name is not checked and an existing clip of that name is replaced. Godot rejects names
    /// containing characters such as "/" or "," with an error.
    /// </summary>
    public Error AddAnimation(StringName name, Animation animation) { Animations[name.ToString()] = animation; return Error.Ok; }
    public bool HasAnimation(StringName name) => Animations.ContainsKey(name.ToString());
    public Animation? GetAnimation(StringName name) => Animations.GetValueOrDefault(name.ToString());
}

/// <summary>Holds animation libraries; names are "clip" in the default library "" or "library/clip".</summary>
public class AnimationMixer : Node
{
    public enum AnimationCallbackModeProcess : long { Physics = 0, Idle = 1, Manual = 2 }
    private readonly System.Collections.Generic.Dictionary<string, AnimationLibrary> _libraries = new();
    public AnimationCallbackModeProcess CallbackModeProcess { get; set; } = AnimationCallbackModeProcess.Idle;
    public NodePath RootNode { get; set; } = new("..");

    /// <summary>
    /// A library with a taken name is replaced and Ok returned, where Godot refuses a name already
    /// in use with an error code.
    /// </summary>
    public Error AddAnimationLibrary(StringName name, AnimationLibrary library) { _libraries[name.ToString()] = library; return Error.Ok; }
    public Animation? GetAnimation(StringName name)
    {
        string text = name.ToString();
        int slash = text.IndexOf('/');
        string library = slash < 0 ? "" : text[..slash], clip = slash < 0 ? text : text[(slash + 1)..];
        return _libraries.TryGetValue(library, out var lib) ? lib.GetAnimation(clip) : null;
    }
    public bool HasAnimation(StringName name) => GetAnimation(name) is not null;
}

/// <summary>
/// Plays nothing by itself (no process loop). Seek with update applies the current clip's
/// Position/Rotation/Scale tracks to Skeleton3D bones and BlendShape tracks to MeshInstance3D
/// nodes found under RootNode; other track types stay inert.
/// </summary>
public class AnimationPlayer : AnimationMixer
{
    public delegate void CurrentAnimationChangedEventHandler(string name);
    public event CurrentAnimationChangedEventHandler? CurrentAnimationChanged;
    private string _current = "";
    private bool _playing;
    private double _position;

    /// <summary>
    /// The name stays set after Stop, whereas Godot reports an empty string when no animation is
    /// playing.
    /// </summary>
    public string CurrentAnimation => _current;
    public double CurrentAnimationPosition => _position;
    public bool IsPlaying() => _playing;

    /// <summary>
    /// customBlend and customSpeed are ignored: no blending or speed is kept, and nothing advances
    /// the position after the call.
    /// </summary>
    public void Play(StringName? name = null, double customBlend = -1, float customSpeed = 1f, bool fromEnd = false)
    {
        string clip = name is null || name.IsEmpty ? _current : name.ToString();
        var animation = GetAnimation(clip);
        if (animation is null) { GD.PushError($"Animation not found: {clip}"); return; }
        _playing = true;
        _position = fromEnd ? animation.Length : 0;
        if (clip != _current) { _current = clip; CurrentAnimationChanged?.Invoke(clip); }
    }
    public void Stop(bool keepState = false) { _playing = false; if (!keepState) _position = 0; }

    /// <summary>
    /// updateOnly is ignored. In Godot, it leaves method, audio and animation playback tracks
    /// unprocessed, but those track types never take effect in this stub anyway.
    /// </summary>
    public void Seek(double seconds, bool update = false, bool updateOnly = false)
    {
        _position = seconds;
        if (!update || GetAnimation(_current) is not { } animation || GetNodeOrNull(RootNode) is not { } root) return;
        for (int t = 0; t < animation.GetTrackCount(); t++)
        {
            if (!animation.TrackIsEnabled(t) || animation.TrackGetKeyCount(t) == 0) continue;
            var path = animation.TrackGetPath(t);
            if (path.GetSubNameCount() != 1) continue;
            var target = root.GetNodeOrNull(path.GetConcatenatedNames());
            string property = path.GetSubName(0)!;
            var value = animation.Sample(t, seconds);
            switch (animation.TrackGetType(t))
            {
                case Animation.TrackType.Position3D when target is Skeleton3D s && s.FindBone(property) is var b and >= 0: s.SetBonePosePosition(b, value.AsVector3()); break;
                case Animation.TrackType.Rotation3D when target is Skeleton3D s && s.FindBone(property) is var b and >= 0: s.SetBonePoseRotation(b, value.AsQuaternion()); break;
                case Animation.TrackType.Scale3D when target is Skeleton3D s && s.FindBone(property) is var b and >= 0: s.SetBonePoseScale(b, value.AsVector3()); break;
                case Animation.TrackType.BlendShape when target is MeshInstance3D m && m.FindBlendShapeByName(property) is var i and >= 0: m.SetBlendShapeValue(i, value.AsSingle()); break;
            }
        }
    }
}
