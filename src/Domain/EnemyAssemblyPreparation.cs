/*
 * Builds and caches the part combinations an enemy can field, each with a build that passed
 * validation and its evaluated stats. Prepared promotes the catalog entry by rank grade, then
 * samples combinations without repeats, in an order seeded from the enemy id, so the results can
 * be reproduced. Variants and Record both read the same cached list.
 */
namespace Protocol1401.Domain;
using System.Text.Json.Nodes;
using System.Text;
using Protocol1401.Combat;

internal sealed class EnemyAssemblyPreparation
{
    /// <summary>
    /// Keyed by the promoted definition's JSON text, so a content change or another rank grade gets
    /// its own entry.
    /// </summary>
    readonly Dictionary<string,JsonArray> cache=new(StringComparer.Ordinal);

    /// <summary>
    /// Deep-clones, so callers get their own copy of the cached list.
    /// </summary>
    internal JsonObject Variants(ContentCatalog catalog,JsonObject definition)=>new(){["variants"]=Prepared(catalog,definition).DeepClone()};

    /// <summary>
    /// Single throws unless exactly one variant has the id; the row it returns is shared with the
    /// cache.
    /// </summary>
    internal JsonObject Record(ContentCatalog catalog,JsonObject definition,string id)=>
        Prepared(catalog,definition).OfType<JsonObject>().Single(row=>JsonData.S(row,"id")==id);

    JsonArray Prepared(ContentCatalog catalog,JsonObject definition)
    {
        // Only the passed definition's id and rank_grade_id are used; everything else comes from
        // the catalog entry.
        definition=CombatPreparationRules.Promote(catalog.Get("enemies",JsonData.S(definition,"id")),JsonData.S(definition,"rank_grade_id"));
        var key=definition.ToJsonString();
        if(cache.TryGetValue(key,out var cached))return cached;

        var assembly=JsonData.O(definition,"assembly");
        var options=JsonData.O(assembly,"part_options");
        int limit=1;
        foreach(var slot in AssemblyRules.Slots)
        {
            int count=JsonData.A(options,slot).Count;
            // A slot with no options means no combination exists, and this empty result is not
            // cached.
            if(count==0)return new JsonArray();
            // limit is the product of the option counts, and checked throws on int overflow.
            limit=checked(limit*count);
        }

        ulong seed=14695981039346656037UL;
        // 64-bit FNV-1a of the id's UTF-8 bytes; the rank is left out, so every rank of an enemy
        // draws combinations in the same order.
        foreach(byte value in Encoding.UTF8.GetBytes(JsonData.S(definition,"id"))) seed=(seed^value)*1099511628211UL;
        var rng=new Pcg32(seed,0);
        var swaps=new Dictionary<int,int>();
        uint Next(uint bound)
        {
            // Draws below 2^32 mod bound are rejected so that the remainder is uniform.
            uint threshold=(0u-bound)%bound;
            uint draw;
            do draw=rng.NextUInt();while(draw<threshold);
            return draw%bound;
        }
        // A sparse Fisher–Yates: swaps holds only displaced positions, so distinct indices are
        // drawn without an array of size limit.
        int At(int position)=>swaps.TryGetValue(position,out var swapped)?swapped:position;
        var result=new JsonArray();
        // At most 512 draws and 16 kept variants; a draw whose build fails validation still uses
        // up an attempt.
        for(int ordinal=0;ordinal<Math.Min(512,limit)&&result.Count<16;ordinal++)
        {
            int pick=ordinal+(int)Next((uint)(limit-ordinal));
            int index=At(pick);
            swaps[pick]=At(ordinal);
            string rank=JsonData.S(definition,"rank_grade_id");
            if(rank.Length>0)rank="_"+rank;
            string id="enemy_"+JsonData.S(definition,"id")+rank+"_"+index;
            // The index is read as a mixed-radix number with the first slot least significant:
            // with 3 and 4 options, index 7 picks option 1, then option 2.
            int remaining=index;
            var parts=new JsonObject();
            foreach(var slot in AssemblyRules.Slots)
            {
                var slotOptions=JsonData.A(options,slot);
                parts[slot]=slotOptions[remaining%slotOptions.Count].DeepClone();
                remaining/=slotOptions.Count;
            }
            var build=new JsonObject
            {
                ["blueprint_id"]=id,
                ["revision"]=1,
                ["display_name"]=JsonData.S(definition,"name","경계 기체"),
                ["identity_id"]="",
                ["personality_id"]="",
                ["voice_id"]="",
                ["parts"]=parts,
                ["actions"]=JsonData.A(definition,"actions").DeepClone(),
                ["modules"]=new JsonArray(),
                ["active_skill_id"]="",
                ["selected_attack_id"]="",
                ["appearance"]=new JsonObject()
            };
            string[] Pool(string field,IEnumerable<string> slots)=>slots
                .SelectMany(slot=>JsonData.Strings(JsonData.A(catalog.Get("parts",JsonData.S(parts,slot)),field)))
                .Distinct(StringComparer.Ordinal).ToArray();
            // Takes the first pooled attack that carries every attack tag of the assembly; if none
            // matches, selected_attack_id stays empty.
            foreach(var attack in Pool("attack_pool",AssemblyRules.Slots))
                if(JsonData.Strings(JsonData.A(assembly,"attack_tags")).All(tag=>JsonData.Strings(JsonData.A(catalog.Get("attacks",attack),"tags")).Contains(tag,StringComparer.Ordinal))){build["selected_attack_id"]=attack;break;}
            var skills=Pool("skill_pool",["weapon","back","head","torso","lower_body","left_arm","right_arm"]);
            if(skills.Length>0)build["active_skill_id"]=skills[0];
            var stats=new AssemblyEvaluation(catalog,build).View();
            if(!JsonData.B(JsonData.O(stats,"validation"),"valid"))continue;
            result.Add(new JsonObject{["id"]=id,["visual_build"]=build,["stats"]=JsonData.O(stats,"stats").DeepClone()});
        }
        cache[key]=result;
        return result;
    }
}
