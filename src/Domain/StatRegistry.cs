/*
 * Computes final stats. Apply filters modifiers, combines them per stat, clamps the results to
 * declared bounds and derives an armor rate for actors. Growth scales per-level modifiers by
 * equipment level and craft score.
 */
namespace Protocol1401.Domain;
using System.Text.Json.Nodes;
using Protocol1401.Combat;
using Protocol1401.Core;

public static partial class StatRegistry {
 public static StableMap<string, Fix> Apply(ContentCatalog c, StableMap<string, Fix> values, IEnumerable<JsonObject> modifiers, string scope, IEnumerable<string> tags, IEnumerable<string> caps, IEnumerable<string>? adjacent = null) {
  // A modifier counts only if it matches the target and its stat is declared with the requested
  // scope.
  var applied = ApplyValues(values, modifiers.Where(m => Matches(m, scope, tags, caps, adjacent) && c.Find("stats", JsonData.S(m, "stat", "")) is JsonObject definition && JsonData.S(definition, "scope", "") == scope));
  foreach (string stat in applied.Keys.ToArray()) {
   var d = c.Find("stats", stat); if (d == null) continue;
   // Bounds also cover base values that no modifier touched.
   if (d["minimum"] != null) applied[stat] = FixMath.Max(applied[stat], FixedNode.Fixed(d, "minimum"));
   if (d["maximum"] != null) applied[stat] = FixMath.Min(applied[stat], FixedNode.Fixed(d, "maximum"));
  }
  if (scope == "actor" && applied.TryGetValue("armor", out var armor)) {
   var constant = FixedNode.Fixed(JsonData.O(c.Rules, "combat"), "armor_constant");
   JsonData.Require(constant > Fix.Zero, "armor", "Declare a positive armor constant.");
   applied["armor_rate"] = DefenseRules.Rate(armor, constant);
  }
  return applied;
 }
 public static StableMap<string, Fix> ApplyValues(StableMap<string, Fix> values, IEnumerable<JsonObject> modifiers) {
  var result = new StableMap<string, Fix>(values);
  foreach (var stat in modifiers.GroupBy(m => JsonData.S(m, "stat", ""))) {
   Fix add = Fix.Zero, percent = Fix.Zero, mul = Fix.One;
   foreach (var m in stat) switch (JsonData.S(m, "op", "")) {
    case "add": add += FixedNode.Fixed(m, "value"); break;
    case "add_percent": percent += FixedNode.Fixed(m, "value"); break;
    case "mul": mul *= FixedNode.Fixed(m, "value"); break;
    default: throw new RuleException("modifier", "Unknown numeric modifier operation.", 422);
   }
   // Adds and percents each sum, and multipliers compound. Base 10, add 2, add_percent 0.5 and mul
   // 2 give (10 + 2) × 1.5 × 2 = 36.
   result[stat.Key] = (result.GetValueOrDefault(stat.Key) + add) * (Fix.One + percent) * mul;
  }
  return result;
 }
 public static IEnumerable<JsonObject> Growth(ContentCatalog c, JsonObject definition, int level, int craftScore) {
  Fix bonus = FixedNode.RequiredFixed(JsonData.O(definition, "growth"), "craft_bonus_steps") * FixMath.Clamp((Fix)craftScore / (Fix)100, Fix.Zero, Fix.One);
  // Craft score counts up to 100. Level 3, craft 50 and two bonus steps give 2 + 1 = 3 steps,
  // capped at max_level minus one.
  Fix steps = FixMath.Clamp((Fix)(level - 1) + bonus, Fix.Zero, (Fix)(JsonData.I(JsonData.O(c.Rules, "equipment_growth"), "max_level", 0) - 1));
  foreach (JsonObject step in JsonData.A(JsonData.O(definition, "growth"), "per_level").OfType<JsonObject>()) {
   var modifier = JsonData.Copy(step);
   // Multipliers grow linearly, so 1.1 over 3 steps becomes 1.3. Other ops scale directly, so add
   // 5 over 3 steps becomes 15.
   modifier["value"] = JsonData.S(modifier, "op", "") == "mul" ? Fix.One + (FixedNode.Fixed(modifier, "value") - Fix.One) * steps : FixedNode.Fixed(modifier, "value") * steps;
   yield return modifier;
  }
 }
}
