/*
 * Compiles a part-based build into one actor JSON object for the client. Compile takes the
 * equipped parts, turns their base stats into extra "add" modifiers and copies defaults from the
 * rules. It merges each part's profiles in slot order and runs each stat group through
 * StatRegistry.Apply under its own scope. Attack and Effects also rewrite numbers nested in rule
 * trees. Flight adds up persistent flight data across parts and records an error whenever power or
 * load limits are broken.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System;using System.Collections.Generic;using System.Linq;using Protocol1401.Combat;
namespace Protocol1401.Domain;
public static class ClientAssembly {
 /// <summary>
 /// Later values overwrite earlier keys, so the last part merged wins. Each value is deep-cloned
 /// because a System.Text.Json node can belong to only one parent.
 /// </summary>
 static void Merge(JsonObject target,JsonObject values){foreach(var p in values)target[p.Key]=p.Value?.DeepClone();}
 public static JsonObject Budget(ContentCatalog c,JsonObject build)=>new AssemblyEvaluation(c,build).BudgetView();
 static JsonObject Scope(ContentCatalog c,JsonObject source,string scope,List<JsonObject> modifiers,IEnumerable<string> tags,IEnumerable<string> caps,string prefix=""){
  // Only top-level numbers become stats, and the prefix makes their keys match stat ids. Nested
  // objects, arrays and strings pass through unchanged.
  var values=new StableMap<string,Fix>(source.Where(p=>p.Value is JsonValue v&&v.GetValueKind()==JsonValueKind.Number).ToDictionary(p=>prefix+p.Key,p=>FixedNode.Number(p.Value)));
  var changed=StatRegistry.Apply(c,values,modifiers,scope,tags,caps);
  // The prefix is stripped back off, so "attack.range" is written to "range". Changed keys that
  // lack the prefix are written as they are.
  var r=JsonData.Copy(source);foreach(var p in changed)r[p.Key.StartsWith(prefix,StringComparison.Ordinal)?p.Key[prefix.Length..]:p.Key]=p.Value;return r;
 }
 static bool ProjectileStat(JsonObject modifier)=>JsonData.S(modifier,"stat")is "attack.projectile_speed"or "attack.spread_degrees";
 public static JsonObject Attack(ContentCatalog c,JsonObject source,List<JsonObject> modifiers,IEnumerable<string> tags,IEnumerable<string> caps){
  // Projectile speed and spread act on projectile ops nested under "rules", not on profile
  // numbers. They are therefore kept out of the top-level scope pass.
  var projectile=modifiers.Where(ProjectileStat).ToArray();
  var result=Scope(c,source,"attack",modifiers.Where(m=>!ProjectileStat(m)).ToList(),tags,caps,"attack.");
  if(projectile.Length==0)return result;
  void Adjust(JsonNode? node){switch(node){
   case JsonArray a:foreach(var n in a)Adjust(n);break;
   case JsonObject o:
    if(JsonData.S(o,"op")=="projectile"){
     // A key missing from the op is skipped, and only the modifiers for that one stat are applied.
     // "spread" and "moving_spread" both scale through the spread stat.
     void Scale(string key,string stat){if(o[key]==null)return;var changed=StatRegistry.Apply(c,new(){[stat]=FixedNode.Fixed(o,key)},projectile.Where(m=>JsonData.S(m,"stat")==stat),"attack",tags,caps);o[key]=changed[stat];}
     Scale("speed","attack.projectile_speed");Scale("spread","attack.spread_degrees");Scale("moving_spread","attack.spread_degrees");
    }foreach(var p in o)Adjust(p.Value);break;}}
  Adjust(result["rules"]);return result;
 }
 public static JsonObject Effects(ContentCatalog c,JsonObject program,List<JsonObject> modifiers,IEnumerable<string> caps){
  var result=JsonData.Copy(program);
  void Adjust(JsonNode? node){switch(node){
   case JsonArray a:foreach(var n in a)Adjust(n);break;
   case JsonObject o:
    var op=JsonData.S(o,"op");
    // Any node with a non-empty op and a scalar amount gets effect.amount applied, with the op
    // name as its only tag. Recursion follows only "rules" and "actions".
    if(op!=""&&o["amount"]is JsonValue){
     var changed=StatRegistry.Apply(c,new(){["effect.amount"]=FixedNode.Fixed(o,"amount")},modifiers,"effect",[op],caps);
     o["amount"]=changed["effect.amount"];
    }Adjust(o["rules"]);Adjust(o["actions"]);break;}}
  Adjust(result);return result;
 }
 public static JsonObject Compile(ContentCatalog c,JsonObject build)=>Compile(new AssemblyEvaluation(c,build));
 public static JsonObject Compile(AssemblyEvaluation evaluation){
  var c=evaluation.Catalog;var build=evaluation.Build;
  var parts=AssemblyRules.Slots.Where(evaluation.Parts.ContainsKey).Select(s=>evaluation.Parts[s]).ToArray();
  var caps=evaluation.Capabilities;
  var modifiers=new List<JsonObject>(evaluation.Modifiers);
  // Stat ids that the catalog does not know are dropped without notice. Each known base stat
  // becomes an unconditional add modifier in that stat's own scope.
  foreach(var part in parts)foreach(var p in JsonData.O(part,"base_stats")){if(c.Find("stats",p.Key)is {}stat)modifiers.Add(new(){["stat"]=p.Key,["scope"]=JsonData.S(stat,"scope"),["op"]="add",["value"]=p.Value?.DeepClone(),["condition"]="always"});}
  var actor=JsonData.Copy(JsonData.O(c.Rules,"modular_base_stats"));
  var skillId=JsonData.S(build,"active_skill_id");
  // With no active skill the cooldown is zero; otherwise the skill must exist and declare a
  // cooldown parameter.
  actor["cooldown"]=skillId.Length==0?Fix.Zero:FixedNode.RequiredFixed(JsonData.O(c.Get("skills",skillId),"parameters"),"cooldown");
  var movement=JsonData.Copy(JsonData.O(c.Rules,"assembly_movement"));
  var sensor=new JsonObject();
  var senses=JsonData.Copy(JsonData.O(c.Rules,"senses_defaults"));
  var traits=new JsonObject();
  foreach(var part in parts){Merge(movement,JsonData.O(part,"movement_profile"));Merge(sensor,JsonData.O(part,"sensor_profile"));Merge(senses,JsonData.O(part,"senses_profile"));Merge(traits,JsonData.O(part,"combat_traits"));}
  // The movement kind, defaulting to "ground", is added as a tag. Every kind except "hover" also
  // gets "ground": "wheel" yields both tags, while "hover" yields only itself.
  var scopeCaps=new StableSet<string>(caps);scopeCaps.Add(JsonData.S(movement,"kind","ground"));if(JsonData.S(movement,"kind")!="hover")scopeCaps.Add("ground");
  actor=Scope(c,actor,"actor",modifiers,scopeCaps,caps);
  var attackId=JsonData.S(build,"selected_attack_id");
  var attack=c.Find("attacks",attackId)??new JsonObject();
  var attackProfile=JsonData.O(attack,"profile");
  var attackData=Attack(c,attackProfile,modifiers,JsonData.Strings(JsonData.A(attack,"tags")),caps);
  // The product is built before the sensor scope runs, so sensor modifiers act on it. For example,
  // range 6 times a multiplier of 0.5 gives 3; both factors default to one.
  sensor["maintain_range"]=FixedNode.Fixed(attackData,"range",Fix.One)*FixedNode.Fixed(sensor,"maintain_range",Fix.One);
  actor["base_attack"]=attackData;
  actor["movement_profile"]=Scope(c,movement,"movement",modifiers,scopeCaps,caps,"movement.");
  actor["sensor_profile"]=Scope(c,sensor,"sensor",modifiers,scopeCaps,caps,"sensor.");
  actor["senses"]=Scope(c,senses,"senses",modifiers,scopeCaps,caps,"senses.");
  actor["combat_traits"]=traits;
  var weights=JsonData.O(JsonData.O(c.Rules,"combat"),"part_hit_weights");
  // Every slot needs a declared weight that is not negative, and all entries together must add up
  // to more than zero.
  JsonData.Require(AssemblyRules.Slots.All(s=>weights[s]is not null&&FixedNode.Fixed(weights,s)>=Fix.Zero)&&weights.Aggregate(Fix.Zero,(sum,p)=>sum+FixedNode.Number(p.Value))>Fix.Zero,"hit_weights","Declare nonnegative slot hit weights with a positive total.");
  var hitParts=new JsonArray();foreach(var s in AssemblyRules.Slots)if(evaluation.Parts.TryGetValue(s,out var p))hitParts.Add(new JsonObject{["weight"]=FixedNode.Fixed(weights,s),["defense_class"]=JsonData.S(p,"defense_class")});
  // A second check covers only equipped parts, so a build whose equipped slots all weigh zero
  // fails here.
  JsonData.Require(hitParts.Aggregate(Fix.Zero,(sum,p)=>sum+FixedNode.Fixed(p!.AsObject(),"weight"))>Fix.Zero,"hit_weights","Equipped parts require a positive hit weight.");
  actor["hit_parts"]=hitParts;actor["capabilities"]=JsonData.Node(caps);
  // unit_id falls back to personality_id when identity_id is absent.
  actor["skill_id"]=skillId;actor["attack_id"]=attackId;actor["unit_id"]=JsonData.S(build,"identity_id",JsonData.S(build,"personality_id"));actor["blueprint_id"]=JsonData.S(build,"blueprint_id");actor["blueprint_revision"]=JsonData.I(build,"revision",1);actor["display_name"]=JsonData.S(build,"display_name");
  // The base policy comes from the rules; the build cannot change combat behavior.
  actor["behavior"]=JsonData.S(c.Rules,"ally_behavior");actor["behavior_vars"]=new JsonObject();
  actor["frozen_build"]=build.DeepClone();
  // Only effect-scoped modifiers are stored, for later use with effect programs.
  actor["effect_modifiers"]=JsonData.Node(modifiers.Where(m=>JsonData.S(m,"scope")=="effect"));
  actor["budget"]=evaluation.BudgetView();actor["flight"]=evaluation.Flight.DeepClone();
  return actor;
 }
 public static JsonObject Flight(ContentCatalog c,JsonObject build)=>new AssemblyEvaluation(c,build).Flight;
 internal static JsonObject Flight(AssemblyEvaluation evaluation){
  var budget=evaluation.Budget;
  var errors=new JsonArray();
  var profile=new JsonObject{["capable"]=false,["valid"]=true,["errors"]=errors,["power_reserved"]=0,["load_capacity"]=0,["altitude"]=0};
  foreach(var part in evaluation.Parts.Values){
   var flight=JsonData.O(JsonData.O(part,"movement_profile"),"persistent_flight");
   if(flight.Count==0)continue;
   profile["capable"]=true;
   // Reserved power adds up across flight parts. Altitude and load capacity are overwritten, so
   // the last part enumerated sets them.
   profile["power_reserved"]=FixedNode.Fixed(profile,"power_reserved")+FixedNode.Fixed(flight,"power_reserved");
   profile["altitude"]=FixedNode.RequiredFixed(flight,"altitude");
   profile["load_capacity"]=budget["budget.load_capacity"]*FixedNode.Fixed(flight,"load_capacity_scale",Fix.One);
   // One error is added for each flight part that fails any check, so the same message can appear
   // more than once.
   if(FixedNode.Fixed(flight,"power_reserved")>FixedNode.Fixed(part,"power_draw")||budget["budget.weight"]>FixedNode.Fixed(profile,"load_capacity")||budget["budget.power_used"]>budget["budget.power_capacity"])errors.Add("비행에 필요한 전력과 하중을 확인하세요.");
  }
  profile["valid"]=errors.Count==0;return profile;
 }
}
