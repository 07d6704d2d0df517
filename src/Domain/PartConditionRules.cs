/*
 * Checks the assembly_conditions rules a part definition carries, first as catalog data in
 * Validate and then against a chosen set of parts in Evaluate. Validate returns plain strings
 * about rule shape and about whether each named target part or capability exists in a slot the
 * rule can reach. Evaluate returns coded issues with display messages and uses Matches for the
 * id-or-capability test. An unknown mode in Evaluate counts as a failed rule rather than being
 * rejected.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Protocol1401.Domain;

public static class PartConditionRules
{
    /// <summary>
    /// Code is either "capacity" or "assembly_condition"; Message is display text.
    /// </summary>
    public sealed record Issue(string Code,string Message);

    public static List<string> Validate(JsonObject part, IEnumerable<JsonObject> definitions)
    {
        var issues=new List<string>(); var all=definitions.ToArray();
        // No other check can run without the array, so this single issue is returned at once.
        if(part["assembly_conditions"] is not JsonArray rules){issues.Add("assembly_conditions array required");return issues;}
        // The limit is read from the max_rules setting of the assembly_conditions field config.
        if(rules.Count>JsonData.I(JsonData.O(CatalogValidation.Fields,"assembly_conditions"),"max_rules"))issues.Add("at most 32 assembly conditions");
        foreach(var n in rules){
            if(n is not JsonObject r){issues.Add("condition object required");continue;}
            var mode=JsonData.S(r,"mode");var slot=JsonData.S(r,"slot");
            if(mode=="capacity"){
                // A capacity rule must target the assembly, use only these four keys, name a mount
                // of 1–80 lowercase letters, digits, '_' or '-', and give a whole amount within
                // capacity_min..capacity_max; amount % 1 rejects values such as 2.5.
                if(r.Any(p=>p.Key is not ("mode" or "slot" or "mount" or "amount"))||slot!="assembly"||!Regex.IsMatch(JsonData.S(r,"mount"),"^[a-z0-9_-]{1,80}$")||r["amount"]==null||JsonData.N(r,"amount")<JsonData.N(JsonData.O(CatalogValidation.Fields,"assembly_conditions"),"capacity_min")||JsonData.N(r,"amount")>JsonData.N(JsonData.O(CatalogValidation.Fields,"assembly_conditions"),"capacity_max")||JsonData.N(r,"amount")%1!=0)issues.Add("invalid capacity condition");continue;}
            if(mode is not ("require" or "allow" or "deny") || r.Any(p=>p.Key is not ("mode" or "slot" or "part_ids" or "tags")))issues.Add("invalid assembly condition mode/field");
            // A rule may not point at its owner's own slot, and any and assembly are the only
            // names accepted beyond AssemblyRules.Slots.
            if((!AssemblyRules.Slots.Contains(slot)&&slot is not ("any" or "assembly"))||slot==JsonData.S(part,"slot"))issues.Add("condition must target another slot or the assembly");
            var ids=JsonData.Strings(JsonData.A(r,"part_ids")).ToArray();var tags=JsonData.Strings(JsonData.A(r,"tags")).ToArray();
            // Ids and tags together must number 1 to 128, with no repeat inside either list.
            if(ids.Length+tags.Length is < 1 or >128||ids.Distinct().Count()!=ids.Length||tags.Distinct().Count()!=tags.Length)issues.Add("unique targets required");
            // Targets uses the same reach as Evaluate: the owner's slot is excluded unless the
            // rule targets the assembly, and a named slot must match exactly. For example, a head
            // part with slot "any" reaches torso parts but not other head parts.
            bool Targets(JsonObject candidate)=>(slot=="assembly"||JsonData.S(candidate,"slot")!=JsonData.S(part,"slot"))&&(slot is "any" or "assembly"||JsonData.S(candidate,"slot")==slot);
            foreach(var id in ids)if(!all.Any(p=>JsonData.S(p,"id")==id&&Targets(p))) issues.Add("unknown target part "+id);
            foreach(var tag in tags)if(!all.Any(p=>Targets(p)&&JsonData.Strings(JsonData.A(p,"provides")).Contains(tag))) issues.Add("unknown target capability "+tag);
        }
        return issues;
    }

    static bool Matches(JsonObject part,JsonObject rule)
    {
        // A part matches when its id is listed or it provides at least one listed tag.
        return JsonData.Strings(JsonData.A(rule,"part_ids")).Contains(JsonData.S(part,"id"))||JsonData.Strings(JsonData.A(rule,"tags")).Intersect(JsonData.Strings(JsonData.A(part,"provides"))).Any();
    }

    public static List<Issue> Evaluate(IReadOnlyDictionary<string,JsonObject> selected,IEnumerable<JsonObject> definitions,bool partial=false,IEnumerable<string>? ownerSlots=null)
    {
        // provided and used are keyed by mount name and summed over the whole selection, so
        // capacity is shared between parts.
        var available=definitions.ToArray();var owners=ownerSlots?.ToHashSet()??new HashSet<string>();var provided=new Dictionary<string,double>();var used=new Dictionary<string,double>();
        foreach(var p in selected.Values){foreach(var m in JsonData.O(p,"mounts"))provided[m.Key]=provided.GetValueOrDefault(m.Key)+JsonData.Number(m.Value);foreach(var r in JsonData.A(p,"assembly_conditions").OfType<JsonObject>().Where(r=>JsonData.S(r,"mode")=="capacity"))used[JsonData.S(r,"mount")]=used.GetValueOrDefault(JsonData.S(r,"mount"))+JsonData.N(r,"amount");}
        // In partial mode each empty slot adds, per mount, the largest value any assembly-enabled
        // definition for that slot offers; torso candidates offering 2 and 4 on one mount add 4.
        if(partial) foreach(var slot in AssemblyRules.Slots.Where(s=>!selected.ContainsKey(s))){var slotMounts=new Dictionary<string,double>();foreach(var p in available.Where(p=>JsonData.B(p,"assembly",true) && JsonData.S(p,"slot")==slot))foreach(var m in JsonData.O(p,"mounts"))slotMounts[m.Key]=Math.Max(slotMounts.GetValueOrDefault(m.Key),JsonData.Number(m.Value));foreach(var m in slotMounts)provided[m.Key]=provided.GetValueOrDefault(m.Key)+m.Value;}
        var issues=new List<Issue>();
        // A non-empty ownerSlots limits which parts have their rules checked, but the totals above
        // still cover every selected part.
        foreach(var owner in selected){if(owners.Count>0&&!owners.Contains(owner.Key))continue;foreach(var rule in JsonData.A(owner.Value,"assembly_conditions").OfType<JsonObject>()){string name=JsonData.S(owner.Value,"name",JsonData.S(owner.Value,"id"));
            // Totals are compared, so every capacity rule on one mount reports the same figures.
            if(JsonData.S(rule,"mode")=="capacity"){var m=JsonData.S(rule,"mount");if(used.GetValueOrDefault(m)>provided.GetValueOrDefault(m))issues.Add(new Issue("capacity",$"{name} · 장착 공간 {m} 부족: 사용 {used.GetValueOrDefault(m):0} / 제공 {provided.GetValueOrDefault(m):0}."));continue;}
            var target=JsonData.S(rule,"slot");var targets=target is "any" or "assembly"?AssemblyRules.Slots:new[]{target};var slotted=targets.Where(s=>target=="assembly"||s!=owner.Key).ToArray();var targetParts=slotted.Where(selected.ContainsKey).Select(s=>selected[s]).ToArray();
            bool targetPresent=targetParts.Any(p=>Matches(p,rule));bool anyOther=slotted.Any(s=>!selected.ContainsKey(s));
            // For an assembly-wide require, an empty slot counts only if some definition for an
            // unselected slot actually matches.
            if(partial&&target=="assembly"&&JsonData.S(rule,"mode")=="require"&&!targetPresent)anyOther=available.Any(p=>JsonData.B(p,"assembly",true)&&!selected.ContainsKey(JsonData.S(p,"slot"))&&Matches(p,rule));
            // allow passes when no selected target fails to match, including when there are none;
            // partial require passes while a reachable slot is empty.
            bool ok=JsonData.S(rule,"mode") switch{"require"=>targetPresent||(partial&&anyOther),"allow"=>!targetParts.Any(p=>!Matches(p,rule)),"deny"=>!targetParts.Any(p=>Matches(p,rule)),_=>false};
            // Ids are shown by definition name when found, otherwise as given; tags get a prefix.
            if(!ok){var names=JsonData.Strings(JsonData.A(rule,"part_ids")).Select(id=>available.FirstOrDefault(p=>JsonData.S(p,"id")==id) is {} found?JsonData.S(found,"name",id):id).Concat(JsonData.Strings(JsonData.A(rule,"tags")).Select(t=>"규격 "+t));
                string mode=JsonData.S(rule,"mode") switch{"require"=>"중 하나가 필요합니다","allow"=>"만 허용합니다",_=>"와 함께 사용할 수 없습니다"};
                string label=target switch{"any"=>"다른 파츠","assembly"=>"전체 조립","head"=>"머리","torso"=>"상체","lower_body"=>"하체","left_arm"=>"왼팔","right_arm"=>"오른팔","weapon"=>"무기","back"=>"등",_=>target};
                issues.Add(new("assembly_condition",$"{name} · {label}: {string.Join(" / ",names)} {mode}."));}
        }}
        return issues;
    }
}
