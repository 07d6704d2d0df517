namespace Protocol1401.Domain;
using System.Text.Json.Nodes;

public static partial class StatRegistry {
 /// <summary>
 /// A modifier applies when its scope, if it names one, is this scope, its target_tags (if any) share a tag with
 /// tags, and its condition holds: "always" or none passes, "capability:X" needs X among caps, and
 /// "adjacent:X" needs X among the neighbouring module tags. Without adjacent tags an adjacency
 /// condition fails, and any other condition fails too.
 /// </summary>
 public static bool Matches(JsonObject modifier, string scope, IEnumerable<string> tags, IEnumerable<string> caps, IEnumerable<string>? adjacent = null) {
  if (modifier["scope"] is not null && JsonData.S(modifier, "scope") != scope) return false;
  var targets = JsonData.Strings(JsonData.A(modifier, "target_tags")).ToArray();
  if (targets.Length > 0 && !targets.Intersect(tags, StringComparer.Ordinal).Any()) return false;
  string condition = JsonData.S(modifier, "condition", "always");
  if (condition == "always") return true;
  if (condition.StartsWith("capability:", StringComparison.Ordinal)) return caps.Contains(condition["capability:".Length..], StringComparer.Ordinal);
  if (condition.StartsWith("adjacent:", StringComparison.Ordinal)) return adjacent != null && adjacent.Contains(condition["adjacent:".Length..], StringComparer.Ordinal);
  return false;
 }
}
