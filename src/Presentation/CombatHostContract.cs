/*
 * Checks that Godot objects expose the methods the combat presentation expects, resolving each key
 * through PresentationKeys.Name before calling HasMethod. Host gaps are reported as text, while an
 * actor gap throws.
 */
using System;
using System.Collections.Generic;
using Godot;
using Protocol1401;

namespace Protocol1401.Presentation;

internal static class CombatHostContract {
	public const string TerrainHeight = "presentation_terrain_height";
	internal static readonly string[] Methods = { "presentation_context", "presentation_metric", "presentation_effect", "presentation_spatial", "presentation_bind_spawn", "presentation_command_event", "presentation_command_result", "presentation_interaction_result", "presentation_melee_contact", "presentation_projectile_contact", "presentation_smoke_radius", "presentation_corpse", "presentation_finish", "presentation_signal", "presentation_attack_vfx", "presentation_authored" };
	/// <summary>
	/// Lists the unresolved keys, not the resolved names, comma-separated; returns an empty string
	/// when every method exists.
	/// </summary>
	internal static string Missing(GodotObject host) { var m = new List<string>(); foreach (var method in Methods) if (!host.HasMethod(PresentationKeys.Name(method))) m.Add(method); return string.Join(", ", m); }
	/// <summary>
	/// The exception message carries the raw key after the prefix.
	/// </summary>
	internal static void ValidateActor(GodotObject actor) { if (!actor.HasMethod(PresentationKeys.Name(TerrainHeight))) throw new InvalidOperationException($"COMBAT_ACTOR_CONTRACT_MISSING:{TerrainHeight}"); }
}
