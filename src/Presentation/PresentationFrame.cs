/*
 * Holds the latest frame output and compares its actors with the last seen version for each id.
 * New or unequal actors go into Changed, and ids no longer present go into Removed. A tick of zero
 * clears this history, so every actor counts as changed.
 */
using System.Collections.Generic;
using Protocol1401.Combat;

namespace Protocol1401.Presentation;

/// <summary>Authoritative snapshot plus compatibility changed/removed/live views.</summary>
internal sealed class PresentationFrame
{
	internal FrameOutput Frame;
	internal readonly List<ActorView> Changed = new();
	internal readonly List<long> Removed = new();
	private readonly Dictionary<long, ActorView> _previous = new();
	private readonly HashSet<long> _live = new();

	internal void Clear()
	{
		Frame = default;
		Changed.Clear();
		Removed.Clear();
		_previous.Clear();
		_live.Clear();
	}

	internal void Publish(FrameOutput frame)
	{
		Frame = frame;
		Changed.Clear();
		Removed.Clear();
		_live.Clear();
		if (frame.Tick == 0) _previous.Clear();
		foreach (var actor in frame.Actors)
		{
			_live.Add(actor.Id);
			if (!_previous.TryGetValue(actor.Id, out var previous) || previous != actor)
			{
				Changed.Add(actor);
				_previous[actor.Id] = actor;
			}
		}
		foreach (var id in _previous.Keys)
			if (!_live.Contains(id)) Removed.Add(id);
		// Removal happens after the loop over Keys, because changing the dictionary while
		// enumerating it would throw.
		foreach (var id in Removed) _previous.Remove(id);
	}
}
