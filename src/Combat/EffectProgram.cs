/*
 * Turns JSON authoring text into immutable effect programs and attack profiles, and rejects bad
 * input with CombatInputException carrying ResultCode.InvalidInput. Parse checks the root, then
 * builds rules through Rules, which recurses through Actions and Condition with a depth counter.
 * It then counts spawned objects against a bound and groups the rules by event. ReadProfile reads
 * attack numbers, muzzle geometry and target layers, and calls Parse on the same text only when a
 * "rules" key exists. One attack value flows into every nested action so that stat expressions
 * scale by it: either the caller's override, or "damage" with a default of 10.
 */
using System.Text.Json;

namespace Protocol1401.Combat;

/// <summary>
/// Only Parse can fill these properties, since every setter is a private init.
/// </summary>
public sealed class EffectProgram
{
	public string Id { get; private init; } = "";
	public AbilityUse Use { get; private init; }
	public Fix Interval { get; private init; }
	public Fix FirstDelay { get; private init; }
	public Fix Jitter { get; private init; }
	public Fix Range { get; private init; }
	public Fix Cooldown { get; private init; }
	public string IntervalVariable { get; private init; } = "";
	public string RangeVariable { get; private init; } = "";
	public Fix HoldSeconds { get; private init; }
	public bool HasChannel { get; private init; }
	public RelativeTeam Team { get; private init; }
	/// <summary>
	/// Outer index is the integer value of an EffectEvent. Each inner array holds that event's
	/// rules in authoring order.
	/// </summary>
	public EffectRule[][] Events { get; private init; } = System.Array.Empty<EffectRule[]>();

	/// <summary>
	/// A non-null attack overrides the authored "damage" for stat scaling. The checks run in order:
	/// allowed root fields, non-empty id, positive period for periodic use, then that "rules" is
	/// present.
	/// </summary>
	public static EffectProgram Parse(string json, Fix? attack = null)
	{
		using var doc = JsonDocument.Parse(json);
		var e = doc.RootElement;
		AuthoringSyntax.Fields("effect.root", e);
		// S returns "" for a missing or null id, so both cases fail here.
		if (S(e, "id").Length == 0) throw new CombatInputException("Effect id required", ResultCode.InvalidInput);
		// Only "periodic" use demands an interval above zero. Other uses are not checked here.
		if (AuthoringSyntax.Text("effect.root", "use", e) == "periodic" && AuthoringSyntax.Number("effect.root", "interval", e) <= Fix.Zero)
			throw new CombatInputException("Effect period must be positive", ResultCode.InvalidInput);
		// Rules returns an empty array when the key is missing, so this explicit check is what
		// makes rules mandatory for a standalone effect.
		if (!e.TryGetProperty("rules", out _)) throw new CombatInputException("Effect rules required", ResultCode.InvalidInput);
		var rules = Rules(e, 0, attack ?? AuthoringSyntax.Number("effect.root", "damage", e, (Fix)10));
		// CountObjects throws inside each rule's action list, but several rules can each stay
		// under the bound while their sum exceeds it, so the total is checked again on the next
		// line.
		int objectCount = 0; foreach (var r in rules) objectCount += CountObjects(r.Actions);
		if (objectCount > AuthoringSyntax.Limit("effect", "max_objects")) throw new CombatInputException("Effect object bound exceeded", ResultCode.InvalidInput);
		// Bucket i collects rules whose event casts to i. This relies on EffectEvent values
		// running from 0 to count-1; a rule with any other value lands in no bucket.
		var grouped = new EffectRule[System.Enum.GetValues<EffectEvent>().Length][];
		for (int i = 0; i < grouped.Length; i++) grouped[i] = System.Array.FindAll(rules, r => (int)r.Event == i);
		// Use defaults to "basic" and Team to "opponent". HasChannel is true only when channel_id
		// is a non-empty string.
		return new EffectProgram { Id = S(e, "id"),
			Use = E<AbilityUse>(e, "use", "basic"),
			Range = AuthoringSyntax.Number("effect.root", "range", e, (Fix)5), Cooldown = AuthoringSyntax.Number("effect.root", "cooldown", e, (Fix)1),
			IntervalVariable = S(e, "interval_variable"), RangeVariable = S(e, "range_variable"),
			HoldSeconds = AuthoringSyntax.Number("effect.root", "hold_seconds", e), HasChannel = S(e, "channel_id").Length > 0,
			Interval = AuthoringSyntax.Number("effect.root", "interval", e, (Fix)1), FirstDelay = AuthoringSyntax.Number("effect.root", "first_delay", e), Jitter = AuthoringSyntax.Number("effect.root", "jitter", e),
			Team = E<RelativeTeam>(e, "team", "opponent"), Events = grouped };
	}

	/// <summary>
	/// A missing key yields the zero vector. A two-element array is read as X and Z on the ground
	/// plane, so [2,3] becomes (2,0,3). Any other array is read from its first three elements.
	/// </summary>
	internal static V3d ReadPoint(JsonElement e, string key)
		=> e.TryGetProperty(key, out var p) ? p.GetArrayLength() == 2
			? new V3d(FixedJson.ReadFix(p[0]), Fix.Zero, FixedJson.ReadFix(p[1]))
			: new V3d(FixedJson.ReadFix(p[0]), FixedJson.ReadFix(p[1]), FixedJson.ReadFix(p[2])) : default;

	/// <summary>
	/// With pivots set, each entry adds two points, pivot then reach, so the result is twice the
	/// entry count. Otherwise each entry must be a bare three-element array.
	/// </summary>
	static V3d[] ReadMounts(JsonElement root, string key, bool pivots)
	{
		if (!root.TryGetProperty(key, out var list)) return System.Array.Empty<V3d>();
		var values = new System.Collections.Generic.List<V3d>();
		foreach (var p in list.EnumerateArray())
			if (pivots) { values.Add(ReadPoint(p, "pivot")); values.Add(ReadPoint(p, "reach")); }
			else values.Add(new V3d(FixedJson.ReadFix(p[0]), FixedJson.ReadFix(p[1]), FixedJson.ReadFix(p[2])));
		return values.ToArray();
	}

	/// <summary>
	/// Passing null makes the attack value come from the authored "damage".
	/// </summary>
	public static AttackProfile ReadProfile(string json) => ReadProfile(json, null);

	public static AttackProfile ReadProfile(string json, Fix? attack)
	{
		using var doc = JsonDocument.Parse(json);
		var e = doc.RootElement;
		// These removed field names fail before anything else is read.
		if (e.TryGetProperty("accuracy", out _) || e.TryGetProperty("moving_accuracy", out _)) throw new CombatInputException("Removed accuracy field; author projectile spread/moving_spread", ResultCode.InvalidInput);
		// Parse receives the same attack override, so Damage here and the program's stat scaling
		// use one value.
		var program = e.TryGetProperty("rules", out _) ? Parse(json, attack) : null;
		var muzzle = ReadPoint(e, "muzzle_offset");
		// An authored offset (x,y,z) is remapped to (z, height + y, -x), where height is
		// muzzle_height or TorsoHeight. Example: offset [1,0.5,2] with height h gives (2, h+0.5,
		// -1). Angles are authored in degrees and converted to radians, so the default arc of 360
		// becomes 2π.
		return new AttackProfile {
			AdditionalHitChance = AuthoringSyntax.Number("effect.root", "additional_hit_chance", e), AdditionalDamageRatio = AuthoringSyntax.Number("effect.root", "additional_damage_ratio", e), ArmorPenetration = AuthoringSyntax.Number("effect.root", "armor_penetration", e),
			Damage = attack ?? AuthoringSyntax.Number("effect.root", "damage", e, (Fix)10), Program = program, Enabled = B(e, "enabled", true),
			Range = AuthoringSyntax.Number("effect.root", "range", e, (Fix)5), MinRange = AuthoringSyntax.Number("effect.root", "min_range", e), CooldownSeconds = AuthoringSyntax.Number("effect.root", "cooldown", e, (Fix)1),
			Muzzle = e.TryGetProperty("muzzle_offset", out _) ? new V3d(muzzle.Z, AuthoringSyntax.Number("effect.root", "muzzle_height", e, CombatAbi.TorsoHeight) + muzzle.Y, -muzzle.X) : new V3d(Fix.Zero, AuthoringSyntax.Number("effect.root", "muzzle_height", e, CombatAbi.TorsoHeight), Fix.Zero),
			MuzzleOffsets = ReadMounts(e, "muzzle_offsets", false), MuzzlePivots = ReadMounts(e, "muzzle_pivots", true), AimArcRadians = AuthoringSyntax.Number("effect.root", "aim_arc_deg", e, (Fix)360) * FixMath.PI / (Fix)180,
			ProjectileRadius = AuthoringSyntax.Number("effect.root", "projectile_radius", e, new Fix(1966L)), MinElevation = AuthoringSyntax.Number("effect.root", "min_target_altitude", e, (Fix)(-100)), MaxElevation = AuthoringSyntax.Number("effect.root", "max_target_altitude", e, (Fix)100), MaxAimRadians = AuthoringSyntax.Number("effect.root", "max_elevation_angle", e, (Fix)180) * FixMath.PI / (Fix)180, MovingPlatform = B(e, "moving_fire", true), Ballistic = B(e, "ballistic"), RelationGround = AuthoringSyntax.Number("effect.root", "ground_scale", e, Fix.One), RelationHover = AuthoringSyntax.Number("effect.root", "hover_scale", e, Fix.One), RelationFlight = AuthoringSyntax.Number("effect.root", "flight_scale", e, Fix.One), TargetLayers = ReadLayers(e), DamageType = E<DamageType>(e, "damage_type", "piercing") };
	}

	/// <summary>
	/// A missing list means every layer. An empty list gives LayerMask.None. An unknown name
	/// throws, and repeated names are harmless because the mask is combined with OR.
	/// </summary>
	static LayerMask ReadLayers(JsonElement root)
	{
		if (!root.TryGetProperty("target_layers", out var list)) return LayerMask.All;
		LayerMask mask = LayerMask.None;
		foreach (var l in list.EnumerateArray()) mask |= l.GetString() switch { "ground" => LayerMask.Ground, "hover" => LayerMask.Hover, "flight" => LayerMask.Air, "surface" => LayerMask.Surface, _ => throw new CombatInputException("Unknown target layer", ResultCode.InvalidInput) };
		return mask;
	}

	/// <summary>
	/// A missing key or a JSON null gives the fallback. JsonElement.GetString throws for any other
	/// non-string kind.
	/// </summary>
	internal static string S(JsonElement e, string key, string fallback = "") => e.TryGetProperty(key, out var v) ? v.GetString() ?? fallback : fallback;
	internal static Fix N(JsonElement e, string key) => N(e, key, Fix.Zero);
	/// <summary>
	/// The fallback also passes the finiteness check, so a non-finite default would throw too.
	/// </summary>
	internal static Fix N(JsonElement e, string key, Fix fallback)
	{
		Fix value = e.TryGetProperty(key, out var v) ? FixedJson.ReadFix(v) : fallback;
		if (!Fix.IsFinite(value)) throw new CombatInputException("Nonfinite effect number: " + key, ResultCode.InvalidInput);
		return value;
	}
	/// <summary>
	/// Returns four damage-type multipliers in a fixed order: piercing, explosive, energy, impact.
	/// Any missing entry defaults to 1.
	/// </summary>
	private static Fix[] TakenTypes(JsonElement a)
	{
		if (!a.TryGetProperty("taken_types", out var t)) return [Fix.One, Fix.One, Fix.One, Fix.One];
		return [N(t, "piercing", Fix.One), N(t, "explosive", Fix.One), N(t, "energy", Fix.One), N(t, "impact", Fix.One)];
	}
	/// <summary>
	/// GetBoolean throws when the value is not a JSON true or false.
	/// </summary>
	private static bool B(JsonElement e, string key, bool fallback = false) => e.TryGetProperty(key, out var v) ? v.GetBoolean() : fallback;
	/// <summary>
	/// Underscores are removed and matching ignores case, so "lowest_hp" matches a member named
	/// LowestHp. Enum.TryParse also accepts numeric strings such as "7", so IsDefined rejects
	/// numbers that name no member.
	/// </summary>
	private static T E<T>(JsonElement e, string key, string fallback) where T : struct, System.Enum
	{
		string raw = S(e, key, fallback).Replace("_", "");
		if (!System.Enum.TryParse<T>(raw, true, out var result) || !System.Enum.IsDefined(result)) throw new CombatInputException("Unknown effect " + key + ": " + raw, ResultCode.InvalidInput);
		return result;
	}

	/// <summary>
	/// Used only for "amount". A missing key gives the default EffectNumber. The object form must
	/// name a stat listed in the grammar's "stats" and may carry only "stat" and "scale", with
	/// scale defaulting to 1. It keeps the stat for later with a base of zero, unlike A, which
	/// multiplies immediately.
	/// </summary>
	static EffectNumber Number(JsonElement e, string key)
	{
		if (!e.TryGetProperty(key, out var v)) return default;
		if (v.ValueKind == JsonValueKind.Object)
		{
			string stat = S(v, "stat");
			if (!AuthoringSyntax.Contains(AuthoringSyntax.Grammar("effect").GetProperty("stats"), stat)) throw new CombatInputException("Invalid effect stat", ResultCode.InvalidInput);
			foreach (var field in v.EnumerateObject()) if (!(field.Name is "stat" or "scale")) throw new CombatInputException("Invalid stat expression field", ResultCode.InvalidInput);
			return new EffectNumber(Fix.Zero, stat, N(v, "scale", Fix.One));
		}
		return new EffectNumber(N(e, key));
	}

	/// <summary>
	/// Conditions recurse through "children" with depth + 1 and fail past the grammar's max_depth.
	/// Each op must be a known symbol with only its allowed fields. Compare defaults to "eq". "not"
	/// needs exactly one child.
	/// </summary>
	static EffectCondition Condition(JsonElement e, int depth = 0)
	{
		if (depth > AuthoringSyntax.Limit("effect", "max_depth")) throw new CombatInputException("Effect condition depth > 8", ResultCode.InvalidInput);
		string op = S(e, "op");
		ProgramSymbols.Require("effect", "condition", op);
		AuthoringSyntax.Fields("effect.condition." + op, e);
		// A present value must be a finite JSON number. A string or boolean is rejected here
		// rather than left to fail inside N.
		if (e.TryGetProperty("value", out var rawValue) && (rawValue.ValueKind != JsonValueKind.Number || !Fix.IsFinite(FixedJson.ReadFix(rawValue)))) throw new CombatInputException("Invalid effect condition value", ResultCode.InvalidInput);
		// For chance and hp_below the value is a ratio, and 0 and 1 are both accepted.
		if (op is "chance" or "hp_below" && (N(e, "value") < Fix.Zero || N(e, "value") > Fix.One)) throw new CombatInputException("Effect condition ratio outside 0..1", ResultCode.InvalidInput);
		var children = new System.Collections.Generic.List<EffectCondition>();
		if (e.TryGetProperty("children", out var raw))
			foreach (var child in raw.EnumerateArray()) children.Add(Condition(child, depth + 1));
		if (op == "not" && children.Count != 1) throw new CombatInputException("Not requires one condition", ResultCode.InvalidInput);
		return new EffectCondition { Op = op, Key = S(e, "key"), Compare = S(e, "compare", "eq"), Value = N(e, "value"), Children = children.ToArray() };
	}

	/// <summary>
	/// A missing "rules" gives an empty array. Each rule needs a known event, only that event's
	/// fields, and an "actions" key, which may hold an empty array. A missing "when" becomes a
	/// default EffectCondition.
	/// </summary>
	static EffectRule[] Rules(JsonElement e, int depth, Fix attack = default)
	{
		if (!e.TryGetProperty("rules", out var raw)) return System.Array.Empty<EffectRule>();
		if (raw.GetArrayLength() > AuthoringSyntax.Limit("effect", "max_rules")) throw new CombatInputException("Effect rule count exceeded", ResultCode.InvalidInput);
		var rules = new System.Collections.Generic.List<EffectRule>();
		foreach (var r in raw.EnumerateArray()) {
			ProgramSymbols.Require("effect", "event", S(r, "event"));
			AuthoringSyntax.Fields("effect.rule." + S(r, "event"), r);
			if (!r.TryGetProperty("actions", out var actions)) throw new CombatInputException("Effect actions required", ResultCode.InvalidInput);
			// For hp_below the threshold must lie in (0,1], so 0 is rejected and 1 is allowed.
			if (S(r, "event") == "hp_below" && (N(r, "threshold") <= Fix.Zero || N(r, "threshold") > Fix.One)) throw new CombatInputException("Invalid HP threshold", ResultCode.InvalidInput);
			rules.Add(new EffectRule(E<EffectEvent>(r, "event", "attack"), r.TryGetProperty("when", out var when) ? Condition(when) : new EffectCondition(),
				Actions(r, depth, attack), N(r, "threshold"), B(r, "once")));
		}
		return rules.ToArray();
	}

	/// <summary>
	/// Carries the attack value and is passed by ref into A for each scalar read.
	/// </summary>
	private readonly struct Authoring(Fix attack)
	{
		public readonly Fix attack = attack;
	}

	/// <summary>
	/// An object value must name the grammar's scalar_stat, and the result is attack times scale.
	/// Example: attack 20 with scale 0.5 gives 10. Plain values go through AuthoringSyntax.Number
	/// with the action's context and the fallback.
	/// </summary>
	private static Fix A(string key, JsonElement e, ref Authoring a, string context, Fix fallback = default)
	{
		if (e.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.Object)
		{
			string stat = S(value, "stat");
			if (stat != AuthoringSyntax.Grammar("effect").GetProperty("scalar_stat").GetString()) throw new CombatInputException("Expected attack stat for effect scalar: " + key, ResultCode.InvalidInput);
			return a.attack * N(value, "scale", Fix.One);
		}
		return AuthoringSyntax.Number(context, key, e, fallback);
	}

	/// <summary>
	/// For each action, in order: check the op symbol and allowed fields, check integer and sign
	/// rules, run op-specific checks, then build the action. Nested actions and rules recurse with
	/// depth + 1 and the same attack value.
	/// </summary>
	static EffectAction[] Actions(JsonElement e, int depth, Fix attack = default)
	{
		var a = new Authoring(attack);
		// Each action calls Actions with depth + 1 before the "actions" key is looked for. So any
		// action in a list at max_depth throws, even a leaf.
		if (depth > AuthoringSyntax.Limit("effect", "max_depth")) throw new CombatInputException("Effect nesting depth > 8", ResultCode.InvalidInput);
		if (!e.TryGetProperty("actions", out var raw)) return System.Array.Empty<EffectAction>();
		var actions = new System.Collections.Generic.List<EffectAction>();
		foreach (var x in raw.EnumerateArray()) {
			ProgramSymbols.Require("effect", "action", S(x, "op"));
			string context = "effect.action." + S(x, "op");
			AuthoringSyntax.Fields(context, x);
			// Keys listed as integers must be JSON numbers with no fractional part. For example,
			// 2.5 % 1 is 0.5, so 2.5 is rejected.
			foreach (var number in AuthoringSyntax.Grammar("effect").GetProperty("integers").EnumerateArray()) { string key = number.GetString(); if (x.TryGetProperty(key, out var candidate) && (candidate.ValueKind != JsonValueKind.Number || FixedJson.ReadFix(candidate) % Fix.One != Fix.Zero)) throw new CombatInputException("Expected integer: " + key, ResultCode.InvalidInput); }
			foreach (var number in AuthoringSyntax.Grammar("effect").GetProperty("numbers").EnumerateArray()) {
				string key = number.GetString();
				if (!x.TryGetProperty(key, out var rawValue)) continue;
				// An object-form amount is left to Number, so its sign is not checked here. Other
				// keys go through A, so a stat-scaled value is checked after multiplication by
				// attack.
				Fix value = key == "amount" && rawValue.ValueKind == JsonValueKind.Object ? Fix.Zero : A(key, x, ref a, context);
				if (value < Fix.Zero && !AuthoringSyntax.Contains(AuthoringSyntax.Grammar("effect").GetProperty("signed_numbers"), key)) throw new CombatInputException("Negative effect number: " + key, ResultCode.InvalidInput);
			}
			// Count defaults to 1, and the int cast drops any fraction before the 1..max_count
			// check two lines down.
			int count = (int)A("count", x, ref a, context, Fix.One); var op = E<EffectOp>(x, "op", "damage");
			if (op is EffectOp.Summon or EffectOp.Ability && S(x, "id").Length == 0 && !x.TryGetProperty("definition_id", out _)) throw new CombatInputException("Actor definition id required", ResultCode.InvalidInput);
			if (op == EffectOp.Ability && S(x, "ability").Length == 0) throw new CombatInputException("Referenced ability required", ResultCode.InvalidInput);
			if (count < 1 || count > AuthoringSyntax.Limit("effect", "max_count")) throw new CombatInputException("Effect count outside 1..32", ResultCode.InvalidInput);
			// "duration" takes precedence, then "seconds", then the default from
			// AuthoringSyntax.Number.
			Fix seconds = A("duration", x, ref a, context, A("seconds", x, ref a, context)), interval = A("interval", x, ref a, context);
			// Surveillance disruption is accepted only on a circular status with a positive radius
			// and a positive duration.
			if (B(x, "surveillance_disruption") && (op != EffectOp.Status || S(x, "shape") != "circle" || A("radius", x, ref a, context) <= Fix.Zero || seconds <= Fix.Zero)) throw new CombatInputException("Surveillance disruption requires a circular timed status", ResultCode.InvalidInput);
			// Summons, areas, chained abilities and dashes need a positive lifetime.
			if (op is EffectOp.Summon or EffectOp.Area or EffectOp.Ability or EffectOp.Dash && seconds <= Fix.Zero) throw new CombatInputException("Effect object duration must be positive", ResultCode.InvalidInput);
			// An installation whose definition_id is negative must give an explicit positive
			// length. GetInt32 throws if that id is not an integer.
			if (op == EffectOp.Installation && x.TryGetProperty("definition_id", out var definitionId) && definitionId.GetInt32() < 0 && (!x.TryGetProperty("length", out _) || A("length", x, ref a, context) <= Fix.Zero)) throw new CombatInputException("Explicit positive wall height required", ResultCode.InvalidInput);
			if (seconds < Fix.Zero || interval < Fix.Zero) throw new CombatInputException("Negative effect time", ResultCode.InvalidInput);
			// A chained ability needs a delay of at least the grammar's min_chain_seconds and a
			// chain_limit from 1 to max_count.
			if (op == EffectOp.Ability && (seconds < FixedJson.ReadFix(AuthoringSyntax.Grammar("effect").GetProperty("min_chain_seconds")) || A("chain_limit", x, ref a, context) < Fix.One || A("chain_limit", x, ref a, context) > (Fix)AuthoringSyntax.Limit("effect", "max_count"))) throw new CombatInputException("Ability chain requires delay and limit", ResultCode.InvalidInput);
			if (x.TryGetProperty("warning", out _) && op != EffectOp.Area) throw new CombatInputException("Warning requires area", ResultCode.InvalidInput);
			var layers = LayerMask.All;
			// Uses the same name-to-layer mapping as ReadLayers, with its own error message. A
			// present empty list gives LayerMask.None.
			if (x.TryGetProperty("layers", out var rawLayers)) { layers = LayerMask.None; foreach (var l in rawLayers.EnumerateArray()) layers |= l.GetString() switch { "ground" => LayerMask.Ground, "hover" => LayerMask.Hover, "flight" => LayerMask.Air, "surface" => LayerMask.Surface, _ => throw new CombatInputException("Unknown effect layer", ResultCode.InvalidInput) }; }
			// Installations without a length get 0 rather than A's fallback. The angle defaults to
			// 360 degrees and is converted by ArcDegrees, then halved. The checked cast to uint
			// throws OverflowException if that result is negative or too large. MovingSpread
			// defaults to spread. Sort "lowest_hp" or "random" sets the matching flag.
			actions.Add(new EffectAction { Op = op, ActionIndex = (int)N(x, "action_index", (Fix)(-1)), At = E<EffectAnchor>(x, "at", "event"), Team = E<RelativeTeam>(x, "team", "opponent"), Shape = E<EffectShape>(x, "shape", "single"),
				DamageType = E<DamageType>(x, "damage_type", "piercing"), Amount = Number(x, "amount"), Radius = A("radius", x, ref a, context), Seconds = seconds, BossDurationScale = A("boss_duration_scale", x, ref a, context, Fix.One), Interval = interval, Length = op == EffectOp.Installation && !x.TryGetProperty("length", out _) ? Fix.Zero : A("length", x, ref a, context), Width = A("width", x, ref a, context, new Fix(13107L)), Height = A("height", x, ref a, context),
				HalfAnglePhase = checked((uint)(FixMath.ArcDegrees(A("angle", x, ref a, context, (Fix)360)) / 2L)), Speed = A("speed", x, ref a, context), Gravity = A("gravity", x, ref a, context),
				Spread = A("spread", x, ref a, context) * FixMath.PI / (Fix)180, MovingSpread = A("moving_spread", x, ref a, context, A("spread", x, ref a, context)) * FixMath.PI / (Fix)180, Restitution = A("restitution", x, ref a, context, new Fix(32768L)), CritChance = A("crit_chance", x, ref a, context), CritMultiplier = A("crit_multiplier", x, ref a, context, Fix.One), Falloff = A("falloff", x, ref a, context, Fix.One),
				FlightSeconds = A("flight_seconds", x, ref a, context), TurnSpeed = A("turn_speed", x, ref a, context) * FixMath.PI / (Fix)180, TakenTypes = TakenTypes(x),
				MoveScale = A("move_scale", x, ref a, context, Fix.One), AttackScale = A("attack_scale", x, ref a, context, Fix.One), AttackSpeed = A("attack_speed", x, ref a, context, Fix.One), TakenScale = A("taken_scale", x, ref a, context, Fix.One),
				Shield = A("shield", x, ref a, context), KnockbackScale = A("knockback_scale", x, ref a, context, Fix.One), MinElevation = A("min_elevation", x, ref a, context, (Fix)(-100)), MaxElevation = A("max_elevation", x, ref a, context, (Fix)100), Immunity = A("immunity", x, ref a, context), Count = count,
				MaxTargets = (int)A("max_targets", x, ref a, context, (Fix)64), Penetration = (int)A("penetration", x, ref a, context), Bounces = (int)A("bounces", x, ref a, context), ChainLimit = (int)A("chain_limit", x, ref a, context), DefinitionId = (int)A("definition_id", x, ref a, context, (Fix)(-1)),
				Layers = layers, BlockedByWalls = B(x, "walls", true), Track = B(x, "track"), Moving = B(x, "moving"), Stun = B(x, "stun"), Root = B(x, "root"), Hidden = B(x, "hidden"), Invulnerable = B(x, "invulnerable"), DestroyOnExplosion = B(x, "destroy_on_explosion"), ForwardOffset = A("forward_offset", x, ref a, context), Smoke = B(x, "smoke"), Warning = B(x, "warning"),
				ExcludePrevious = B(x, "exclude_previous"), LowestHp = S(x, "sort") == "lowest_hp", Random = S(x, "sort") == "random", SeeSmoke = B(x, "see_smoke"), IgnoreCover = B(x, "ignore_cover"), AltitudeSense = B(x, "altitude_sense"), SurveillanceDisruption = B(x, "surveillance_disruption"),
				When = x.TryGetProperty("when", out var when) ? Condition(when) : new EffectCondition(), Yaw = A("yaw", x, ref a, context) * FixMath.PI / (Fix)180,
				SweepStep = A("sweep_step", x, ref a, context) * FixMath.PI / (Fix)180, Offset = ReadPoint(x, "offset"), Id = S(x, "id"),
				Stack = AuthoringSyntax.Text(context, "stack", x, "refresh"), Attach = AuthoringSyntax.Text(context, "attach", x, "none"), Signal = S(x, "signal"), Vfx = S(x, "vfx"), VfxSize = A("vfx_size", x, ref a, context, Fix.One), Color = S(x, "color"), Reference = S(x, "ability"), Actions = Actions(x, depth + 1, a.attack), Rules = Rules(x, depth + 1, a.attack) });
		}
		return actions.ToArray();
	}

	/// <summary>
	/// An action counts as one object if its lowercased op name is in the grammar's "objects" list.
	/// Its nested actions and nested rules' actions are added, and the sum is multiplied by its
	/// Count. Example: count 3 of an object action holding one object action of count 2 gives 3 ×
	/// (2 + 1) = 9.
	/// </summary>
	internal static int CountObjects(EffectAction[] actions)
	{
		int total = 0;
		foreach (var a in actions) {
			string op = a.Op.ToString().ToLowerInvariant();
			int nested = CountObjects(a.Actions); foreach (var r in a.Rules) nested += CountObjects(r.Actions);
			total += a.Count * (nested + (AuthoringSyntax.Contains(AuthoringSyntax.Grammar("effect").GetProperty("objects"), op) ? 1 : 0));
			// Checking inside the loop stops a large tree part way through instead of after
			// summing everything.
			if (total > AuthoringSyntax.Limit("effect", "max_objects")) throw new CombatInputException("Effect object bound exceeded", ResultCode.InvalidInput);
		}
		return total;
	}
}
