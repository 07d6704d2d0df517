/*
 * Turns a compiled blend tree into skeleton bone poses and mesh blend-shape values. Install
 * captures the rig's bone rests and the morph list, then compiles the dictionary tree into Graph
 * nodes, binding native clips to keyframe caches on the way. Sample walks down while exactly one
 * child carries weight; a lone clip leaf is sampled by itself, and anything else is evaluated
 * recursively from the root into per-node pose buffers. Only values that differ are then written
 * back to the scene. Native keyframe caches are shared across all evaluators in a static map,
 * counted by users and invalidated by a version bump whenever the animation resource changes.
 */
using Godot;
using System;
using System.Collections.Generic;
using Variant = Godot.Variant;
using GodotArray = Godot.Collections.Array;
using GodotDictionary = Godot.Collections.Dictionary;

namespace Protocol1401.Presentation;

/// <summary>
/// Evaluates the generic blend graph emitted by the presentation compiler.
/// Leaf clips are sampled from native keyframes, an animation player or an authored pose sampler.
/// </summary>
public partial class BlendPoseEvaluator : RefCounted
{
	/// <summary>
	/// One authored morph entry prepared at install time.
	/// </summary>
	/// <param name="Mesh">Mesh instance that owns the blend shape.</param>
	/// <param name="Index">Blendshape index within the resolved set.</param>
	/// <param name="Rest">Pose-independent value restored before a leaf is sampled.</param>
	private sealed record Morph(MeshInstance3D Mesh, int Index, float Rest);
	/// <summary>
	/// Runtime graph node compiled from the canonical blend tree (or one imported clip leaf).
	/// </summary>
	private sealed class Graph
	{
		/// <summary>
		/// Kinds the code branches on are "clip", "blend1d", "direction2d", "mask" and "additive";
		/// any other composite kind gives every child weight 1.
		/// </summary>
		internal string Kind = "clip";
		internal string Parameter = "speed";
		internal string AngleParameter = "move_angle";
		/// <summary>
		/// Position of this child on a blend1d parent's axis; Weights expects siblings in ascending
		/// order of this value.
		/// </summary>
		internal float Value;
		internal string ClipId = "";
		internal float Duration;
		/// <summary>
		/// With Angle, places this child at (sin Angle, cos Angle) * Speed for a direction2d
		/// parent.
		/// </summary>
		internal float Speed = 1f;
		internal float Angle;
		/// <summary>
		/// Layer strength used by mask and additive nodes when Parameter names none of the known
		/// inputs.
		/// </summary>
		internal float LayerWeight = 1f;
		internal bool SingleDirection;
		internal float Direction;
		internal Graph[] Children = System.Array.Empty<Graph>();
		/// <summary>
		/// Per-child scratch weights, rewritten by each call to Weights.
		/// </summary>
		internal float[] Weights = System.Array.Empty<float>();
		internal float[] Morphs = System.Array.Empty<float>();
		/// <summary>
		/// Output buffers sized at compile time to the bone count and morph count, reused on every
		/// sample.
		/// </summary>
		internal Transform3D[] Poses = System.Array.Empty<Transform3D>();
		/// <summary>
		/// One byte per bone; in a mask node, a zero byte keeps the pose already accumulated for
		/// that bone.
		/// </summary>
		internal byte[] Mask = System.Array.Empty<byte>();
		internal AnimationPlayer Player;
		internal NativeClip NativeClip;
		internal AuthoredPoseSampler Sampler;
		/// <summary>
		/// True when the node's "parts" list contains the installed component; only then does a
		/// mask node blend morphs.
		/// </summary>
		internal bool PartMask;
		internal StringName Clip = null;
	}

	/// <summary>
	/// Compiled keyframe branch for one native clip and imported node/value.
	/// </summary>
	/// <param name="Type">Native Animation track type (position, rotation, scale or blend shape).</param>
	/// <param name="Path">Unresolved track target node path.</param>
	/// <param name="Property">Bone or blend shape name taken from the track subname.</param>
	private sealed record NativeChannel(Animation.TrackType Type, string Path, string Property, double[] Times, Vector3[] Vectors, Quaternion[] Rotations, float[] Scalars, bool Linear, bool Wrap);
	/// <summary>
	/// Preprocessed native keyframes (compiled once per asset change).
	/// </summary>
	/// <param name="Duration">Native clip duration used as the animation timeline normative length.</param>
	private sealed record NativeKeys(double Duration, NativeChannel[] Channels);
	/// <summary>
	/// Asset cache entry for a native animation resource (valid against asset version/usage).
	/// </summary>
	private sealed class NativeCache(Animation resource)
	{
		internal readonly Animation Resource = resource;
		/// <summary>
		/// Incremented on every resource change so that a NativeClip bound against an older version
		/// stops sampling.
		/// </summary>
		internal int Version;
		/// <summary>
		/// Counts bound NativeClips across all evaluators; at zero the cache is unhooked and
		/// removed from the map.
		/// </summary>
		internal int Users;
		internal bool Compiled;
		internal NativeKeys Keys;
		/// <summary>
		/// Subscribed to the resource's Changed signal, so any edit forces ReadNativeKeys to run
		/// again on the next bind.
		/// </summary>
		internal void Changed()
		{
			Version++;
			Compiled = false;
			Keys = null;
		}
	}
	/// <summary>
	/// Link between a native clip channel and a concrete scene node/property index.
	/// </summary>
	/// <param name="Index">Bone/morph index resolved for the target node.</param>
	private sealed record NativeBinding(NativeChannel Channel, int Index);
	/// <summary>
	/// Prepared native clip bound to a live scene graph node.
	/// </summary>
	/// <param name="Version">Asset version the bindings were resolved against.</param>
	private sealed record NativeClip(NativeCache Cache, int Version, NativeKeys Keys, NativeBinding[] Bindings, Vector3[] Positions, Quaternion[] Rotations, Vector3[] Scales);
	/// <summary>
	/// Static, so evaluators that bind the same Animation share one compiled key set.
	/// </summary>
	private static readonly Dictionary<Animation, NativeCache> NativeAnimations = [];

	/// <summary>
	/// _rests holds each bone's rest transform, and _excluded runs parallel to _morphs.
	/// </summary>
	private Skeleton3D _rig = null;
	private Graph _root = null;
	private Morph[] _morphs = System.Array.Empty<Morph>();
	private Transform3D[] _rests = System.Array.Empty<Transform3D>();
	private bool[] _excluded = System.Array.Empty<bool>();
	private readonly GodotArray _allBones = [];

	private static Variant Get(GodotDictionary d, string key, Variant fallback)
	{
		return d.TryGetValue(PresentationKeys.Value(key), out Variant value) ? value : fallback;
	}

	/// <summary>
	/// Bone rests and morph entries are captured before Compile runs, because Compile sizes its
	/// buffers from them and BindNativeClip resolves morph bindings against _morphs.
	/// </summary>
	public void Install(Skeleton3D rig, GodotDictionary root, GodotArray morphs, string component)
	{
		using (root)
		using (morphs)
		{
			// Drops the previous tree's native cache users before the new tree binds its own.
			ReleaseGraph(_root);
			_rig = rig;
			_rests = new Transform3D[rig.GetBoneCount()];
			for (int b = 0; b < _rests.Length; b++) _rests[b] = rig.GetBoneRest(b);
			_morphs = new Morph[morphs.Count];
			for (int i = 0; i < morphs.Count; i++)
			{
				using Variant item = morphs[i];
				using GodotDictionary d = item.AsGodotDictionary();
				using Variant meshValue = d[PresentationKeys.Value("mesh")];
				// The mesh, index and rest keys are read without fallbacks, so every morph entry
				// must carry all three.
				_morphs[i] = new Morph((MeshInstance3D)meshValue.AsGodotObject(), (int)d[PresentationKeys.Value("index")], (float)d[PresentationKeys.Value("rest")]);
			}
			_root = Compile(root, component);
			// Reinstalling clears every exclusion made through ExcludeMorphs.
			_excluded = new bool[_morphs.Length];
		}
	}

	private static string Text(GodotDictionary data, string key, string fallback)
	{
		if (!data.TryGetValue(PresentationKeys.Value(key), out Variant value)) return fallback;
		using (value) return value.AsString();
	}

	private Graph Compile(GodotDictionary data, string component)
	{
		string kind = Text(data, "kind", "clip");
		Graph node = new()
		{
			Kind = kind,
			Parameter = Text(data, "parameter", kind is "mask" or "additive" ? "" : "speed"),
			AngleParameter = Text(data, "angle_parameter", "move_angle"),
			Value = (float)Get(data, "value", 0f),
			Speed = (float)Get(data, "speed", 1f),
			Angle = (float)Get(data, "angle", 0f),
			LayerWeight = (float)Get(data, "weight", 1f),
			SingleDirection = (bool)Get(data, "single_direction", false),
			Direction = (float)Get(data, "direction", 0f),
			Poses = new Transform3D[_rests.Length],
			Morphs = new float[_morphs.Length]
		};
		// A native clip leaf with no player, or with a failed bind, keeps a null NativeClip and is
		// sampled through playback instead.
		if (node.Kind == "clip")
		{
			using Variant itemValue = data[PresentationKeys.Value("item")];
			using GodotDictionary item = itemValue.AsGodotDictionary();
			node.Duration = (float)item[PresentationKeys.Value("duration")];
			if ((bool)item[PresentationKeys.Value("native")])
			{
				using Variant playerValue = item[PresentationKeys.Value("player")];
				node.Player = playerValue.AsGodotObject() as AnimationPlayer;
				using Variant clipValue = item[PresentationKeys.Value("qualified_clip")];
				node.ClipId = clipValue.AsString();
				node.Clip = new StringName(node.ClipId);
				if (node.Player is not null) node.NativeClip = BindNativeClip(node.Player, node.Clip, node.Duration);
			}
			else
			{
				using Variant samplerValue = item[PresentationKeys.Value("sampler")];
				node.Sampler = samplerValue.AsGodotObject() as AuthoredPoseSampler;
				using Variant clipValue = item[PresentationKeys.Value("clip")];
				node.ClipId = clipValue.AsString();
				node.Clip = new StringName(node.ClipId);
			}
		}
		else
		{
			using Variant childrenValue = data[PresentationKeys.Value("children")];
			using GodotArray children = childrenValue.AsGodotArray();
			node.Children = new Graph[children.Count];
			node.Weights = new float[children.Count];
			for (int i = 0; i < children.Count; i++)
			{
				using Variant child = children[i];
				using GodotDictionary d = child.AsGodotDictionary();
				node.Children[i] = Compile(d, component);
			}
			// Every composite node, not only mask nodes, must carry a "mask" entry.
			node.Mask = data[PresentationKeys.Value("mask")].AsByteArray();
			if (data.TryGetValue(PresentationKeys.Value("parts"), out Variant partsValue)) { using Variant parts = partsValue; using GodotArray partNames = partsValue.AsGodotArray(); using Variant componentValue = (Variant)component; node.PartMask = partNames.Contains(componentValue); }
		}
		return node;
	}

	/// <summary>
	/// Stops writing the given morph targets so gameplay can override them.
	/// </summary>
	public void ExcludeMorphs(GodotArray targets)
	{
		using (targets)
		foreach (Variant item in targets)
		{
			using Variant release = item;
			using GodotDictionary d = item.AsGodotDictionary();
			using Variant meshValue = d[PresentationKeys.Value("node")];
			GodotObject mesh = meshValue.AsGodotObject();
			int index = (int)d[PresentationKeys.Value("index")];
			// Every morph entry on that mesh with that blend-shape index is flagged, not just the
			// first.
			for (int i = 0; i < _morphs.Length; i++) if (_morphs[i].Mesh == mesh && _morphs[i].Index == index) _excluded[i] = true;
		}
	}

	public void Sample(double time, bool repeat, double speed, double moveAngle, double aimHeight, double stateTime, double phase)
	{
		// Regrows the exclusion flags if the morph list has changed size since they were
		// allocated.
		if (_excluded.Length != _morphs.Length) _excluded = new bool[_morphs.Length];
		Graph sampled = _root;
		// Descends only through blend1d, direction2d and other composite kinds; mask and additive
		// nodes always need full evaluation.
		while (sampled.Kind is not ("clip" or "mask" or "additive"))
		{
			Weights(sampled, (float)speed, (float)moveAngle, (float)aimHeight, (float)stateTime);
			// active ends as the sole child with positive weight, or -1 when none or more than one
			// child has weight.
			int active = -1; for (int i = 0; i < sampled.Weights.Length; i++) if (sampled.Weights[i] > 0f) { if (active >= 0) { active = -1; break; } active = i; }
			if (active < 0) break;
			sampled = sampled.Children[active];
		}
		if (sampled.Kind == "clip")
		{
			float localTime = SampleTime(sampled, (float)time, repeat, (float)phase);
			// If native keys can't be used, the leaf is played straight onto the rig and morphs
			// with no capture, and the method returns before the diff write below.
			if (!SampleNativeClip(sampled, localTime))
			{
				SampleLeaf(sampled, (float)time, repeat, (float)phase, false);
				return;
			}
		}
		else
		{
			// Evaluation restarts at _root rather than at the node where the walk stopped, so
			// _root's buffers hold the result.
			Evaluate(_root, (float)time, repeat, (float)speed, (float)moveAngle, (float)aimHeight, (float)stateTime, (float)phase);
		}
		Graph result = sampled.Kind == "clip" ? sampled : _root;
		// Change only values that actually differ.
		for (int i = 0; i < _rests.Length; i++) if (_rig.GetBonePose(i) != result.Poses[i]) _rig.SetBonePose(i, result.Poses[i]);
		// Excluded morphs are skipped so values set by gameplay stay in place.
		for (int i = 0; i < _morphs.Length; i++) if (!_excluded[i] && _morphs[i].Mesh.GetBlendShapeValue(_morphs[i].Index) != result.Morphs[i]) _morphs[i].Mesh.SetBlendShapeValue(_morphs[i].Index, result.Morphs[i]);
	}
	private static float Parameter(string name, float speed, float angle, float aim, float time, float fallback = 0f)
	{
		// Unknown names, including the empty default of mask and additive nodes, return fallback.
		return name switch { "speed" => speed, "move_angle" => angle, "aim_height" => aim, "state_time" => time, _ => fallback };
	}
	/// <summary>
	/// Unit direction from Angle (sin on x, cos on y) scaled by Speed gives the child's point in
	/// the 2D blend space.
	/// </summary>
	private static Vector2 Point(Graph node) => new Vector2(Mathf.Sin(node.Angle), Mathf.Cos(node.Angle)) * node.Speed;
	/// <summary>
	/// Fills node.Weights for the current inputs; weights need not sum to one, because Evaluate
	/// turns them into a running average. Kinds other than blend1d and direction2d give every child
	/// weight 1.
	/// </summary>
	private static void Weights(Graph node, float speed, float angle, float aim, float time)
	{
		float[] result = node.Weights; Graph[] c = node.Children; System.Array.Clear(result);
		float value = Parameter(node.Parameter, speed, angle, aim, time);
		if (node.Kind == "blend1d")
		{
			// Example with child values 0, 2, 4 and input 3: i=1 moves full weight to child 1,
			// then i=2 gives (3-2)/(4-2)=0.5 to child 2 and 0.5 to child 1. This step needs at
			// least one child.
			result[0] = 1f;
			for (int i = 1; i < c.Length; i++)
			{
				if (value >= c[i].Value) { result[i - 1] = 0f; result[i] = 1f; }
				else { result[i] = Mathf.Clamp((value - c[i - 1].Value) / Math.Max(0.00001f, c[i].Value - c[i - 1].Value), 0f, 1f); result[i - 1] = 1f - result[i]; break; }
			}
		}
		else if (node.Kind == "direction2d")
		{
			float sampledAngle = node.SingleDirection ? c.Length != 0 ? node.Angle : 0f : Parameter(node.AngleParameter, speed, angle, aim, time);
			// In single-direction mode the fixed Direction always wins over the angle chosen on
			// the line above.
			if (node.SingleDirection) sampledAngle = node.Direction;
			Vector2 target = new Vector2(Mathf.Sin(sampledAngle), Mathf.Cos(sampledAngle)) * value; float total = 0f;
			for (int i = 0; i < c.Length; i++)
			{
				Vector2 p = Point(c[i]); float w = 1f;
				// Gradient-band weight: for each other child, the projection of the target onto
				// the segment toward that child removes weight. Example: points (0,0) and (0,1)
				// with target (0,0.5) give each child 0.5.
				for (int j = 0; j < c.Length; j++) if (i != j) { Vector2 delta = Point(c[j]) - p; if (delta.LengthSquared() > 0.000001f) w = Math.Min(w, Mathf.Clamp(1f - (target - p).Dot(delta) / delta.LengthSquared(), 0f, 1f)); }
				result[i] = w; total += w;
			}
			// When every weight clamps to zero, the child whose point is nearest the target takes
			// full weight.
			if (total <= 0f) { int best = 0; float score = float.PositiveInfinity; for (int i = 0; i < c.Length; i++) { float d = target.DistanceSquaredTo(Point(c[i])); if (d < score) { score = d; best = i; } } result[best] = 1f; }
		}
		else Array.Fill(result, 1f);
	}

	private static float SampleTime(Graph node, float time, bool repeat, float phase)
	{
		// A non-negative phase is a fraction of the clip. Example: duration 2 and phase 0.25 give
		// 0.5; with negative phase, time 5 repeating over duration 2 gives 1.
		float sampled = phase >= 0f ? phase * node.Duration : time;
		return repeat ? Mathf.PosMod(sampled, node.Duration) : Mathf.Clamp(sampled, 0f, node.Duration);
	}

	/// <summary>
	/// Restores rest pose, samples clips, then lets this leaf report absolute output.
	/// </summary>
	private void SampleLeaf(Graph node, float time, bool repeat, float phase, bool capture)
	{
		float sampled = SampleTime(node, time, repeat, phase);
		// Native clip leaves read keyframes directly (no intermediate source pose).
		if (capture && SampleNativeClip(node, sampled)) return;
		// The rig and morphs go back to rest first, so channels the clip doesn't animate read as
		// rest in the capture.
		_rig.ResetBonePoses();
		node.Sampler?.ResetMorphs();
		for (int i = 0; i < _morphs.Length; i++) if (!_excluded[i] && _morphs[i].Mesh.GetBlendShapeValue(_morphs[i].Index) != _morphs[i].Rest) _morphs[i].Mesh.SetBlendShapeValue(_morphs[i].Index, _morphs[i].Rest);
		if (node.Player is not null)
		{
			NativePlayback.Sample(node.Player, node.Clip, node.ClipId, sampled);
		}
		else node.Sampler?.Sample(node.ClipId, sampled, 1.0, _allBones);
		// Without capture, the pose stays on the rig and in the meshes, and nothing is copied into
		// the node.
		if (!capture) return;
		for (int i = 0; i < _rests.Length; i++) node.Poses[i] = _rig.GetBonePose(i);
		for (int i = 0; i < _morphs.Length; i++) if (!_excluded[i]) node.Morphs[i] = _morphs[i].Mesh.GetBlendShapeValue(_morphs[i].Index);
	}

	private void Evaluate(Graph node, float time, bool repeat, float speed, float angle, float aim, float stateTime, float phase)
	{
		// A clip inside a blend is always captured so that its parent can mix its buffers.
		if (node.Kind == "clip") SampleLeaf(node, time, repeat, phase, true);
		else
		{
			Weights(node, speed, angle, aim, stateTime);
			float total = 0f;
			for (int i = 0; i < node.Children.Length; i++)
			{
				float weight = node.Weights[i];
				if (weight <= 0f) continue;
				Graph child = node.Children[i];
				Evaluate(child, time, repeat, speed, angle, aim, stateTime, phase);
				// The first child with weight is copied outright, with no blending against stale
				// buffer contents.
				if (total <= 0f)
				{
					System.Array.Copy(child.Poses, node.Poses, node.Poses.Length);
					System.Array.Copy(child.Morphs, node.Morphs, node.Morphs.Length);
				}
				else
				{
					// Running weighted average: with weights 0.5 and 0.5, the second child blends
					// at 0.5/(0.5+0.5)=0.5.
					float blend = weight / (total + weight);
					// Mask and additive layers ignore child weights and use the clamped parameter,
					// or LayerWeight, as the strength of each later child.
					if (node.Kind is "mask" or "additive") blend = Mathf.Clamp(Parameter(node.Parameter, speed, angle, aim, stateTime, node.LayerWeight), 0f, 1f);
					for (int b = 0; b < _rests.Length; b++)
					{
						if (node.Kind == "mask" && node.Mask[b] == 0) continue;
						Transform3D current = node.Poses[b];
						Transform3D next = child.Poses[b];
						if (node.Kind == "additive")
						{
							// The additive child is a delta from the rest pose.
							Transform3D rest = _rests[b];
							// Example: rest origin y=1, additive child y=1.2 and blend 0.5 move
							// the current origin up by 0.1.
							current.Origin += (next.Origin - rest.Origin) * blend;
							Quaternion rotation = current.Basis.GetRotationQuaternion() * Quaternion.Identity.Slerp(rest.Basis.GetRotationQuaternion().Inverse() * next.Basis.GetRotationQuaternion(), blend);
							Vector3 scale = current.Basis.Scale * Vector3.One.Lerp(next.Basis.Scale / rest.Basis.Scale, blend);
							current.Basis = new Basis(rotation).Scaled(scale);
							node.Poses[b] = current;
						}
						else node.Poses[b] = current.InterpolateWith(next, blend);
					}
					for (int m = 0; m < _morphs.Length; m++)
					{
						// Additive morphs add the child's offset from rest; mask nodes leave
						// morphs unchanged unless PartMask is set.
						if (node.Kind == "additive") node.Morphs[m] += (child.Morphs[m] - _morphs[m].Rest) * blend;
						else if (node.Kind != "mask" || node.PartMask) node.Morphs[m] = Mathf.Lerp(node.Morphs[m], child.Morphs[m], blend);
					}
				}
				total += weight;
			}
		}
	}
	/// <summary>
	/// Releases native cache users depth-first and clears the scene references held by each node.
	/// </summary>
	private static void ReleaseGraph(Graph graph)
	{
		if (graph == null) return;
		foreach (Graph child in graph.Children) ReleaseGraph(child);
		ReleaseNativeClip(graph.NativeClip);
		graph.Clip?.Dispose();
		graph.Player = null;
		graph.Sampler = null;
		graph.NativeClip = null;
	}
	/// <summary>
	/// Disposes the bone array and the object itself, so this instance can't be installed again
	/// afterwards.
	/// </summary>
	public void Release()
	{
		ReleaseGraph(_root);
		_allBones.Dispose();
		_root = null;
		_rig = null;
		_morphs = System.Array.Empty<Morph>();
		_rests = System.Array.Empty<Transform3D>();
		base.Dispose();
	}

	private static NativeClip UnboundNativeClip(NativeCache cache)
	{
		// Called on every failed bind as well as on release; a cache with no users is unhooked
		// from its resource and dropped, and null is returned for the caller's NativeClip.
		if (cache.Users == 0)
		{
			cache.Resource.Changed -= cache.Changed;
			NativeAnimations.Remove(cache.Resource);
		}
		return null;
	}

	private static void ReleaseNativeClip(NativeClip clip)
	{
		if (clip == null) return;
		// Matches the Users++ done at a successful bind.
		clip.Cache.Users--;
		UnboundNativeClip(clip.Cache);
	}
	/// <summary>
	/// Returns null, so that the whole animation falls back to playback, if any enabled track is
	/// not a position, rotation, scale or blend-shape track, uses other interpolation, is
	/// compressed, has a path without exactly one subname, or has a key with a transition other
	/// than 1. Disabled and empty tracks are skipped.
	/// </summary>
	private static NativeKeys ReadNativeKeys(Animation animation)
	{
		List<NativeChannel> channels = [];
		for (int t = 0; t < animation.GetTrackCount(); t++)
		{
			if (!animation.TrackIsEnabled(t)) continue;
			Animation.TrackType type = animation.TrackGetType(t);
			if (type is not (Animation.TrackType.Position3D or Animation.TrackType.Rotation3D or Animation.TrackType.Scale3D or Animation.TrackType.BlendShape)) return null;
			Animation.InterpolationType interpolation = animation.TrackGetInterpolationType(t);
			if (interpolation is not (Animation.InterpolationType.Nearest or Animation.InterpolationType.Linear)) return null;
			if (animation.TrackIsCompressed(t)) return null;
			int count = animation.TrackGetKeyCount(t);
			if (count == 0) continue;
			using NodePath path = animation.TrackGetPath(t);
			if (path.GetSubNameCount() != 1) return null;
			string nodePath = path.GetConcatenatedNames().ToString(), property = path.GetSubName(0).ToString();
			double[] times = new double[count];
			// Only the array matching the track type gets keys; the others stay empty, and the key
			// loop tests their lengths to pick a target.
			Vector3[] vectors = type == Animation.TrackType.Position3D || type == Animation.TrackType.Scale3D ? new Vector3[count] : [];
			Quaternion[] rotations = type == Animation.TrackType.Rotation3D ? new Quaternion[count] : [];
			float[] scalars = type == Animation.TrackType.BlendShape ? new float[count] : [];
			for (int key = 0; key < count; key++)
			{
				if (animation.TrackGetKeyTransition(t, key) != 1f) return null;
				times[key] = animation.TrackGetKeyTime(t, key);
				using Variant value = animation.TrackGetKeyValue(t, key);
				if (vectors.Length != 0) vectors[key] = value.AsVector3();
				else if (rotations.Length != 0) rotations[key] = value.AsQuaternion();
				else scalars[key] = (float)value.AsDouble();
			}
			// Wrapping applies only to linearly looping animations whose track also wraps its
			// interpolation.
			bool wrap = animation.LoopMode == Animation.LoopModeEnum.Linear && animation.TrackGetInterpolationLoopWrap(t);
			channels.Add(new NativeChannel(type, nodePath, property, times, vectors, rotations, scalars, interpolation == Animation.InterpolationType.Linear, wrap));
		}
		return new NativeKeys(animation.Length, channels.ToArray());
	}
	/// <summary>
	/// Returns null unless the cached keys exist, the animation length matches duration within
	/// 1e-5, and every channel resolves to an installed bone or morph.
	/// </summary>
	private NativeClip BindNativeClip(AnimationPlayer player, StringName name, float duration)
	{
		Animation animation = player.GetAnimation(name);
		if (!NativeAnimations.TryGetValue(animation, out NativeCache cache))
		{
			cache = new NativeCache(animation);
			// Ties the cache to resource edits so that bound clips go stale when the animation
			// changes.
			animation.Changed += cache.Changed;
			NativeAnimations.Add(animation, cache);
		}
		if (!cache.Compiled)
		{
			cache.Keys = ReadNativeKeys(animation);
			cache.Compiled = true;
		}
		NativeKeys keys = cache.Keys;
		// Unsupported tracks or a duration mismatch leave the clip on ordinary playback.
		if (keys is null || Math.Abs(keys.Duration - duration) > 0.00001) return UnboundNativeClip(cache);
		// Track paths are resolved from the player's root node, matching the paths stored in the
		// animation.
		Node owner = player.GetNode(player.RootNode);
		NativeBinding[] bindings = new NativeBinding[keys.Channels.Length];
		for (int i = 0; i < bindings.Length; i++)
		{
			NativeChannel channel = keys.Channels[i];
			using NodePath path = new(channel.Path);
			Node target = owner.GetNodeOrNull(path);
			int index = -1;
			if (channel.Type == Animation.TrackType.BlendShape)
			{
				// A blend-shape channel must target a mesh, and its index refers to the _morphs
				// entry for that mesh and shape, not to the raw blend-shape index.
				if (target is not MeshInstance3D mesh) return UnboundNativeClip(cache);
				using StringName morph = new StringName(channel.Property);
				int blendShape = mesh.FindBlendShapeByName(morph);
				for (int m = 0; m < _morphs.Length; m++) if (_morphs[m].Mesh == mesh && _morphs[m].Index == blendShape) { index = m; break; }
			}
			else if (target == _rig)
			{
				using StringName boneName = new(channel.Property);
				index = _rig.FindBone(boneName);
			}
			// A channel that targets neither an installed morph nor a bone of this rig leaves
			// index at -1, which aborts the whole bind.
			if (index < 0) return UnboundNativeClip(cache);
			bindings[i] = new NativeBinding(channel, index);
		}
		// Scratch arrays for position, rotation and scale are sized to the bone count and shared
		// by later samples of this clip.
		cache.Users++;
		return new NativeClip(cache, cache.Version, keys, bindings, new Vector3[_rests.Length], new Quaternion[_rests.Length], new Vector3[_rests.Length]);
	}
	private static void NativeInterval(NativeChannel channel, double sample, double duration, out int left, out int right, out float weight)
	{
		// Yields two key indices and a weight between them; a single key, or non-linear
		// interpolation, leaves weight 0, so the left key is used.
		double[] t = channel.Times; int last = t.Length - 1; left = right = 0; weight = 0f;
		if (last == 0) return;
		if (sample < t[0])
		{
			if (!channel.Wrap) return;
			// Before the first key on a wrapping track, the last key is shifted back by duration.
			// Example: keys at 0.2 and 1.8, duration 2, sample 0.1 give (0.1+0.2)/(0.2+0.2)=0.75
			// toward key 0.
			left = last; right = 0; double pre = t[last] - duration, post = t[0];
			if (channel.Linear && post > pre) weight = (float)Math.Clamp((sample - pre) / (post - pre), 0.0, 1.0);
		}
		else if (sample >= t[last])
		{
			left = right = last;
			if (!channel.Wrap) return;
			// After the last key on a wrapping track, blends toward the first key moved forward by
			// one duration.
			right = 0; double pre = t[last], post = t[0] + duration;
			if (channel.Linear && post > pre) weight = (float)Math.Clamp((sample - pre) / (post - pre), 0.0, 1.0);
		}
		else
		{
			int found = Array.BinarySearch(t, sample);
			// An exact key time uses that key alone; otherwise ~found is the first later key, and
			// left is the one before it.
			if (found >= 0) { left = right = found; return; }
			right = ~found; left = right - 1;
			if (channel.Linear && t[right] > t[left]) weight = (float)Math.Clamp((sample - t[left]) / (t[right] - t[left]), 0.0, 1.0);
		}
	}
	private bool SampleNativeClip(Graph node, double sample)
	{
		NativeClip clip = node.NativeClip;
		// A resource edit since binding makes the versions differ, and the caller then falls back
		// to playback.
		if (clip is null || clip.Version != clip.Cache.Version) return false;
		// Bones and morphs start at rest, so anything the clip doesn't animate stays at rest.
		for (int i = 0; i < _rests.Length; i++) { clip.Positions[i] = _rests[i].Origin; clip.Rotations[i] = _rests[i].Basis.GetRotationQuaternion(); clip.Scales[i] = _rests[i].Basis.Scale; }
		for (int i = 0; i < _morphs.Length; i++) node.Morphs[i] = _morphs[i].Rest;
		foreach (NativeBinding binding in clip.Bindings)
		{
			NativeChannel c = binding.Channel;
			NativeInterval(c, sample, clip.Keys.Duration, out int left, out int right, out float weight);
			int index = binding.Index;
			switch (c.Type)
			{
				case Animation.TrackType.Position3D: clip.Positions[index] = c.Vectors[left].Lerp(c.Vectors[right], weight); break;
				case Animation.TrackType.Rotation3D: clip.Rotations[index] = c.Rotations[left].Slerp(c.Rotations[right], weight); break;
				case Animation.TrackType.Scale3D: clip.Scales[index] = c.Vectors[left].Lerp(c.Vectors[right], weight); break;
				// Excluded morphs keep the rest value written above.
				case Animation.TrackType.BlendShape: if (!_excluded[index]) node.Morphs[index] = Mathf.Lerp(c.Scalars[left], c.Scalars[right], weight); break;
			}
		}
		// Each bone is rebuilt as rotation times scale, with the position as origin.
		for (int i = 0; i < _rests.Length; i++) node.Poses[i] = new Transform3D(new Basis(clip.Rotations[i]) * Basis.FromScale(clip.Scales[i]), clip.Positions[i]);
		return true;
	}
}
