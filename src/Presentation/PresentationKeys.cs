/*
 * Builds two lookup tables once, on first use of the class, that turn fixed string keys into
 * prebuilt Godot values. Values maps each listed key to a Variant holding that same string, and
 * Names maps it to a StringName. Callers pass the literal key to Value or Name and get the stored
 * object back, so the string is not converted again on each call. Names also holds the method
 * names from CombatHostContract.Methods and one terrain-height name, none of which have a Variant
 * entry.
 */
using System;
using System.Collections.Generic;
using Godot;

namespace Protocol1401.Presentation;

internal static class PresentationKeys
{
    /// <summary>
    /// Ordinal comparison makes lookups case-sensitive, so "Melee" and "melee", both in the list
    /// below, are separate entries.
    /// </summary>
    private static readonly Dictionary<string, Variant> Values = new(StringComparer.Ordinal);
    /// <summary>
    /// Holds every key in Values plus the extra names added after the loop.
    /// </summary>
    private static readonly Dictionary<string, StringName> Names = new(StringComparer.Ordinal);

    /// <summary>
    /// Each Add throws on a key that is already present. A repeated string in the list, or a
    /// CombatHostContract method name that matches a listed key, therefore fails type
    /// initialization, and every later use of the class then throws.
    /// </summary>
    static PresentationKeys()
    {
        foreach (var key in new[] {
            "metadata", "abilities", "death_effect_count", "AttackStartedFlag", "casts", "casts_by_skill", "skill_profile", "EffectAppliedFlag", "EffectVisualFlag", "Extension", "HpDamageFlag", "IdleProgramMoveFlag", "Issuer", "Melee", "MeleeCompletedFlag", "MeleeContactFlag", "MuzzleReleasedFlag", "Radius", "ShieldDamageFlag", "TerrainOperation", "ability_animation", "ability_metadata", "ability_move", "action_id", "action_names", "action_request", "actor", "actor_revision", "additive", "aim_direction", "aim_height", "air_cd", "air_left", "airborne", "alert", "allies", "ally", "amount", "anchor", "angle", "angle_parameter", "attack", "attack_cd", "attack_channels", "attack_interval_scale", "attack_pose", "attack_seq", "attack_state", "auto", "base_attack", "blend1d", "blocked", "blueprint_recipe_id", "boss_action", "boss_actions", "boss_phase", "bullet", "camera_id", "cameras", "cancel_channel", "cast", "cd", "channel_phases", "children", "clamped", "clear", "clip", "clips", "collision_radius", "color", "combat_traits", "command", "command_feedback", "command_generation", "command_seq", "commanded_airborne", "core_definition_id", "core_flags", "core_id", "core_owner_id", "core_pose", "core_team", "core_traits", "corpses", "crossfeed", "crouch", "damage", "damage_seq", "damage_taken", "dealt", "death", "death_time", "defeat", "defeated", "definition", "definition_id", "desired_facing", "despawn", "direct_control", "direction", "direction2d", "disabled_until", "duration", "effect", "effect_kind", "effects", "elbow", "elevation", "enemies", "enemy_id", "entity_key", "equipment_action", "equipment_fields", "error", "event_hint", "events", "explosion", "exposure", "facing", "finish", "flags", "flight", "flight_state", "from", "from3", "ground", "has_goal", "heal_link", "healed", "health_revision", "height", "hit", "hit_height", "hold_stance", "hp", "id", "idle_move_seq", "index", "interact", "interval_scale", "item", "kills", "kind", "kind_code", "landing", "last_muzzle", "left", "locked_target", "look", "mask", "max_hp", "mechanism_enabled", "mechanism_key", "mechanism_subdued", "mechanism_targetable", "mechanism_unbound", "melee_release", "mesh", "metrics", "morphs", "motion", "move", "move_angle", "move_speed", "movement_layer", "movement_noise", "movement_state", "muzzle", "name", "native", "native_warning", "node", "noise", "noise_radius", "noise_tick", "none", "objective_id", "objectives", "observation_memory", "owner_id", "p", "p3", "parameter", "parts", "path", "payload", "peek", "peek_until_tick", "phase_title", "player", "pose", "pose_revision", "position", "position3", "presentation", "presentation_tick", "previous_extent", "previous_facing", "previous_p3", "previous_position3", "profile", "program", "projectiles", "protected", "pulse", "qualified_clip", "radius", "reachable", "requested", "rescue", "rest", "result", "result_code", "revision", "role", "roster_id", "safe_landing", "sampler", "samples", "schema", "sensor_revision", "seq", "shell", "shield", "shielded", "single_direction", "smoke", "source_id", "spawn", "speed", "squad", "stance", "stand", "state_time", "stats", "status", "summon_id", "summons", "surface_up", "tactical", "taken", "takeoff", "target", "target_id", "team", "telegraphs", "terrain", "terrain_body", "tick", "time", "to3", "total", "turning", "value", "velocity", "velocity3", "vfx", "visible", "weight", "wrist",
            "melee", "ranged", "channel", "started_tick", "next_release_tick", "last_release_tick", "recovery_until_tick", "contact_tick", "recover_ticks", "phase", "origin3", "endpoint3", "direction3", "recipient_id", "token", "generation", "recipient_generation", "phase_until", "expires_tick", "goal3", "deploy", "anchored", "fold", "reel", "target_key", "stacks", "sequence", "last_tick", "current_group", "last_attack_tick", "has_drive_heading", "drive_heading", "chain", "observation", "pole", "authored", "actual", "launch_origin", "owner_key", "size", "color_token", "pulse_seconds", "muzzle_seconds", "muzzle_size", "upper_role", "lower_role", "tip", "surface_path", "wall_p", "wall_size", "wall_height", "lift", "visual", "display_radius", "arc_degrees", "channel_id", "bomb_warning", "beam", "cone", "heal", "equipment_signal", "area", "impact", "width"
        })
        {
            // The string converts implicitly to a Variant here, and Value later returns this
            // stored Variant.
            Values.Add(key, key);
            Names.Add(key, new StringName(key));
        }
        // These entries are added after the loop, so they exist only in Names, and Value throws
        // for them.
        foreach (var method in CombatHostContract.Methods) Names.Add(method, new StringName(method));
        Names.Add("presentation_terrain_height", new StringName("presentation_terrain_height"));
    }

    /// <summary>
    /// Throws KeyNotFoundException for any key not in the list, including names registered only in
    /// Names, because there is no fallback conversion.
    /// </summary>
    internal static Variant Value(string key) => Values[key];
    /// <summary>
    /// Returns the StringName created in the static constructor, so repeated calls with one key
    /// yield the same instance. An unknown key throws KeyNotFoundException.
    /// </summary>
    internal static StringName Name(string key) => Names[key];
}
