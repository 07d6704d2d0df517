/*
 * Evaluates one build against the content catalog, deriving parts, capabilities, modifiers, budget
 * and flight data, each from the ones before it. Each value is computed on first access and then
 * cached, so repeated views reuse it.
 */
namespace Protocol1401.Domain;
using System.Text.Json.Nodes;
using Protocol1401.Combat;

public sealed class AssemblyEvaluation(ContentCatalog catalog, JsonObject build) {
 public ContentCatalog Catalog { get; } = catalog;
 public JsonObject Build { get; } = build;
 StableMap<string, JsonObject>? parts;
 public StableMap<string, JsonObject> Parts => parts ??= AssemblyRules.Parts(Catalog, Build);
 StableSet<string>? caps;
 public StableSet<string> Capabilities => caps ??= new(Parts.Values.SelectMany(p => JsonData.Strings(JsonData.A(p, "provides"))));
 List<JsonObject>? modifiers;
 public List<JsonObject> Modifiers => modifiers ??= AssemblyRules.Modifiers(Catalog, Build, Parts, Capabilities);
 StableMap<string, Fix>? budget;
 public StableMap<string, Fix> Budget => budget ??= AssemblyRules.Budget(Catalog, Build, Parts, Capabilities, Modifiers);
 JsonObject? flight;
 public JsonObject Flight => flight ??= ClientAssembly.Flight(this);
 /// <summary>
 /// The text "budget." is removed from keys, so budget.power becomes power.
 /// </summary>
 public JsonObject BudgetView() { var result = new JsonObject(); foreach (var pair in Budget) result[pair.Key.Replace("budget.", "", StringComparison.Ordinal)] = pair.Value; return result; }
 public JsonObject View() {
  var v = new JsonObject { ["ok"]=true,["valid"]=true,["errors"]=new JsonArray() };
  // A rule violation is recorded as an invalid result with its code rather than thrown, so stats,
  // budget and flight are still reported.
  try { AssemblyRules.Validate(this); } catch (RuleException e) { v["ok"]=false;v["valid"]=false;v["code"]=e.Code;v["errors"]=new JsonArray(e.Code); }
  var stats = ClientAssembly.Compile(this);
  v["budget"] = BudgetView(); v["flight"] = Flight.DeepClone(); v["capabilities"]=JsonData.Node(Capabilities);
  return new JsonObject{["validation"]=v,["stats"]=stats,["modifiers"]=JsonData.Node(Modifiers)};
 }
}
