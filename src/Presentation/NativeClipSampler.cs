/*
 * Samples named animation clips onto a skeleton by driving an AnimationPlayer manually and seeking
 * it, then blends the sampled bone poses against poses captured before sampling. Install must run
 * first: it sets manual processing, sizes the pose buffer to the bone count and empties the clip
 * cache. Clip lookups are cached per name, and Release disposes the cached names and drops all
 * references.
 */
using Godot;
using System;
using System.Collections.Generic;

namespace Protocol1401.Presentation;

/// <summary>Runs only on the currently presented rig, avoiding a second AnimationTree for LOD work.</summary>
public partial class NativeClipSampler : RefCounted
{
	private sealed record ClipInfo(Animation Animation, StringName Name);

	private Skeleton3D _rig;
	private AnimationPlayer _player;
	private Transform3D[] _poses = [];
	private readonly Dictionary<string, ClipInfo> _clips = new(StringComparer.Ordinal);

	public void Install(Skeleton3D rig, AnimationPlayer player)
	{
		_rig = rig;
		_player = player;
		// In manual mode the player advances only when driven, which here happens through the Seek
		// in NativePlayback.
		if (player != null) player.CallbackModeProcess = AnimationMixer.AnimationCallbackModeProcess.Manual;
		_poses = new Transform3D[rig.GetBoneCount()];
		ClearClips();
	}

	private ClipInfo Clip(string name)
	{
		if (!_clips.TryGetValue(name, out var clip))
		{
			using var lookupName = new StringName(name);
			clip = _player != null && _player.HasAnimation(lookupName)
				? new ClipInfo(_player.GetAnimation(lookupName), new StringName(name))
				: null;
			// A missing clip is cached as null, so later calls skip the HasAnimation lookup and
			// Sample returns false or Blend returns -1.
			_clips.Add(name, clip);
		}
		return clip;
	}

	public bool Sample(string name, double time, bool repeat)
	{
		// Bones are reset before the null check, so a missing clip still leaves the rig in its
		// rest pose.
		_rig.ResetBonePoses();
		var clip = Clip(name);
		if (clip == null) return false;
		NativePlayback.Sample(_player, clip.Name, name,
			repeat ? Mathf.PosMod(time, clip.Animation.Length) : Math.Clamp(time, 0.0, clip.Animation.Length));
		return true;
	}

	public double Blend(string name, double phase, double weight)
	{
		var clip = Clip(name);
		if (weight <= 0.0 || clip == null) return -1.0;
		for (var index = 0; index < _poses.Length; index++) _poses[index] = _rig.GetBonePose(index);
		var time = phase * clip.Animation.Length;
		Sample(name, time, true);
		for (var index = 0; index < _poses.Length; index++)
		{
			var sampledPose = _rig.GetBonePose(index);
			// Interpolates from the pose held before sampling toward the sample, so weight 1 keeps
			// the sample and 0.25 moves a quarter of the way.
			var blended = _poses[index].InterpolateWith(sampledPose, (float)weight);
			if (blended != sampledPose) _rig.SetBonePose(index, blended);
		}
		return time;
	}

	public void CapturePose()
	{
		for (var index = 0; index < _poses.Length; index++) _poses[index] = _rig.GetBonePose(index);
	}

	public void BlendCaptured(double weight)
	{
		// A weight of 1 or more keeps the current pose unchanged.
		if (weight >= 1.0) return;
		for (var index = 0; index < _poses.Length; index++)
			_rig.SetBonePose(index, _poses[index].InterpolateWith(_rig.GetBonePose(index), (float)weight));
	}

	private void ClearClips() { foreach (var clip in _clips.Values) clip?.Name.Dispose(); _clips.Clear(); }
	public void Release() { _rig = null; _player = null; ClearClips(); _poses = []; Dispose(); }
}
