/*
 * Exercises the domain layer through the same string and Godot-variant entry points the host uses:
 * catalog loading and validation, accounts, build evaluation and planning, economy, sorties,
 * combatant preparation, room layout, geometry helpers, manifest signatures and background code
 * preparation. CatalogText is read once from Data/domain.json next to the test assembly, taking
 * the first argument of its one domain.Configure step. Rows and Row reparse that text on every
 * use, so each test edits its own copy. Catalog-dependent calls need a bridge from Configured, and
 * refusals come back as JSON envelopes whose code field Code extracts.
 */
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Godot;
using Protocol1401.Domain;
using Protocol1401.Preparation;
using Xunit;

namespace Protocol1401.Tests;

/// <summary>Jobs 1-8, 23 and 26 through DomainBridge, ManifestBridge and CombatWireCompiler as the host calls them.</summary>
public class DomainTests
{
    /// <summary>The test catalog: the rows that the host script Data/domain.json passes to Configure.</summary>
    static readonly string CatalogText = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Data", "domain.json")), documentOptions: new() { CommentHandling = System.Text.Json.JsonCommentHandling.Skip })!
        .AsArray().Single(step => (string?)step!["call"] == "domain.Configure")!["args"]![0]!.ToJsonString();
    /// <summary>
    /// Reparses the catalog text on each access, so a caller can add or change rows without
    /// affecting other tests or the shared string.
    /// </summary>
    static JsonArray Rows => JsonNode.Parse(CatalogText)!.AsArray();
    /// <summary>
    /// Single throws unless exactly one row has this type and id, so a renamed or duplicated
    /// catalog row fails the calling test here rather than later.
    /// </summary>
    static JsonObject Row(string type, string id) => (JsonObject)Rows.OfType<JsonObject>().Single(r => (string)r["type"]! == type && (string)r["id"]! == id).DeepClone();
    static JsonObject Json(string text) => JsonNode.Parse(text)!.AsObject();
    static double Number(JsonNode? node) => node!.GetValue<double>();
    /// <summary>
    /// Asserts the exact success envelope, so a catalog that stops configuring fails every test
    /// that starts from Configured at this point.
    /// </summary>
    static DomainBridge Configured() { var bridge = new DomainBridge(); Assert.Equal("{\"ok\":true}", bridge.Configure(CatalogText)); return bridge; }
    /// <summary>The starter blueprint's loadout: six exterior parts, a plate and a coil side by side.</summary>
    static JsonObject Build() => (JsonObject)Row("blueprints", "starter")["loadout"]!.DeepClone();
    /// <summary>
    /// Extracts the error code from a failure envelope; most refusal cases in this class are
    /// checked by this code alone.
    /// </summary>
    static string Code(string envelope) => (string)Json(envelope)["code"]!;

    [Fact]
    public void CatalogConfiguresExtendsAndServesCombatDefinitions()
    {
        // A fresh bridge has no catalog yet, so Extend must refuse with the catalog code before
        // Configure runs.
        var bridge = new DomainBridge();
        Assert.Equal("catalog", Code(bridge.Extend("[]")));
        bridge = Configured();
        var rules = bridge.CombatDefinition("rules", "");
        // The configured rules definition is expected to hold exactly seven top-level entries;
        // adding or removing a rules section changes this count.
        Assert.Equal(7, rules.Count);
        Assert.Equal(90, rules["combat"].AsGodotDictionary()["armor_constant"].AsInt64());
        // 1.5 seconds reaches combat as its raw Q16 value.
        Assert.Equal(98304, rules["equipment_timing"].AsGodotDictionary()["swap_seconds"].AsGodotDictionary()["$raw"].AsInt64());
        // Extend adds a new id on top of the configured catalog, but the same type and id sent
        // again with a different max_hp is refused.
        Assert.Equal(40, bridge.CombatDefinition("enemies", "grunt")["max_hp"].AsInt64());
        Assert.Equal("{\"ok\":true}", bridge.Extend("[{\"type\":\"enemies\",\"id\":\"brute\",\"max_hp\":90}]"));
        Assert.Equal(90, bridge.CombatDefinition("enemies", "brute")["max_hp"].AsInt64());
        Assert.Equal("catalog", Code(bridge.Extend("[{\"type\":\"enemies\",\"id\":\"brute\",\"max_hp\":91}]")));
        // Documents carry raw scalars as {"$q16": n}; only the requested categories are kept.
        var document = "{\"schema_version\":3,\"definitions\":" + CatalogText.Replace("\"max_hp\":40", "\"max_hp\":{\"$q16\":98304}") + "}";
        // The wrapped document replaces every "max_hp":40 in the catalog text with a raw Q16
        // value, and only the three listed categories are loaded, so parts come back empty.
        Assert.Equal("{\"ok\":true}", bridge.ConfigureDocuments([document], ["rules", "currencies", "enemies"], false));
        // The raw value passes through unchanged as a {"$raw"} dictionary rather than being turned
        // into a plain number.
        Assert.Equal(98304, bridge.CombatDefinition("enemies", "grunt")["max_hp"].AsGodotDictionary()["$raw"].AsInt64());
        Assert.Empty(bridge.CombatDefinition("parts", "head_a"));
        // Mistake: two rules rows.
        var twoRules = Rows; twoRules.Add(new JsonObject { ["type"] = "rules", ["id"] = "second" });
        // Appending a second rules row makes Configure fail with the catalog code and a localized
        // message that IsFailureMessage recognizes.
        var failure = Json(bridge.Configure(twoRules.ToJsonString()));
        Assert.Equal("catalog", (string)failure["code"]!);
        Assert.False((bool)failure["ok"]!);
        Assert.Equal("콘텐츠 정의를 불러오지 못했습니다. 콘텐츠 데이터를 확인해 주세요.", (string)failure["message"]!);
        Assert.True(bridge.IsFailureMessage((string)failure["message"]!));
        // Diagnostic category lists are expected to include room_profiles.
        Assert.Contains("room_profiles", bridge.CatalogCategories("candidate_diagnostics"));
    }

    [Fact]
    public void CatalogWithoutRulesIsRefusedByItsOwnCheck()
        => Assert.Equal("catalog", Code(new DomainBridge().Configure("[{\"type\":\"enemies\",\"id\":\"a\"},{\"type\":\"enemies\",\"id\":\"b\"}]")));

    [Fact]
    public void EveryErrorCodeHasItsOwnFeedback()
    {
        // The message for an unknown code serves as the fallback, and every declared code must map
        // to a different message.
        var bridge = new DomainBridge(); var fallback = bridge.FailureMessage("no_such_code");
        // GetRawConstantValue only works on literal fields, so every public field of ErrorCodes
        // has to be a string constant, and the count of 133 must change whenever a code is added
        // or removed.
        var codes = typeof(ErrorCodes).GetFields().Select(f => (string)f.GetRawConstantValue()!).ToArray();
        Assert.Equal(133, codes.Length);
        Assert.All(codes, code => Assert.NotEqual(fallback, bridge.FailureMessage(code)));
    }

    [Fact]
    public void ValidationReportsAuthoredContentErrors()
    {
        var bridge = new DomainBridge();
        // The unmodified catalog validates with an empty error array; the three rows added or
        // edited below each produce one expected error.
        Assert.Equal("[]", bridge.ValidateCatalog(CatalogText));
        var rows = Rows;
        // A one-cell shape at (1,1) is not at the top-left origin, so the shape rule reports it.
        rows.Add(new JsonObject { ["type"] = "modules", ["id"] = "bent", ["shape"] = new JsonArray(new JsonArray(1, 1)), ["growth"] = new JsonObject() });
        // craft_head_b already exists in the catalog, so this empty row is reported as a
        // duplicate.
        rows.Add(new JsonObject { ["type"] = "recipes", ["id"] = "craft_head_b" });
        rows.OfType<JsonObject>().Single(r => (string)r["id"]! == "focus")["append_actions"] = JsonNode.Parse("[{\"skill_id\":\"overcharge\"}]");
        var errors = JsonNode.Parse(bridge.ValidateCatalog(rows.ToJsonString()))!.AsArray().Select(e => (string)e!).ToArray();
        Assert.Contains("modules/bent.shape: unique cells normalized to the top-left origin required", errors);
        Assert.Contains("recipes/craft_head_b: duplicate definition", errors);
        Assert.Contains("upgrades/focus.append_actions.overcharge: actions required", errors);
        // The flag decides whether a dotted id such as attack.damage is accepted.
        Assert.True(bridge.ValidContentId("attack.damage", true));
        Assert.False(bridge.ValidContentId("attack.damage", false));
        Assert.True(bridge.ValidModulePosition("{\"kind\":\"plate\",\"x\":1,\"y\":0}"));
        // A module position with a rot field is rejected even though kind, x and y match the
        // accepted case above.
        Assert.False(bridge.ValidModulePosition("{\"kind\":\"plate\",\"x\":1,\"y\":0,\"rot\":1}"));
        // Only head_z is missing from the catalog, so the report names just that one target.
        var part = Row("parts", "rifle"); part["assembly_conditions"] = JsonNode.Parse("[{\"mode\":\"require\",\"slot\":\"head\",\"part_ids\":[\"head_a\",\"head_z\"]}]");
        Assert.Equal("[\"unknown target part head_z\"]", bridge.ValidatePartConditions(part.ToJsonString(), CatalogText));
        // With two active layers, the third and fourth weights must be zero; the 5 in the third
        // slot gives the inactive-layer message.
        Assert.Equal("", bridge.ValidateTerrainWeights([10, 20, 0, 0], [0, 0, 0, 0], 2));
        Assert.Equal("Inactive terrain layer has weight", bridge.ValidateTerrainWeights([10, 20, 5, 0], [0, 0, 0, 0], 2));
        // Mistake: a candidate checked against the configured catalog before there is one.
        Assert.Equal("[\"candidate: Configure candidate references first\"]", bridge.ValidateCandidate(Row("parts", "pack").ToJsonString(), ""));
        // The same candidate passes once the bridge has a configured catalog to resolve references
        // against.
        Assert.Equal("[]", Configured().ValidateCandidate(Row("parts", "pack").ToJsonString(), ""));
    }

    [Fact]
    public void ValidationKnowsOnlyTheCrossfeedTrait()
    {
        // Rows returns a fresh array, so setting combat_traits on this row changes only the text
        // validated below.
        var rows = Rows; var part = rows.OfType<JsonObject>().Single(r => (string)r["id"]! == "rifle");
        part["combat_traits"] = JsonNode.Parse("{\"crossfeed\":{}}");
        Assert.Equal("[]", new DomainBridge().ValidateCatalog(rows.ToJsonString()));
        part["combat_traits"] = JsonNode.Parse("{\"overdrive\":{}}");
        // Contains here is a substring check on the returned JSON array text, not a match on one
        // element.
        Assert.Contains("unknown equipment trait overdrive", new DomainBridge().ValidateCatalog(rows.ToJsonString()));
    }

    /// <summary>
    /// The effect mixes mark and reveal with a radius alongside a plain damage action, and all
    /// three are expected to validate with no errors.
    /// </summary>
    [Fact]
    public void EffectValidationAcceptsMarkAndReveal()
        => Assert.Equal("[]", new DomainBridge().ValidateEffect("{\"id\":\"x\",\"rules\":[{\"event\":\"cast\",\"actions\":[{\"op\":\"mark\",\"radius\":2},{\"op\":\"reveal\",\"radius\":6},{\"op\":\"damage\",\"amount\":4}]}]}", "{}"));

    [Fact]
    public void AccountIsAcceptedThenReadWithoutCatalog()
    {
        // The initial account state needs the catalog, but the bridge that accepts it below is
        // never configured.
        var initial = Configured().Invoke("initial", "{}");
        var account = new DomainBridge();
        // Mistake: reading before any account was accepted.
        Assert.Equal("account", Code(account.ReadAccount("free_counts", "{\"type\":\"parts\"}")));
        // The second argument to AcceptAccount names the field to return, and the returned fields
        // carry the starting balances checked below.
        var fields = Json(account.AcceptAccount(initial, "credits"))["fields"]!;
        Assert.Equal(500, Number(fields["credits"]));
        Assert.Equal(40, Number(fields["materials"]!["alloy"]));
        Assert.Equal(2, Number(fields["module_inventory"]!["plate"]));
        Assert.Equal(7, fields["part_inventory"]!.AsObject().Count);
        Assert.Equal("Alpha", (string)fields["squads"]![0]!["name"]!);
        // Six starter parts are bound to the unit; only the starter back part is free.
        Assert.Equal("{\"pack\":1}", account.ReadAccount("free_counts", "{\"type\":\"parts\"}"));
        var unit = (string)fields["units"]![0]!["unit_id"]!;
        // Counts bindings whose value is a parts entry on the starter unit; six matches the six
        // bound exterior parts.
        Assert.Equal(6, Json(account.ReadAccount("bindings", "{}")).Count(p => (string)p.Value!["unit_id"]! == unit && (string)p.Value!["type"]! == "parts"));
        var next = new DomainBridge();
        // Editing the credits stack to 120 shows that AcceptInventory reads balances from the
        // inventory it is given rather than copying them from the account bridge.
        var inventory = Json(initial)["inventory"]!.AsObject(); inventory["stacks"]!["currencies:credits"] = 120;
        Assert.Equal(120, Number(Json(next.AcceptInventory(account, inventory.ToJsonString(), "credits"))["fields"]!["credits"]));
        // The new bridge refuses quote_scrap with the operation code.
        Assert.Equal("operation", Code(next.ReadAccount("quote_scrap", "{}")));
    }

    [Fact]
    public void BuildIsEvaluatedAndPlanned()
    {
        var bridge = Configured();
        // EvaluateBuild returns a Godot dictionary whose display entry is a JSON string for the UI
        // and whose combat entry is a variant dictionary.
        var result = bridge.EvaluateBuild(Build().ToJsonString());
        var view = Json(result["display"].AsString());
        Assert.True((bool)view["validation"]!["valid"]!);
        var stats = view["stats"]!;
        // 100 base + head 10 + torso 40 + coil 7 (it touches the armor plate).
        Assert.Equal(157, Number(stats["max_hp"]));
        // 20 base + plate 5 + rifle 5 (its condition needs the head's optics).
        Assert.Equal(30, Number(stats["armor"]));
        // 0.25 equals 30 / (30 + 90), using the armor of 30 above and the armor_constant of 90
        // read in the catalog test.
        Assert.Equal(0.25, Number(stats["armor_rate"]));
        Assert.Equal(15, Number(stats["base_attack"]!["damage"]));
        Assert.Equal(8, Number(view["validation"]!["budget"]!["power_used"]));
        // The combat dictionary carries the same 157 max_hp as the display stats.
        Assert.Equal(157, result["combat"].AsGodotDictionary()["max_hp"].AsInt64());
        // Moving the second module to x = 3 strands it, and the validation code becomes
        // module_space.
        var stranded = Build(); stranded["modules"]![1]!["x"] = 3;
        Assert.Equal("module_space", (string)Json(bridge.EvaluateBuild(stranded.ToJsonString())["display"].AsString())["validation"]!["code"]!);
        // An unassembled core drafted with head_b: every other part is owned, head_b needs its recipe.
        var draft = Build(); draft["parts"]!["head"] = "head_b";
        // Lots cover five of the draft's parts, head_b is left out, and the stacks hold 5 alloy
        // plus the head_b blueprint.
        var lots = new JsonArray(); foreach (var part in new[] { "torso_a", "legs_a", "arm_l", "arm_r", "rifle" }) lots.Add(new JsonObject { ["lot_id"] = "lot_" + part, ["type"] = "parts", ["item_id"] = part });
        var data = new JsonObject { ["profile"] = new JsonObject { ["cores"] = new JsonArray(new JsonObject { ["core_id"] = "core1", ["draft"] = draft }) },
            ["inventory"] = new JsonObject { ["stacks"] = new JsonObject { ["materials:alloy"] = 5, ["materials:bp_head_b"] = 1 }, ["lots"] = lots } };
        var plan = Json(bridge.Invoke("plan", new JsonObject { ["data"] = data, ["id"] = "core1" }.ToJsonString()));
        // The plan is not ready because head_b must first be crafted from craft_head_b, while the
        // weapon slot is filled from the owned rifle lot.
        Assert.False((bool)plan["ready"]!);
        Assert.True((bool)plan["needs_crafting"]!);
        Assert.Equal("craft_head_b", (string)plan["crafts"]![0]!["recipe_id"]!);
        Assert.Equal("lot_rifle", (string)plan["build"]!["equipment_choices"]!["weapon"]!);
        // The crafts need 8 alloy against 5 owned and available, so 8 - 5 = 3 is missing.
        Assert.Equal("{\"type\":\"materials\",\"id\":\"alloy\",\"quantity\":8,\"owned\":5,\"available\":5,\"missing\":3}", plan["missing"]![0]!.ToJsonString());
        // Mistake: planning the starter core, which is already assembled.
        var initial = Json(bridge.Invoke("initial", "{}"));
        // The starter core in the initial state is already assembled, so planning it is refused.
        Assert.Equal("assembled", Code(bridge.Invoke("plan", new JsonObject { ["data"] = initial, ["id"] = initial["profile"]!["cores"]![0]!["core_id"]!.DeepClone() }.ToJsonString())));
    }

    /// <summary>
    /// The request below has scope actor, tag ground, capability optics and adjacency power. A
    /// modifier matches only if each qualifier it states holds: scope attack fails, tags need one
    /// overlap (hover alone fails, hover plus ground passes), capability:jets and adjacent:armor
    /// fail, and the unrecognized condition sometimes returns false rather than an error.
    /// </summary>
    [Theory]
    [InlineData("{\"stat\":\"max_hp\"}", true)]
    [InlineData("{\"stat\":\"max_hp\",\"scope\":\"attack\"}", false)]
    [InlineData("{\"stat\":\"max_hp\",\"target_tags\":[\"hover\"]}", false)]
    [InlineData("{\"stat\":\"max_hp\",\"target_tags\":[\"hover\",\"ground\"]}", true)]
    [InlineData("{\"stat\":\"max_hp\",\"condition\":\"capability:optics\"}", true)]
    [InlineData("{\"stat\":\"max_hp\",\"condition\":\"capability:jets\"}", false)]
    [InlineData("{\"stat\":\"max_hp\",\"condition\":\"adjacent:armor\"}", false)]
    [InlineData("{\"stat\":\"max_hp\",\"condition\":\"sometimes\"}", false)]
    public void ModifierMatchesScopeTagsAndCondition(string modifier, bool expected)
    {
        var request = new JsonObject { ["modifier"] = JsonNode.Parse(modifier), ["scope"] = "actor", ["tags"] = new JsonArray("ground"), ["caps"] = new JsonArray("optics"), ["adjacent"] = new JsonArray("power") };
        // Each case configures its own bridge, so cases share no state.
        Assert.Equal(expected, (bool)Json(Configured().Invoke("matches", request.ToJsonString()))["matches"]!);
    }

    [Fact]
    public void EconomyQuotesRefundsAndJudgesCrafting()
    {
        var bridge = Configured();
        var state = new JsonObject { ["inventory"] = new JsonObject { ["stacks"] = new JsonObject { ["currencies:credits"] = 500, ["materials:alloy"] = 40, ["blueprints:starter"] = 1 } } };
        // Two alloy packs cost 100 credits against 500 owned and grant 20 alloy.
        var quote = Json(bridge.Invoke("quote", new JsonObject { ["state"] = state.DeepClone(), ["kind"] = "offer", ["id"] = "alloy_pack", ["quantity"] = 2 }.ToJsonString()));
        Assert.Equal("[{\"type\":\"currencies\",\"id\":\"credits\",\"quantity\":100,\"owned\":500,\"name\":\"크레딧\"}]", quote["costs"]!.ToJsonString(new() { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping }));
        Assert.Equal(20, Number(quote["grants"]![0]!["quantity"]));
        // Refunding 40 spent alloy returns 4 under this catalog.
        Assert.Equal("{\"type\":\"materials\",\"id\":\"alloy\",\"quantity\":4}", bridge.Invoke("refund", "{\"costs\":[{\"type\":\"materials\",\"id\":\"alloy\",\"quantity\":40}]}"));
        var puzzle = Json(bridge.Invoke("challenge", "{\"mode\":\"fit\",\"request_id\":\"r1\",\"recipe_id\":\"craft_head_b\"}"));
        // Builds two point pairs, starting at x = 0.25 and 0.75 with y = 0.1 and ending on the
        // puzzle's two targets, shifted in x by miss.
        JsonArray Proof(double miss) => new(Enumerable.Range(0, 2).Select(i => (JsonNode)new JsonArray(new JsonArray(0.25 + i * 0.5, 0.1),
            new JsonArray(Number(puzzle["targets"]![i]![0]) + miss, Number(puzzle["targets"]![i]![1])))).ToArray());
        Assert.Equal(100, Number(Json(bridge.Invoke("judge", new JsonObject { ["puzzle"] = puzzle.DeepClone(), ["proof"] = Proof(0) }.ToJsonString()))["score"]));
        // An x miss of 0.1 on both targets halves the score from 100 to 50.
        Assert.Equal(50, Number(Json(bridge.Invoke("judge", new JsonObject { ["puzzle"] = puzzle.DeepClone(), ["proof"] = Proof(0.1) }.ToJsonString()))["score"]));
        // Mistake: buying knowledge that is already owned.
        Assert.Equal("owned", Code(bridge.Invoke("quote", new JsonObject { ["state"] = state, ["kind"] = "offer", ["id"] = "starter_plans" }.ToJsonString())));
    }

    [Fact]
    public void SortieIsCreatedAndZonePlanned()
    {
        var bridge = Configured();
        // A sortie starting at depth 3 carries a one-member team.
        var sortie = Json(bridge.Invoke("sortie_create", "{\"depth\":3}"));
        Assert.Equal(3, Number(sortie["run"]!["start_depth"]));
        Assert.Single(sortie["run"]!["team"]!.AsArray());
        // Planning zone index 1 with seed 7 yields depth 3, a health scale of 1.5 and graph g1.
        var zone = Json(bridge.Invoke("sortie_plan", new JsonObject { ["run"] = sortie["run"]!.DeepClone(), ["index"] = 1, ["cursor"] = 0, ["seed"] = 7 }.ToJsonString()));
        Assert.Equal(3, Number(zone["depth"]));
        Assert.Equal(1.5, Number(zone["enemy_health_scale"]));
        Assert.Equal("g1", (string)zone["graph_id"]!);
        Assert.Equal("[{\"enemy_id\":\"grunt\",\"table_id\":\"drops\",\"count\":3,\"role\":\"guard\"},{\"enemy_id\":\"grunt\",\"table_id\":\"drops\",\"count\":1,\"role\":\"reserve\"}]", zone["enemy_groups"]!.ToJsonString());
        // Every one of the four kills drops from a table with a certain chance.
        Assert.Equal(4, zone["drops"]!.AsArray().Count);
        Assert.Equal("[{\"type\":\"materials\",\"id\":\"alloy\",\"quantity\":5}]", zone["clear_rewards"]!.ToJsonString());
        // Called directly with string seed s, enemy_population leaves table_id empty on both
        // groups, whereas the zone plan above fills it with drops.
        Assert.Equal("{\"enemy_groups\":[{\"enemy_id\":\"grunt\",\"table_id\":\"\",\"count\":3,\"role\":\"guard\"},{\"enemy_id\":\"grunt\",\"table_id\":\"\",\"count\":1,\"role\":\"reserve\"}]}",
            bridge.Invoke("enemy_population", new JsonObject { ["population"] = Row("rules", "main")["enemy_population"]!.DeepClone(), ["biome"] = Row("biomes", "ruins"), ["objective"] = Row("objective_templates", "sweep"), ["seed"] = "s" }.ToJsonString()));
        // Mistake: depth 0.
        Assert.Equal("depth", Code(bridge.Invoke("sortie_create", "{\"depth\":0}")));
    }

    [Fact]
    public void CombatantsArePreparedFromCatalogStats()
    {
        var bridge = Configured();
        // The display stats of the evaluated build become the input to ally preparation, along
        // with upgrade levels keyed by upgrade id.
        var stats = Json(bridge.EvaluateBuild(Build().ToJsonString())["display"].AsString())["stats"]!;
        var ally = Json(bridge.PrepareCombatAlly(stats.ToJsonString(), "{\"hardened\":2,\"focus\":1}")["display"].AsString());
        // Two levels of +5 max_hp; one level of +5 skill power.
        Assert.Equal(167, Number(ally["stats"]!["max_hp"]));
        Assert.Equal(35, Number(ally["skill"]!["ability"]!["damage"]));
        Assert.Equal(8, Number(ally["skill"]!["ability"]!["cooldown"]));
        // Each returned scale is either a plain integer or a dictionary holding a raw Q16 value;
        // the loop below rebuilds both forms as JSON for PrepareCombatEnemy.
        var scales = bridge.PrepareCombatScales("{\"biome_id\":\"ruins\",\"curve_id\":\"linear\",\"objective_id\":\"sweep\",\"depth\":3,\"threat\":1}");
        var world = new JsonObject();
        foreach (var key in new[] { "damage_scale", "enemy_hp_scale", "guard_damage_scale", "objective_hp_scale", "objective_damage_scale" })
            world[key] = scales[key].VariantType == Variant.Type.Dictionary ? new JsonObject { ["$raw"] = scales[key].AsGodotDictionary()["$raw"].AsInt64() } : scales[key].AsInt64();
        Assert.Equal("{\"$raw\":81920}", world["damage_scale"]!.ToJsonString());
        // 98304 raw is 1.5 and 81920 raw is 1.25 at 65536 per unit.
        Assert.Equal("{\"$raw\":98304}", world["enemy_hp_scale"]!.ToJsonString());
        var enemy = Json(bridge.PrepareCombatEnemy("grunt", "", "", world.ToJsonString(), false)["display"].AsString());
        // The grunt's 40 max_hp times the 1.5 enemy health scale gives 60.
        Assert.Equal(60, Number(enemy["max_hp"]));
        Assert.Equal(5, Number(enemy["attack"]!["damage"]));
        // hp is raw Q16: 1966080 is 30 and 6553600 is 100, against a maximum of 100 each.
        var carry = "{\"card\":{\"kind\":\"repair\",\"repair_mode\":\"living_fraction\",\"fraction\":0.5},\"hp\":[1966080,0,6553600],\"maximum\":[100,100,100]}";
        Assert.Equal(new long[] { 0 }, bridge.RepairCarry(carry, false));
        // With repair applied, the living unit at 30 gains half of 100 to reach 80 (5242880 raw),
        // the unit at 0 stays 0 and the full unit stays at 100.
        Assert.Equal(new long[] { 5242880, 0, 6553600 }, bridge.RepairCarry(carry, true));
        // 9000000 raw is above the 100 maximum, so the value is capped at 6553600.
        Assert.Equal(6553600, bridge.LimitCarryHealth(9000000, "100"));
        // Mistake: an enemy the catalog does not know.
        var error = Assert.Throws<RuleException>(() => bridge.PrepareCombatEnemy("ghost", "", "", world.ToJsonString(), false));
        // Unlike the Invoke calls, PrepareCombatEnemy throws a RuleException carrying both code
        // and message.
        Assert.Equal(("not_found", "Unknown enemies: ghost"), (error.Code, error.Message));
    }

    [Fact]
    public void RoomsAreLaidOutComposedAndSeeded()
    {
        var bridge = Configured();
        // Uses the first graph of the ruins_rooms profile as the source for both layout and
        // composition.
        var graph = (JsonObject)Row("room_profiles", "ruins_rooms")["graphs"]![0]!;
        // One quarter turn of the whole map: b moves from (10, 0) to (0, 10) and the doorway to (0, 5).
        var layout = Json(bridge.Invoke("prepare_room_layout", new JsonObject { ["graph"] = graph.DeepClone(), ["profile_id"] = "ruins_rooms", ["environment_id"] = "day", ["turns"] = 1 }.ToJsonString()));
        // A quarter turn maps (x, y) to (-y, x), so (10, 0) becomes (0, 10) and a node rotation of
        // 90 is reported.
        Assert.Equal("[0,10]", layout["nodes"]!["b"]!["p"]!.ToJsonString());
        Assert.Equal(90, Number(layout["nodes"]!["b"]!["rotation"]));
        Assert.Equal("[0,5]", layout["links"]![0]!["from"]!.ToJsonString());
        Assert.Equal("[0,5]", layout["links"]![0]!["to"]!.ToJsonString());
        Assert.Equal(2.7, Number(layout["links"]![0]!["width"]), 3);
        // The outer void around the two floors is four merged boxes.
        var voids = layout["terrain"]!.AsArray().Where(t => (string?)t!["boundary_visual"] == "void").ToArray();
        // The top and bottom boxes span 64 and their second sizes 27, 20 and 17 add up to 64; the
        // two middle boxes of 27 each leave 64 - 54 = 10 between them.
        Assert.Equal(["[64,27]", "[27,20]", "[27,20]", "[64,17]"], voids.Select(v => v!["size"]!.ToJsonString()));
        Assert.Equal(2, layout["objects"]!.AsArray().Count);
        // Seed 5 composes three nodes joined by two links, one of which takes the objective role.
        var composed = Json(bridge.Invoke("prepare_catalog_rooms", new JsonObject { ["source"] = graph.DeepClone(), ["profile_id"] = "ruins_rooms", ["seed"] = 5 }.ToJsonString()));
        Assert.Equal(3, composed["nodes"]!.AsArray().Count);
        Assert.Equal(2, composed["links"]!.AsArray().Count);
        var goal = composed["nodes"]!.AsArray().Single(n => (string)n!["id"]! == "goal")!;
        Assert.Equal("objective", (string)goal["role"]!);
        // The objective room sits in a corner of the 64 x 64 area, inset by half a wall and half its size.
        Assert.Equal(26.5, Math.Abs(Number(goal["p"]![0])));
        // The objects argument is a map from object id to its catalog row, here only crate.
        var room = Row("room_profiles", "ruins_rooms")["rooms"]![0]!.ToJsonString(); var policy = Row("room_profiles", "ruins_rooms")["placement_policy"]!.ToJsonString(); var objects = "{\"crate\":" + Row("map_objects", "crate").ToJsonString() + "}";
        Assert.True(bridge.SafeRoomPoint(room, objects, policy, -3, 3));
        Assert.False(bridge.SafeRoomPoint(room, objects, policy, 2, 2));
        Assert.False(bridge.SafeRoomPoint(room, objects, policy, -3, 0.5));
        // The first seeded point is (-1, -1) and is not marked required.
        Assert.Equal("{\"p\":[-1,-1],\"required\":false}", JsonNode.Parse(bridge.SeedRoomPoints(room, objects, policy))![0]!.ToJsonString());
        // The compiler needs no catalog, so its geometry helpers are checked on their own.
        var compiler = new CombatWireCompiler();
        // RotateQuarter turns (1, 2) into (-2, 1), the same (x, y) to (-y, x) rule as the room
        // layout.
        Assert.Equal("[-2,1]", compiler.RotateQuarter("[1,2]", 1));
        // 3221225472 is 3 × 2^30, three quarters of 2^32.
        Assert.Equal(3221225472, compiler.PhaseDegrees("-90"));
        // If size gives full width and depth, rotation 0 leaves an x half-extent of 2, so x = 4 is
        // outside, while 90 degrees gives a half-extent of 5, which x = 4 plus radius 1 just
        // reaches.
        Assert.True(compiler.InsideArena("{\"point\":[4,0],\"radius\":1,\"arena\":{\"p\":[0,0],\"size\":[4,10],\"rotation\":90}}"));
        Assert.False(compiler.InsideArena("{\"point\":[4,0],\"radius\":1,\"arena\":{\"p\":[0,0],\"size\":[4,10],\"rotation\":0}}"));
        // Mistake: a room profile the catalog does not know.
        Assert.Equal("not_found", Code(bridge.Invoke("prepare_catalog_rooms", "{\"source\":{},\"profile_id\":\"caves\",\"seed\":1}")));
    }

    /// <summary>
    /// The camera sits at (1, 1), faces +x and sees 9 units. (6, 2) lies about 11 degrees off its
    /// facing, inside a 60-degree cone. (-4, 1.5) lies behind the camera, so it is only watched
    /// when the cone is a full 360.
    /// </summary>
    [Theory]
    [InlineData(60, -4, 1.5, false)]
    [InlineData(60, 6, 2, true)]
    [InlineData(360, -4, 1.5, true)]
    public void CameraWatchesInsideItsViewCone(int angle, double x, double z, bool watched)
    {
        var input = new JsonObject { ["camera"] = new JsonObject { ["p"] = new JsonArray(1, 1), ["facing"] = new JsonArray(1, 0), ["vision_angle_deg"] = angle, ["vision_range"] = 9 }, ["point"] = new JsonArray(x, z), ["margin"] = 0.25 };
        Assert.Equal(watched, new CombatWireCompiler().CameraWatches(input.ToJsonString()));
    }

    [Fact]
    public void ManifestIsVerifiedAgainstTheCallersKey()
    {
        // Two separate 2048-bit keys: the owner signs every envelope, and the stranger supplies
        // only the wrong public key.
        using var owner = RSA.Create(2048); using var stranger = RSA.Create(2048);
        var payload = Encoding.UTF8.GetBytes("{\"content_digest\":\"d1\",\"files\":[{\"path\":\"packs/core/rules.json\",\"bytes\":1200,\"sha256\":\"" + new string('a', 64) + "\"}]}");
        // Wraps a payload as base64 with an RSA PKCS#1 v1.5 SHA-256 signature over the raw payload
        // bytes.
        byte[] Envelope(byte[] body) => Encoding.UTF8.GetBytes(new JsonObject { ["payload"] = Convert.ToBase64String(body), ["signature"] = Convert.ToBase64String(owner.SignData(body, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)) }.ToJsonString());
        var bridge = new ManifestBridge();
        // The caller passes the expected signer's public key as SubjectPublicKeyInfo PEM, and a
        // valid envelope returns the parsed manifest.
        var verified = Json(bridge.Verify(Envelope(payload), owner.ExportSubjectPublicKeyInfoPem()));
        Assert.True((bool)verified["ok"]!);
        Assert.Equal("d1", (string)verified["manifest"]!["content_digest"]!);
        // This entry is correctly signed, yet its path climbs out with ../ and is refused with the
        // file_entry reason.
        var outside = Encoding.UTF8.GetBytes("{\"files\":[{\"path\":\"../rules.json\",\"bytes\":1,\"sha256\":\"" + new string('a', 64) + "\"}]}");
        Assert.Equal("{\"ok\":false,\"reason\":\"file_entry\"}", bridge.Verify(Envelope(outside), owner.ExportSubjectPublicKeyInfoPem()));
        // Mistake: a key other than the signer's.
        Assert.Equal("{\"ok\":false,\"reason\":\"signature\"}", bridge.Verify(Envelope(payload), stranger.ExportSubjectPublicKeyInfoPem()));
    }

    [Fact]
    public async Task CodePreparationRunsOnceToCompletion()
    {
        var bridge = new DomainBridge();
        // Combat preparation is begun twice to show that a repeated call is accepted.
        bridge.BeginCombatCodePreparation(); bridge.BeginEditorCodePreparation(); bridge.BeginCombatCodePreparation();
        foreach (var field in new[] { "preparation", "editorPreparation" })
        {
            // Reads the private static task fields of CombatCodePreparation by name, so renaming
            // either field breaks this test. WaitAsync throws a TimeoutException if a task has not
            // finished within two minutes.
            var task = (Task)typeof(CombatCodePreparation).GetField(field, BindingFlags.Static | BindingFlags.NonPublic)!.GetValue(null)!;
            await task.WaitAsync(TimeSpan.FromMinutes(2));
            Assert.True(task.IsCompletedSuccessfully);
        }
    }
}
