/*
 * Loads authored clips from Godot dictionaries into per-bone position and rotation tracks and
 * per-blend-shape value tracks, then layers them onto a skeleton and meshes at a given time and
 * weight. Install must run before Sample: it clears prior state, builds clips keyed by name, and
 * records each distinct blend shape once so ResetMorphs can restore rest values. Sample
 * interpolates between the two neighbouring samples and adds the result to the current pose.
 * Release clears everything and disposes the object.
 */
using System;
using System.Collections.Generic;
using Godot;
namespace Protocol1401.Presentation;
/// <summary>Plays back authored pose samples on a skeleton and its blend shapes.</summary>
public partial class AuthoredPoseSampler : RefCounted {
    /// <summary>
    /// Clips by name, compared ordinally, so names differing only in case stay separate.
    /// </summary>
    private readonly Dictionary<string, Clip> _clips = new(StringComparer.Ordinal);
    /// <summary>
    /// Every distinct mesh and blend-shape index used by any clip, with its rest value, for
    /// ResetMorphs.
    /// </summary>
    private readonly List<(MeshInstance3D Mesh, int Index, float RestValue)> _morphs = new();
    private Skeleton3D _rig = null;

    /// <summary>
    /// Disposes both input dictionaries when it finishes.
    /// </summary>
    public void Install(Skeleton3D rig, Godot.Collections.Dictionary document, Godot.Collections.Dictionary targets) {
        _rig = rig; _clips.Clear(); _morphs.Clear();
        using (document) using (targets) {
            using var clips = document[PresentationKeys.Value("clips")].AsGodotDictionary();
            // Keyed by mesh instance id and blend-shape index, so a blend shape shared by several
            // clips is stored in _morphs only once.
            var morphKeys = new HashSet<(ulong owner, int index)>();
            foreach (var entry in clips) {
                var name = entry.Key.AsString();
                using var data = entry.Value.AsGodotDictionary();
                using var samples = data[PresentationKeys.Value("samples")].AsGodotArray();
                var bones = new List<BoneTrack>();
                // Bone names come from the first sample only; names the rig lacks are skipped.
                using (var first = samples[0].AsGodotDictionary())
                foreach (var boneKey in first.Keys) {
                    using var key = boneKey;
                    var bone = rig.FindBone(key.AsString());
                    if (bone < 0) { continue; }
                    var positions = new Vector3[samples.Count]; var rotations = new Quaternion[samples.Count];
                    for (var i = 0; i < samples.Count; i++) { using var sample = samples[i].AsGodotDictionary(); using var values = sample[key].AsGodotArray();
                        // Each bone entry holds seven numbers: position x, y, z, then rotation
                        // quaternion x, y, z, w.
                        positions[i] = new((float)values[0], (float)values[1], (float)values[2]); rotations[i] = new((float)values[3], (float)values[4], (float)values[5], (float)values[6]); }
                    bones.Add(new(bone, positions, rotations));
                }
                var morphs = new List<MorphTrack>();
                if (data.TryGetValue(PresentationKeys.Value("morphs"), out var morphData))
                    using (morphData) using (var morphNames = morphData.AsGodotDictionary())
                    foreach (var morphEntry in morphNames) {
                        // Each morph name selects a target table in targets; each key under that
                        // morph then picks a target giving the mesh, blend-shape index and rest
                        // value.
                        using (var morphName = morphEntry.Key) using (var values = morphEntry.Value.AsGodotDictionary()) using (var owners = targets[morphName]) using (var targetList = owners.AsGodotDictionary()) foreach (var targetEntry in values) using (var key = targetEntry.Key) using (var rawSamples = targetEntry.Value.AsGodotArray()) using (var owner = targetList[key]) using (var target = owner.AsGodotDictionary()) {
                            if (target[PresentationKeys.Value("mesh")].AsGodotObject() is not MeshInstance3D mesh) continue;
                            var index = (int)target[PresentationKeys.Value("index")]; var rest = (float)target[PresentationKeys.Value("rest")];
                            var sampleValues = new float[rawSamples.Count];
                            for (var i = 0; i < sampleValues.Length; i++) sampleValues[i] = (float)rawSamples[i];
                            morphs.Add(new(mesh, index, rest, sampleValues));
                            if (morphKeys.Add((mesh.GetInstanceId(), index))) _morphs.Add((mesh, index, rest));
                        }
                    }
                _clips.Add(name, new((float)data[PresentationKeys.Value("duration")], samples.Count, bones.ToArray(), morphs.ToArray()));
            }
        }
    }

    public void Sample(string name, double time, double weight, Godot.Collections.Array selectedBones) {
        if (!_clips.TryGetValue(name, out var clip) || !GodotObject.IsInstanceValid(_rig)) return;
        // The time is normalised and mapped onto sample indices, e.g. 5 samples, duration 2, time
        // 1.25 gives 0.625 × 4 = 2.5.
        var phase = Mathf.Clamp((float)time / clip.Duration, 0, 1) * (clip.Samples - 1);
        // With phase 2.5, a = 2, b = 3, t = 0.5; at the end, phase 4 gives a = b = 4 and t = 0.
        var a = Math.Min((int)phase, clip.Samples - 1); var b = Math.Min(a + 1, clip.Samples - 1); var t = phase - a; var w = (float)weight;
        foreach (var morph in clip.Morphs) {
            var value = Mathf.Lerp(morph.Values[a], morph.Values[b], t);
            // Weight mixes the current blend value toward the sampled one; the value is written
            // only when it changes.
            var next = Mathf.Lerp(morph.Mesh.GetBlendShapeValue(morph.Index), value, w);
            if (morph.Mesh.GetBlendShapeValue(morph.Index) != next) morph.Mesh.SetBlendShapeValue(morph.Index, next);
        }
        foreach (var track in clip.Bones) {
            // An empty selection applies every track.
            if (selectedBones.Count > 0 && !selectedBones.Contains(track.Bone)) continue;
            var rotation = track.Rotations[a].Slerp(track.Rotations[b], t); var position = track.Positions[a].Lerp(track.Positions[b], t);
            // Additive: the weighted rotation is applied on top of the current pose, and the
            // weighted position offset is added below, so repeated calls accumulate.
            _rig.SetBonePoseRotation(track.Bone, _rig.GetBonePoseRotation(track.Bone) * Quaternion.Identity.Slerp(rotation, w));
            _rig.SetBonePosePosition(track.Bone, _rig.GetBonePosePosition(track.Bone) + position * w);
        }
    }
    /// <summary>
    /// Restores each still-valid blend shape to its rest value, writing only if it differs.
    /// </summary>
    public void ResetMorphs() { foreach (var morph in _morphs) if (GodotObject.IsInstanceValid(morph.Mesh) && morph.Mesh.GetBlendShapeValue(morph.Index) != morph.RestValue) morph.Mesh.SetBlendShapeValue(morph.Index, morph.RestValue); }
    /// <summary>
    /// Drops all clips, morphs and the rig reference before disposing.
    /// </summary>
    public void Release() { _clips.Clear(); _morphs.Clear(); _rig = null; Dispose(); }

    private sealed record BoneTrack(int Bone, Vector3[] Positions, Quaternion[] Rotations);
    private sealed record MorphTrack(MeshInstance3D Mesh, int Index, float Rest, float[] Values);
    private sealed record Clip(float Duration, int Samples, BoneTrack[] Bones, MorphTrack[] Morphs);
}
