/*
 * Builds client-side previews from a request that carries the player's data: a core assembly plan,
 * an equipment upgrade or discard check, and a flattened account projection. Plan gives each slot
 * a free owned lot or, failing that, a craftable recipe, then sums the recipe costs and compares
 * them with free inventory. Upgrade reads level and XP limits from the catalog's equipment_growth
 * rules and reports a status code with before and after modifiers. ProjectAccount turns inventory
 * stacks and lots into profile-shaped fields, then derives unit reservations, padded squads and
 * checkpoint counters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
namespace Protocol1401.Domain;
public static class ClientPlanning {
  public static JsonObject Plan(ContentCatalog c, JsonObject a) {
    PlayerState state=ClientInventory.State(JsonData.O(a,"data"));
    Core core=ProfileCommands.FindCore(state.Profile,JsonData.S(a,"id"));
    // Planning stops with the "assembled" code once the core has a unit.
    JsonData.Require(core.UnitId=="","assembled","Core already assembled");
    // A non-empty "build" in the request replaces the core's stored draft, and either one is
    // copied before it is changed.
    JsonObject build=JsonData.O(a,"build").Count>0?JsonData.Copy(JsonData.O(a,"build")):JsonData.Copy(core.Draft);
    JsonArray recipes=new(); JsonArray parts=new(); var aggregate=new Dictionary<(string,string),long>();
    // Counts how many units of each lot this plan has claimed. A lot with quantity 2 can fill two
    // slots asking for its part, and a third such slot falls through to crafting.
    var allocated=new Dictionary<string,int>();
    if(build["equipment_choices"]==null)build["equipment_choices"]=new JsonObject();
    JsonObject levels=new(),scores=new();
    // Slots with no part id are skipped.
    foreach(string slot in AssemblyRules.Slots){string id=JsonData.S(JsonData.O(build,"parts"),slot);if(id=="")continue;
      string selected=JsonData.S(JsonData.O(build,"equipment_choices"),slot);
      // The lot must be an unbound, unreserved parts lot for this item with unclaimed quantity. A
      // non-empty equipment choice pins the lot id, so an unusable chosen lot sends the slot to
      // crafting.
      var lot=state.Inventory.Lots.FirstOrDefault(l=>l.Type=="parts"&&l.ItemId==id&&l.BoundUnit==""&&l.ReservedRun==""&&allocated.GetValueOrDefault(l.LotId)<l.Quantity&&(selected==""||selected==l.LotId));
      // The chosen lot id is written back into equipment_choices, so the returned build records
      // which lot fills the slot.
      if(lot!= null){allocated[lot.LotId]=allocated.GetValueOrDefault(lot.LotId)+1;JsonData.O(build,"equipment_choices")[slot]=lot.LotId;levels[slot]=lot.Level;scores[slot]=lot.CraftScore;parts.Add(new JsonObject{["slot"]=slot,["part_id"]=id,["instance_id"]=lot.LotId,["owned"]=true});continue;}
      // A candidate recipe must output this part, be available in the catalog and have a positive
      // balance of its blueprint_id material. The lowest id by ordinal order wins, so the choice
      // does not depend on catalog order.
      var recipe=c.All("recipes").Where(r=>JsonData.S(JsonData.O(r,"output"),"type")=="parts"&&JsonData.S(JsonData.O(r,"output"),"id")==id&&c.Available("recipes",JsonData.S(r,"id"))&&state.Inventory.Balance("materials",JsonData.S(r,"blueprint_id"))>0).OrderBy(r=>JsonData.S(r,"id"),StringComparer.Ordinal).FirstOrDefault();
      // A slot with neither a usable lot nor a recipe fails the whole plan. The output quantity
      // defaults to 1.
      JsonData.Require(recipe!=null,"insufficient","A completed part or blueprint is required");recipes.Add(new JsonObject{["slot"]=slot,["part_id"]=id,["recipe_id"]=JsonData.S(recipe,"id"),["quantity"]=1,["output_quantity"]=JsonData.I(JsonData.O(recipe,"output"),"quantity",1)});parts.Add(new JsonObject{["slot"]=slot,["part_id"]=id,["instance_id"]="",["owned"]=false});
      // Costs add up per (type, id) across slots. Two crafted slots that each cost 3 of one
      // material give a row quantity of 6.
      foreach(var cost in JsonData.A(recipe,"costs")){var co=Economy.Amount(cost,1);aggregate[(co.Type,co.Id)]=aggregate.GetValueOrDefault((co.Type,co.Id))+co.Quantity;}}
    build["part_levels"]=levels;build["part_craft_scores"]=scores;
    // Validation runs on a copy with empty modules and overflow, so only the part layout is
    // checked.
    JsonObject resolved=JsonData.Copy(build); resolved["modules"]=new JsonArray();resolved["overflow"]=new JsonArray();
    AssemblyRules.Validate(c,resolved);
    JsonArray rows=new(),missing=new();
    foreach(var pair in aggregate){
      // For parts costs, units already claimed from lots of that item are taken off the free
      // count. With 3 free, 1 claimed and a cost of 2, available is 2 and missing is 0.
      long available=state.Inventory.Free(pair.Key.Item1,pair.Key.Item2)-(pair.Key.Item1=="parts"?state.Inventory.Lots.Where(l=>l.ItemId==pair.Key.Item2).Sum(l=>allocated.GetValueOrDefault(l.LotId)):0);
      // Missing is clamped at zero, and only rows with a shortfall are copied into the missing
      // list.
      JsonObject row=new(){["type"]=pair.Key.Item1,["id"]=pair.Key.Item2,["quantity"]=pair.Value,["owned"]=state.Inventory.Balance(pair.Key.Item1,pair.Key.Item2),["available"]=available,["missing"]=Math.Max(0,pair.Value-available)};rows.Add(row);if(JsonData.N(row,"missing")>0)missing.Add(row.DeepClone());}
    return new JsonObject{["ok"]=true,["ready"]=missing.Count==0,["needs_crafting"]=recipes.Count>0,["core_id"]=core.CoreId,["build"]=build,["crafts"]=recipes,["parts"]=parts,["costs"]=rows,["missing"]=missing,["errors"]=new JsonArray(),["warnings"]=new JsonArray(),["fingerprint"]=""};
  }
  public static JsonObject Upgrade(ContentCatalog c,JsonObject a,bool discard){
    var state=ClientInventory.State(JsonData.O(a,"data")); string id=JsonData.S(a,"id");var lot=state.Inventory.Lot(id);
    var rules=JsonData.O(c.Rules,"equipment_growth"); var item=c.Get(lot.Type,lot.ItemId);
    // Discard only checks that the lot is neither reserved nor installed, and it skips all growth
    // checks.
    if(discard){JsonData.Require(lot.ReservedRun=="","reserved","Equipment is reserved");JsonData.Require(lot.BoundUnit=="","equipped","Equipment is installed");return new JsonObject{["ok"]=true,["instance_id"]=id,["item"]=ClientInventory.Row(lot),["definition"]=item.DeepClone(),["fingerprint"]=""};}
    // The xp_to_next entry is indexed by Level-1, so a level-1 lot uses the first entry. At or
    // above max_level the cost is 0.
    int maxLevel=JsonData.I(JsonData.O(c.Rules,"equipment_growth"),"max_level");int cost=lot.Level<maxLevel?JsonData.A(rules,"xp_to_next")[lot.Level-1].GetValue<int>():0;
    // The code reports the first failing check in the order reserved, not_equipped, maximum,
    // insufficient. The fingerprint changes whenever level, XP, craft score, binding, reservation,
    // cost, max level or the growth definition changes.
    return new JsonObject{["ok"]=lot.ReservedRun==""&&lot.BoundUnit!=""&&item["growth"]!=null&&lot.Level<maxLevel&&cost>0&&lot.Xp>=cost,
    ["code"]=lot.ReservedRun!=""?"reserved":lot.BoundUnit==""?"not_equipped":item["growth"]==null||lot.Level>=maxLevel?"maximum":lot.Xp<cost?"insufficient":"ready",
    ["message"]="",["type"]=lot.Type,["instance_id"]=id,["item"]=ClientInventory.Row(lot),["definition"]=item.DeepClone(),["location"]=new JsonObject{["unit_id"]=lot.BoundUnit},["before_level"]=lot.Level,["after_level"]=Math.Min(maxLevel,lot.Level+1),["xp_cost"]=cost,["xp_owned"]=lot.Xp,["max_level"]=maxLevel,["before_modifiers"]=JsonData.Node(StatRegistry.Growth(c,item,lot.Level,lot.CraftScore)),["after_modifiers"]=JsonData.Node(StatRegistry.Growth(c,item,Math.Min(maxLevel,lot.Level+1),lot.CraftScore)),["fingerprint"]=JsonData.Hash($"{id}:{lot.Level}:{lot.Xp}:{lot.CraftScore}:{lot.BoundUnit}:{lot.ReservedRun}:{cost}:{maxLevel}:{JsonData.O(item,"growth").ToJsonString()}")};
  }
}
public static class ClientReadModel {
  /// <summary>
  /// A supplied inventory is used as given. Otherwise it is deserialized from the state's
  /// "inventory" object.
  /// </summary>
  public static JsonObject Project(JsonObject state,string currencyId,Inventory acceptedInventory=null){Inventory inventory=acceptedInventory??System.Text.Json.JsonSerializer.Deserialize<Inventory>(JsonData.O(state,"inventory"),JsonData.Options);return ProjectAccount(JsonData.O(state,"profile"),inventory,currencyId);}
  public static JsonObject ProjectAccount(JsonObject profile,Inventory inventory,string currencyId){
    var fields=new JsonObject();
    // Only these profile keys are copied, and absent keys are left out.
    foreach(string key in new[]{"version","cores","units","squads","active_squad_id","daily_purchases","checkpoints","boss_encounters"})if(profile[key]!=null)fields[key]=profile[key].DeepClone();
    foreach(string field in new[]{"currencies","materials","core_item_inventory","part_inventory","module_inventory","lobby_backgrounds","equipment_items","reservations"})fields[field]=new JsonObject();
    fields["credits"]=0;fields["part_blueprints"]=new JsonArray();fields["recipe_unlocks"]=new JsonArray();fields["equipment_lots"]=new JsonArray();fields["equipment_next_id"]=1;
    fields["economy_clock"]=new JsonObject{["last_unix"]=0,["day"]=0};
    // The configured currency id adds to credits. Blueprint and unlock ids are appended once per
    // entry with a positive quantity. Other kinds are summed per id, and an unknown kind throws
    // with status 422.
    void put(string type,string id,long quantity){JsonData.Require(quantity>=0,"inventory","Inventory quantity must be nonnegative.");if(type=="currencies"&&id==currencyId){fields["credits"]=(long)JsonData.Number(fields["credits"])+quantity;return;}if(type=="part_blueprints"||type=="recipe_unlocks"){if(quantity>0)JsonData.A(fields,type).Add(id);return;}string kind=type switch{"parts"=>"part_inventory","modules"=>"module_inventory","core_items"=>"core_item_inventory","currencies"=>"currencies","materials"=>"materials","lobby_backgrounds"=>"lobby_backgrounds",_=>throw new RuleException("inventory","Unknown inventory kind",422)};JsonData.O(fields,kind)[id]=JsonData.N(JsonData.O(fields,kind),id)+quantity;}
    // Stack keys split at the first colon, so "materials:a:b" gives kind "materials" and id "a:b".
    // A key with no colon or an empty kind is rejected.
    foreach(var pair in inventory.Stacks){int i=pair.Key.IndexOf(':');JsonData.Require(i>0,"inventory","Inventory kind is required");put(pair.Key[..i],pair.Key[(i+1)..],pair.Value);}
    // For each bound unit, the run id of its first reserved lot becomes the unit's reservation.
    var reservations=inventory.Lots.Where(l=>l.BoundUnit!=""&&l.ReservedRun!="").GroupBy(l=>l.BoundUnit).ToDictionary(g=>g.Key,g=>g.First().ReservedRun);
    foreach(var lot in inventory.Lots){
      // Lots also add into the per-kind totals, not just equipment_items.
      put(lot.Type,lot.ItemId,lot.Quantity);
      JsonData.O(fields,"equipment_items")[lot.LotId]=new JsonObject{["kind"]=lot.Type,["type"]=lot.Type,["id"]=lot.ItemId,["item_id"]=lot.ItemId,["level"]=lot.Level,["xp"]=lot.Xp,["craft_score"]=lot.CraftScore,
        ["quantity"]=lot.Quantity,["bound_unit"]=lot.BoundUnit,["reserved_run"]=lot.ReservedRun};
    }
    foreach(JsonObject unit in JsonData.A(fields,"units").OfType<JsonObject>()){
      // The unit's build object is changed in place here. The unit's own display name wins over
      // the one in the build.
      JsonObject exterior=JsonData.O(unit,"build");exterior["unit_id"]=JsonData.S(unit,"unit_id");exterior["display_name"]=JsonData.S(unit,"display_name",JsonData.S(exterior,"display_name"));
      unit["exterior"]=JsonData.O(exterior,"parts").DeepClone();
      if(JsonData.O(unit,"module_draft").Count==0)unit["module_draft"]=new JsonObject{["modules"]=new JsonArray(),["overflow"]=new JsonArray()};
      string runId=reservations.GetValueOrDefault(JsonData.S(unit,"unit_id"),"");
      unit["reserved_run_id"]=runId;
      if(runId=="")continue;
      // A reservation entry is created the first time its run id appears, and later units of that
      // run append to it.
      if(JsonData.O(fields,"reservations")[runId]==null)JsonData.O(fields,"reservations")[runId]=new JsonObject{["unit_ids"]=new JsonArray(),["loadouts"]=new JsonArray(),["inventory"]=new JsonObject(),["run_temporary"]=new JsonObject(),["reserved"]=new JsonObject()};
      JsonData.A(JsonData.O(JsonData.O(fields,"reservations"),runId),"unit_ids").Add(JsonData.S(unit,"unit_id"));
      JsonData.A(JsonData.O(JsonData.O(fields,"reservations"),runId),"loadouts").Add(exterior.DeepClone());
    }
    foreach(JsonObject squad in JsonData.A(fields,"squads").OfType<JsonObject>()){
      JsonData.Require(squad["unit_ids"] is JsonArray,"squad","Squad unit_ids must be an array.");
      while(JsonData.A(squad,"unit_ids").Count<3)JsonData.A(squad,"unit_ids").Add("");
    }
    fields["mission_progress"]=new JsonObject{["checkpoints"]=JsonData.O(profile,"checkpoints").DeepClone()};
    fields["expedition_checkpoints"]=new JsonObject();
    // Each completed checkpoint gets a counter key with a ":1" suffix and a value one higher, so
    // "m2":4 becomes "m2:1":5.
    foreach(var completed in JsonData.O(profile,"checkpoints")) JsonData.O(fields,"expedition_checkpoints")[completed.Key+":1"]=JsonData.Number(completed.Value)+1;
    JsonObject active=JsonData.A(fields,"squads").OfType<JsonObject>().FirstOrDefault(s=>JsonData.S(s,"squad_id")==JsonData.S(fields,"active_squad_id"));
    // Selected ids come from the active squad without the blank padding. When no squad matches,
    // the list is empty.
    IEnumerable<string> unitIds=active==null?null:JsonData.Strings(JsonData.A(active,"unit_ids")).Where(s=>s!="");
    unitIds??=Enumerable.Empty<string>();
    return new JsonObject{["ok"]=true,["fields"]=fields,["selected_unit_ids"]=JsonData.Node(unitIds)};
  }
}
