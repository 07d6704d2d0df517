/*
 * Builds deterministic random draws for preparation steps, the persisted player profile and
 * inventory model, and a new player's starting state. PreparationRandom derives seeds by hashing
 * text, then draws uniform integers and weighted indices from a Pcg32. Inventory keeps fungible
 * assets as keyed counters and equipment as individual lots, where an empty BoundUnit and
 * ReservedRun mark a lot as free. PlayerState.Create fills the inventory from the catalog's rules
 * before building starter units, because those units take their modules from lots added earlier.
 */
using System.Buffers.Binary; using System.Globalization; using System.Text.Json; using System.Text.Json.Nodes;
using System.Collections.Immutable; using System.Security.Cryptography; using System.Text; using Protocol1401.Combat;
namespace Protocol1401.Domain;
public sealed class PreparationRandom {
 /// <summary>
 /// Until InitializeRandom or InitializeStream is called, draws come from a generator seeded with
 /// zero.
 /// </summary>
 Pcg32 _random=new(0,0);
 public void InitializeRandom(long seed)=>_random=new((ulong)seed,0);
 /// <summary>
 /// Reads the first eight bytes of the SHA-256 digest big-endian and shifts right by four, so the
 /// seed fits in 60 bits and is never negative.
 /// </summary>
 public long SeedFromText(string text){var digest=SHA256.HashData(Encoding.UTF8.GetBytes(text));return unchecked((long)(BinaryPrimitives.ReadUInt64BigEndian(digest)>>4));}
 /// <summary>
 /// Identical seed, round and label always rebuild the same stream, and invariant culture keeps the
 /// digits independent of the machine's locale.
 /// </summary>
 public void InitializeStream(long seed,int round,string label)=>InitializeRandom(SeedFromText(seed.ToString(CultureInfo.InvariantCulture)+":"+round.ToString(CultureInfo.InvariantCulture)+":"+label));
 public long Randi()=>_random.NextUInt();
 /// <summary>
 /// Uses rejection sampling so every value is equally likely: threshold is 2^32 mod count, and
 /// draws below it are discarded. For count 3 the threshold is 1, so only raw 0 is rejected and the
 /// remaining 2^32−1 values split evenly three ways. A span of exactly 2^32 returns the raw draw
 /// offset by minimum, and an empty or wider span throws.
 /// </summary>
 public long RandiRange(long minimum,long maximum){long range=checked(maximum-minimum+1);if(range<=0||range>1L<<32)throw new ArgumentOutOfRangeException(nameof(maximum));if(range==1L<<32)return checked(minimum+unchecked((long)_random.NextUInt()));uint count=(uint)range;uint threshold=unchecked(0-count)%count;uint value;do{value=_random.NextUInt();}while(value<threshold);return checked(minimum+value%count);}
 /// <summary>
 /// Weights are read twice, first to reject negatives and sum them, then to walk the array. A total
 /// of zero returns -1. Two draws form a 64-bit fraction, and its product with total.Raw keeps the
 /// high 64 bits, so target falls in [0, total.Raw). For raw weights 1 and 3, target 0 selects
 /// index 0 and targets 1 to 3 select index 1. Zero weights are never chosen.
 /// </summary>
 public int WeightedIndex(string json){using var document=JsonDocument.Parse(json);var root=document.RootElement;Fix total=(Fix)0;foreach(var item in root.EnumerateArray()){var weight=FixedJson.ReadPrepared(item);if(weight<(Fix)0)throw new ArgumentOutOfRangeException(nameof(json));total+=weight;}if(total<=(Fix)0)return -1;ulong raw=((ulong)_random.NextUInt()<<32)|_random.NextUInt();long target=unchecked((long)(((UInt128)raw*(ulong)total.Raw)>>64));int index=0;foreach(var item in root.EnumerateArray()){long value=FixedJson.ReadPrepared(item).Raw;if(target<value)return index;target-=value;index++;}throw new InvalidOperationException("Weighted selection escaped its exact integer total");}
 /// <summary>
 /// Draws uniformly from 0 to count−1 and rejects a count of zero or less.
 /// </summary>
 public int RandomChoice(int count)=>count>0?checked((int)RandiRange(0,count-1)):throw new ArgumentOutOfRangeException(nameof(count));
}
public sealed class Profile { public int Version{get;set;}=1; public List<Core> Cores{get;set;}=[]; public List<Unit> Units{get;set;}=[]; public List<Squad> Squads{get;set;}=[]; public string ActiveSquadId{get;set;}=""; public Dictionary<string,int> DailyPurchases{get;set;}=[]; public Dictionary<string,int> Checkpoints{get;set;}=[]; public List<BossEncounter> BossEncounters{get;set;}=[]; }
public sealed record BossEncounter(string BiomeId,string BossId,int Depth);
public sealed record AssetAmount(string Type,string Id,long Quantity);
/// <summary>
/// Each lot receives a fresh LotId. A lot is free only while both BoundUnit and ReservedRun are
/// empty.
/// </summary>
public sealed class EquipmentLot { public string LotId{get;set;}=Guid.NewGuid().ToString("N"); public string Type{get;set;}=""; public string ItemId{get;set;}=""; public int Quantity{get;set;}=1; public int Level{get;set;}=1; public int Xp{get;set;} public string BoundUnit{get;set;}=""; public string ReservedRun{get;set;}=""; public int CraftScore{get;set;} }
public sealed class Core { public string CoreId{get;set;}=Guid.NewGuid().ToString("N"); public string DisplayName{get;set;}=""; public string PersonalityId{get;set;}=""; public string VoiceId{get;set;}=""; public string CoreItemId{get;set;}=""; public string UnitId{get;set;}=""; public JsonObject Draft{get;set;}=new(); }
public sealed class Unit { public string UnitId{get;set;}=Guid.NewGuid().ToString("N"); public string CoreId{get;set;}=""; public string DisplayName{get;set;}=""; public JsonObject Build{get;set;}=new(); public JsonObject ModuleDraft{get;set;}=new(); }
public sealed class Squad { public string SquadId{get;set;}=Guid.NewGuid().ToString("N"); public string Name{get;set;}=""; public List<string> UnitIds{get;set;}=[]; }
public sealed class Inventory {
 public Dictionary<string,long> Stacks{get;set;}=[]; public List<EquipmentLot> Lots{get;set;}=[];
 public static string Key(string type,string id)=>type+":"+id;
 /// <summary>
 /// Parts and modules are counted across all their lots, bound or reserved included. Every other
 /// type is read from its stack counter.
 /// </summary>
 public long Balance(string type,string id)=>type is "parts" or "modules" ? Lots.Where(l=>l.Type==type && l.ItemId==id).Sum(l=>(long)l.Quantity) : Stacks.GetValueOrDefault(Key(type,id));
 public long Free(string type,string id)=>type is "parts" or "modules" ? Lots.Where(l=>l.Type==type && l.ItemId==id && l.BoundUnit=="" && l.ReservedRun=="").Sum(l=>(long)l.Quantity) : Balance(type,id);
 public EquipmentLot Lot(string id)=>Lots.FirstOrDefault(l=>l.LotId==id) ?? throw new RuleException("not_found","Equipment is no longer owned.",422);
 /// <summary>
 /// Negative equipment changes are checked against free stock first, so the loop that consumes free
 /// lots in list order always covers the full amount and removes any lot it empties. Stack balances
 /// may not go below zero. Blueprint and unlock types are capped at 1, so owning one twice still
 /// stores 1.
 /// </summary>
 public void Change(AssetAmount a,int score=0){if(a.Quantity==0)return; if(a.Type is "parts" or "modules"){ if(a.Quantity>0)Lots.Add(new EquipmentLot{Type=a.Type,ItemId=a.Id,Quantity=checked((int)a.Quantity),CraftScore=score}); else { JsonData.Require(Free(a.Type,a.Id)>=-a.Quantity,"insufficient","Free equipment is insufficient."); long remaining=-a.Quantity; foreach(var lot in Lots.Where(l=>l.Type==a.Type && l.ItemId==a.Id && l.BoundUnit=="" && l.ReservedRun=="").ToArray()){int take=(int)Math.Min(remaining,lot.Quantity);lot.Quantity-=take;remaining-=take;if(lot.Quantity==0)Lots.Remove(lot);if(remaining==0)break;} } return;} var key=Key(a.Type,a.Id); var value=checked(Stacks.GetValueOrDefault(key)+a.Quantity); JsonData.Require(value>=0,"insufficient","Materials or currency are insufficient."); Stacks[key]=a.Type is "part_blueprints" or "blueprints" or "recipe_unlocks" ? Math.Min(1,value) : value;}
 /// <summary>
 /// Splits off a single unit when the lot holds more than one: the original keeps the rest, and the
 /// copy gets a new LotId but keeps Level, Xp and CraftScore.
 /// </summary>
 public EquipmentLot TakeOne(string type,string item,string? chosen=null){var lot=string.IsNullOrEmpty(chosen)?Lots.FirstOrDefault(l=>l.Type==type&&l.ItemId==item&&l.BoundUnit==""&&l.ReservedRun=="")??throw new RuleException("insufficient","Free equipment is insufficient.",422):Lot(chosen);JsonData.Require(lot.Type==type&&lot.ItemId==item&&lot.BoundUnit==""&&lot.ReservedRun=="","reserved","Equipment is installed or reserved.");if(lot.Quantity==1)return lot;lot.Quantity--;var copy=new EquipmentLot{Type=type,ItemId=item,Level=lot.Level,Xp=lot.Xp,CraftScore=lot.CraftScore};Lots.Add(copy);return copy;}
}
public sealed class PlayerState {
 /// <summary>
 /// Starting blueprints are credited under the materials type. Modules are added here because the
 /// starter loop below takes its modules from these lots.
 /// </summary>
 public Profile Profile{get;set;}=new(); public Inventory Inventory{get;set;}=new(); public static PlayerState Create(ContentCatalog c){var state=new PlayerState(); var rules=c.Rules; var profile=JsonData.O(rules,"starting_profile"); state.Inventory.Change(new("currencies",c.CurrencyId,JsonData.I(profile,"credits"))); void add(string type,JsonObject? values){foreach(var pair in values!) state.Inventory.Change(new(type,pair.Key,pair.Value!.GetValue<long>()));} add("materials",JsonData.O(profile,"materials")); add("materials",JsonData.O(profile,"blueprints")); add("core_items",JsonData.O(JsonData.O(rules,"core_creation"),"starting_items")); add("modules",JsonData.O(profile,"modules"));
 // Each starter blueprint yields a linked Core and Unit. The build's blueprint_id is the core's
 // id. Every part gets a new bound lot recorded in equipment_choices, and every module takes a
 // free lot and binds it.
 foreach(var blueprintId in JsonData.Strings(JsonData.A(rules,"starter_blueprints"))){var blueprint=c.Get("blueprints",blueprintId);var build=JsonData.Copy(JsonData.O(blueprint,"loadout"));var core=new Core{DisplayName=JsonData.S(blueprint,"name"),PersonalityId=JsonData.S(build,"personality_id"),VoiceId=JsonData.S(build,"voice_id")};build["blueprint_id"]=core.CoreId;build["display_name"]=core.DisplayName;build["revision"]=1;core.Draft=JsonData.Copy(build);var unit=new Unit{CoreId=core.CoreId,DisplayName=core.DisplayName,Build=build};core.UnitId=unit.UnitId;state.Profile.Cores.Add(core);state.Profile.Units.Add(unit);foreach(var entry in JsonData.O(build,"parts")){var item=entry.Value!.GetValue<string>();if(string.IsNullOrEmpty(item))continue;var lot=new EquipmentLot{Type="parts",ItemId=item,BoundUnit=unit.UnitId};state.Inventory.Lots.Add(lot);(build["equipment_choices"]??=new JsonObject())[entry.Key]=lot.LotId;}foreach(var module in JsonData.A(build,"modules")){var lot=state.Inventory.TakeOne("modules",JsonData.S(module,"kind"));lot.BoundUnit=unit.UnitId;module["instance_id"]=lot.LotId;}}
 // A starter part is added only when none is owned at all, bound lots included. The starter squad
 // holds every unit and becomes the active squad.
 foreach(var item in JsonData.Strings(JsonData.A(rules,"starter_parts")))if(state.Inventory.Balance("parts",item)==0)state.Inventory.Change(new("parts",item,1));var squad=new Squad{Name=JsonData.S(c.Rules,"starter_squad_name"),UnitIds=state.Profile.Units.Select(u=>u.UnitId).ToList()};state.Profile.Squads.Add(squad);state.Profile.ActiveSquadId=squad.SquadId;return state;}
}
/// <summary>
/// Pairs a command's JSON result with the asset changes it applied.
/// </summary>
public sealed record CommandResult(JsonObject Result,List<AssetAmount> Deltas);
