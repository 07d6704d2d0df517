/*
 * Applies player profile commands, chosen by a kind string, to a PlayerState's profile and
 * inventory. Execute first turns positional arguments into a named object through NormalizeArgs,
 * whose names come from the command table in LifecycleContract. It then runs the matching case,
 * which checks its rules with JsonData.Require before it changes state. Inventory amounts changed
 * through Charge, or recorded directly for removed lots, are gathered in a delta list that is
 * returned with the response object. Lots carry BoundUnit and ReservedRun markers: assembly and
 * module saving bind lots to a unit, Reserve and Release mark and clear lots for a run, and
 * several commands refuse a unit whose lots are reserved.
 */
using System.Text.Json.Nodes;
namespace Protocol1401.Domain;
public static class ProfileCommands
{
    /// <summary>
    /// Maps each command kind to its argument names in declared order. NormalizeArgs uses that
    /// order to name positional values, and the key set decides which kinds are known.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string[]> Arguments = LifecycleContract.Commands.ToDictionary(
        p => p.Key, p => p.Value.Arguments.Select(a => a.Name).ToArray());
    /// <summary>
    /// An object is returned as it is, without any check of its keys. An array must have exactly
    /// one entry per argument name, so with names [core_id, name] the array ["c1", "Ava"] becomes
    /// {core_id: "c1", name: "Ava"}. A null or any other node fails the count check.
    /// </summary>
    public static JsonObject NormalizeArgs(string kind, JsonNode? args, RunState? run = null)
    {
        JsonData.Require(Arguments.ContainsKey(kind), "command", "Unknown profile command.");
        if (args is JsonObject obj) return obj;
        var values = args as JsonArray; JsonData.Require(values != null && values.Count == Arguments[kind].Length, "arguments", "Invalid command argument count.");
        var named = new JsonObject();
        // Each value is cloned because a JsonNode can belong to only one parent, and the original
        // still sits in the input array.
        for (int i = 0; i < values.Count; i++) named[Arguments[kind][i]] = values[i]?.DeepClone();
        return named;
    }
    /// <summary>
    /// Only the seven kinds listed return true; every other kind, unknown ones included, returns
    /// false.
    /// </summary>
    public static bool UsesLedger(string kind) => kind is "activate_core_item" or "discard_core_item" or "assemble_core" or "scrap_unit" or "upgrade_equipment" or "discard_equipment" or "discard_stored_item";
    /// <summary>
    /// The value is trimmed first, and then Unicode scalar values are counted rather than UTF-16
    /// chars, so 40 emoji pass even though the string length is 80. Any control character, line
    /// breaks included, is rejected. The trimmed value is returned.
    /// </summary>
    public static string Name(string value) { value = value.Trim(); int n = value.EnumerateRunes().Count(); JsonData.Require(n is >= 1 and <= 40 && !value.Any(char.IsControl), "name", "Names require 1–40 characters without line breaks."); return value; }
    /// <summary>
    /// These lookups report a missing id as a RuleException with code not_found and status 422,
    /// never as null.
    /// </summary>
    public static Core FindCore(Profile p, string id) => p.Cores.FirstOrDefault(c => c.CoreId == id) ?? throw new RuleException("not_found", "Core not found.", 422);
    public static Unit FindUnit(Profile p, string id) => p.Units.FirstOrDefault(u => u.UnitId == id) ?? throw new RuleException("not_found", "Unit not found.", 422);
    public static Squad FindSquad(Profile p, string id) => p.Squads.FirstOrDefault(s => s.SquadId == id) ?? throw new RuleException("not_found", "Squad not found.", 422);
    /// <summary>
    /// A unit is busy when any lot bound to it has a non-empty ReservedRun. The empty-id check
    /// keeps unbound lots, whose BoundUnit is empty, from matching.
    /// </summary>
    public static bool Busy(Inventory inventory, string unit) => unit.Length > 0 && inventory.Lots.Any(l => l.BoundUnit == unit && l.ReservedRun != "");
    /// <summary>
    /// The identity fields are copied from the core, with identity_id also taken from
    /// PersonalityId. The draft has no parts or modules, empty skill and attack choices, and
    /// revision 1. save_core_design later requires these identity fields to still match the core.
    /// </summary>
    static JsonObject EmptyDraft(Core core) => new() { ["blueprint_id"]=core.CoreId, ["display_name"]=core.DisplayName, ["personality_id"]=core.PersonalityId, ["identity_id"]=core.PersonalityId, ["voice_id"]=core.VoiceId, ["parts"]=new JsonObject(), ["modules"]=new JsonArray(), ["active_skill_id"]="", ["selected_attack_id"]="", ["revision"]=1 };
    public static CommandResult Execute(ContentCatalog c, PlayerState s, string kind, JsonNode? args, RunState? run=null)
    {
        // NormalizeArgs rejects kinds missing from Arguments before any state is read.
        var a = NormalizeArgs(kind,args,run); var p=s.Profile; var inventory=s.Inventory; var delta=new List<AssetAmount>();
        // The amount is signed: negative amounts consume items and positive ones grant them. Each
        // one is also added to the returned delta.
        void Charge(AssetAmount amount){inventory.Change(amount);delta.Add(amount);}
        var d=new JsonObject{["ok"]=true};
        switch(kind)
        {
            case "activate_core_item":
            {
                // The item must carry a personality id before one core item is consumed, so a
                // rejected item costs nothing.
                var item=c.Get("core_items",JsonData.S(a,"item_id")); JsonData.Require(JsonData.S(item,"personality_id").Length>0,"identity","The core requires its authored identity."); Charge(new AssetAmount("core_items",JsonData.S(a,"item_id"),-1));
                // The draft is built after the fields are set, so EmptyDraft copies the item's
                // name, personality and voice.
                var core=new Core{DisplayName=JsonData.S(item,"name"),PersonalityId=JsonData.S(item,"personality_id"),VoiceId=JsonData.S(item,"voice_id"),CoreItemId=JsonData.S(item,"id")}; core.Draft=EmptyDraft(core); p.Cores.Add(core); d["core"]=JsonData.Node(core); break;
            }
            case "discard_core_item":
                // The quantity is negated so that Charge removes it.
                c.Get("core_items",JsonData.S(a,"item_id")); JsonData.Require(JsonData.I(a,"quantity")>0,"quantity","Choose a positive quantity."); Charge(new AssetAmount("core_items",JsonData.S(a,"item_id"),-JsonData.I(a,"quantity"))); break;
            case "save_core_design":
            {
                // A design can change only while the core has no unit. Assembly sets UnitId and
                // scrapping clears it.
                var core=FindCore(p,JsonData.S(a,"core_id")); JsonData.Require(core.UnitId=="","assembled","Exterior is permanently bound after assembly.");
                // The argument is copied so the stored draft does not share nodes with the command
                // input. The four identity fields must equal the core's, so a design can change
                // its parts but not the core's identity.
                var build=JsonData.Copy(JsonData.O(a,"build")); AssemblyRules.ValidateDraft(c,build,true); JsonData.Require(JsonData.S(build,"blueprint_id")==core.CoreId&&JsonData.S(build,"display_name")==core.DisplayName&&JsonData.S(build,"personality_id")==core.PersonalityId&&JsonData.S(build,"voice_id")==core.VoiceId,"identity","A design cannot change the core identity.");
                // The draft is stored only after the lot choices pass ValidateChoices.
                ValidateChoices(inventory,build); core.Draft=build; d["core"]=JsonData.Node(core); break;
            }
            case "assemble_core":
            {
                // Assembly works on a copy of the saved draft with modules and overflow emptied,
                // so only exterior parts are assembled here. The draft's modules move to the
                // unit's ModuleDraft.
                var core=FindCore(p,JsonData.S(a,"core_id")); JsonData.Require(core.UnitId=="","assembled","Core is already assembled."); var build=JsonData.Copy(core.Draft); build["modules"]=new JsonArray(); build["overflow"]=new JsonArray(); ValidateChoices(inventory,build);
                // Counts the slots that use each part item and requires that many free lots. For
                // example, two slots set to the same part item need inventory.Free to report at
                // least 2. Empty slots are skipped.
                foreach(var g in JsonData.O(build,"parts").Where(v=>v.Value!.GetValue<string>()!="").GroupBy(v=>v.Value!.GetValue<string>())) JsonData.Require(inventory.Free("parts",g.Key)>=g.Count(),"insufficient","Completed exterior parts are missing.");
                // Snapshot immutable values before consuming equipment.
                build["part_levels"]=new JsonObject(); build["part_craft_scores"]=new JsonObject();
                // Each filled slot uses its chosen lot, or else the first lot of that item that is
                // neither bound nor reserved. Its level and craft score are written so that
                // AssemblyRules.Validate sees them. The values are written again below from the
                // lots actually taken.
                foreach(var kv in JsonData.O(build,"parts")){var item=kv.Value!.GetValue<string>();if(item=="")continue;var lotId=JsonData.S(JsonData.O(build,"equipment_choices"),kv.Key);var lot=lotId!=""?inventory.Lot(lotId):inventory.Lots.First(l=>l.Type=="parts"&&l.ItemId==item&&l.BoundUnit==""&&l.ReservedRun=="");JsonData.O(build,"part_levels")[kv.Key]=lot.Level;JsonData.O(build,"part_craft_scores")[kv.Key]=lot.CraftScore;}
                // A non-empty name argument renames the core, its draft and the build before the
                // unit is made. An empty one keeps the current name.
                AssemblyRules.Validate(c,build); if(JsonData.S(a,"name")!=""){core.DisplayName=Name(JsonData.S(a,"name"));core.Draft["display_name"]=core.DisplayName;build["display_name"]=core.DisplayName;}
                // ModuleDraft keeps clones of the draft's modules and overflow so that
                // restore_unit_module_draft can install them later. The build itself starts with
                // none.
                var unit=new Unit{CoreId=core.CoreId,DisplayName=core.DisplayName,Build=build,ModuleDraft=new JsonObject{["modules"]=JsonData.A(core.Draft,"modules").DeepClone(),["overflow"]=JsonData.A(core.Draft,"overflow").DeepClone()}};
                // The lots are taken only after every check has passed, so a rejected assembly
                // leaves the inventory unchanged. equipment_choices is then rewritten to hold the
                // lot id actually bound to each slot, and the level and craft score of that lot
                // are stored for the slot.
                var equipment=new JsonObject(); foreach(var kv in JsonData.O(build,"parts")){var item=kv.Value!.GetValue<string>();if(item=="")continue;var lotId=JsonData.S(JsonData.O(build,"equipment_choices"),kv.Key);var lot=inventory.TakeOne("parts",item,lotId);lot.BoundUnit=unit.UnitId;equipment[kv.Key]=lot.LotId;JsonData.O(build,"part_levels")[kv.Key]=lot.Level;JsonData.O(build,"part_craft_scores")[kv.Key]=lot.CraftScore;} build["equipment_choices"]=equipment; core.UnitId=unit.UnitId; p.Units.Add(unit); d["unit"]=JsonData.Node(unit); d["core"]=JsonData.Node(core); break;
            }
            // Keeps the unit, its build, its core and the core's draft under one name.
            case "rename_unit": {var unit=FindUnit(p,JsonData.S(a,"unit_id")); var core=FindCore(p,unit.CoreId); var name=Name(JsonData.S(a,"name")); unit.DisplayName=name; unit.Build["display_name"]=name; core.DisplayName=name; core.Draft["display_name"]=name; d["unit"]=JsonData.Node(unit); d["core"]=JsonData.Node(core);break;}
            case "scrap_unit":
            {
                // Dismantling is refused while any lot of the unit is reserved for a run.
                var unit=FindUnit(p,JsonData.S(a,"unit_id")); JsonData.Require(!Busy(inventory,unit.UnitId),"reserved","Return from the expedition before dismantling."); var core=FindCore(p,unit.CoreId);
                // Salvage is summed per material over every part of the build. For example, two
                // parts that each give metal 3 yield metal 6. A part without scrap_materials
                // rejects the scrap before anything changes.
                var materials=new Dictionary<string,long>(); foreach(var part in AssemblyRules.Parts(c,unit.Build).Values) {JsonData.Require(JsonData.O(part,"scrap_materials").Count>0,"scrap","Missing exterior salvage definition.");foreach(var kv in JsonData.O(part,"scrap_materials")) materials[kv.Key]=materials.GetValueOrDefault(kv.Key)+kv.Value!.GetValue<int>();}
                // ToArray takes a snapshot so that lots can be removed from inventory.Lots during
                // the loop. Bound part lots are deleted, and their quantity is recorded as a
                // negative delta. Any other bound lot is only unbound.
                foreach(var lot in inventory.Lots.Where(l=>l.BoundUnit==unit.UnitId).ToArray()) if(lot.Type=="parts"){delta.Add(new AssetAmount("parts",lot.ItemId,-lot.Quantity));inventory.Lots.Remove(lot);} else lot.BoundUnit="";
                // The core survives with a fresh empty draft. The unit's squad slots become empty
                // strings, so each squad keeps its slot positions.
                foreach(var kv in materials) Charge(new AssetAmount("materials",kv.Key,kv.Value)); core.UnitId="";core.Draft=EmptyDraft(core);p.Units.Remove(unit);foreach(var squad in p.Squads) squad.UnitIds=squad.UnitIds.Select(id=>id==unit.UnitId?"":id).ToList();RemoveReferences(p,unit.UnitId,core.CoreId);d["core"]=JsonData.Node(core);d["removed_unit_id"]=unit.UnitId;d["squads"]=JsonData.Node(p.Squads);break;
            }
            case "save_unit_modules":
            // Restore replays the ModuleDraft saved at assembly and needs at least one module or
            // overflow entry in it. Save uses the command arguments as the plan, and both go
            // through SaveModules.
            case "restore_unit_module_draft": {var unit=FindUnit(p,JsonData.S(a,"unit_id"));var plan=kind=="restore_unit_module_draft"?unit.ModuleDraft:a;if(kind=="restore_unit_module_draft")JsonData.Require(JsonData.A(plan,"modules").Count+JsonData.A(plan,"overflow").Count>0,"draft","No previous module draft exists.");SaveModules(c,s,unit,plan);d["unit"]=JsonData.Node(unit);break;}
            // After this, restore_unit_module_draft has nothing to replay.
            case "discard_unit_module_draft":{var unit=FindUnit(p,JsonData.S(a,"unit_id"));JsonData.Require(!Busy(inventory,unit.UnitId),"reserved","Unit is on an expedition.");unit.ModuleDraft=new JsonObject();d["unit"]=JsonData.Node(unit);break;}
            // A core bound to a unit must have its unit scrapped first, which clears UnitId.
            case "delete_core": {var core=FindCore(p,JsonData.S(a,"core_id"));JsonData.Require(core.UnitId=="","assembled","Dismantle the unit before deleting its core.");p.Cores.Remove(core);RemoveReferences(p,"",core.CoreId);d["removed_core_id"]=core.CoreId;break;}
            // New squads have three empty slots. A squad created while no squad is active becomes
            // the active one.
            case "create_squad": {var squad=new Squad{Name=Name(JsonData.S(a,"name")),UnitIds=new(){"","",""}};p.Squads.Add(squad);if(p.ActiveSquadId=="")p.ActiveSquadId=squad.SquadId;d["squad"]=JsonData.Node(squad);break;}
            case "rename_squad": {var squad=FindSquad(p,JsonData.S(a,"squad_id"));squad.Name=Name(JsonData.S(a,"name"));d["squad"]=JsonData.Node(squad);break;}
            // Deleting the active squad passes activity to the first remaining squad, or to an
            // empty id when none remain.
            case "delete_squad": {var squad=FindSquad(p,JsonData.S(a,"squad_id"));p.Squads.Remove(squad);if(p.ActiveSquadId==squad.SquadId)p.ActiveSquadId=p.Squads.FirstOrDefault()?.SquadId??"";d["removed_squad_id"]=squad.SquadId;break;}
            // Empty strings mark open slots and may repeat. Filled ids must be distinct, existing
            // units, and the list holds at most three entries. The list is stored as given, so it
            // may be shorter than three.
            case "set_squad_units": {var squad=FindSquad(p,JsonData.S(a,"squad_id"));var ids=JsonData.Strings(JsonData.A(a,"unit_ids")).ToList();var filled=ids.Where(id=>id!="").ToArray();JsonData.Require(ids.Count<=3&&filled.Distinct().Count()==filled.Length&&filled.All(id=>p.Units.Any(u=>u.UnitId==id)),"squad","A squad contains up to three distinct completed units.");squad.UnitIds=ids;d["squad"]=JsonData.Node(squad);break;}
            // FindSquad rejects unknown ids before the active squad changes.
            case "select_squad": FindSquad(p,JsonData.S(a,"squad_id"));p.ActiveSquadId=JsonData.S(a,"squad_id");break;
            case "upgrade_equipment":
            {
                // The lot must be unreserved, bound to a unit, have a growth entry in its catalog
                // item, and be below max_level.
                var lot=inventory.Lot(JsonData.S(JsonData.O(a,"target"),"instance_id")); var item=c.Get(lot.Type,lot.ItemId); var growth=JsonData.O(c.Rules,"equipment_growth"); JsonData.Require(lot.ReservedRun=="","reserved","Equipment is on an expedition."); JsonData.Require(lot.BoundUnit!="","not_equipped","Equip the item before using its experience."); JsonData.Require(item["growth"]!=null&&lot.Level<JsonData.I(JsonData.O(c.Rules,"equipment_growth"),"max_level"),"maximum","Equipment cannot gain another level.");
                // xp_to_next is indexed by level minus one, so a level 1 lot pays entry 0. For
                // example, Xp 150 against a cost of 100 leaves Xp 50 at level 2. ProjectEquipment
                // then copies the new level into the bound unit's build.
                int cost=JsonData.A(growth,"xp_to_next")[lot.Level-1]!.GetValue<int>();JsonData.Require(cost>0&&lot.Xp>=cost,"insufficient","Equipment experience is insufficient.");lot.Xp-=cost;lot.Level++;ProjectEquipment(s,lot.BoundUnit);d["equipment"]=JsonData.Node(lot);break;
            }
            case "discard_equipment":
            {
                // Only a lot that is neither bound nor reserved qualifies. The lot returned by
                // TakeOne is removed from the list, and the delta records one item gone.
                var lot=inventory.Lot(JsonData.S(a,"instance_id")); JsonData.Require(lot.BoundUnit=="" && lot.ReservedRun=="" ,"reserved","Select one free equipment item."); var removed=inventory.TakeOne(lot.Type,lot.ItemId,lot.LotId); inventory.Lots.Remove(removed); delta.Add(new AssetAmount(lot.Type,lot.ItemId,-1)); d["removed_lot_id"]=removed.LotId; break;
            }
            case "discard_stored_item":
            {
                // Only the five listed storage types qualify, with a positive quantity. The
                // catalog lookup comes before the charge.
                string type=JsonData.S(a,"type");JsonData.Require(new[]{"parts","modules","core_items","materials","lobby_backgrounds"}.Contains(type)&&JsonData.I(a,"quantity")>0,"quantity","Choose owned storage items and a positive quantity.");c.Get(type,JsonData.S(a,"id"));Charge(new AssetAmount(type,JsonData.S(a,"id"),-JsonData.I(a,"quantity")));break;
            }
            // The caller must pass the active run, and its id must match run_id. The response
            // returns the run's team and its temporary modules.
            case "reserve_loadouts": JsonData.Require(run!=null&&run.RunId==JsonData.S(a,"run_id"),"run","The active sortie state is required."); RunRules.ReserveLoadouts(s,run!,JsonData.A(a,"loadouts")); d["run_id"]=run!.RunId;d["loadouts"]=JsonData.Node(run.Team);d["temporary_inventory"]=JsonData.Node(RunRules.TemporaryModules(run));break;
        }
        // Every response reports the active squad, including commands that do not touch squads.
        d["active_squad_id"]=p.ActiveSquadId;
        return new(d,delta);
    }
    static void ValidateChoices(Inventory inventory,JsonObject build)
    {
        // Each entry maps a slot to a lot id. That lot must be a parts lot of the item in the
        // slot, free of any unit or run, and used by one slot only. used.Add returns false for a
        // repeated id, so two slots that name one lot fail.
        var used=new HashSet<string>();foreach(var kv in JsonData.O(build,"equipment_choices")){var lot=inventory.Lot(kv.Value!.GetValue<string>());JsonData.Require(used.Add(lot.LotId)&&lot.Type=="parts"&&lot.ItemId==JsonData.S(JsonData.O(build,"parts"),kv.Key)&&lot.BoundUnit==""&&lot.ReservedRun=="","equipment","Select distinct free exterior equipment.");}
    }
    static void SaveModules(ContentCatalog c,PlayerState s,Unit unit,JsonObject plan)
    {
        // All checks run on a copy of the build, and the inventory changes only after both
        // validations pass.
        JsonData.Require(!ProfileCommands.Busy(s.Inventory,unit.UnitId),"reserved","Return from the expedition before changing modules.");
        var build=JsonData.Copy(unit.Build);build["modules"]=JsonData.A(plan,"modules").DeepClone();build["overflow"]=JsonData.A(plan,"overflow").DeepClone();
        // An empty skill or attack choice in the plan keeps the build's current one.
        if(JsonData.S(plan,"active_skill_id")!=""){build["active_skill_id"]=JsonData.S(plan,"active_skill_id");}
        if(JsonData.S(plan,"selected_attack_id")!=""){build["selected_attack_id"]=JsonData.S(plan,"selected_attack_id");}
        // allocated counts the configs that draw on each lot in this save, so a lot with Quantity
        // 2 can back two configs but not three.
        var resolved=new List<(JsonObject config,EquipmentLot lot)>();var allocated=new Dictionary<string,int>();
        // A config with an instance_id uses that lot. Otherwise the first module lot of that kind
        // is picked that is free or already on this unit and has spare quantity. The lot's level
        // and craft score are copied into the config.
        foreach(var config in JsonData.A(build,"modules").OfType<JsonObject>()){var kindName=JsonData.S(config,"kind");var id=JsonData.S(config,"instance_id");var lot=id!=""?s.Inventory.Lot(id):s.Inventory.Lots.FirstOrDefault(l=>l.Type=="modules"&&l.ItemId==kindName&&(l.BoundUnit==""||l.BoundUnit==unit.UnitId)&&l.ReservedRun==""&&l.Quantity>allocated.GetValueOrDefault(l.LotId));JsonData.Require(lot!=null&&lot.Type=="modules"&&lot.ItemId==kindName&&(lot!.BoundUnit==""||lot.BoundUnit==unit.UnitId)&&lot.ReservedRun=="","insufficient","Module is unavailable.");allocated[lot!.LotId]=allocated.GetValueOrDefault(lot.LotId)+1;JsonData.Require(allocated[lot.LotId]<=lot.Quantity,"equipment","A module cannot be installed twice.");config["level"]=lot.Level;config["craft_score"]=lot.CraftScore;resolved.Add((config,lot));}
        // Module limits are checked across all units, with this unit's new build in place of its
        // old one.
        AssemblyRules.Validate(c,build);AssemblyRules.ValidateModuleLimits(c,s.Profile.Units.Select(u=>u.UnitId==unit.UnitId?build:u.Build),s.Inventory);
        // Unbinding the unit's current modules first lets the new plan take them again.
        foreach(var lot in s.Inventory.Lots.Where(l=>l.Type=="modules"&&l.BoundUnit==unit.UnitId))lot.BoundUnit="";
        // instance_id is set to the lot actually bound, so that ProjectEquipment and later saves
        // find it.
        foreach(var item in resolved){var lot=s.Inventory.TakeOne("modules",item.lot.ItemId,item.lot.LotId);lot.BoundUnit=unit.UnitId;item.config["instance_id"]=lot.LotId;}
        unit.Build=build;
    }
    /// <summary>
    /// Rebuilds part_levels and part_craft_scores from the lots named in equipment_choices. It also
    /// refreshes each module entry from its instance_id, so that the build reflects upgraded lots.
    /// </summary>
    public static void ProjectEquipment(PlayerState s, string unitId)
    {
        var unit=FindUnit(s.Profile,unitId);var levels=new JsonObject();var scores=new JsonObject();foreach(var kv in JsonData.O(unit.Build,"equipment_choices")){var lot=s.Inventory.Lot(kv.Value!.GetValue<string>());levels[kv.Key]=lot.Level;scores[kv.Key]=lot.CraftScore;}unit.Build["part_levels"]=levels;unit.Build["part_craft_scores"]=scores;
        foreach(var m in JsonData.A(unit.Build,"modules")){var lot=s.Inventory.Lot(JsonData.S(m,"instance_id"));m!["level"]=lot.Level;m["craft_score"]=lot.CraftScore;}
    }
    public static List<string> Reserve(PlayerState s,string runId,List<string> ids)
    {
        // The run id must be non-empty, with one to three distinct unit ids.
        JsonData.Require(runId!=""&&ids.Count is >=1 and <=3&&ids.Distinct().Count()==ids.Count,"squad","Choose one to three distinct units.");
        // Lots reserved by this same run are allowed here because they are cleared next.
        foreach(string id in ids){FindUnit(s.Profile,id);JsonData.Require(!s.Inventory.Lots.Any(l=>l.BoundUnit==id&&l.ReservedRun!=""&&l.ReservedRun!=runId),"reserved","Unit is already on an expedition.");}
        foreach(var lot in s.Inventory.Lots.Where(l=>l.ReservedRun==runId)) lot.ReservedRun="";
        // Every lot bound to a chosen unit is marked, and so is every unbound, unreserved module
        // lot. Repeating the call therefore replaces the earlier reservation.
        foreach(var lot in s.Inventory.Lots.Where(l=>ids.Contains(l.BoundUnit)||(l.Type=="modules"&&l.BoundUnit==""&&l.ReservedRun=="")))lot.ReservedRun=runId;
        return ids;
    }
    /// <summary>
    /// Only marks for this run are cleared; reservations of other runs stay.
    /// </summary>
    public static void Release(PlayerState s,string runId){foreach(var lot in s.Inventory.Lots.Where(l=>l.ReservedRun==runId))lot.ReservedRun="";}
    static void RemoveReferences(Profile p, string unitId, string coreId)
    {
    }
}
