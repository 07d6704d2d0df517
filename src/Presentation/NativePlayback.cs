/*
 * Remembers, per AnimationPlayer, which clip it last played, so Sample restarts playback only when
 * the clip differs or the player has stopped, and then seeks to the requested time.
 */
using Godot;
using System.Runtime.CompilerServices;

namespace Protocol1401.Presentation;

internal static class NativePlayback
{
	private static readonly ConditionalWeakTable<AnimationPlayer, State> Players = new();

	internal static void Sample(AnimationPlayer player, StringName name, string clip, double time)
	{
		var state = Players.GetValue(player, source =>
		{
			var value = new State();
			source.CurrentAnimationChanged += current => value.Clip = current.ToString();
			return value;
		});
		if (state.Clip != clip || !player.IsPlaying()) { player.Play(name); state.Clip = clip; }
		player.Seek(time, true);
	}

	private sealed class State
	{
		internal string Clip = "";
	}
}
