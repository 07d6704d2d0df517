/*
 * Decides each frame whether a rig's pose should update, throttling it by its height on screen in
 * pixels. Off-screen rigs update only when immediate, and visible rigs taller than 140 px update
 * every frame. Smaller rigs update every second or third frame. Each rig takes an ordinal from a
 * per-camera counter that resets every frame, so the order of calls within a frame sets its phase.
 * Independent rigs count separately from the rest.
 */
using Godot;
using System.Runtime.CompilerServices;

namespace Protocol1401.Presentation;

/// <summary>Shared frame schedule: one visible budget for rig controllers, with stable phase assignment.</summary>
public partial class PoseCadence : RefCounted
{
	private sealed class Schedule
	{
		internal ulong Frame = ulong.MaxValue;
		internal int HalfRate;
		internal int ThirdRate;
		internal int RigHalfRate;
		internal int RigThirdRate;
	}

	private static readonly ConditionalWeakTable<Camera3D, Schedule> Schedules = new();
	private bool _wasOnScreen;
	private ulong _assignedFrame = ulong.MaxValue;
	private Camera3D _assignedCamera;
	private int _assignedInterval;
	private int _ordinal;
	private bool _assignedRig;
	private ulong _sampledFrame = ulong.MaxValue;

	public bool ShouldUpdate(Camera3D camera, Vector3 origin, double height, bool immediate, bool independentRig)
	{
		var frame = Engine.GetProcessFrames();
		// Without a camera in the tree there is nothing to measure, so no throttling is applied.
		if (camera == null || !camera.IsInsideTree()) return true;
		var focus = origin + Vector3.Up * (float)height * 0.5f;
		// The rectangle is grown by 96 px, so rigs just past the screen edge still count as
		// visible.
		var envelope = camera.GetViewport().GetVisibleRect().Grow(96.0f);
		var visible = !camera.IsPositionBehind(focus) && envelope.HasPoint(camera.UnprojectPosition(focus));
		var appeared = visible && !_wasOnScreen;
		_wasOnScreen = visible;
		if (!visible) return immediate;
		var bottom = camera.UnprojectPosition(origin);
		var top = camera.UnprojectPosition(origin + Vector3.Up * (float)height);
		var pixels = bottom.DistanceTo(top);
		// For example, a rig 100 px tall gets interval 2.
		var interval = pixels < 90.0f ? 3 : pixels < 140.0f ? 2 : 1;
		if (immediate || appeared) _sampledFrame = frame;
		if (interval == 1) return true;
		if (_assignedFrame != frame || !ReferenceEquals(_assignedCamera, camera) || _assignedInterval != interval || _assignedRig != independentRig)
		{
			var schedule = Schedules.GetValue(camera, _ => new Schedule());
			if (schedule.Frame != frame) { schedule.Frame = frame; schedule.HalfRate = 0; schedule.ThirdRate = 0; schedule.RigHalfRate = 0; schedule.RigThirdRate = 0; }
			_ordinal = independentRig ? interval == 3 ? schedule.RigThirdRate++ : schedule.RigHalfRate++ :
				interval == 3 ? schedule.ThirdRate++ : schedule.HalfRate++;
			_assignedFrame = frame; _assignedCamera = camera; _assignedInterval = interval; _assignedRig = independentRig;
		}
		if (immediate || appeared) return true;
		// After the rig has sampled in this frame, a second call in the same frame returns false.
		if (_sampledFrame == frame) return false;
		// For example, with interval 3 and ordinal 4, the rig updates when frame % 3 is 1.
		var decision = frame % (ulong)interval == (ulong)_ordinal % (ulong)interval;
		if (decision) _sampledFrame = frame;
		return decision;
	}

	public void Release() { _assignedCamera = null; Dispose(); }
}
