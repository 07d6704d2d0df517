/*
 * JSON reading helpers turn loosely typed nodes into strings, integers, numbers and flags, and
 * raise RuleException with a short code when a value breaks a rule. ContentCatalog is built from
 * pack files: Load reads every pack in path order, decodes it, checks its schema version and
 * collects its definition rows. It then takes the content version from the caller or from a
 * manifest beside the packs folder. The constructor groups rows by type and id, rejecting
 * duplicates and requiring one rules row. ExtendDefinitions later adds only new rows, and
 * Available follows recipe, blueprint and offer links to decide whether a definition can be used.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using Protocol1401.Combat;

namespace Protocol1401.Domain
{
    /// <summary>
    /// Carries a short rule code next to the message, plus a numeric status that is 422 unless the
    /// thrower gives another.
    /// </summary>
    public sealed class RuleException(string code, string message, int status = 422) : Exception(message)
    {
        public string Code => code;
        public int Status => status;
    }
    public static class JsonData
    {
        /// <summary>
        /// The snake_case policy means Node writes a property such as UnitPrice as unit_price.
        /// </summary>
        public static readonly JsonSerializerOptions Options = new() { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };
        /// <summary>
        /// A missing key or null node gives the fallback, but a present non-string value makes
        /// GetValue throw rather than fall back.
        /// </summary>
        public static string S(this JsonNode? n, string key, string fallback = "") => n?[key]?.GetValue<string>() ?? fallback;
        public static int I(this JsonNode? n, string key, int fallback = 0)
        {
            // A missing key and a JSON null both count as absent here.
            if (n?[key] == null) return fallback;
            return Integer(n[key]!, key);
        }
        public static int Integer(JsonNode value, string key = "value")
        {
            if (value is JsonValue scalar && scalar.TryGetValue<int>(out var result)) return result;
            // Values that are not a plain int, such as 1e3 or 2.0, go through LongInteger and are
            // then range-checked to int.
            var number = LongInteger(value, key);
            Require(number is >= int.MinValue and <= int.MaxValue, "integer", "An integer is required: " + key);
            return (int)number;
        }
        public static long LongInteger(JsonNode value, string key = "value")
        {
            if (value is JsonValue scalar)
            {
                if (scalar.TryGetValue<int>(out var integer)) return integer;
                if (scalar.TryGetValue<long>(out var whole)) return whole;
            }
            // The number's JSON text is read by hand, so "1.50e2" gives digits "1.50" and exponent
            // 2, then "150" with exponent 0 once the point is removed, yielding 150.
            var text = value.ToJsonString(); var e = text.IndexOfAny(new[] { 'e', 'E' });
            var digits = e < 0 ? text : text[..e]; var exponent = e < 0 ? 0 : int.Parse(text[(e + 1)..], System.Globalization.CultureInfo.InvariantCulture);
            var point = digits.IndexOf('.'); if (point >= 0) { exponent -= digits.Length - point - 1; digits = digits.Remove(point, 1); }
            Require(System.Numerics.BigInteger.TryParse(digits, System.Globalization.NumberStyles.AllowLeadingSign, System.Globalization.CultureInfo.InvariantCulture, out var integerValue), "integer", "An integer is required: " + key);
            // Limiting the exponent keeps the power of ten below small enough to compute.
            Require(exponent is >= -400 and <= 400, "integer", "An integer is required: " + key);
            // A negative exponent divides and demands a zero remainder, so "2.5" (digits 25,
            // exponent -1) leaves 5 and is rejected.
            if (exponent >= 0) integerValue *= System.Numerics.BigInteger.Pow(10, exponent);
            else { integerValue = System.Numerics.BigInteger.DivRem(integerValue, System.Numerics.BigInteger.Pow(10, -exponent), out var remainder); Require(remainder.IsZero, "integer", "An integer is required: " + key); }
            Require(integerValue >= long.MinValue && integerValue <= long.MaxValue, "integer", "An integer is required: " + key);
            return (long)integerValue;
        }
        /// <summary>
        /// A JSON null counts as missing, so it fails with "required" rather than "number".
        /// </summary>
        public static double RequiredN(this JsonNode? n, string key) { Require(n?[key] != null, "required", "Required number missing: " + key); return Number(n![key]!); }
        public static int RequiredI(this JsonNode? n, string key) { Require(n?[key] != null, "required", "Required number missing: " + key); return I(n, key); }
        public static double N(this JsonNode? n, string key, double fallback = 0) => n?[key] == null ? fallback : Number(n[key]!);
        public static double Number(JsonNode n)
        {
            // Only scalar values are read, and int is tried before long and double so whole
            // numbers keep their exact value.
            if (n is JsonValue value)
            {
                // A node holding a Fix is converted from its raw value over Fix.Scale, so raw 98304
                // gives 1.5.
                if (value.TryGetValue<Protocol1401.Combat.Fix>(out var fix)) return (double)fix;
                if (value.TryGetValue<int>(out var integer)) return integer;
                if (value.TryGetValue<long>(out var whole)) return whole;
                if (value.TryGetValue<double>(out var decimalValue)) return decimalValue;
            }
            // Objects, arrays, strings and other non-numeric scalars all end here.
            throw new RuleException("number", "A finite JSON number is required.");
        }
        public static bool B(this JsonNode? n, string key, bool fallback = false) => n?[key]?.GetValue<bool>() ?? fallback;
        /// <summary>
        /// When the key is missing or not an array, a new empty array is returned, so writes to it
        /// are not attached to n.
        /// </summary>
        public static JsonArray A(this JsonNode? n, string key) => n?[key] as JsonArray ?? [];
        public static JsonObject O(this JsonNode? n, string key) => n?[key] as JsonObject ?? [];
        /// <summary>
        /// Enumeration is lazy, so a null or non-string element throws only when that element is
        /// reached.
        /// </summary>
        public static IEnumerable<string> Strings(this JsonArray a) => a.Select(n => n!.GetValue<string>());
        /// <summary>
        /// A deep clone, so changes to the copy never reach the source object.
        /// </summary>
        public static JsonObject Copy(this JsonObject o) => (JsonObject)o.DeepClone();
        public static JsonNode Node<T>(T value) => JsonSerializer.SerializeToNode(value, Options)!;
        public static void Require(bool ok, string code, string message) { if (!ok) throw new RuleException(code, message); }
        /// <summary>
        /// Gives the lowercase hex SHA-256 of the value's UTF-8 bytes.
        /// </summary>
        public static string Hash(string value) => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(value)));
    }
    /// <summary>
    /// The JsonData readers as plain static methods, so files can name them after
    /// <c>using static</c>; C# imports extension methods only for member-style calls.
    /// </summary>
    public static class JsonFields
    {
        public static string S(JsonNode? n, string key, string fallback = "") => JsonData.S(n, key, fallback);
        public static int I(JsonNode? n, string key, int fallback = 0) => JsonData.I(n, key, fallback);
        public static double N(JsonNode? n, string key, double fallback = 0) => JsonData.N(n, key, fallback);
        public static bool B(JsonNode? n, string key, bool fallback = false) => JsonData.B(n, key, fallback);
        public static JsonArray A(JsonNode? n, string key) => JsonData.A(n, key);
        public static JsonObject O(JsonNode? n, string key) => JsonData.O(n, key);
        public static IEnumerable<string> Strings(JsonArray a) => JsonData.Strings(a);
        public static JsonObject Copy(JsonObject o) => JsonData.Copy(o);
        public static int RequiredI(JsonNode? n, string key) => JsonData.RequiredI(n, key);
        public static double RequiredN(JsonNode? n, string key) => JsonData.RequiredN(n, key);
    }

    /// <summary>
    /// Holds definition rows grouped first by type and then by id, both compared ordinally.
    /// </summary>
    public sealed class ContentCatalog
    {
        /// <summary>
        /// Counts constructions across every instance in the process and is read with Interlocked
        /// so the 64-bit value is never torn.
        /// </summary>
        private static long creationCount;
        internal IEnumerable<JsonObject> Definitions => definitions.Values.SelectMany(group => group.Values);
        readonly StableMap<string, StableMap<string, JsonObject>> definitions = new(StringComparer.Ordinal);
        public string Version { get; }
        /// <summary>
        /// The constructor guarantees a rules row exists, so First does not fail on an empty
        /// sequence.
        /// </summary>
        public JsonObject Rules => All("rules").First();
        /// <summary>
        /// Single throws unless exactly one currency row has storage "credits".
        /// </summary>
        public string CurrencyId => All("currencies").Single(d => d.S("storage") == "credits").S("id");
        public static long CreationCount => Interlocked.Read(ref creationCount);
        public ContentCatalog(IEnumerable<JsonObject> rows, string version)
        {
            // Incremented before validation, so constructions that later throw are counted too.
            Interlocked.Increment(ref creationCount);
            Version = version;
            foreach (var r in rows)
            {
                var type = r.S("type"); var id = r.S("id"); JsonData.Require(type.Length > 0 && id.Length > 0, "catalog", "Definition type and id are required.");
                if (!definitions.TryGetValue(type, out var g)) definitions[type] = g = new(StringComparer.Ordinal);
                // Rows are copied on entry, so the caller editing its objects afterwards does not
                // change the catalog.
                JsonData.Require(g.TryAdd(id, r.Copy()), "catalog", "Duplicate definition: " + type + "/" + id);
            }
            JsonData.Require(All("rules").Count() == 1, "catalog", "One rules definition is required.");
        }
        public void ExtendDefinitions(IEnumerable<JsonObject> rows)
        {
            // Every row is checked before any is added, so a batch with one bad row adds nothing;
            // keys also catches repeats inside the batch.
            var prepared = rows.ToArray(); var keys = new HashSet<(string, string)>();
            foreach (var row in prepared)
            {
                var type = row.S("type", ""); var id = row.S("id", "");
                JsonData.Require(type.Length > 0 && id.Length > 0 && Find(type, id) == null && keys.Add((type, id)), "catalog", "A prepared definition cannot be replaced.");
            }
            foreach (var row in prepared)
            {
                var type = row.S("type", "");
                if (!definitions.TryGetValue(type, out var group)) definitions[type] = group = new(StringComparer.Ordinal);
                // Add cannot collide here because the first pass ruled out existing and repeated
                // keys.
                group.Add(row.S("id", ""), row.Copy());
            }
        }
        public static ContentCatalog Load(string packs, string? version = null)
        {
            var rows = new List<JsonObject>();
            // Files are read in ordinal path order across all subfolders, so row order does not
            // depend on how the file system lists them.
            foreach (var file in Directory.EnumerateFiles(packs, "*.json", SearchOption.AllDirectories).Order(StringComparer.Ordinal))
            {
                var pack = FixedPackCodec.Decode(File.ReadAllText(file));
                JsonData.Require(pack.I("schema_version") == FixedPackCodec.Version, "catalog", "Unsupported pack schema: " + file);
                // Any definition entry that is not a JSON object aborts the whole load.
                rows.AddRange(pack.A("definitions").Select(n => n as JsonObject ?? throw new RuleException("catalog", "Invalid definition.")));
            }
            // The manifest sits in the parent of the packs folder: packs "content/packs" looks for
            // "content/manifest.json".
            var manifest = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(packs))!, "manifest.json");
            // A version passed in wins; without one and without a manifest the empty string fails
            // the next check.
            version ??= File.Exists(manifest) ? JsonNode.Parse(File.ReadAllText(manifest))!.S("content_digest") : "";
            JsonData.Require(!string.IsNullOrWhiteSpace(version), "catalog", "An explicit content version is required.");
            return new(rows, version);
        }
        public IEnumerable<JsonObject> All(string type) => definitions.TryGetValue(type, out var g) ? g.Values : Enumerable.Empty<JsonObject>();
        public JsonObject? Find(string type, string id) => definitions.TryGetValue(type, out var g) ? g.GetValueOrDefault(id) : null;
        public JsonObject Get(string type, string id) => Find(type, id) ?? throw new RuleException("not_found", "Unknown " + type + ": " + id);
        public bool Available(string type, string id)
        {
            var row = Find(type, id);
            // Unknown and retired definitions are never available, whatever their type.
            if (row == null || row.S("lifecycle") == "retired") return false;
            // A recipe needs both its output and its blueprint material to be available.
            if (type == "recipes") return Available(row.O("output").S("type"), row.O("output").S("id")) && Available("materials", row.S("blueprint_id"));
            // A blueprint material checks its recipe's lifecycle and output directly instead of
            // calling Available on the recipe, which would lead back to this material.
            if (type == "materials" && row.S("blueprint_recipe_id") is { Length: > 0 } blueprint)
            {
                var recipe = Find("recipes", blueprint);
                return recipe != null && recipe.S("lifecycle") != "retired" && Available(recipe.O("output").S("type"), recipe.O("output").S("id"));
            }
            // Every granted item must be available; an offer with no grants is available.
            if (type == "offers") return row.A("grants").All(g => Available(g.S("type"), g.S("id")));
            return true;
        }
    }
    internal static class ContentContracts
    {
        internal static JsonObject Resource(string name)
        {
            // The resource name is built as "Protocol1401.<name>.json", so "catalog" reads
            // "Protocol1401.catalog.json".
            using var stream = typeof(ContentContracts).Assembly.GetManifestResourceStream("Protocol1401." + name + ".json");
            return JsonNode.Parse(stream!)!.AsObject();
        }
        /// <summary>
        /// Parsed once when the class is first used and shared by all callers.
        /// </summary>
        internal static readonly JsonObject Catalog = Resource("catalog");
    }
    /// <summary>
    /// Period defaults to an empty string when a quote has none.
    /// </summary>
    public sealed record EconomyQuote(List<AssetAmount> Costs, List<AssetAmount> Grants, string Period = "");
    public sealed record CraftOutcome(int Score, bool Precise, AssetAmount Refund);
}
