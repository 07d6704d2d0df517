/*
 * Answers read-only inventory queries for a client. Read takes the player state, either the
 * accepted state passed in or one read from the request's "data" object, and dispatches on the
 * operation name to a builder that returns a JsonObject. Lot filters share IsFree, and Row gives
 * the common shape for a lot. The quote builders check preconditions through JsonData.Require and
 * return summaries of costs or materials. Unknown operations throw a RuleException with status
 * 422.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
namespace Protocol1401.Domain; public static class ClientInventory {
 public static JsonObject Row(EquipmentLot l)=>new(){["instance_id"]=l.LotId,["type"]=l.Type,["item_id"]=l.ItemId,["quantity"]=l.Quantity,["level"]=l.Level,["xp"]=l.Xp,["craft_score"]=l.CraftScore};
 /// <summary>
 /// Prefers a nested "domain_state" object; otherwise deserializes the whole view, falling back to
 /// an empty PlayerState when that yields null.
 /// </summary>
 public static PlayerState State(JsonObject view)=>view["domain_state"] is JsonObject ds?JsonSerializer.Deserialize<PlayerState>(ds,JsonData.Options)!:JsonSerializer.Deserialize<PlayerState>(view,JsonData.Options)??new PlayerState();
 /// <summary>
 /// free_rows sorts by highest level, then craft score, then lot id, and applies the limit after
 /// sorting. choose returns the first free lot in inventory order whose id is not a key of "used",
 /// or "" if none. In bindings, the module counter i advances for every module, including those
 /// without an instance id, so the index matches the array position.
 /// </summary>
 public static JsonObject Read(ContentCatalog c,string operation,JsonObject a,PlayerState? accepted=null){var data=accepted??State(JsonData.O(a,"data"));var inv=data.Inventory;var profile=data.Profile;return operation switch{
 "run_module_stock"=>RunModuleStock(a,inv),
 "resolve"=>inv.Lots.FirstOrDefault(l=>l.LotId==JsonData.S(a,"id"))is { } lot?Row(lot):new JsonObject(),
 "reserved"=>new(){["value"]=inv.Lots.Any(l=>l.LotId==JsonData.S(a,"id")&&l.ReservedRun!=""&&l.ReservedRun!=JsonData.S(a,"except_run"))},
 "unit_busy"=>new(){["value"]=inv.Lots.Any(l=>l.BoundUnit==JsonData.S(a,"id")&&l.ReservedRun!=""&&l.ReservedRun!=JsonData.S(a,"except_run"))},
 "core_busy"=>new(){["value"]=profile.Cores.FirstOrDefault(core=>core.CoreId==JsonData.S(a,"id"))is { } core&&ProfileCommands.Busy(inv,core.UnitId)},
 "free_rows"=>new(){["rows"]=JsonData.Node(Limit(inv.Lots.Where(l=>l.Type==JsonData.S(a,"type")&&(JsonData.S(a,"item")==""||l.ItemId==JsonData.S(a,"item"))&&IsFree(l,a)).OrderByDescending(l=>l.Level).ThenByDescending(l=>l.CraftScore).ThenBy(l=>l.LotId).Select(Row),a))},
 "free_counts"=>JsonData.Node(inv.Lots.Where(l=>l.Type==JsonData.S(a,"type")&&IsFree(l,a)).GroupBy(l=>l.ItemId).ToDictionary(g=>g.Key,g=>g.Sum(l=>l.Quantity))).AsObject(),
 "choose"=>new(){["id"]=inv.Lots.FirstOrDefault(l=>l.Type==JsonData.S(a,"type")&&l.ItemId==JsonData.S(a,"item")&&IsFree(l,a)&&!JsonData.O(a,"used").ContainsKey(l.LotId))?.LotId??""},
 "bindings"=>profile.Units.Aggregate(new JsonObject(),(m,u)=>{foreach(var c in JsonData.O(u.Build,"equipment_choices"))m[c.Value!.GetValue<string>()]=new JsonObject{["unit_id"]=u.UnitId,["slot"]=c.Key,["type"]="parts",["unit_name"]=u.DisplayName};var i=0;foreach(var mod in JsonData.A(u.Build,"modules")){if(JsonData.S(mod,"instance_id")!="")m[JsonData.S(mod,"instance_id")]=new JsonObject{["unit_id"]=u.UnitId,["index"]=i,["module_index"]=i,["type"]="modules",["unit_name"]=u.DisplayName};i++;}return m;}),
 "project_draft"=>ProjectDraft(c,a,inv),
 "quote_assembly"=>QuoteAssembly(c,a,inv,profile),
 "quote_scrap"=>QuoteScrap(c,a,inv,profile),_=>throw new RuleException("query","Unknown inventory view",422)};}
 /// <summary>
 /// A lot bound to unit U1 and reserved by run R2 counts as free only when except_unit is "U1" and
 /// except_run is "R2".
 /// </summary>
 static bool IsFree(EquipmentLot l,JsonObject a)=>(l.BoundUnit==""||l.BoundUnit==JsonData.S(a,"except_unit"))&&(l.ReservedRun==""||l.ReservedRun==JsonData.S(a,"except_run"));
 /// <summary>
 /// A limit of zero or below returns every row.
 /// </summary>
 static IEnumerable<JsonObject> Limit(IEnumerable<JsonObject> r,JsonObject a)=>JsonData.I(a,"limit")>0?r.Take(JsonData.I(a,"limit")):r;
 /// <summary>
 /// Sums the module quantities reserved for the run, adds the temporary amounts, then subtracts one
 /// per module in each loadout, clamped at zero. Example: 3 reserved plus 1 temporary minus 2 used
 /// gives 2. A fourth and fifth use would leave 0, not -1.
 /// </summary>
 static JsonObject RunModuleStock(JsonObject a,Inventory inv){var m=inv.Lots.Where(l=>l.Type=="modules"&&l.ReservedRun==JsonData.S(a,"run_id")).GroupBy(l=>l.ItemId).ToDictionary(g=>g.Key,g=>g.Sum(l=>l.Quantity));foreach(var t in JsonData.O(a,"temporary"))m[t.Key]=m.GetValueOrDefault(t.Key)+(int)JsonData.Number(t.Value);foreach(var loadout in JsonData.A(a,"loadouts"))foreach(var mod in JsonData.A(loadout,"modules")){var kind=JsonData.S(mod,"kind");m[kind]=Math.Max(0,m.GetValueOrDefault(kind)-1);}return JsonData.Node(m).AsObject();}
 /// <summary>
 /// Works on a copy of the build. Each slot's chosen lot must exist, be of type parts, hold the
 /// item the build lists for that slot, and be free. Otherwise the result is ok=false, unless
 /// allow_unavailable is set, in which case the slot is left out of all three maps.
 /// </summary>
 static JsonObject ProjectDraft(ContentCatalog c,JsonObject a,Inventory inv){var build=JsonData.Copy(JsonData.O(a,"build"));var level=new JsonObject();var score=new JsonObject();var rows=new JsonObject();foreach(var b in JsonData.O(build,"equipment_choices")){var l=inv.Lots.FirstOrDefault(x=>x.LotId==b.Value!.GetValue<string>());if(l is null||l.Type!="parts"||l.ItemId!=JsonData.S(JsonData.O(build,"parts"),b.Key)||!IsFree(l,a)){if(JsonData.B(a,"allow_unavailable",false))continue;return new(){["ok"]=false};}level[b.Key]=l.Level;score[b.Key]=l.CraftScore;rows[b.Key]=Row(l);}
 build["part_levels"]=level;build["part_craft_scores"]=score;build["equipment_parts"]=rows;return new(){["ok"]=true,["build"]=build};}
 /// <summary>
 /// A core with a UnitId is already assembled. Validation runs on a copy whose modules and overflow
 /// are emptied, so only the parts are checked.
 /// </summary>
 static JsonObject QuoteAssembly(ContentCatalog c,JsonObject a,Inventory inv,Profile p){var core=ProfileCommands.FindCore(p,JsonData.S(a,"id"));JsonData.Require(core.UnitId=="","assembled","Core already assembled");var draft=JsonData.Copy(core.Draft);draft["modules"]=new JsonArray();draft["overflow"]=new JsonArray();AssemblyRules.Validate(c,draft);var costs=new JsonArray();
 // Slots are grouped by part id, so one part used in two slots needs two free copies. Empty slots
 // are skipped.
 foreach(var g in JsonData.O(draft,"parts").Where(p=>p.Value!.GetValue<string>()!="").GroupBy(p=>p.Value!.GetValue<string>())){JsonData.Require(inv.Free("parts",g.Key)>=g.Count(),"insufficient","Completed parts are missing");costs.Add(new JsonObject{["type"]="parts",["id"]=g.Key,["name"]=JsonData.S(c.Get("parts",g.Key),"name"),["quantity"]=g.Count(),["owned"]=inv.Free("parts",g.Key)});}
 // parts is a deep clone of costs because a JsonNode can have only one parent. The module draft is
 // taken from the core's stored draft, not from the emptied copy.
 return new(){["ok"]=true,["core_id"]=core.CoreId,["costs"]=costs,["parts"]=costs.DeepClone(),["errors"]=new JsonArray(),["warnings"]=new JsonArray(),["module_draft"]=new JsonObject{["modules"]=JsonData.A(core.Draft,"modules").DeepClone(),["overflow"]=JsonData.A(core.Draft,"overflow").DeepClone()},["has_module_draft"]=JsonData.A(core.Draft,"modules").Count>0,["fingerprint"]=""};}
 /// <summary>
 /// A busy unit is refused. scrap_materials from every part are summed per material as long values:
 /// two parts giving 2 and 3 of the same material yield 5.
 /// </summary>
 static JsonObject QuoteScrap(ContentCatalog c,JsonObject a,Inventory inv,Profile p){var u=ProfileCommands.FindUnit(p,JsonData.S(a,"id"));JsonData.Require(!ProfileCommands.Busy(inv,u.UnitId),"reserved","Unit is reserved");var mats=new Dictionary<string,long>();foreach(var part in AssemblyRules.Parts(c,u.Build).Values)foreach(var m in JsonData.O(part,"scrap_materials"))mats[m.Key]=mats.GetValueOrDefault(m.Key)+(long)JsonData.Number(m.Value);return new(){["ok"]=true,["unit_id"]=u.UnitId,["core_id"]=u.CoreId,["name"]=u.DisplayName,["materials"]=JsonData.Node(mats),["fingerprint"]=""};}
}
