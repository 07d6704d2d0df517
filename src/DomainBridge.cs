/*
 * Exposes the C# rules domain to Godot as a RefCounted object whose methods take JSON text and
 * return JSON text or Godot collections. Many calls parse their input, forward it to a rules class
 * and catch failures: a RuleException becomes a JSON failure carrying its code, and any other
 * exception is logged and reported as domain_error. Catalog-backed calls need a catalog installed
 * first by Configure or ConfigureDocuments, and each of the three methods that replace or extend
 * it also empties the combat definition cache. Combat values reach Godot through CombatTransport,
 * which encodes non-integer numbers as {"$raw": fixed raw} objects, and CombatSource turns those
 * back into fixed values. Account state stored by AcceptAccount stays on the instance for
 * ReadAccount and for AcceptInventory called on another bridge.
 */
using System;
using System.Buffers;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using Godot;
using Protocol1401.Combat;
using Protocol1401.Core;
using Protocol1401.Domain;
using Protocol1401.Preparation;
using GodotArray = Godot.Collections.Array;

public partial class DomainBridge : RefCounted
{
    /// <summary>
    /// The catalog stays null until Configure or ConfigureDocuments succeeds. The combat cache is
    /// keyed by "category/id" with ordinal comparison and holds the converted Godot dictionaries so
    /// that repeated lookups skip the conversion.
    /// </summary>
    ContentCatalog catalog; readonly Dictionary<string, Godot.Collections.Dictionary> combatDefinitions = new(StringComparer.Ordinal);
    readonly EnemyAssemblyPreparation _enemyAssemblyPreparation = new();
    /// <summary>
    /// The counter is static, so it is shared by every bridge instance and is only touched through
    /// Interlocked. The accepted account and profile are written only after a successful
    /// AcceptAccount or AcceptInventory.
    /// </summary>
    static long definitionPreparationCount; PlayerState acceptedAccount; JsonObject acceptedProfile;
    public string ValidateTerrainWeights(byte[] first, byte[] second, int active) => PreparationGeometry.ValidateTerrainWeights(first, second, active);
    public bool ValidModulePosition(string json) => AssemblyRules.ModulePositionValid(JsonNode.Parse(json));
    public bool ValidContentId(string id, bool stat) => CatalogValidation.ValidId(id, stat);
    public string MergeSourceDocuments(string[] documents) => FixedPackCodec.Merge(documents);
    public string DecodePack(string json)
    {
        // A decode failure does not throw to Godot. It returns an object whose error field holds
        // the exception message.
        try { return FixedPackCodec.Decode(json).ToJsonString(); }
        catch (Exception caught) { return new JsonObject { ["error"] = caught.Message }.ToJsonString(); }
    }
    public void BeginEditorCodePreparation() => CombatCodePreparation.BeginEditor();
    public void BeginCombatCodePreparation() => CombatCodePreparation.Begin();
    /// <summary>
    /// Fix.Scale = 65536.
    /// </summary>
    public long CombatScalarScale() => Fix.Scale;
    /// <summary>
    /// Parses the JSON text into the fixed-point type and returns its underlying integer, without
    /// scaling it back.
    /// </summary>
    public long RawCombatNumber(string json) => Fix.Parse(json).Raw;
    public long LimitCarryHealth(long raw, string maximumJson) => CombatCarryRules.Limit(raw, Fix.Parse(maximumJson));
    public long[] RepairCarry(string json, bool apply) => CombatCarryRules.Repair(json, apply);
    /// <summary>
    /// Wraps the messages as a JSON string array, so no errors gives "[]". That is the same text
    /// the progress and behavior validators return on success.
    /// </summary>
    static string ValidationErrors(IEnumerable<string> errors) { var result = new JsonArray(); foreach (var error in errors) result.Add(error); return result.ToJsonString(); }
    public string ValidateCrafting(string policy)
    {
        try { return ValidationErrors(CatalogValidation.ValidateCrafting(JsonNode.Parse(policy).AsObject())); }
        catch (Exception caught) { return ValidationErrors([caught.Message]); }
    }
    public string ValidateCatalog(string definitions)
    {
        try { return ValidationErrors(CatalogValidation.Validate(ReadDefinitions(definitions).OfType<JsonObject>())); }
        catch (Exception caught) { return ValidationErrors(["catalog: " + caught.Message]); }
    }
    public string ValidateCandidate(string candidate, string references)
    {
        try {
            // An empty references string means the candidate is checked against the installed
            // catalog's definitions. Without a catalog, the RuleException thrown here is caught
            // and reported as a "candidate: " message rather than a failure code.
            return ValidationErrors(CatalogValidation.ValidateCandidate(JsonNode.Parse(candidate).AsObject(), references.Length == 0 ? (catalog ?? throw new RuleException("catalog", "Configure candidate references first", 422)).Definitions : ReadDefinitions(references).OfType<JsonObject>()));
        } catch (Exception caught) { return ValidationErrors(["candidate: " + caught.Message]); }
    }
    public string ValidateEffect(string program, string parameters)
    {
        try { return ValidationErrors(CatalogValidation.ValidateEffect(JsonNode.Parse(program).AsObject(), JsonNode.Parse(parameters).AsObject())); }
        catch (Exception caught) { return ValidationErrors([caught.Message]); }
    }
    public string ValidateProgress(string program, string domain)
    {
        // The document is only checked, never kept. Success returns the empty error list directly.
        try { using var document = JsonDocument.Parse(program); ProgressSyntax.Validate(document.RootElement, domain); return "[]"; }
        catch (Exception caught) { return ValidationErrors([caught.Message]); }
    }
    public bool ValidProgressCondition(string condition, string domain)
    {
        try {
            using var document = JsonDocument.Parse(condition);
            // The syntax key is built from the domain, e.g. "map" gives "progress.map.condition".
            // Any parse or compile exception is swallowed and reported as false.
            if (!AuthoringSyntax.Accepts(document.RootElement, "progress." + domain + ".condition")) return false;
            // Only map conditions are also compiled, so a map condition that passes the syntax
            // check but fails compilation still yields false.
            if (domain == "map") ProgressCondition.Compile(document.RootElement);
            return true;
        } catch { return false; }
    }
    public string ValidateBehavior(string script, string overrides, string slots)
    {
        try {
            // The overrides document replaces any "overrides" already present in the script before
            // the combined object is re-serialized and compiled. The compiled behavior must then
            // provide the listed slots.
            var document = JsonNode.Parse(script).AsObject(); document["overrides"] = JsonNode.Parse(overrides); var behavior = BehaviorProgram.Compile(document.ToJsonString());
            CatalogValidation.RequireBehaviorSlots(behavior, JsonData.Strings(JsonNode.Parse(slots).AsArray())); return "[]";
        } catch (Exception caught) { return ValidationErrors([caught.Message]); }
    }
    /// <summary>
    /// Coordinates are formatted with "R" in the invariant culture, so the fixed-point parser sees
    /// round-trip digits with a '.' separator whatever the locale. Unlike the validators, this has
    /// no try/catch and parse errors reach the caller.
    /// </summary>
    public bool SafeRoomPoint(string room, string definitions, string policy, double x, double z) => new RoomPlacementRules(JsonNode.Parse(room).AsObject(), JsonNode.Parse(definitions).AsObject(), JsonNode.Parse(policy).AsObject()).Safe(new V2d(Fix.Parse(x.ToString("R", CultureInfo.InvariantCulture)), Fix.Parse(z.ToString("R", CultureInfo.InvariantCulture))));
    public string SeedRoomPoints(string room, string definitions, string policy) => new RoomPlacementRules(JsonNode.Parse(room).AsObject(), JsonNode.Parse(definitions).AsObject(), JsonNode.Parse(policy).AsObject()).Seed().ToJsonString();
    /// <summary>
    /// Also unguarded: malformed part or definition JSON throws to the caller instead of returning
    /// an error list.
    /// </summary>
    public string ValidatePartConditions(string part, string definitions) => ValidationErrors(PartConditionRules.Validate(JsonNode.Parse(part).AsObject(), ReadDefinitions(definitions).OfType<JsonObject>()));
    public string ReadLifecycleContract() => LifecycleContract.View().ToJsonString();
    /// <summary>
    /// Arm order matters. The two room operations match before the prefix arm, so they get room
    /// categories even though they start with "prepare_". Any other "prepare_" or "upgrade_" name,
    /// e.g. "prepare_room_composition", takes the prefix arm, and unknown names fall through to the
    /// full category list.
    /// </summary>
    public string[] CatalogCategories(string operation) => operation switch {
        "candidate_diagnostics" => JsonData.Strings(JsonData.A(ContentContracts.Catalog, "categories")).ToArray(),
        "draft_error" => new[] { "rules", "parts", "modules", "skills", "attacks", "units", "personalities" },
        "combat_scales" => new[] { "rules", "biomes", "threat_curves", "objective_templates" },
        "combat_input" => new[] { "rules", "behaviors", "enemies", "installations", "summons", "skills", "attacks" },
        "prepare_room_layout" or "prepare_catalog_rooms" => new[] { "rules", "room_profiles", "map_objects", "assets", "environments" },
        "growth" or "armor_rate" or "equipment_limits" => new[] { "rules" },
        _ when operation.StartsWith("prepare_", StringComparison.Ordinal) || operation.StartsWith("upgrade_", StringComparison.Ordinal) =>
            new[] { "rules", "parts", "modules", "stats", "skills", "attacks", "units", "upgrades", "enemies" },
        "enemy_variants" or "evaluate" or "part_conditions" or "apply_stats" or "apply_attack_stats" or "apply_effect_stats" =>
            new[] { "rules", "parts", "modules", "stats", "skills", "attacks", "units", "enemies" },
        _ => new[] { "rules", "parts", "modules", "stats", "skills", "attacks", "units", "blueprints", "core_items", "currencies", "materials", "recipes", "offers", "lobby_backgrounds", "mission_modes", "biomes", "objective_templates", "room_profiles", "upgrades", "enemies", "threat_curves", "drop_tables" }
    };
    /// <summary>
    /// Each cached Godot dictionary is disposed before the map is emptied. It runs whenever the
    /// catalog is replaced or extended, so later lookups convert again from the new catalog.
    /// </summary>
    void ClearCombatDefinitions() { foreach (var value in combatDefinitions.Values) value.Dispose(); combatDefinitions.Clear(); }
    public Godot.Collections.Dictionary CombatDefinition(string category, string id)
    {
        // A cache hit returns the same dictionary instance handed out earlier. It stays in use
        // until the next clear disposes it.
        string key = category + "/" + id; if (combatDefinitions.TryGetValue(key, out var cached)) return cached;
        // This needs a configured catalog, since there is no null check here. An unknown id in a
        // non-rules category yields an empty object, and that empty dictionary is then cached like
        // any other result.
        JsonObject source = category == "rules" ? catalog.Rules : catalog.Find(category, id) ?? [];
        // Rules are cut down to seven combat sections. Each is deep-cloned because a JsonNode that
        // already has a parent in the catalog cannot be attached to a second object. A missing
        // section is stored as null and transports as an empty Variant.
        if (category == "rules") { JsonObject subset = []; foreach (string name in new[] { "battle_runtime", "battle_camera", "combat", "damage_types", "senses_defaults", "assembly_movement", "equipment_timing" }) subset[name] = source[name]?.DeepClone(); source = subset; }
        var result = CombatTransport(source).AsGodotDictionary();
        combatDefinitions.Add(key, result);
        return result;
    }
    /// <summary>
    /// Converts JSON to Godot values recursively. Integers that fit in a long become longs. Other
    /// numbers become {"$raw": fixed raw} dictionaries, or plain doubles under any "vfx" or
    /// "visual" key, where numeric is switched off for the whole subtree. Example: 3 becomes long
    /// 3, 2.5 inside "vfx" becomes double 2.5, and 2.5 elsewhere becomes a $raw dictionary.
    /// </summary>
    public static Variant CombatTransport(JsonNode node, bool numeric = true) => node switch {
        null => default,
        JsonObject value => value.Aggregate(new Godot.Collections.Dictionary(), (dictionary, pair) => { dictionary[pair.Key] = CombatTransport(pair.Value, numeric && pair.Key is not ("vfx" or "visual")); return dictionary; }),
        JsonArray values => values.Aggregate(new GodotArray(), (array, child) => { array.Add(CombatTransport(child, numeric)); return array; }),
        _ => node.ToJsonString() is var raw && JsonDocument.Parse(raw).RootElement is var element ? element.ValueKind switch {
            JsonValueKind.Number => element.TryGetInt64(out long exact) ? Variant.From(exact) : !numeric ? Variant.From(element.GetDouble()) : new Godot.Collections.Dictionary { ["$raw"] = Fix.FromJson(element).Raw },
            JsonValueKind.String => Variant.From(element.GetString()), JsonValueKind.True => Variant.From(true), JsonValueKind.False => Variant.From(false), _ => default
        } : default
    };
    /// <summary>
    /// Returns the evaluation as display JSON text plus its stats section in combat transport form.
    /// On failure only "display" is present, holding the failure JSON.
    /// </summary>
    public Godot.Collections.Dictionary EvaluateBuild(string build)
    {
        try { var view = new AssemblyEvaluation(catalog, JsonNode.Parse(build).AsObject()).View(); return new Godot.Collections.Dictionary { ["display"] = view.ToJsonString(), ["combat"] = CombatTransport(view["stats"]) }; }
        catch (RuleException caught) { return new Godot.Collections.Dictionary { ["display"] = Failure(caught.Code) }; }
        catch (Exception caught) { CrashDiagnostics.DomainFailure("domain.evaluate", caught); return new Godot.Collections.Dictionary { ["display"] = Failure("domain_error") }; }
    }
    /// <summary>
    /// Reverses the transport encoding for inputs sent back from Godot. Only an object with exactly
    /// one key, "$raw", becomes a fixed value, so {"$raw": 98304} becomes a value holding a Fix
    /// with that raw. Objects with more keys are rebuilt member by member, and other nodes are
    /// deep-cloned.
    /// </summary>
    static JsonNode CombatSource(JsonNode node) => node switch {
        JsonObject value when value.Count == 1 && value["$raw"] is JsonNode raw => JsonValue.Create(new Fix(raw.GetValue<long>())),
        JsonObject value => value.Aggregate(new JsonObject(), (source, child) => { source[child.Key] = CombatSource(child.Value); return source; }),
        JsonArray values => values.Aggregate(new JsonArray(), (source, child) => { source.Add(CombatSource(child)); return source; }),
        _ => node?.DeepClone()
    };
    /// <summary>
    /// Each use of levels parses its own copy of the text. When the stats name no skill that exists
    /// in the catalog, the skill part is an empty object. The result carries display text plus
    /// transport forms of stats and skill.
    /// </summary>
    public Godot.Collections.Dictionary PrepareCombatAlly(string input, string levels) { var stats = CombatPreparationRules.UpgradeStats(catalog, CombatSource(JsonNode.Parse(input)).AsObject(), JsonNode.Parse(levels).AsObject()); var skillDefinition = catalog.Find("skills", JsonData.S(stats, "skill_id", "")); var skill = skillDefinition is null ? new JsonObject() : CombatPreparationRules.Skill(catalog, skillDefinition, stats, JsonNode.Parse(levels).AsObject()); return new Godot.Collections.Dictionary { ["display"] = new JsonObject { ["stats"] = stats, ["skill"] = skill }.ToJsonString(), ["stats"] = CombatTransport(stats).AsGodotDictionary(), ["skill"] = CombatTransport(skill).AsGodotDictionary() }; }
    /// <summary>
    /// The skill definition comes from catalog.Get by id, and input stats are decoded from
    /// transport form before preparation.
    /// </summary>
    public Godot.Collections.Dictionary PrepareCombatSkill(string input, string id, string levels) { var skill = CombatPreparationRules.Skill(catalog, catalog.Get("skills", id), CombatSource(JsonNode.Parse(input)).AsObject(), JsonNode.Parse(levels).AsObject()); return new Godot.Collections.Dictionary { ["display"] = skill.ToJsonString(), ["skill"] = CombatTransport(skill).AsGodotDictionary() }; }
    /// <summary>
    /// The biome, threat curve and objective definitions named by id are deep-cloned into the
    /// source so that catalog nodes are not reparented, and the rounded scales are returned in
    /// transport form.
    /// </summary>
    public Godot.Collections.Dictionary PrepareCombatScales(string input) { var source = JsonNode.Parse(input).AsObject(); source["biome"] = catalog.Get("biomes", JsonData.S(source, "biome_id", "")).DeepClone(); source["curve"] = catalog.Get("threat_curves", JsonData.S(source, "curve_id", "")).DeepClone(); source["objective"] = catalog.Get("objective_templates", JsonData.S(source, "objective_id", "")).DeepClone(); return CombatTransport(CombatPreparationRules.RoundScales(source)).AsGodotDictionary(); }
    /// <summary>
    /// An empty recordId skips the enemy assembly record, leaving the promoted definition as is and
    /// the stats empty. Otherwise the record reshapes the definition and its stats are copied out.
    /// Scaling by the decoded world values happens last in both cases.
    /// </summary>
    public Godot.Collections.Dictionary PrepareCombatEnemy(string id, string grade, string recordId, string world, bool target) { var promoted = CombatPreparationRules.Promote(catalog.Get("enemies", id), grade); JsonObject stats = []; if (recordId.Length > 0) { var record = _enemyAssemblyPreparation.Record(catalog, promoted, recordId); promoted = CombatPreparationRules.EnemyDefinition(catalog, promoted, record); stats = JsonData.Copy(JsonData.O(record, "stats")); } var definition = CombatPreparationRules.ScaleEnemy(promoted, CombatSource(JsonNode.Parse(world)).AsObject(), target); return new Godot.Collections.Dictionary { ["display"] = definition.ToJsonString(), ["definition"] = CombatTransport(definition).AsGodotDictionary(), ["stats"] = CombatTransport(stats).AsGodotDictionary() }; }
    public string Extend(string definitions)
    {
        // Extending needs an installed catalog. After a successful extension the combat cache is
        // cleared, so previously converted definitions are not served again.
        try { (catalog ?? throw new RuleException("catalog", "Prepare the initial categories first", 422)).ExtendDefinitions(ReadDefinitions(definitions).OfType<JsonObject>()); ClearCombatDefinitions(); return new JsonObject { ["ok"] = true }.ToJsonString(); }
        catch (RuleException caught) { return Failure(caught.Code); }
        catch (Exception caught) { CrashDiagnostics.DomainFailure("domain.extend", caught); return Failure("domain_error"); }
    }
    /// <summary>
    /// Counts every ConfigureDocuments call across all instances, including failed ones, because
    /// the increment comes before the try.
    /// </summary>
    public static long DefinitionPreparationCount => Interlocked.Read(ref definitionPreparationCount);
    public string ConfigureDocuments(string[] documents, string[] categories, bool extend)
    {
        Interlocked.Increment(ref definitionPreparationCount);
        try {
            var allowed = new HashSet<string>(categories, StringComparer.Ordinal); var selected = new List<JsonObject>();
            // Each document must declare schema_version FixedPackCodec.Version. Definitions whose type is not in the
            // requested categories are skipped silently. A missing property throws and is reported
            // as domain_error.
            foreach (var rawDocument in documents) { using var document = JsonDocument.Parse(rawDocument); JsonData.Require(document.RootElement.GetProperty("schema_version").GetInt32() == FixedPackCodec.Version, "catalog", "Unsupported numeric source pack"); foreach (var element in document.RootElement.GetProperty("definitions").EnumerateArray()) if (allowed.Contains(element.GetProperty("type").GetString()!)) selected.Add(FixedPackCodec.DecodeDefinition(element.GetRawText())); }
            // All documents are parsed and filtered before the catalog changes, so a failure in
            // any document leaves the existing catalog as it was. Without extend the selected
            // definitions replace the catalog entirely.
            if (extend) (catalog ?? throw new RuleException("catalog", "Configure the catalog first", 422)).ExtendDefinitions(selected); else catalog = new ContentCatalog(selected, "installed"); ClearCombatDefinitions(); return new JsonObject { ["ok"] = true }.ToJsonString();
        } catch (RuleException caught) { return Failure(caught.Code); } catch (Exception caught) { CrashDiagnostics.DomainFailure("domain.documents", caught); return Failure("domain_error"); }
    }
    /// <summary>Accept and re-project in one native pass so the heavy save tree is deserialized only once.</summary>
    public string AcceptAccount(string input, string currencyId)
    {
        // The envelope is parsed once and used both for deserializing the player state and for the
        // client projection.
        try {
            var envelope = JsonNode.Parse(input).AsObject();
            var state = System.Text.Json.JsonSerializer.Deserialize<PlayerState>(envelope, JsonData.Options);
            var projection = ClientReadModel.Project(envelope, currencyId, state.Inventory).ToJsonString();
            // State is stored only after the projection succeeds, so a failed call keeps the
            // previously accepted account and profile.
            acceptedAccount = state;
            acceptedProfile = JsonData.O(envelope, "profile");
            return projection;
        } catch (RuleException caught) { return Failure(caught.Code); } catch (Exception caught) { CrashDiagnostics.DomainFailure("account.accept", caught); return Failure("domain_error"); }
    }
    /// <summary>
    /// The account and profile are read from the previous bridge, which may be this same instance,
    /// and the new state is stored on this instance.
    /// </summary>
    public string AcceptInventory(DomainBridge previous, string input, string currencyId)
    {
        try {
            // The previous bridge must have accepted an account first, or this reports the
            // "account" failure code.
            var account = previous.acceptedAccount ?? throw new RuleException("account", "No accepted account", 422);
            var profile = previous.acceptedProfile ?? throw new RuleException("account", "No accepted profile", 422);
            var inventory = System.Text.Json.JsonSerializer.Deserialize<Inventory>(input, JsonData.Options);
            var projection = ClientReadModel.ProjectAccount(profile, inventory, currencyId).ToJsonString();
            // Only the inventory is replaced: the profile object of the earlier account is carried
            // over unchanged.
            acceptedAccount = new PlayerState { Profile = account.Profile, Inventory = inventory };
            acceptedProfile = profile;
            return projection;
        } catch (RuleException caught) { return Failure(caught.Code); } catch (Exception caught) { CrashDiagnostics.DomainFailure("account.inventory", caught); return Failure("domain_error"); }
    }
    /// <summary>Catalog-free account reads use the retained inventory document.</summary>
    public string ReadAccount(string operation, string input)
    {
        try {
            // Quote operations need catalog data, and this path passes no catalog, so they are
            // refused up front with a RuleException.
            if (operation is "quote_assembly" or "quote_scrap") throw new RuleException("operation", "Catalog quote requires the configured domain", 422);
            return ClientInventory.Read(null, operation, JsonNode.Parse(input).AsObject(), acceptedAccount ?? throw new RuleException("account", "No accepted account", 422)).ToJsonString();
        } catch (RuleException caught) { return Failure(caught.Code); } catch (Exception caught) { CrashDiagnostics.DomainFailure("account.read", caught); return Failure("domain_error"); }
    }
    public string Configure(string definitions)
    {
        // The old catalog and cache are dropped before parsing. A failed configure therefore
        // leaves no catalog, and later catalog calls fail until one succeeds.
        catalog = null; ClearCombatDefinitions();
        try {
            var rows = ReadDefinitions(definitions);
            // Select is lazy, so the non-object check runs as the rows are enumerated and raises
            // the "catalog" failure code for any row that is not an object.
            catalog = new ContentCatalog(rows.Select(row => row as JsonObject ?? throw new RuleException("catalog", "Invalid definition.", 422)), "installed");
            return new JsonObject { ["ok"] = true }.ToJsonString();
        } catch (RuleException caught) { return Failure(caught.Code); }
        catch (Exception caught) { CrashDiagnostics.DomainFailure("domain.configure", caught); return Failure("domain_error"); }
    }
    /// <summary>
    /// Rewrites the definitions token by token and parses the result as an array. A root that is
    /// not an array throws, and each caller's catch reports it.
    /// </summary>
    static JsonArray ReadDefinitions(string definitions)
    {
        // The output buffer starts at the input's byte length, since the rewrite mostly reproduces
        // the same tokens.
        byte[] text = System.Text.Encoding.UTF8.GetBytes(definitions); var output = new ArrayBufferWriter<byte>(text.Length); var reader = new Utf8JsonReader(text);
        // Integer tokens that fit in a long are written as plain longs, while other numbers are
        // copied with their original text so fixed-point decoding sees exact digits. Escaped names
        // and strings are decoded and re-encoded by the writer, and unescaped ones are copied byte
        // for byte.
        using (var writer = new Utf8JsonWriter(output)) { while (reader.Read()) switch (reader.TokenType) { case JsonTokenType.StartObject: writer.WriteStartObject(); break; case JsonTokenType.EndObject: writer.WriteEndObject(); break; case JsonTokenType.StartArray: writer.WriteStartArray(); break; case JsonTokenType.EndArray: writer.WriteEndArray(); break; case JsonTokenType.PropertyName: if (reader.ValueIsEscaped) writer.WritePropertyName(reader.GetString()!); else writer.WritePropertyName(reader.ValueSpan); break; case JsonTokenType.String: if (reader.ValueIsEscaped) writer.WriteStringValue(reader.GetString()); else writer.WriteStringValue(reader.ValueSpan); break; case JsonTokenType.Number: if (reader.TryGetInt64(out var exact)) writer.WriteNumberValue(exact); else { using var value = JsonDocument.ParseValue(ref reader); writer.WriteRawValue(value.RootElement.GetRawText()); } break; case JsonTokenType.True: writer.WriteBooleanValue(true); break; case JsonTokenType.False: writer.WriteBooleanValue(false); break; case JsonTokenType.Null: writer.WriteNullValue(); break; } writer.Flush(); }
        return JsonNode.Parse(output.WrittenSpan.ToArray()).AsArray();
    }
    public string FailureMessage(string code) => ErrorFeedback.Message(code); public bool IsFailureMessage(string value) => ErrorFeedback.IsMessage(value);
    /// <summary>
    /// The failure shape sets both "ok" and "valid" to false and repeats the code as the only entry
    /// in errors, next to the message looked up for that code.
    /// </summary>
    static string Failure(string code) => new JsonObject { ["ok"] = false, ["valid"] = false, ["code"] = code, ["message"] = ErrorFeedback.Message(code), ["errors"] = new JsonArray(code) }.ToJsonString();
    /// <summary>
    /// Throws InvalidOperationException rather than RuleException, so Invoke reports a missing
    /// catalog as a logged domain_error.
    /// </summary>
    ContentCatalog ConfiguredCatalog() => catalog ?? throw new InvalidOperationException("Catalog not configured");
    public string Invoke(string operation, string input)
    {
        try {
            var request = JsonNode.Parse(input).AsObject();
            // Most arms go through ConfiguredCatalog. "account_view", "sortie_plan", "name" and
            // the pure rule arms need no catalog. "inventory" passes the field as is, which may be
            // null, and "equipment_limits" reads catalog.Rules directly.
            JsonNode result = operation switch {
                "account_view" => ClientReadModel.Project(request, JsonData.S(request, "currency_id", "")),
                "initial" => JsonData.Node(PlayerState.Create(ConfiguredCatalog())),
                "sortie_create" => SortieStart(ConfiguredCatalog(), request),
                "sortie_plan" => JsonData.Node(SortiePlanning.Plan(System.Text.Json.JsonSerializer.Deserialize<RunState>(JsonData.O(request, "run"), JsonData.Options)!, JsonData.I(request, "index", 1), JsonData.I(request, "cursor", 0), JsonData.I(request, "seed", 0), request["previous"] is null ? null : System.Text.Json.JsonSerializer.Deserialize<ZonePlan>(request["previous"], JsonData.Options))),
                "plan" => ClientPlanning.Plan(ConfiguredCatalog(), request),
                "upgrade" => ClientPlanning.Upgrade(ConfiguredCatalog(), request, false),
                "discard" => ClientPlanning.Upgrade(ConfiguredCatalog(), request, true),
                "inventory" => ClientInventory.Read(catalog, JsonData.S(request, "operation", ""), request),
                "challenge" => PrecisionCrafting.Challenge(ConfiguredCatalog(), JsonData.S(request, "mode", ""), JsonData.S(request, "request_id", ""), JsonData.S(request, "recipe_id", "")),
                "judge" => new JsonObject { ["ok"] = true, ["score"] = PrecisionCrafting.Judge(ConfiguredCatalog(), JsonData.O(request, "puzzle"), JsonData.A(request, "proof")) },
                "quote" => Quote(ConfiguredCatalog(), request),
                "equipment_limits" => new JsonObject { ["max_level"] = JsonData.I(JsonData.O(catalog.Rules, "equipment_growth"), "max_level"), ["xp_cap"] = AssemblyRules.EquipmentXpCap },
                "enemy_variants" => _enemyAssemblyPreparation.Variants(ConfiguredCatalog(), JsonData.O(request, "definition")),
                "draft_error" => new JsonObject { ["error"] = AssemblyRules.DraftError(ConfiguredCatalog(), request["build"], true) },
                "prepare_stats" => CombatPreparationRules.UpgradeStats(ConfiguredCatalog(), JsonData.O(request, "stats"), JsonData.O(request, "levels")),
                "prepare_skill" => CombatPreparationRules.Skill(ConfiguredCatalog(), JsonData.O(request, "definition"), JsonData.O(request, "stats"), JsonData.O(request, "levels")),
                "prepare_enemy" => CombatPreparationRules.EnemyDefinition(ConfiguredCatalog(), JsonData.O(request, "definition"), JsonData.O(request, "record")),
                "prepare_rank" => CombatPreparationRules.Promote(JsonData.O(request, "definition"), JsonData.S(request, "grade", "")),
                "prepare_room_layout" => RoomLayoutPreparation.Build(ConfiguredCatalog(), JsonData.O(request, "graph"), ConfiguredCatalog().Get("room_profiles", JsonData.S(request, "profile_id", "")), ConfiguredCatalog().Get("environments", JsonData.S(request, "environment_id", "")), JsonData.I(request, "turns")),
                "prepare_catalog_rooms" => RoomComposition.Compose(JsonData.O(request, "source"), ConfiguredCatalog().Get("room_profiles", JsonData.S(request, "profile_id", "")), request["seed"]!.GetValue<long>()),
                "prepare_room_composition" => RoomComposition.Compose(JsonData.O(request, "source"), JsonData.O(request, "profile"), request["seed"]!.GetValue<long>()),
                "prepare_intro" => CombatPreparationRules.IntroBalance(JsonData.O(request, "biome"), JsonData.I(request, "threat"), JsonData.I(request, "depth")),
                "upgrade_matches" => new JsonObject { ["matches"] = CombatPreparationRules.Matches(ConfiguredCatalog(), JsonData.O(request, "definition"), JsonData.O(request, "stats")) },
                "upgrade_context" => CombatPreparationRules.TargetContext(ConfiguredCatalog(), JsonData.O(request, "stats")),
                "upgrade_matches_context" => new JsonObject { ["matches"] = CombatPreparationRules.MatchesContext(JsonData.O(request, "definition"), JsonData.O(request, "context")) },
                "upgrade_affects" => new JsonObject { ["affects"] = CombatPreparationRules.Affects(JsonData.O(request, "definition"), JsonData.O(request, "context")) },
                "enemy_population" => RunRules.PopulationPlan(JsonData.O(request, "population"), JsonData.O(request, "biome"), JsonData.O(request, "objective"), JsonData.S(request, "seed", "")),
                "enemy_health_scale" => new JsonObject { ["scale"] = RunRules.DepthScale(JsonData.O(request, "curve"), JsonData.I(request, "depth", 1), "health") },
                "refund" => Economy.Refund(ConfiguredCatalog(), JsonData.A(request, "costs").Select(n => Economy.Amount(n!, 1)), 100) is { } r ? JsonData.Node(r) : new JsonObject(),
                "part_conditions" => PartConditions(ConfiguredCatalog(), request),
                "condition_report" => new JsonObject { ["errors"] = JsonData.Node(PartConditionRules.Evaluate(JsonData.O(request, "selected").ToDictionary(p => p.Key, p => p.Value!.AsObject()), JsonData.O(request, "definitions").Select(p => p.Value!.AsObject()), JsonData.B(request, "partial"), JsonData.Strings(JsonData.A(request, "owner_slots"))).Select(i => i.Message)) },
                "growth" => new JsonObject { ["values"] = JsonData.Node(StatRegistry.Growth(ConfiguredCatalog(), JsonData.O(request, "definition"), JsonData.I(request, "level", 1), JsonData.I(request, "craft_score", 0))) },
                "matches" => new JsonObject { ["matches"] = StatRegistry.Matches(JsonData.O(request, "modifier"), JsonData.S(request, "scope", ""), JsonData.Strings(JsonData.A(request, "tags")), JsonData.Strings(JsonData.A(request, "caps")), JsonData.Strings(JsonData.A(request, "adjacent"))) },
                "limits" => Limits(ConfiguredCatalog(), request),
                "armor_rate" => new JsonObject { ["rate"] = DefenseRules.Rate(JsonData.N(request, "points"), JsonData.N(JsonData.O(ConfiguredCatalog().Rules, "combat"), "armor_constant")) },
                "apply_parameters" => JsonData.Node(StatRegistry.ApplyValues(new StableMap<string, Fix>(JsonData.O(request, "values").ToDictionary(p => p.Key, p => FixedNode.Number(p.Value))), JsonData.A(request, "modifiers").OfType<JsonObject>())),
                "apply_stats" => JsonData.Node(StatRegistry.Apply(ConfiguredCatalog(), new StableMap<string, Fix>(JsonData.O(request, "values").ToDictionary(p => p.Key, p => FixedNode.Number(p.Value))), JsonData.A(request, "modifiers").OfType<JsonObject>(), JsonData.S(request, "scope", ""), JsonData.Strings(JsonData.A(request, "tags")), JsonData.Strings(JsonData.A(request, "caps")), JsonData.Strings(JsonData.A(request, "adjacent")))),
                "apply_attack_stats" => ClientAssembly.Attack(ConfiguredCatalog(), JsonData.O(request, "attack"), JsonData.A(request, "modifiers").OfType<JsonObject>().ToList(), JsonData.Strings(JsonData.A(request, "tags")), JsonData.Strings(JsonData.A(request, "caps"))),
                "apply_effect_stats" => ClientAssembly.Effects(ConfiguredCatalog(), JsonData.O(request, "program"), JsonData.A(request, "modifiers").OfType<JsonObject>().ToList(), JsonData.Strings(JsonData.A(request, "caps"))),
                "name" => new JsonObject { ["valid"] = ProfileCommands.Name(JsonData.S(request, "name", "")) != "" },
                _ => throw new RuleException("operation", "Unknown client domain operation", 422)
            };
            // Every arm's node is serialized here, so callers always receive JSON text, including
            // the failure shapes from the catches.
            return result.ToJsonString();
        } catch (RuleException caught) { return Failure(caught.Code); }
        catch (Exception caught) { CrashDiagnostics.DomainFailure("domain." + operation, caught); return Failure("domain_error"); }
    }
    /// <summary>
    /// Validation signals problems by throwing, so reaching the return means the build passed, and
    /// the failure is reported by Invoke's catch.
    /// </summary>
    static JsonObject PartConditions(ContentCatalog c, JsonObject a) { AssemblyRules.ValidatePartConditions(c, JsonData.O(a, "build"), JsonData.B(a, "allow_missing")); return new JsonObject { ["ok"] = true }; }
    /// <summary>
    /// Creates the run and returns it together with the temporary modules derived from that run.
    /// </summary>
    static JsonObject SortieStart(ContentCatalog c, JsonObject a) { var run = SortiePlanning.Create(c, a); return new JsonObject { ["run"] = JsonData.Node(run), ["temporary_inventory"] = JsonData.Node(RunRules.TemporaryModules(run)) }; }
    /// <summary>
    /// The errors array is always empty. Limit violations surface as exceptions that Invoke turns
    /// into failures.
    /// </summary>
    static JsonObject Limits(ContentCatalog c, JsonObject a) { AssemblyRules.ValidateModuleLimits(c, JsonData.A(a, "builds").OfType<JsonObject>(), null); return new JsonObject { ["ok"] = true, ["errors"] = new JsonArray() }; }
    static JsonObject Quote(ContentCatalog c, JsonObject a) {
        // The quote is computed against the current UTC time. The kind "craft" looks up the
        // definition among recipes, and any other kind looks it up among offers.
        var state = System.Text.Json.JsonSerializer.Deserialize<PlayerState>(JsonData.O(a, "state"), JsonData.Options)!; var quote = Economy.Quote(c, state, JsonData.S(a, "kind", ""), JsonData.S(a, "id", ""), JsonData.I(a, "quantity", 1), DateTimeOffset.UtcNow); var definitions = JsonData.S(a, "kind", "") == "craft" ? "recipes" : "offers";
        // The fingerprint is always empty and remaining is always -1. The request echoes a deep
        // copy of the definition with the quantity, which defaults to 1.
        return new JsonObject { ["ok"] = true, ["costs"] = J(quote.Costs), ["grants"] = J(quote.Grants), ["fingerprint"] = "", ["remaining"] = -1, ["request"] = new JsonObject { ["definition"] = c.Get(definitions, JsonData.S(a, "id", "")).DeepClone(), ["quantity"] = JsonData.I(a, "quantity", 1) } };
        // Each amount reports the player's owned balance and a display name. The name falls back
        // to the raw id when no definition of that type and id is found.
        JsonArray J(IEnumerable<AssetAmount> amounts) => JsonData.Node(amounts.Select(amount => new JsonObject { ["type"] = amount.Type, ["id"] = amount.Id, ["quantity"] = amount.Quantity, ["owned"] = state.Inventory.Balance(amount.Type, amount.Id), ["name"] = (c.Find(amount.Type, amount.Id) is { } found ? JsonData.S(found, "name", "") : null) ?? amount.Id })).AsArray();
    }
}
