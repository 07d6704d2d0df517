/*
 * Converts JSON nodes to and from the fixed-point Fix type, merges and decodes numeric definition
 * packs, derives canonical SHA-256 digests and identity counters, and publishes the lifecycle
 * command and query argument contract. Number is the shared reader behind every FixedNode
 * extension, and FixedPackCodec.DecodeNode uses FixedNode.Node to turn "$q16" objects into Fix
 * values in place. Merge and Decode both check schema_version against Version before touching
 * definitions. LifecycleContract.View serializes its two static tables into one JSON object.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Protocol1401.Combat;
using static Protocol1401.Domain.JsonData;
using static Protocol1401.Domain.JsonFields;

namespace Protocol1401.Domain;

// Numeric authority uses Fix at commands, receipts and query boundaries.
internal static class FixedNode
{
    /// <summary>
    /// Tries forms in a fixed order: a {"$raw": n} object passes the long straight to the Fix
    /// constructor; a value already holding a Fix (as Node creates) is returned as is; a parsed
    /// JsonElement goes through Fix.FromJson; long- and int-backed values are tried separately
    /// through Fix.FromInt. Anything else is parsed from its JSON text.
    /// </summary>
    internal static Fix Number(JsonNode node)
    {
        if (node is JsonObject raw && raw["$raw"] is JsonValue v) return new(v.GetValue<long>());
        if (node is JsonValue value)
        {
            if (value.TryGetValue<Fix>(out var fix)) return fix;
            if (value.TryGetValue<JsonElement>(out var element)) return Fix.FromJson(element);
            if (value.TryGetValue<long>(out var number)) return Fix.FromInt(number);
            if (value.TryGetValue<int>(out var small)) return Fix.FromInt(small);
        }
        return Fix.Parse(node.ToJsonString());
    }
    /// <summary>
    /// A null node, a missing key and an explicit JSON null all yield Fix.Zero, because the indexer
    /// returns null in each case.
    /// </summary>
    internal static Fix Fixed(this JsonNode? node, string key) => node?[key] is { } value ? Number(value) : Fix.Zero;
    internal static Fix Fixed(this JsonNode? node, string key, Fix fallback) => node?[key] is { } value ? Number(value) : fallback;
    /// <summary>
    /// Unlike Fixed, a missing or JSON-null field is an error, and the message names the key.
    /// </summary>
    internal static Fix RequiredFixed(this JsonNode node, string key) => Number(node[key] ?? throw new FormatException("Missing numeric field: " + key));
    /// <summary>
    /// Wraps the Fix itself, so Number reads it back through its first TryGetValue&lt;Fix&gt; check
    /// with no conversion.
    /// </summary>
    internal static JsonNode Node(Fix value) => JsonValue.Create(value)!;
}

// Q47.16 authority boundary for stored and exchanged definition packs.
public static class FixedPackCodec
{
    /// <summary>
    /// Merge and Decode both refuse any pack whose schema_version differs from this.
    /// </summary>
    public const int Version = 3;
    /// <summary>
    /// Definitions are keyed by type and id joined with a NUL character, so a later document's
    /// definition replaces an earlier one with the same pair. For example, two documents that both
    /// define type "unit", id "alpha" leave only the second.
    /// </summary>
    public static string Merge(string[] documents)
    {
        var definitions = new StableMap<string, JsonObject>();
        foreach (var text in documents)
        {
            var document = JsonNode.Parse(text)!.AsObject();
            // The schema check runs for each document before any of its definitions are keyed.
            Require(I(document, "schema_version") == Version, "catalog", "Expected numeric pack schema 3");
            foreach (var definition in A(document, "definitions").OfType<JsonObject>())
                definitions[S(definition, "type") + "\0" + S(definition, "id")] = Copy(definition);
        }
        var array = new JsonArray();
        foreach (var definition in definitions.Values) array.Add(definition);
        return new JsonObject { ["schema_version"] = Version, ["definitions"] = array }.ToJsonString();
    }
    /// <summary>
    /// Decodes a single definition with no schema check; the root must be a JSON object.
    /// </summary>
    public static JsonObject DecodeDefinition(string text) => DecodeNode(JsonNode.Parse(text)!).AsObject();
    /// <summary>
    /// Beyond the version, the document must carry a "definitions" array; decoding then rewrites
    /// the parsed tree in place and returns that same object.
    /// </summary>
    public static JsonObject Decode(string text)
    {
        var document = JsonNode.Parse(text)!.AsObject();
        Require(I(document, "schema_version") == Version && document["definitions"] is JsonArray,
            "catalog", "Expected numeric pack schema 3");
        DecodeNode(document);
        return document;
    }
    /// <summary>
    /// Recursive walk that returns the node unchanged except for a "$q16" object, which becomes a
    /// Fix value. For example, {"hp":{"$q16":65536}} becomes "hp" holding a Fix built from raw long
    /// 65536.
    /// </summary>
    private static JsonNode DecodeNode(JsonNode node)
    {
        if (node is JsonObject obj)
        {
            if (obj.ContainsKey("$q16"))
            {
                // The marker must be the object's only key and hold a scalar, so an object mixing
                // "$q16" with other fields is rejected rather than partly decoded.
                Require(obj.Count == 1 && obj["$q16"] is JsonValue, "catalog", "Invalid Q47.16 raw scalar");
                return FixedNode.Node(new Fix(obj["$q16"]!.GetValue<long>()));
            }
            // Iterates over a snapshot because decoded children are written back into the object
            // being walked.
            foreach (var pair in obj.ToArray())
            {
                var decoded = DecodeNode(pair.Value!);
                // Only replaced children are assigned, so unchanged nodes stay attached where they
                // are.
                if (!ReferenceEquals(decoded, pair.Value)) obj[pair.Key] = decoded;
            }
        }
        else if (node is JsonArray array)
            for (var i = 0; i < array.Count; i++)
            {
                var value = array[i];
                var decoded = DecodeNode(value!);
                if (!ReferenceEquals(decoded, value)) array[i] = decoded;
            }
        return node;
    }
}

/// <summary>
/// Hands out sequence numbers from mutable per-instance state, so the values depend on call order
/// on one instance.
/// </summary>
public sealed class InputIdentityPreparation
{
    /// <summary>
    /// Next number to issue for each table name; an unseen table starts at 0.
    /// </summary>
    private readonly StableMap<string, int> counts = new();
    /// <summary>
    /// Last entity number issued; 0 before any call.
    /// </summary>
    private long entity;
    /// <summary>
    /// Returns the current count, then increments it: three calls for "units" give 0, 1, 2.
    /// Overflow throws instead of wrapping.
    /// </summary>
    public int Next(string table) { counts.TryGetValue(table, out var next); counts[table] = checked(next + 1); return next; }
    /// <summary>
    /// Increments before returning, so the first entity is 1.
    /// </summary>
    public long NextEntity() => entity = checked(entity + 1);
    /// <summary>
    /// Zero-padded with invariant culture: team 3, index 42 gives "03:00000042". For non-negative
    /// teams below 100 and indexes below 10^8, ordinal string order matches numeric order.
    /// </summary>
    public static string DefinitionKey(int team, int index) => team.ToString("D2", System.Globalization.CultureInfo.InvariantCulture) + ":" + index.ToString("D8", System.Globalization.CultureInfo.InvariantCulture);
    /// <summary>
    /// Digest of a canonical form: whitespace is dropped and object keys are sorted ordinally at
    /// every depth, so documents differing only in key order or formatting hash alike, returned as
    /// lowercase hex.
    /// </summary>
    public static string Digest(string json)
    {
        using var document = JsonDocument.Parse(json);
        using var stream = new System.IO.MemoryStream();
        // The writer is disposed in its own scope so its output is flushed into the stream before
        // hashing.
        using (var writer = new Utf8JsonWriter(stream)) Write(document.RootElement, writer);
        // GetBuffer can return spare capacity past the written data, so only Length bytes are
        // hashed.
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(stream.GetBuffer().AsSpan(0, checked((int)stream.Length)))).ToLowerInvariant();
    }
    private static void Write(JsonElement value, Utf8JsonWriter writer)
    {
        switch (value.ValueKind)
        {
            case JsonValueKind.Object:
                writer.WriteStartObject();
                // OrderBy is stable, so duplicate property names keep their source order.
                foreach (var child in value.EnumerateObject().OrderBy(p => p.Name, StringComparer.Ordinal)) { writer.WritePropertyName(child.Name); Write(child.Value, writer); }
                writer.WriteEndObject(); break;
            case JsonValueKind.Array:
                writer.WriteStartArray(); foreach (var child in value.EnumerateArray()) Write(child, writer); writer.WriteEndArray(); break;
            // Numbers are copied as raw text, so 1 and 1.0 give different digests; no double
            // round-trip rounds them.
            case JsonValueKind.Number: writer.WriteRawValue(value.GetRawText()); break;
            case JsonValueKind.String: writer.WriteStringValue(value.GetString()); break;
            case JsonValueKind.True: writer.WriteBooleanValue(true); break;
            case JsonValueKind.False: writer.WriteBooleanValue(false); break;
            case JsonValueKind.Null: writer.WriteNullValue(); break;
            default: throw new FormatException("Invalid combat identity input");
        }
    }
}

public sealed record LifecycleArgument(string Name, string[] Types);

/// <summary>
/// A null TransactionIndex means the method takes no transaction argument.
/// </summary>
public sealed record LifecycleMethod(
    LifecycleArgument[] Arguments,
    int? TransactionIndex = null
);

// Single machine-readable source for lifecycle bodies registered by every backend.
public static class LifecycleContract
{
    /// <summary>
    /// Arguments are positional. In every entry that sets an index, it is the zero-based position
    /// of "transaction_id". rename_unit's previous_name also accepts null.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, LifecycleMethod> Commands = new Dictionary<string, LifecycleMethod>
    {
        ["activate_core_item"] = new([new("item_id", ["string"]), new("transaction_id", ["string"])], 1),
        ["discard_core_item"] = new([new("item_id", ["string"]), new("quantity", ["integer"]), new("transaction_id", ["string"])], 2),
        ["save_core_design"] = new([new("core_id", ["string"]), new("build", ["object"])]),
        ["assemble_core"] = new([new("core_id", ["string"]), new("transaction_id", ["string"]), new("fingerprint", ["string"]), new("name", ["string"])], 1),
        ["rename_unit"] = new([new("unit_id", ["string"]), new("name", ["string"]), new("transaction_id", ["string"]), new("previous_name", ["string", "null"])], 2),
        ["scrap_unit"] = new([new("unit_id", ["string"]), new("transaction_id", ["string"]), new("fingerprint", ["string"])], 1),
        ["save_unit_modules"] = new([new("unit_id", ["string"]), new("modules", ["array"]), new("overflow", ["array"]), new("active_skill_id", ["string"]), new("selected_attack_id", ["string"])]),
        ["delete_core"] = new([new("core_id", ["string"]), new("transaction_id", ["string"])], 1),
        ["create_squad"] = new([new("name", ["string"]), new("transaction_id", ["string"])], 1),
        ["rename_squad"] = new([new("squad_id", ["string"]), new("name", ["string"]), new("transaction_id", ["string"])], 2),
        ["delete_squad"] = new([new("squad_id", ["string"]), new("transaction_id", ["string"])], 1),
        ["restore_unit_module_draft"] = new([new("unit_id", ["string"])]),
        ["discard_unit_module_draft"] = new([new("unit_id", ["string"])]),
        ["set_squad_units"] = new([new("squad_id", ["string"]), new("unit_ids", ["array"])]),
        ["select_squad"] = new([new("squad_id", ["string"])]),
        ["upgrade_equipment"] = new([new("target", ["object"]), new("transaction_id", ["string"]), new("fingerprint", ["string"])], 1),
        ["discard_equipment"] = new([new("instance_id", ["string"]), new("transaction_id", ["string"]), new("fingerprint", ["string"])], 1),
        ["discard_stored_item"] = new([new("type", ["string"]), new("id", ["string"]), new("quantity", ["integer"]), new("transaction_id", ["string"])], 3),
        ["reserve_loadouts"] = new([new("run_id", ["string"]), new("loadouts", ["array"]), new("temporary_inventory", ["object"])]),
    };
    /// <summary>
    /// No query sets a transaction index, so none gets a "transaction_index" field.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, LifecycleMethod> Queries = new Dictionary<string, LifecycleMethod>
    {
        ["quote_assembly"] = new([new("core_id", ["string"])]),
        ["quote_assembly_plan"] = new([new("core_id", ["string"]), new("build", ["object"])]),
        ["quote_scrap"] = new([new("unit_id", ["string"])]),
        ["quote_equipment_upgrade"] = new([new("target", ["object"])]),
        ["quote_discard_equipment"] = new([new("instance_id", ["string"])]),
    };
    public static JsonObject View() => new()
    {
        ["commands"] = Serialize(Commands),
        ["queries"] = Serialize(Queries),
    };
    /// <summary>
    /// An argument with one type becomes a bare type string; longer type lists go through Node.
    /// rename_unit yields four argument entries, the first three "string", plus transaction_index
    /// 2.
    /// </summary>
    internal static JsonObject Serialize(IReadOnlyDictionary<string, LifecycleMethod> methods)
    {
        var output = new JsonObject();
        foreach (var entry in methods)
        {
            var arguments = new JsonArray();
            foreach (var argument in entry.Value.Arguments)
                arguments.Add(argument.Types.Length == 1
                    ? JsonValue.Create(argument.Types[0])!
                    : Node(argument.Types));
            var value = new JsonObject { ["arguments"] = arguments };
            if (entry.Value.TransactionIndex is { } transaction)
                value["transaction_index"] = transaction;
            output[entry.Key] = value;
        }
        return output;
    }
}
