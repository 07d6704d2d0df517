/*
 * Checks and evaluates an assembly build held as JSON. The build holds slot-to-part ids,
 * grid-placed modules, an overflow list of held modules and skill and attack choices. DraftError
 * checks the build's structure and returns the first failing field as an error value, or "" when
 * it passes. Validate adds completeness, part-condition, grid-placement, compatibility, budget,
 * flight and module-limit checks, and throws through JsonData.Require at the first failure. Budget
 * and Modifiers derive stat totals and modifier lists. Their public overloads go through
 * AssemblyEvaluation, while the internal overloads take precomputed parts and capabilities. Module
 * adjacency, meaning Manhattan distance 1 between shape cells, feeds tag matching and the pairwise
 * adjacency bonuses.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Protocol1401.Combat;

namespace Protocol1401.Domain;

public static class AssemblyRules
{
    public const int EquipmentXpCap = 1000000;
    /// <summary>
    /// Keys outside this list fail DraftError. Validate treats every slot except "back" as
    /// required.
    /// </summary>
    public static readonly string[] Slots = { "head", "torso", "lower_body", "left_arm", "right_arm", "weapon", "back" };
    internal static string Field(string field, string slot = "") => ErrorFeedback.DraftField(field, slot);

    /// <summary>
    /// A slot whose value is an empty string counts as unfilled and is left out, so the map holds
    /// only chosen parts, keyed by slot.
    /// </summary>
    public static StableMap<string, JsonObject> Parts(ContentCatalog c, JsonObject build) =>
        new(JsonData.O(build, "parts")
            .Where(p => p.Value?.GetValue<string>() is { Length: > 0 })
            .ToDictionary(p => p.Key, p => c.Get("parts", p.Value!.GetValue<string>())));
    /// <summary>
    /// Union of every chosen part's "provides" strings. These are the capabilities that gate module
    /// "requires" lists.
    /// </summary>
    public static StableSet<string> Capabilities(ContentCatalog c, JsonObject build) =>
        new(Parts(c, build).Values.SelectMany(d => JsonData.Strings(JsonData.A(d, "provides"))));
    /// <summary>
    /// True only for JSON string values; numbers, objects and null fail.
    /// </summary>
    private static bool Text(JsonNode? n) => n is JsonValue v && v.TryGetValue<string>(out _);
    /// <summary>
    /// Accepts only a JSON number whose integer reading lies in [min, max]. A conversion failure of
    /// any listed exception type gives false instead of propagating.
    /// </summary>
    private static bool Whole(JsonNode? n, long min, long max) { try { return n is JsonValue value && value.GetValueKind() == System.Text.Json.JsonValueKind.Number && JsonData.LongInteger(n, "value") is var x && x >= min && x <= max; } catch (Exception error) when (error is RuleException or OverflowException or FormatException or ArgumentException or InvalidOperationException) { return false; } }
    /// <summary>
    /// Returns the first failing check as "kind", "position" or "rotation", or "" when valid. x and
    /// y must be 0..int.MaxValue. rot is optional but must be 0 for placed modules and 0-3 when
    /// held. Example: rot 2 passes for a held module but returns "rotation" for a placed one.
    /// </summary>
    static string ModulePositionError(JsonNode? raw, bool held = false)
    {
        if (raw is not JsonObject node || !Text(node["kind"])) return "kind";
        if (!Whole(node["x"], 0, int.MaxValue) || !Whole(node["y"], 0, int.MaxValue)) return "position";
        return !node.ContainsKey("rot") || Whole(node["rot"], 0, held ? 3 : 0) ? "" : "rotation";
    }
    /// <summary>
    /// Uses placed-module rules, so any non-zero rot fails.
    /// </summary>
    public static bool ModulePositionValid(JsonNode? raw) => ModulePositionError(raw).Length == 0;
    /// <summary>
    /// Checks run in the order shown and the first failure wins. Passing stored=false, as Validate
    /// does, skips the identity fields: blueprint_id, revision, display_name, personality_id and
    /// voice_id.
    /// </summary>
    public static string DraftError(ContentCatalog c, JsonNode? raw, bool stored = true)
    {
        if (raw is not JsonObject build) return Field("format");
        if (stored)
        {
            // Allows 1-100 characters, each a lowercase ASCII letter, a digit, '_' or '-'.
            if (!Text(build["blueprint_id"]) || JsonData.S(build, "blueprint_id").Length is < 1 or > 100 || !JsonData.S(build, "blueprint_id").All(ch => ch is >= 'a' and <= 'z' or >= '0' and <= '9' or '_' or '-')) return Field("blueprint_id");
            if (!Whole(build["revision"], 1, long.MaxValue)) return Field("revision");
            // Length is counted in Unicode runes, so a character outside the Basic Multilingual
            // Plane counts once toward the 40 limit. Whitespace-only names fail.
            if (!Text(build["display_name"]) || string.IsNullOrWhiteSpace(JsonData.S(build, "display_name")) || JsonData.S(build, "display_name").EnumerateRunes().Count() > 40) return Field("display_name");
            foreach (var field in new[] { "personality_id", "voice_id" }) if (build.ContainsKey(field) && !Text(build[field])) return Field(field);
            var personality = JsonData.S(build, "personality_id");
            // An empty id means none; otherwise the id may name either a personality or a unit
            // entry.
            if (personality != "" && c.Find("personalities", personality) == null && c.Find("units", personality) == null) return Field("personality_id");
        }
        // Optional field; the empty string is an allowed value.
        if (build.ContainsKey("weapon_mount_mode") && (!Text(build["weapon_mount_mode"]) || !new[] { "", "right", "left", "both" }.Contains(JsonData.S(build, "weapon_mount_mode")))) return Field("weapon_mount_mode");
        if (build["parts"] is not JsonObject parts) return Field("parts");
        if (build["modules"] is not JsonArray) return Field("modules");
        foreach (var pair in parts)
        {
            // An unknown slot reports "slot" with no slot detail. The part errors below carry the
            // offending slot key.
            if (!Slots.Contains(pair.Key)) return Field("slot");
            if (!Text(pair.Value)) return Field("part", pair.Key);
            var id = pair.Value!.GetValue<string>();
            // An empty id marks an unfilled slot, the same rule Parts applies.
            if (id == "") continue;
            var part = c.Find("parts", id);
            // The part must exist, carry the "assembly" flag and declare the same slot it is
            // placed in.
            if (part is null || !JsonData.B(part, "assembly") || JsonData.S(part, "slot") != pair.Key) return Field("part", pair.Key);
        }
        foreach (var entry in JsonData.A(build, "modules"))
        {
            // The kind must name a catalog module. The position is then checked under placed
            // rules, so rot must be 0.
            if (entry is not JsonObject module || !Text(module["kind"]) || c.Find("modules", JsonData.S(module, "kind")) == null) return Field("module");
            if (!ModulePositionValid(module)) return Field("position");
        }
        // Both fields are optional, and an empty string is allowed. Otherwise the id must exist in
        // its catalog. Whether it fits the chosen parts' pools is checked only in Validate.
        foreach (var field in new[] { (field: "active_skill_id", catalog: "skills"), (field: "selected_attack_id", catalog: "attacks") }) if (build.ContainsKey(field.field) && (!Text(build[field.field]) || JsonData.S(build, field.field) != "" && c.Find(field.catalog, JsonData.S(build, field.field)) == null)) return Field(field.field);
        if (build.ContainsKey("overflow"))
        {
            if (build["overflow"] is not JsonArray overflow) return Field("overflow");
            foreach (var row in overflow)
        {
            // Each row needs an object "module" and a string "reason". Held modules may rotate
            // 0-3, and their position errors are reported under the held_ field names.
            if (row is not JsonObject item || item["module"] is not JsonObject module || !Text(item["reason"])) return Field("overflow");
            if (!Text(module["kind"]) || c.Find("modules", JsonData.S(module, "kind")) == null) return Field("held_module");
            var heldField = ModulePositionError(module, held: true);
            if (heldField.Length > 0) return Field(heldField == "rotation" ? "held_rotation" : "held_position");
        }
        }
        // Only the keys are checked against Slots; the values are not inspected.
        foreach (var key in new[] { "equipment_choices", "equipment_parts" }) if (build.ContainsKey(key) && (build[key] is not JsonObject choices || choices.Any(pair => !Slots.Contains(pair.Key)))) return Field("equipment");
        return "";
    }
    /// <summary>
    /// DraftError is evaluated once for the condition and again for the message passed to Require.
    /// </summary>
    public static void ValidateDraft(ContentCatalog c, JsonObject build, bool stored = true) => JsonData.Require(DraftError(c, build, stored).Length == 0, "build", DraftError(c, build, stored));

    /// <summary>
    /// Wraps the totals map so Add can accumulate into it by ref.
    /// </summary>
    internal struct BudgetTotals { public StableMap<string, Fix> Values; }
    public static StableMap<string, Fix> Budget(ContentCatalog c, JsonObject build) => new AssemblyEvaluation(c, build).Budget;
    /// <summary>
    /// Sums four raw values over parts and modules. StatRegistry.Apply then applies the
    /// "budget"-scope modifiers with the capabilities. Part level defaults to 1 from part_levels
    /// keyed by slot, while modules read their own level and craft_score.
    /// </summary>
    internal static StableMap<string, Fix> Budget(ContentCatalog c, JsonObject build, StableMap<string, JsonObject> parts, StableSet<string> caps, List<JsonObject> modifiers)
    {
        // All four keys start at zero, so the += in Add has a value to add to.
        var b = new BudgetTotals { Values = new() { ["budget.power_used"] = 0, ["budget.power_capacity"] = 0, ["budget.weight"] = 0, ["budget.load_capacity"] = 0 } };
        foreach (var pair in parts) Add(pair.Value, JsonData.I(JsonData.O(build, "part_levels"), pair.Key, 1), JsonData.I(JsonData.O(build, "part_craft_scores"), pair.Key), ref b);
        foreach (var m in JsonData.A(build, "modules")) Add(c.Get("modules", JsonData.S(m, "kind")), JsonData.I(m, "level", 1), JsonData.I(m, "craft_score"), ref b);
        return StatRegistry.Apply(c, b.Values, modifiers, "budget", caps, caps);
    }
    public static List<JsonObject> Modifiers(ContentCatalog c, JsonObject build) => new AssemblyEvaluation(c, build).Modifiers;
    /// <summary>
    /// Modifiers are collected in this order: each part's modifiers with actor scope, its
    /// attack_modifiers with attack scope and an "attack." stat prefix, and its growth entries.
    /// Then come placed-module modifiers and, last, pairwise adjacency bonuses.
    /// </summary>
    internal static List<JsonObject> Modifiers(ContentCatalog c, JsonObject build, StableMap<string, JsonObject> parts, StableSet<string> caps)
    {
        var result = new List<JsonObject>();
        foreach (var pair in parts)
        {
            result.AddRange(JsonData.A(pair.Value, "modifiers").OfType<JsonObject>().Select(m => Flow(m)));
            result.AddRange(JsonData.A(pair.Value, "attack_modifiers").OfType<JsonObject>().Select(m => Flow(m, "attack", "attack.")));
            result.AddRange(StatRegistry.Growth(c, pair.Value, JsonData.I(JsonData.O(build, "part_levels"), pair.Key, 1), JsonData.I(JsonData.O(build, "part_craft_scores"), pair.Key)).Select(m => Flow(m)));
        }
        var modules = JsonData.A(build, "modules").OfType<JsonObject>().ToArray();
        for (int i = 0; i < modules.Length; i++)
        {
            JsonObject m = modules[i], d = c.Get("modules", JsonData.S(m, "kind"));
            // A module with an unmet requirement adds no modifiers here. Validate rejects such
            // builds, but drafts can still be evaluated.
            if (!JsonData.Strings(JsonData.A(d, "requires")).All(caps.Contains)) continue;
            // Collects the tags of every other module that touches this one, keeping duplicates.
            string[] adjacentTags = modules.Where((other, j) => j != i && Adjacent(c, m, other)).SelectMany(other => ModuleTags(c, other)).ToArray();
            // A modifier is kept only if StatRegistry.Matches accepts its scope and target_tags
            // against the capabilities and neighbour tags. Kept modifiers get condition "always",
            // replacing any condition they carried.
            result.AddRange(JsonData.A(d, "modifiers").OfType<JsonObject>().Concat(StatRegistry.Growth(c, d, JsonData.I(m, "level", 1), JsonData.I(m, "craft_score"))).Select(raw =>
            { JsonObject f = Flow(raw); if (!StatRegistry.Matches(f, JsonData.S(f, "scope"), JsonData.Strings(JsonData.A(f, "target_tags")), caps, adjacentTags)) return null; f["condition"] = "always"; return f; }).OfType<JsonObject>());
        }
        // Each unordered adjacent pair is checked both ways: a's adjacency entries whose
        // neighbor_tag is among b's tags, then the reverse. "seen" is keyed on the serialized
        // modifiers array, so an identical list triggered from both sides is added once per pair.
        // Example: two identical modules that each match the other contribute that list once.
        for (int i = 0; i < modules.Length; i++) for (int j = i + 1; j < modules.Length; j++) { if (!Adjacent(c, modules[i], modules[j])) continue; var a = c.Get("modules", JsonData.S(modules[i], "kind")); var b = c.Get("modules", JsonData.S(modules[j], "kind")); var seen = new StableSet<string>(); foreach (var (x, y) in new[] { (a, b), (b, a) }) foreach (var e in JsonData.A(x, "adjacency")) if (JsonData.Strings(JsonData.A(y, "tags")).Contains(JsonData.S(e, "neighbor_tag"))) { var key = JsonData.A(e, "modifiers").ToJsonString(); if (seen.Add(key)) result.AddRange(JsonData.A(e, "modifiers").OfType<JsonObject>().Select(raw => Flow(raw))); } }
        return result;
    }
    /// <summary>
    /// For a module with an empty shape, DefaultIfEmpty keeps Min from throwing. Any over an empty
    /// array is then false, so a module without a shape never touches another.
    /// </summary>
    static bool Adjacent(ContentCatalog c, JsonObject left, JsonObject right)
    {
        JsonArray a = JsonData.A(c.Get("modules", JsonData.S(left, "kind")), "shape"), b = JsonData.A(c.Get("modules", JsonData.S(right, "kind")), "shape");
        int ax = a.Select(n => JsonData.Integer(n![0])).DefaultIfEmpty().Min(), ay = a.Select(n => JsonData.Integer(n![1])).DefaultIfEmpty().Min();
        int bx = b.Select(n => JsonData.Integer(n![0])).DefaultIfEmpty().Min(), by = b.Select(n => JsonData.Integer(n![1])).DefaultIfEmpty().Min();
        // Two modules touch when some cell of one sits exactly one step up, down, left or right of
        // a cell of the other, using shape offsets shifted so each shape's smallest x and y land on
        // the module's x and y, as in placement. Diagonal
        // contact (distance 2) and shared cells (distance 0) do not count. Example: cell [0,0] at
        // (2,3) and cell [0,0] at (3,3) give |2-3| + |3-3| = 1, so they touch.
        return a.Any(l => b.Any(r => FixMath.Abs((Fix)(JsonData.I(left, "x") - ax) + FixedNode.Number(l![0]) - (Fix)(JsonData.I(right, "x") - bx) - FixedNode.Number(r![0])) + FixMath.Abs((Fix)(JsonData.I(left, "y") - ay) + FixedNode.Number(l[1]) - (Fix)(JsonData.I(right, "y") - by) - FixedNode.Number(r[1])) == (Fix)1));
    }
    static IEnumerable<string> ModuleTags(ContentCatalog c, JsonObject other) => JsonData.Strings(JsonData.A(c.Get("modules", JsonData.S(other, "kind")), "tags"));
    /// <summary>
    /// A missing scope takes the default given. The prefix is added only when absent. Example: with
    /// prefix "attack.", stat "damage" becomes "attack.damage", while "attack.damage" stays as it
    /// is.
    /// </summary>
    internal static JsonObject Flow(JsonObject raw, string scope = "actor", string prefix = "")
    {
        JsonObject result = JsonData.Copy(raw);
        if (result["scope"] == null) result["scope"] = scope;
        if (prefix != "" && !JsonData.S(result, "stat").StartsWith(prefix, StringComparison.Ordinal)) result["stat"] = prefix + JsonData.S(result, "stat");
        return result;
    }
    static void Add(JsonObject d, int level, int score, ref BudgetTotals b)
    {
        b.Values["budget.power_used"] += FixedNode.Fixed(d, "power_draw");
        b.Values["budget.weight"] += FixedNode.Fixed(d, "weight");
        b.Values["budget.power_capacity"] += FixedNode.Fixed(d, "power_capacity");
        b.Values["budget.load_capacity"] += FixedNode.Fixed(d, "load_capacity");
    }

    public static void Validate(ContentCatalog c, JsonObject build) => Validate(new AssemblyEvaluation(c, build));
    /// <summary>
    /// Draft checks run first without the stored identity fields. Then come required slots, part
    /// conditions with no missing parts allowed, grid placement, empty overflow, skill and attack
    /// compatibility, budget, flight and module limits.
    /// </summary>
    public static void Validate(AssemblyEvaluation evaluation)
    {
        ContentCatalog c = evaluation.Catalog;
        JsonObject build = evaluation.Build;
        ValidateDraft(c, build, stored: false);
        var parts = evaluation.Parts;
        var caps = evaluation.Capabilities;
        foreach (var s in Slots.Where(s => s != "back")) JsonData.Require(parts.ContainsKey(s), "incomplete", "Choose every exterior part.");
        ValidatePartConditions(c, parts, false);
        // Torso and lower-body grid cells merge into one set, which is the only space modules may
        // occupy.
        var spaces = parts.Where(p => p.Key is "torso" or "lower_body").SelectMany(p => JsonData.A(p.Value, "grid_cells")).Select(n => (x: JsonData.Integer(n![0]), y: JsonData.Integer(n[1]))).ToHashSet();
        var used = new HashSet<(int, int)>();
        foreach (var raw in JsonData.A(build, "modules"))
        {
            var module = c.Get("modules", JsonData.S(raw, "kind"));
            JsonData.Require(JsonData.Strings(JsonData.A(module, "requires")).All(caps.Contains), "capability", "A module requires missing part capabilities.");
            var shape = JsonData.A(module, "shape").Select(n => (x: JsonData.Integer(n![0]), y: JsonData.Integer(n[1]))).ToArray();
            // A shapeless module is rejected here; the Min calls below would throw on an empty
            // shape.
            JsonData.Require(shape.Length > 0, "module", "Module has no shape.");
            var ox = shape.Min(p => p.x); var oy = shape.Min(p => p.y);
            foreach (var p in shape)
            {
                // Shape offsets are shifted so the smallest x and y land on the module's position.
                // Example: shape [[1,1],[2,1]] at (0,5) occupies (0,5) and (1,5).
                var cell = (p.x - ox + JsonData.I(raw, "x"), p.y - oy + JsonData.I(raw, "y"));
                // used.Add returns false for a cell already taken, so an overlap fails the same
                // check as a cell off the grid.
                JsonData.Require(spaces.Contains(cell) && used.Add(cell), "module_space", "Modules overlap or extend outside the internal grid.");
            }
        }
            // Held modules left in overflow block a finished build.
            JsonData.Require(JsonData.A(build, "overflow").Count == 0, "overflow", "Unplaced modules remain.");
        // The chosen skill must appear in the skill_pool of at least one chosen part; the attack
        // check below follows the same rule.
        JsonData.Require(parts.Values.Any(p => JsonData.Strings(JsonData.A(p, "skill_pool")).Contains(JsonData.S(build, "active_skill_id"))), "skill", "Selected skill is incompatible.");
        JsonData.Require(parts.Values.Any(p => JsonData.Strings(JsonData.A(p, "attack_pool")).Contains(JsonData.S(build, "selected_attack_id"))), "attack", "Selected attack is incompatible.");
        StableMap<string, Fix> b = evaluation.Budget;
        // These totals already include budget-scope modifiers.
        JsonData.Require(b["budget.power_used"] <= b["budget.power_capacity"], "power", "Insufficient power capacity.");
        JsonData.Require(b["budget.weight"] <= b["budget.load_capacity"], "weight", "Load capacity exceeded.");
        // Each part with a non-empty persistent_flight profile is checked. Its reserved power must
        // not exceed that part's own power_draw. Total weight must also fit within load capacity
        // times load_capacity_scale, which defaults to 1. Example: capacity 100 and scale 0.5
        // allow weight of at most 50.
        foreach (JsonObject p in parts.Values) { JsonObject flight = JsonData.O(JsonData.O(p, "movement_profile"), "persistent_flight"); if (flight.Count == 0) continue; JsonData.Require(FixedNode.Fixed(flight, "power_reserved") <= FixedNode.Fixed(p, "power_draw") && b["budget.weight"] <= b["budget.load_capacity"] * FixedNode.Fixed(flight, "load_capacity_scale", 1), "flight", "Persistent flight capacity exceeded."); }
            // Checks this build alone with no inventory, so the owned limits are skipped.
            ValidateModuleLimits(c, new[] { build }, null);
    }
    public static void ValidatePartConditions(ContentCatalog c, JsonObject build, bool allowMissing = false) => ValidatePartConditions(c, Parts(c, build), allowMissing);
    /// <summary>
    /// With allowMissing, the whole catalog part list is passed to the evaluation, and an empty
    /// list otherwise. Only the first issue is thrown, with status 422.
    /// </summary>
    static void ValidatePartConditions(ContentCatalog c, StableMap<string, JsonObject> parts, bool allowMissing)
    {
        var issues = PartConditionRules.Evaluate(parts, allowMissing ? c.All("parts") : Array.Empty<JsonObject>(), allowMissing);
        if (issues.Count > 0) throw new RuleException(issues[0].Code, issues[0].Message, 422);
    }
    /// <summary>
    /// Module counts are grouped by kind across all the builds given. equipped_total caps their
    /// sum, and per_blueprint caps each build's module count. owned_total caps inventory lots of
    /// type "modules", checked only when an inventory is passed.
    /// </summary>
    public static void ValidateModuleLimits(ContentCatalog c, IEnumerable<JsonObject> builds, Inventory? inventory)
    {
        JsonObject limits = JsonData.O(c.Rules, "module_limits");
        StableMap<string, int> used = new(builds.SelectMany(b => JsonData.A(b, "modules")).GroupBy(m => JsonData.S(m, "kind")).ToDictionary(g => g.Key, g => g.Count()));
        if (limits["equipped_total"] != null) JsonData.Require(used.Values.Sum() <= JsonData.I(limits, "equipped_total"), "module_limit", "Equipped module limit exceeded.");
        if (limits["per_blueprint"] != null) JsonData.Require(builds.All(b => JsonData.A(b, "modules").Count <= JsonData.I(limits, "per_blueprint")), "module_limit", "Unit module limit exceeded.");
        if (inventory != null && limits["owned_total"] != null) JsonData.Require(inventory.Lots.Where(l => l.Type == "modules").Sum(l => l.Quantity) <= JsonData.I(limits, "owned_total"), "module_limit", "Owned module limit exceeded.");
        // A per_module value is either a number, meaning an equipped limit, or an object with
        // optional "equipped" and "owned". Example: {"x": 2} allows two equipped x modules, while
        // {"x": {"owned": 5}} limits only the inventory balance.
        foreach (var pair in JsonData.O(limits, "per_module")) { if (pair.Value == null) continue; var per = pair.Value as JsonObject; int? equipped = per != null ? per["equipped"]?.GetValue<int>() : pair.Value.GetValue<int>(), owned = per?["owned"] != null ? JsonData.I(per, "owned") : null; if (equipped != null) JsonData.Require(used.GetValueOrDefault(pair.Key) <= equipped, "module_limit", "Per-module equipped limit exceeded."); if (inventory != null && owned != null) JsonData.Require(inventory.Balance("modules", pair.Key) <= owned, "module_limit", "Per-module owned limit exceeded."); }
    }
}
