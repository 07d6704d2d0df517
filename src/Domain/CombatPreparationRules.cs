/*
 * Turns JSON content into combat-ready numbers, all computed as Fix values. Depth curves and intro
 * balance become per-round scale factors in RoundScales. Upgrade levels are folded into actor
 * stats by UpgradeStats and into a skill's parameters and actions by Skill. Enemy entries are
 * promoted by rank grade in Promote and EnemyDefinition, then multiplied by RoundScales' output in
 * ScaleEnemy. Object keys are usually walked in ordinal order, so results do not depend on JSON
 * insertion order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Protocol1401.Combat;
namespace Protocol1401.Domain;
public static class CombatPreparationRules
{
 /// <summary>
 /// Interpolates linearly between consecutive "round_scaling" entries, assumed sorted by round, and
 /// stops at the first entry whose round is at least depth. For example, entries (round 1, health
 /// 1) and (round 5, health 2) at depth 3 give t=(3-1)/4=0.5 and a result of 1.5. A depth past the
 /// last entry returns the last entry's value, and a missing field counts as 1.
 /// </summary>
 public static Fix DepthScale(JsonObject curve,int depth,string field)
 {
  var scales=JsonData.A(curve,"round_scaling");
  // With no curve entries the scale is neutral.
  if(scales.Count==0) return (Fix)1;
  var prior=scales[0];
  foreach(JsonNode? next in scales)
  {
   if(depth<=JsonData.I(next,"round",0))
   {
    int width=JsonData.I(next,"round",0)-JsonData.I(prior,"round",0);
    // When the first entry already matches, prior and next are the same entry, so width is 0 and t
    // is forced to 0 instead of dividing.
    Fix t=width==0?(Fix)0:Fix.Clamp((Fix)(depth-JsonData.I(prior,"round",0))/(Fix)width,(Fix)0,(Fix)1);
    return FixedNode.Fixed(prior,field,(Fix)1)+(FixedNode.Fixed(next,field,(Fix)1)-FixedNode.Fixed(prior,field,(Fix)1))*t;
   }
   prior=next;
  }
  return FixedNode.Fixed(prior,field,(Fix)1);
 }
 /// <summary>
 /// Returns 1 for all four multipliers unless intro balance is enabled and both threat and depth
 /// are within their caps. Otherwise each multiplier rises linearly from its "_start" value toward
 /// 1 as progress grows.
 /// </summary>
 public static JsonObject IntroBalance(JsonObject biome,int threat,int depth)
 {
  var result=new JsonObject{["guard_hp"]=1,["guard_damage"]=1,["boss_hp"]=1,["boss_damage"]=1};
  var intro=JsonData.O(biome,"intro_balance");
  if(!JsonData.B(intro,"enabled",false) || threat>JsonData.I(intro,"max_threat",0) || depth>JsonData.I(intro,"max_round",0)) return result;
  // Progress is the larger of threat progress and round progress. Example: max_threat 3, max_round
  // 5, threat 2, depth 2 gives max(0.5, 0.25)=0.5, so a start of 0.6 becomes 0.8. Math.Max(1, ...)
  // keeps each denominator at least 1.
  var progress=Fix.Clamp(Fix.Max((Fix)(threat-1)/(Fix)Math.Max(1,JsonData.I(intro,"max_threat",0)-1),(Fix)(depth-1)/(Fix)Math.Max(1,JsonData.I(intro,"max_round",0)-1)),(Fix)0,(Fix)1);
  foreach(string field in new[]{"guard_hp","guard_damage","boss_hp","boss_damage"})
  {
   Fix start=FixedNode.RequiredFixed(intro,field+"_start");
   result[field]=start+((Fix)1-start)*progress;
  }
  return result;
 }
 /// <summary>
 /// Combines the depth curve, intro balance and objective multipliers into one object for
 /// ScaleEnemy. Guard HP multiplies health, guard_hp_scale and intro guard_hp. Objective HP
 /// multiplies target_hp_scale, the role's intro HP and health. Objective damage leaves health and
 /// the curve damage out; ScaleEnemy applies curve damage separately.
 /// </summary>
 public static JsonObject RoundScales(JsonObject input)
 {
  var objective=JsonData.O(input,"objective");
  int depth=JsonData.I(input,"depth",0),threat=JsonData.I(input,"threat",0);
  // An explicit "health" value replaces the curve lookup.
  Fix health=input["health"] is null?DepthScale(JsonData.O(input,"curve"),depth,"health"):FixedNode.Number(input["health"]!);
  var intro=IntroBalance(JsonData.O(input,"biome"),threat,depth);
  string role=JsonData.S(objective,"target_balance_role","")=="guard"?"guard":"boss";
  var bossIntro=input["boss_threat"] is null?intro:IntroBalance(JsonData.O(input,"biome"),JsonData.I(input,"boss_threat",0),1);
  if(input["boss_threat"] is not null) role="boss";
  return new JsonObject{["damage_scale"]=DepthScale(JsonData.O(input,"curve"),depth,"damage"),["enemy_hp_scale"]=health*FixedNode.Fixed(objective,"guard_hp_scale",(Fix)1)*FixedNode.RequiredFixed(intro,"guard_hp"),["guard_damage_scale"]=intro["guard_damage"]!.DeepClone(),["objective_hp_scale"]=FixedNode.Fixed(objective,"target_hp_scale",(Fix)1)*FixedNode.RequiredFixed(bossIntro,role+"_hp")*health,["objective_damage_scale"]=FixedNode.Fixed(objective,"target_damage_scale",(Fix)1)*FixedNode.RequiredFixed(bossIntro,role+"_damage"),["intro_balance"]=intro};
 }
 /// <summary>
 /// Builds string arrays keyed like target filters. Part ids are ordered by slot key, attack tags
 /// come from the catalog (empty when the attack is not found), and capabilities are copied.
 /// </summary>
 public static JsonObject TargetContext(ContentCatalog catalog,JsonObject stats)
 {
	 var context=new JsonObject{["skill_id"]=JsonData.S(stats,"skill_id","")};
	 context["part_ids"]=JsonData.Node(JsonData.O(JsonData.O(stats,"frozen_build"),"parts").OrderBy(p=>p.Key,StringComparer.Ordinal).Select(p=>p.Value!.GetValue<string>()));
	 context["attack_ids"]=new JsonArray((JsonNode)JsonData.S(stats,"attack_id",""));
	 context["attack_tags"]=JsonData.A(catalog.Find("attacks",JsonData.S(stats,"attack_id","")) ?? new JsonObject(),"tags").DeepClone();
	 context["capabilities"]=JsonData.A(stats,"capabilities").DeepClone();
	 return context;
 }
 /// <summary>
 /// A non-empty requires_skills list must contain the skill. Each filter key then needs a context
 /// array that shares at least one value. A missing context key or a non-array filter value fails,
 /// and an empty filter passes.
 /// </summary>
 public static bool MatchesContext(JsonObject definition,JsonObject context)
 {
  string skill=JsonData.S(context,"skill_id","");
  var requiredSkills=JsonData.A(definition,"requires_skills");
  if(requiredSkills.Count>0 && !JsonData.Strings(requiredSkills).Contains(skill,StringComparer.Ordinal)) return false;
  foreach(var pair in JsonData.O(definition,"target_filter").OrderBy(p=>p.Key,StringComparer.Ordinal))
  {
   var actual=context[pair.Key] as JsonArray;
   if(actual is null || pair.Value is not JsonArray expected) return false;
   if(!JsonData.Strings(expected).Any(value=>JsonData.Strings(actual).Contains(value,StringComparer.Ordinal))) return false;
  }
  return true;
 }
 public static bool Matches(ContentCatalog catalog,JsonObject definition,JsonObject stats)
 {
  // Without a target_filter only the skill requirement is checked, so no context is built.
  return definition["target_filter"] is null ? JsonData.A(definition,"requires_skills").Count==0 || JsonData.Strings(JsonData.A(definition,"requires_skills")).Contains(JsonData.S(stats,"skill_id",""),StringComparer.Ordinal) : MatchesContext(definition,TargetContext(catalog,stats));
 }
 /// <summary>
 /// Also demands that the definition changes something for this skill: any stat modifier, or a
 /// skill modifier or appended action aimed at "*" or at this skill id.
 /// </summary>
 public static bool Affects(JsonObject definition,JsonObject context)=>MatchesContext(definition,context)&&(JsonData.A(definition,"stat_modifiers").Count>0||JsonData.A(definition,"skill_modifiers").Concat(JsonData.A(definition,"append_actions")).Any(item=>JsonData.S(item,"skill_id","")=="*"||JsonData.S(item,"skill_id","")==JsonData.S(context,"skill_id","")));
 /// <summary>
 /// A "mul" modifier compounds per level while any other op multiplies linearly. For example, mul
 /// 1.1 at level 2 gives 1.21, and 5 at level 3 gives 15.
 /// </summary>
 static JsonObject Leveled(JsonObject source,int level)
 {var r=JsonData.Copy(source);Fix value=FixedNode.RequiredFixed(source,"value");r["value"]=JsonData.S(source,"op","")=="mul"?FixMath.Pow(value,level):value*(Fix)level;return r;}
 static IEnumerable<(JsonObject definition,int level)> Upgrades(ContentCatalog catalog,JsonObject stats,JsonObject levels)
 {foreach(var d in catalog.All("upgrades").OrderBy(d=>JsonData.S(d,"id",""),StringComparer.Ordinal)){int level=Math.Clamp(JsonData.I(levels,JsonData.S(d,"id",""),0),0,JsonData.I(d,"max_level",0));if(level>0&&Matches(catalog,d,stats))yield return(d,level);}}
 static JsonObject Scope(ContentCatalog catalog,JsonObject source,List<JsonObject> modifiers,string scope,IEnumerable<string> tags,IEnumerable<string> caps)
 {
  var values=new StableMap<string,Fix>();
  // Only numeric fields take part. Each is prefixed with the scope, such as "movement.speed", so
  // modifiers can address subsystem stats.
  foreach(var pair in source.OrderBy(p=>p.Key,StringComparer.Ordinal)) if(pair.Value is JsonValue v&&v.GetValueKind()==System.Text.Json.JsonValueKind.Number) values.Add(scope+"."+pair.Key,FixedNode.Number(v));
  var adjusted=StatRegistry.Apply(catalog,values,modifiers,scope,tags,caps,null);
  // Strips the "scope." prefix (its length plus the dot) to write the results back onto the copy;
  // non-numeric fields stay as copied.
  var r=JsonData.Copy(source);foreach(var pair in adjusted) r[pair.Key[(scope.Length+1)..]]=pair.Value;return r;
 }
 public static JsonObject UpgradeStats(ContentCatalog catalog,JsonObject source,JsonObject levels)
 {
  var modifiers=new List<JsonObject>();
  foreach(var(definition,level) in Upgrades(catalog,source,levels))foreach(var modifier in JsonData.A(definition,"stat_modifiers").OfType<JsonObject>())modifiers.Add(Leveled(modifier,level));
  // No matching leveled modifiers means the stats come back as an unchanged copy.
  if(modifiers.Count==0)return JsonData.Copy(source);
  var caps=JsonData.Strings(JsonData.A(source,"capabilities")).ToArray();
  var actor=new StableMap<string,Fix>();
  foreach(var pair in source.OrderBy(p=>p.Key,StringComparer.Ordinal))if(pair.Value is JsonValue v&&v.GetValueKind()==System.Text.Json.JsonValueKind.Number)actor[pair.Key]=FixedNode.Number(v);
  // Capabilities serve as both tags and caps for the top-level "actor" scope.
  var r=JsonData.Copy(source);foreach(var pair in StatRegistry.Apply(catalog,actor,modifiers,"actor",caps,caps,null))r[pair.Key]=pair.Value;
  r["base_attack"]=ClientAssembly.Attack(catalog,JsonData.O(r,"base_attack"),modifiers,JsonData.Strings(JsonData.A(catalog.Find("attacks",JsonData.S(source,"attack_id","")) ?? new JsonObject(),"tags")),caps);
  foreach(var(key,system) in new[]{("sensor","sensor_profile"),("senses","senses"),("movement","movement_profile")})r[system]=Scope(catalog,JsonData.O(r,system),modifiers,key,caps,caps);
  return r;
 }
 public static JsonObject Skill(ContentCatalog catalog,JsonObject definition,JsonObject stats,JsonObject levels)
 {
  // Cooldown comes from the stats when present, otherwise from the definition's own parameter.
  var r=JsonData.Copy(definition);var parameters=JsonData.Copy(JsonData.O(r,"parameters"));parameters["cooldown"]=FixedNode.Fixed(stats,"cooldown",FixedNode.RequiredFixed(parameters,"cooldown"));
  var modifiers=new List<JsonObject>();var ability=JsonData.O(r,"ability");
  foreach(var(upgrade,level) in Upgrades(catalog,stats,levels)){foreach(var modifier in JsonData.A(upgrade,"skill_modifiers").OfType<JsonObject>())if(JsonData.S(modifier,"skill_id","")=="*"||JsonData.S(modifier,"skill_id","")==JsonData.S(definition,"id",""))modifiers.Add(Leveled(modifier,level));
   // Appended actions are cloned into every rule whose event is "cast".
   foreach(var action in JsonData.A(upgrade,"append_actions").OfType<JsonObject>())if(JsonData.S(action,"skill_id","")=="*"||JsonData.S(action,"skill_id","")==JsonData.S(definition,"id",""))foreach(var rule in JsonData.A(ability,"rules").OfType<JsonObject>())if(JsonData.S(rule,"event","")=="cast")foreach(var node in JsonData.A(action,"actions"))JsonData.A(rule,"actions").Add(node!.DeepClone());}
  var adjusted=new StableMap<string,Fix>();foreach(var pair in parameters)adjusted[pair.Key]=FixedNode.Number(pair.Value!);adjusted=StatRegistry.ApplyValues(adjusted,modifiers);
  // "scales" maps a parameter to a stat name. For example, {"power":"damage"} multiplies power by
  // stats.damage, which defaults to 1.
  foreach(var pair in JsonData.O(definition,"scales").OrderBy(p=>p.Key,StringComparer.Ordinal)) adjusted[pair.Key]*=FixedNode.Fixed(stats,pair.Value!.GetValue<string>(),(Fix)1);
  // The minimum is applied before the maximum, so the maximum wins if the two conflict.
  var cooldown=catalog.Get("stats","cooldown");if(cooldown["minimum"] is not null)adjusted["cooldown"]=Fix.Max(adjusted["cooldown"],FixedNode.RequiredFixed(cooldown,"minimum"));
  if(cooldown["maximum"] is not null)adjusted["cooldown"]=Fix.Min(adjusted["cooldown"],FixedNode.RequiredFixed(cooldown,"maximum"));
  // The final parameter values are bound into the ability template, giving the runtime ability.
  parameters=new JsonObject();foreach(var pair in adjusted)parameters[pair.Key]=pair.Value;var runtime=BindParameters(ability,parameters).AsObject();
  if(JsonData.A(stats,"effect_modifiers").Count>0) runtime=ClientAssembly.Effects(catalog,runtime,JsonData.A(stats,"effect_modifiers").OfType<JsonObject>().ToList(),JsonData.Strings(JsonData.A(stats,"capabilities")));
  ScaleSummon(runtime);
  // Range, cooldown and power are read from the adjusted map, so the skill's parameters are
  // expected to define them.
  runtime["range"]=adjusted["range"];
  runtime["cooldown"]=adjusted["cooldown"];
  runtime["damage"]=adjusted["power"];
  r["parameters"]=parameters;r["ability"]=runtime;return r;
  // Recursively walks rules and actions, stamping the owner's damage stat on every summon op.
  void ScaleSummon(JsonNode? node)
  {
   if(node is JsonArray a) foreach(var item in a) ScaleSummon(item);
   else if(node is JsonObject o)
   {
    if(JsonData.S(o,"op","")=="summon")o["owner_damage_scale"]=FixedNode.Fixed(stats,"damage",(Fix)1);
    ScaleSummon(o["rules"]);ScaleSummon(o["actions"]);
   }
  }
 }
 /// <summary>
 /// Returns a deep copy in which any object whose only key is "parameter" is replaced by that named
 /// parameter's value. For example, {"parameter":"range"} becomes parameters["range"], while
 /// objects with extra keys are recursed into normally.
 /// </summary>
 public static JsonNode BindParameters(JsonNode node,JsonObject parameters)
 {
  if(node is JsonObject o)
  {
   if(o.Count==1 && o["parameter"] is not null)return parameters[JsonData.S(o,"parameter","")]!.DeepClone();
   var result=new JsonObject();foreach(var pair in o)result[pair.Key]=BindParameters(pair.Value!,parameters);return result;
  }
  if(node is JsonArray a){var result=new JsonArray();foreach(var item in a)result.Add(BindParameters(item!,parameters));return result;}
  return node?.DeepClone()!;
 }
 public static JsonObject EnemyDefinition(ContentCatalog catalog,JsonObject source,JsonObject record)
 {
  // Starts from the catalog entry promoted to the source's rank grade rather than from the source
  // itself.
  source=Promote(catalog.Get("enemies",JsonData.S(source,"id","")),JsonData.S(source,"rank_grade_id",""));
  var detail=JsonData.Copy(source);var stats=JsonData.O(record,"stats");var variant=JsonData.O(source,"assembly");var timing=JsonData.O(variant,"attack_timing");
  // Attack damage is the base attack's damage times the stat damage multiplier times the variant's
  // damage_scale.
  var attack=JsonData.Copy(JsonData.O(stats,"base_attack"));attack["enabled"]=JsonData.B(timing,"enabled",true);attack["damage"]=FixedNode.Fixed(attack,"damage")*FixedNode.Fixed(stats,"damage",(Fix)1)*FixedNode.RequiredFixed(variant,"damage_scale");attack["first_delay"]=FixedNode.RequiredFixed(timing,"first_delay");attack["jitter"]=FixedNode.RequiredFixed(timing,"jitter");
  detail["attack"]=attack;detail["max_hp"]=FixedNode.RequiredFixed(stats,"max_hp")*FixedNode.RequiredFixed(variant,"hp_scale");detail["move_speed"]=FixedNode.RequiredFixed(catalog.Rules,"enemy_assembly_move_speed")*FixedNode.RequiredFixed(stats,"move_speed")*FixedNode.RequiredFixed(variant,"move_scale");detail.Remove("assembly_variant_ids");return detail;
 }
 /// <summary>
 /// Mutates in place, multiplying only numeric "amount" values on damage ops and following nested
 /// rules and actions.
 /// </summary>
 public static void ScaleActions(JsonNode? node,Fix factor)
 {
  if(node is JsonArray a) foreach(var item in a) ScaleActions(item,factor);
  else if(node is JsonObject o)
  {
   if(JsonData.S(o,"op","")=="damage" && o["amount"] is JsonValue v&&v.GetValueKind()==System.Text.Json.JsonValueKind.Number)o["amount"]=FixedNode.Number(v)*factor;
   ScaleActions(o["rules"],factor);ScaleActions(o["actions"],factor);
  }
 }
 public static JsonObject ScaleEnemy(JsonObject source,JsonObject world,bool target)
 {
  // Target enemies use the objective scales and everything else uses the guard scales. For
  // example, damage_scale 1.5 with guard_damage_scale 0.8 gives 1.2.
  var r=JsonData.Copy(source);Fix damage=FixedNode.Fixed(world,"damage_scale",(Fix)1)*FixedNode.Fixed(world,target?"objective_damage_scale":"guard_damage_scale",(Fix)1);
  r["max_hp"]=FixedNode.RequiredFixed(source,"max_hp")*FixedNode.Fixed(world,target?"objective_hp_scale":"enemy_hp_scale",(Fix)1);
  var attack=JsonData.O(r,"attack");attack["damage"]=FixedNode.Fixed(attack,"damage")*damage;
  foreach(var ability in JsonData.A(r,"abilities").OfType<JsonObject>()){ability["damage"]=FixedNode.Fixed(ability,"damage")*damage;ScaleActions(ability["rules"],damage);}
  return r;
 }
 /// <summary>
 /// Assembled enemies swap in the grade's part options. Other enemies take the rank profile's HP,
 /// damage and speed, rescaling ability damage by the same ratio.
 /// </summary>
 public static JsonObject Promote(JsonObject source,string grade)
 {
  // An empty entry or grade yields an unchanged copy.
  if(source.Count==0||grade.Length==0)return JsonData.Copy(source);
  var r=JsonData.Copy(source);r["rank_grade_id"]=grade;
  if(r["assembly"] is not null && JsonData.O(r,"loadout_profiles")[grade] is JsonObject loadout)
  {
   JsonData.O(r,"assembly")["part_options"]=JsonData.O(loadout,"part_options").DeepClone();return r;
  }
  if(r["assembly"] is null && JsonData.O(r,"rank_profiles")[grade] is JsonObject profile)
  {
   // The ratio is profile damage over current attack damage, with the divisor floored at 0.001.
   // For example, attack 10 and profile 15 give 1.5, so an ability dealing 4 becomes 6.
   Fix factor=FixedNode.RequiredFixed(profile,"damage")/Fix.Max(Fix.Parse("0.001"),FixedNode.RequiredFixed(JsonData.O(r,"attack"),"damage"));
   foreach(var ability in JsonData.A(r,"abilities").OfType<JsonObject>()){ability["damage"]=FixedNode.Fixed(ability,"damage")*factor;ScaleActions(ability["rules"],factor);}
   r["max_hp"]=profile["max_hp"]!.DeepClone();JsonData.O(r,"attack")["damage"]=profile["damage"]!.DeepClone();r["move_speed"]=profile["move_speed"]!.DeepClone();
  }
  return r;
 }
}
